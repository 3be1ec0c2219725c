using System.Collections.Immutable;
using MishimaDb;
using MishimaWire;
using Velreza.Outbox.MishimaDb;

// Enqueues two messages on their own and two in a shared unit of work, then prints every row.
MishimaLiveDatabase database = new();
MishimaDbOutbox outbox = new(database);
await outbox.EnqueueAsync(new { OrderId = "A-1", Total = 12.5m });
await outbox.EnqueueAsync(DateTime.UtcNow);

database.TryBeginWriteTransaction().IsSuccess(out MishimaWriteTransaction? unitOfWork, out _);
using (unitOfWork)
{
    MishimaDbOutbox shared = new(database, unitOfWork);
    await shared.EnqueueAsync(new { OrderId = "A-2", Items = new[] { "pen", "ink" } });
    await shared.EnqueueAsync("shipped");
    unitOfWork!.Commit();
}

foreach (ImmutableArray<MishimaCellValue> row in database.GetRows("OutboxMessage"))
{
    Console.WriteLine(string.Join(" | ", row.Select(cell => cell.Value)));
}
