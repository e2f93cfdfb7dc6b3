/*
 * Carries a table row as a JSON key, optional JSON data and hashes.
 */
using System.Text.Json;

namespace CloudServer.Desktop;

public sealed record ReplicaRow(string Table, JsonElement Key, JsonElement? Data, string? BeforeHash, string? Hash);
