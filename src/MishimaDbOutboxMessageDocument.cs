namespace Velreza.Outbox.MishimaDb;

/// <summary>
/// Serialized outbox envelope kept <c>internal</c> so callers depend on <see cref="IOutbox"/> rather than row layout.
/// </summary>
internal sealed class MishimaDbOutboxMessageDocument
{
    /// <summary>
    /// Primary-key column value for the outbox row.
    /// </summary>
    public string Id { get; set; } = "";
    
    /// <summary>
    /// Assembly-qualified name of the message type, or the fallback written on enqueue.
    /// </summary>
    public string MessageType { get; set; } = "";
    
    /// <summary>
    /// Camel-case JSON text of the message.
    /// </summary>
    public string Payload { get; set; } = "";
    
    public DateTime CreatedAtUtc { get; set; }
}
