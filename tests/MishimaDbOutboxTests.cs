/*
 * Tests the outbox against the in-memory MishimaDb database, reading rows back through GetRows to
 * check what each enqueue writes and when. Each test gets a fresh database from the field
 * initialiser, because xUnit builds a new class instance per test, so row counts start at zero.
 * The tests cover the row layout, writes that wait for a caller's transaction, a custom container
 * name and argument checks, CommitAsync under cancellation, and failures returned as errors.
 */
using System.Collections.Immutable;
using System.Text.Json;
using MishimaDb;
using MishimaWire;
using Velreza.Result.Errors;
using Xunit;

namespace Velreza.Outbox.MishimaDb.Tests;

/// <summary>
/// Tests of <see cref="MishimaDbOutbox"/> over the MishimaDb stand-in.
/// </summary>
public sealed class MishimaDbOutboxTests
{
    /// <summary>
    /// Container the tests expect when the constructor gets no logical type name.
    /// </summary>
    private const string DefaultName = "OutboxMessage";

    private readonly MishimaLiveDatabase _database = new();

    [Fact]
    public async Task EnqueueWritesOneCommittedRowPerMessage()
    {
        IOutbox outbox = new MishimaDbOutbox(this._database);
        DateTime before = DateTime.UtcNow;

        Assert.False((await outbox.EnqueueAsync(new ExpressShipped("A-1", 2, "Kite"))).IsError(out _));
        Assert.False((await outbox.EnqueueAsync(new Shipped("A-2", 1))).IsError(out _));

        IReadOnlyList<ImmutableArray<MishimaCellValue>> rows = this._database.GetRows(DefaultName);
        Assert.Equal(2, rows.Count);
        // Cells are read by ordinal as id, type name, JSON body and creation time. The id must be
        // 32 lowercase hex digits, and the two ids must differ.
        Assert.Matches("^[0-9a-f]{32}$", (string)rows[0][0].Value);
        Assert.NotEqual(rows[0][0], rows[1][0]);
        Assert.Equal(typeof(ExpressShipped).AssemblyQualifiedName, rows[0][1].Value);
        // The runtime type ExpressShipped is serialized, not just Shipped. Names are camelCase,
        // and the derived record's own Courier property comes before the inherited ones.
        Assert.Equal("{\"courier\":\"Kite\",\"orderId\":\"A-1\",\"count\":2}", rows[0][2].Value);
        DateTime createdAt = (DateTime)rows[0][3].Value;
        Assert.Equal(DateTimeKind.Utc, createdAt.Kind);
        Assert.InRange(createdAt, before, DateTime.UtcNow);
    }

    [Fact]
    public async Task SharedTransactionRowsAppearOnlyWhenTheCallerCommits()
    {
        Assert.True(this._database.TryBeginWriteTransaction().IsSuccess(out MishimaWriteTransaction? committed, out _));
        MishimaDbOutbox outbox = new(this._database, committed);
        await outbox.EnqueueAsync(new Shipped("A-1", 1));
        await outbox.EnqueueAsync(new Shipped("A-2", 1));
        // Rows buffered in the caller's transaction stay invisible until that caller commits.
        Assert.Empty(this._database.GetRows(DefaultName));

        Assert.False(committed!.Commit().IsError(out _));
        Assert.Equal(2, this._database.GetRows(DefaultName).Count);

        Assert.True(this._database.TryBeginWriteTransaction().IsSuccess(out MishimaWriteTransaction? dropped, out _));
        using (dropped)
        {
            // Disposing without a commit drops this row, so the count stays at two.
            await new MishimaDbOutbox(this._database, dropped).EnqueueAsync(new Shipped("A-3", 1));
        }

        Assert.Equal(2, this._database.GetRows(DefaultName).Count);
    }

    [Fact]
    public async Task CustomNameHoldsTheRowsAndBadNamesAreRefused()
    {
        await new MishimaDbOutbox(this._database, logicalTypeName: "Custom").EnqueueAsync(new Shipped("A-1", 1));

        // A row has four cells, the same count as in the default container.
        Assert.Equal(4, Assert.Single(this._database.GetRows("Custom")).Length);
        Assert.Empty(this._database.GetRows(DefaultName));
        Assert.Throws<ArgumentNullException>(() => new MishimaDbOutbox(null!));
        Assert.Throws<ArgumentNullException>(() => new MishimaDbOutbox(this._database, logicalTypeName: null!));
        Assert.Throws<ArgumentException>(() => new MishimaDbOutbox(this._database, logicalTypeName: ""));
    }

    [Fact]
    public async Task CommitSucceedsWithoutWritingAndHonoursCancellation()
    {
        MishimaDbOutbox outbox = new(this._database);
        await outbox.EnqueueAsync(new Shipped("A-1", 1));

        Assert.False((await outbox.CommitAsync()).IsError(out _));
        // CommitAsync writes nothing extra, so the single enqueued row remains.
        Assert.Single(this._database.GetRows(DefaultName));
        // This token is cancelled from the start, and both methods must throw rather than return
        // an error result.
        CancellationToken cancelled = new(true);
        await Assert.ThrowsAsync<OperationCanceledException>(() => outbox.CommitAsync(cancelled));
        await Assert.ThrowsAsync<OperationCanceledException>(() => outbox.EnqueueAsync(new Shipped("A-2", 1), cancelled));
    }

    [Fact]
    public async Task FailuresComeBackAsErrors()
    {
        // A self-reference makes System.Text.Json throw a JsonException for the cycle. The outbox
        // must hand it back wrapped in an ExceptionError and write no row.
        Node cycle = new();
        cycle.Next = cycle;

        Assert.True((await new MishimaDbOutbox(this._database).EnqueueAsync(cycle)).IsError(out IError? serializerError));
        Assert.IsType<JsonException>(Assert.IsType<ExceptionError>(serializerError).Exception);
        Assert.Empty(this._database.GetRows(DefaultName));

        Assert.True(this._database.TryBeginWriteTransaction().IsSuccess(out MishimaWriteTransaction? finished, out _));
        // A committed transaction refuses further inserts, so enqueueing through it reports an
        // error.
        finished!.Commit();
        Assert.True((await new MishimaDbOutbox(this._database, finished).EnqueueAsync(new Shipped("A-1", 1))).IsError(out _));
    }

    public record Shipped(string OrderId, int Count);

    public sealed record ExpressShipped(string OrderId, int Count, string Courier) : Shipped(OrderId, Count);

    public sealed class Node
    {
        public Node? Next { get; set; }
    }
}
