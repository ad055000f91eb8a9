using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SynoTro.Ai.Gt.Core;

public sealed record PcResult(string Source, DateTimeOffset ObservedAt, object? Data)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>Throws when the payload cannot be serialized.</summary>
    public string Serialize() => JsonSerializer.Serialize(this, Json);
    public static string HashText(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}

public sealed record PcAction(string Action, string? Operation, string? IncidentId, string? Text, string? Title,
    string? Artist, string? Playlist, string? Section, double? Volume, string? Locale, bool? Enabled, string? Url,
    string? Role)
{
    private static readonly string[] Strings = ["operation", "incidentId", "text", "title", "artist", "playlist", "section", "locale", "url", "role"];

    /// <summary>
    /// Accepts an object whose "action" is 1–64 characters of a–z or '_' and whose other properties
    /// are PcAction fields of their own type (or null); any other payload is refused.
    /// </summary>
    public static bool TryParse(JsonElement payload, out PcAction action)
    {
        action = null!;
        if (payload.ValueKind != JsonValueKind.Object) return false;
        foreach (var property in payload.EnumerateObject())
        {
            var kind = property.Value.ValueKind;
            var valid = property.Name switch
            {
                "action" => kind == JsonValueKind.String,
                "volume" => kind is JsonValueKind.Number or JsonValueKind.Null,
                "enabled" => kind is JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null,
                _ => Strings.Contains(property.Name) && kind is JsonValueKind.String or JsonValueKind.Null
            };
            if (!valid) return false;
        }
        string? Text(string name) => payload.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        var name = Text("action");
        if (name is null || !Regex.IsMatch(name, "^[a-z_]{1,64}$")) return false;
        double? volume = payload.TryGetProperty("volume", out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
        bool? enabled = payload.TryGetProperty("enabled", out var e) && e.ValueKind != JsonValueKind.Null ? e.GetBoolean() : null;
        action = new PcAction(name, Text("operation"), Text("incidentId"), Text("text"), Text("title"), Text("artist"),
            Text("playlist"), Text("section"), volume, Text("locale"), enabled, Text("url"), Text("role"));
        return true;
    }
}

public sealed record Command(string CommandId, string AccountId, Guid SessionId, long ExecutorEpoch, long Revision,
    DateTimeOffset ExpiresAt, JsonElement? Payload);

/// <summary>At most eight commands run at once, each id once, each with its own cancellation.</summary>
public sealed class PcOperationRegistry
{
    public sealed record Entry(Command Command, CancellationTokenSource Cancellation);

    private readonly Dictionary<string, Entry> running = new(StringComparer.Ordinal);

    public Entry? Begin(Command command, CancellationToken lifetime)
    {
        lock (running)
        {
            if (running.Count >= 8 || running.ContainsKey(command.CommandId)) return null;
            var entry = new Entry(command, CancellationTokenSource.CreateLinkedTokenSource(lifetime));
            running.Add(command.CommandId, entry);
            return entry;
        }
    }

    public bool Cancel(string id)
    {
        lock (running)
        {
            if (!running.TryGetValue(id, out var entry)) return false;
            entry.Cancellation.Cancel();
            return true;
        }
    }

    public void CancelAll()
    {
        lock (running) foreach (var entry in running.Values) entry.Cancellation.Cancel();
    }

    public void End(string id)
    {
        lock (running)
        {
            if (running.TryGetValue(id, out var entry)) { running.Remove(id); entry.Cancellation.Dispose(); }
        }
    }
}

public static class Liveness
{
    /// <summary>
    /// A command navigation, when given, must equal the page's; an unknown page navigation then
    /// fails.
    /// </summary>
    public static bool Active(bool accepted, long liveGeneration, long commandGeneration, bool cancelled, bool? page,
        long? atmoNavigation, long? commandNavigation) =>
        accepted && liveGeneration == commandGeneration && !cancelled && page != false
        && (commandNavigation is null || commandNavigation == atmoNavigation);
}

public static class GuardedWriter
{
    /// <summary>The guard is read under the gate, so no write follows a change that it would see.</summary>
    public static async Task<bool> SendAsync(SemaphoreSlim gate, Func<bool> guard, Func<Task> write, CancellationToken cancellation)
    {
        await gate.WaitAsync(cancellation);
        try
        {
            if (!guard()) return false;
            await write();
            return true;
        }
        finally { gate.Release(); }
    }
}

public interface IPcTelemetryProvider
{
    RawTelemetry Capture(CancellationToken cancellation);
}
