/*
 * Turns each enqueued object into one four-cell row (a fresh id, its type name, camel-case JSON
 * and a UTC time) and writes it through a Mishima write transaction, reporting failures as result
 * errors. The constructor sets up the row type first. EnqueueAsync then either appends to a
 * caller-owned transaction or opens, fills and commits its own.
 */
using System.Collections.Immutable;
using System.Text.Json;
using MishimaDb;
using MishimaWire;
using Velreza.Result;
using Velreza.Result.Errors;

namespace Velreza.Outbox.MishimaDb;

/// <summary>
/// <see cref="IOutbox"/> implementation that serializes messages to JSON with <see cref="MishimaDbOutboxJsonOptions"/>
/// and appends one row per message under <see cref="MishimaDbOutboxSchemas.OutboxLogicalTypeName"/>. Supply a shared
/// write transaction to <see cref="MishimaDbOutbox(MishimaLiveDatabase, MishimaWriteTransaction?, string)"/> from a unit-of-work scope to coalesce writes;
/// <see cref="CommitAsync"/> is a no-op.
/// </summary>
public sealed class MishimaDbOutbox : IOutbox
{
    private readonly MishimaLiveDatabase _database;
    /// <summary>
    /// When set, the outbox never commits or disposes this transaction; its lifetime belongs to the
    /// caller.
    /// </summary>
    private readonly MishimaWriteTransaction? _writeTransaction;
    private readonly string _logicalTypeName;

    /// <summary>
    /// Creates an outbox bound to <paramref name="database"/> and optional shared write transaction.
    /// </summary>
    /// <param name="database">Live Mishima store.</param>
    /// <param name="writeTransaction">When non-null, every enqueue appends into this transaction (caller commits).</param>
    /// <param name="logicalTypeName">Container key for outbox rows; defaults to <see cref="MishimaDbOutboxSchemas.OutboxLogicalTypeName"/>.</param>
    public MishimaDbOutbox(
        MishimaLiveDatabase database,
        MishimaWriteTransaction? writeTransaction = null,
        string logicalTypeName = MishimaDbOutboxSchemas.OutboxLogicalTypeName)
    {
        ArgumentNullException.ThrowIfNull(database);
        ArgumentNullException.ThrowIfNull(logicalTypeName);
        if (logicalTypeName.Length == 0)
        {
            throw new ArgumentException("Logical type name must not be empty.", nameof(logicalTypeName));
        }

        this._database = database;
        this._writeTransaction = writeTransaction;
        this._logicalTypeName = logicalTypeName;
        // Runs before any enqueue can insert under this name; the descriptor's own name is the
        // constant, whatever key is passed here.
        database.EnsureType(logicalTypeName, MishimaDbOutboxSchemas.CreateOutboxMessageType());
    }

    /// <inheritdoc />
    public Task<Result.Result> EnqueueAsync(object message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);
        // Checked once up front; everything after runs synchronously, so the returned task is
        // already completed.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            string json = JsonSerializer.Serialize(message, message.GetType(), MishimaDbOutboxJsonOptions.Instance);
            // Falls back to FullName and then to "Unknown" so the type column never receives null.
            string messageType = message.GetType().AssemblyQualifiedName ?? message.GetType().FullName ?? "Unknown";
            // The "N" format yields 32 hex digits without hyphens, one fresh value per message for
            // the primary-key column.
            string idToken = Guid.NewGuid().ToString("N");
            DateTime now = DateTime.UtcNow;
            // Cell order must match the schema ordinals: id 0, message type 1, payload 2, creation
            // time 3.
            ImmutableArray<MishimaCellValue> cells = ImmutableArray.Create(
                MishimaCellValue.Utf8String(idToken),
                MishimaCellValue.Utf8String(messageType),
                MishimaCellValue.Utf8String(json),
                MishimaCellValue.DateTime(now));

            // With a shared transaction the row is only appended; it becomes durable when the
            // caller commits, and a failed append is passed back as the error.
            if (this._writeTransaction is not null)
            {
                Result.Result append = this._writeTransaction.TryInsertRow(this._logicalTypeName, cells);
                if (append.IsError(out IError? appendError))
                {
                    return Task.FromResult(Result.Result.Error(appendError!));
                }

                return Task.FromResult(Result.Result.Success());
            }

            // Without a shared transaction each message gets its own transaction, so two enqueues
            // commit independently.
            Result<MishimaWriteTransaction> beginResult = this._database.TryBeginWriteTransaction();
            if (!beginResult.IsSuccess(out MishimaWriteTransaction? writeTransaction, out IError? beginError))
            {
                return Task.FromResult(Result.Result.Error(beginError!));
            }

            // Disposal happens on every return path below, including after a failed insert or
            // commit.
            using (writeTransaction)
            {
                Result.Result insert = writeTransaction!.TryInsertRow(this._logicalTypeName, cells);
                if (insert.IsError(out IError? insertError))
                {
                    return Task.FromResult(Result.Result.Error(insertError!));
                }

                Result.Result commit = writeTransaction.Commit();
                if (commit.IsError(out IError? commitError))
                {
                    return Task.FromResult(Result.Result.Error(commitError!));
                }

                return Task.FromResult(Result.Result.Success());
            }
        }
        catch (JsonException ex)
        {
            // Only JSON serialization failures become an error result; any other exception thrown
            // in the try block propagates to the caller.
            return Task.FromResult(Result.Result.Error(new ExceptionError(ex)));
        }
    }

    /// <inheritdoc />
    public Task<Result.Result> CommitAsync(CancellationToken cancellationToken = default)
    {
        // Only cancellation is checked; rows are already committed per enqueue or wait on the
        // shared transaction's owner.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(Result.Result.Success());
    }
}
