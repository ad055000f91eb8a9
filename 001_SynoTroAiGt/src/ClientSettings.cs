using System.Globalization;
using System.IO;
using System.Text.Json;

namespace SynoTro.Ai.Gt;

internal sealed class GateSettings
{
    public string AccountId { get; set; } = "";
    public Guid DeviceId { get; set; } = Guid.NewGuid();
    public Guid SessionId { get; set; }
}

/// <summary>The program's settings, kept as JSON under ApplicationData/SynoTroAiGt.</summary>
internal sealed class ClientSettings
{
    public GateSettings Gate { get; set; } = new();
    public string DeviceSecret { get; set; } = "";
    public string Locale { get; set; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
    public string? StudioQualificationRecord { get; set; }
    public string? StudioProfileIdentity { get; set; }

    public static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SynoTroAiGt");
    private static string File => Path.Combine(Folder, "settings.json");

    /// <summary>Missing or unreadable settings start afresh, as on a new PC.</summary>
    public static ClientSettings Load()
    {
        try { return JsonSerializer.Deserialize<ClientSettings>(System.IO.File.ReadAllText(File)) ?? new(); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return new(); }
    }

    public void Save()
    {
        Directory.CreateDirectory(Folder);
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}

/// <summary>The epoch, revision and lease that the service last granted this PC's connection.</summary>
internal sealed class LiveGate
{
    private DateTimeOffset leaseUntil;
    public long Epoch { get; private set; }
    public long Revision { get; private set; }

    public bool HasLease(DateTimeOffset now) => now < leaseUntil;

    public void Apply(long epoch, long revision, DateTimeOffset leaseUntil)
    {
        Epoch = epoch;
        Revision = revision;
        this.leaseUntil = leaseUntil;
    }

    public void Disconnect() => leaseUntil = default;
}

internal sealed class Clock
{
    public DateTimeOffset Now => DateTimeOffset.UtcNow;
}
