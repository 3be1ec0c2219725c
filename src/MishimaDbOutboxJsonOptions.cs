using System.Text.Json;

namespace Velreza.Outbox.MishimaDb;

/// <summary>
/// Shares one <see cref="JsonSerializerOptions"/> instance across write-path serialization so configuration stays consistent.
/// </summary>
internal static class MishimaDbOutboxJsonOptions
{
    /// <summary>
    /// Shared because JsonSerializerOptions caches type metadata per instance; one compact
    /// camelCase setting for every payload.
    /// </summary>
    internal static JsonSerializerOptions Instance { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false
    };
}
