namespace Velreza.Outbox;

/// <summary>
/// Stores outgoing messages so they are published after the work that produced them is saved.
/// </summary>
public interface IOutbox
{
    /// <summary>
    /// Adds <paramref name="message"/> to the outbox.
    /// </summary>
    Task<Result.Result> EnqueueAsync(object message, CancellationToken cancellationToken = default);

    /// <summary>
    /// Makes the messages enqueued so far durable.
    /// </summary>
    Task<Result.Result> CommitAsync(CancellationToken cancellationToken = default);
}
