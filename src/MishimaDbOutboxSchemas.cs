/*
 * Builds the single descriptor for outbox rows: four fields whose ordinal constants fix the cell
 * order that MishimaDbOutbox.EnqueueAsync writes.
 */
using System.Collections.Immutable;
using MishimaDb;
using MishimaWire;

namespace Velreza.Outbox.MishimaDb;

/// <summary>
/// Centralizes the fixed outbox <see cref="MishimaTypeDescriptor"/> shape so field ordinals are defined in one place.
/// </summary>
internal static class MishimaDbOutboxSchemas
{
    internal const string OutboxLogicalTypeName = "OutboxMessage";

    /// <summary>
    /// Ordinals 0 through 3 line up one-to-one with the cells built per message; changing one
    /// without the cell order would misplace values.
    /// </summary>
    internal const ushort IdFieldOrdinal = 0;
    
    internal const ushort MessageTypeFieldOrdinal = 1;
    
    internal const ushort PayloadFieldOrdinal = 2;
    
    internal const ushort CreatedAtUtcFieldOrdinal = 3;

    internal static MishimaTypeDescriptor CreateOutboxMessageType()
    {
        // Only Id carries a key flag, which is why each message gets a fresh GUID token.
        ImmutableArray<MishimaFieldDescriptor> fields = ImmutableArray.Create(
            new MishimaFieldDescriptor(
                "Id",
                MishimaWireType.Utf8String,
                MishimaFieldFlags.StrongPrimaryKey,
                IdFieldOrdinal),
            new MishimaFieldDescriptor("MessageType", MishimaWireType.Utf8String, MishimaFieldFlags.None, MessageTypeFieldOrdinal),
            new MishimaFieldDescriptor("Payload", MishimaWireType.Utf8String, MishimaFieldFlags.None, PayloadFieldOrdinal),
            new MishimaFieldDescriptor("CreatedAtUtc", MishimaWireType.DateTime, MishimaFieldFlags.None, CreatedAtUtcFieldOrdinal));

        // Declares no indexes, and always uses the constant name rather than any custom container
        // key given to the outbox.
        return new MishimaTypeDescriptor(OutboxLogicalTypeName, 1, fields, ImmutableArray<MishimaIndexDescriptor>.Empty, false);
    }
}
