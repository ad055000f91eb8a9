namespace SynoTro.Ai.Gt.Core;

/// <summary>
/// Order matters: every role from SourcePointer on is a source control (see SourceControlAsync).
/// </summary>
public enum StudioRole { GoLive, EndLive, Incident, AppealText, SourcePointer, SourceKind, SourceValue, SourceStatus,
    OpenStudio, OpenCaptures, GameAudio, Authorize, AuthorizationCode, StartSource, Close }

public sealed record StudioSelector(string AutomationId, string ControlType, string Name, string Pattern);
public sealed record StudioControl(string AutomationId, string ControlType, string Name, bool Enabled, bool Offscreen,
    string[] Patterns, string RuntimeId, string ParentRuntimeId, double Left, double Top, double Width, double Height);
public sealed record StudioSnapshot(string Identity, string Version, int ProcessId, long WindowHandle,
    DateTimeOffset ObservedAt, StudioControl[] Controls, long ProcessStarted, string ClassName, bool HasModal);
public sealed record ObservedStudioControl(StudioRole Role, StudioSelector Selector, bool Attested, DateTimeOffset ObservedAt);
public sealed record StudioReceipt(string Identity, string Version, string Locale, DateTimeOffset QualifiedAt, StudioRole[] Roles);

public sealed record ObservedStudioProfile(string Identity, string Version, string Locale, ObservedStudioControl[] Controls)
{
    private static readonly TimeSpan MaximumAge = TimeSpan.FromHours(12);

    public bool Bound(StudioSnapshot snapshot, string locale) =>
        Same(snapshot) && Locale == locale && Controls.All(c => Matches(c.Selector, snapshot).Length == 1);

    /// <summary>
    /// The role's control only while its selector still picks exactly one enabled, visible control
    /// and the role was observed at most 12 hours ago.
    /// </summary>
    public StudioControl? Resolve(StudioRole role, StudioSnapshot snapshot, DateTimeOffset now)
    {
        var observed = Controls.FirstOrDefault(c => c.Role == role);
        if (observed is null || !Same(snapshot) || now - observed.ObservedAt > MaximumAge) return null;
        var matches = Matches(observed.Selector, snapshot);
        return matches is [{ Enabled: true, Offscreen: false } control] ? control : null;
    }

    /// <summary>Only attested LIVE start and stop controls make a live profile.</summary>
    public ObservedStudioProfile? LiveProfile()
    {
        var live = Controls.Where(c => c.Role is StudioRole.GoLive or StudioRole.EndLive && c.Attested).ToArray();
        return live.Select(c => c.Role).Distinct().Count() == 2 ? this with { Controls = live } : null;
    }

    private bool Same(StudioSnapshot snapshot) => snapshot.Identity == Identity && snapshot.Version == Version;

    private static StudioControl[] Matches(StudioSelector selector, StudioSnapshot snapshot) =>
        snapshot.Controls.Where(c => c.AutomationId == selector.AutomationId && c.ControlType == selector.ControlType
            && c.Name == selector.Name && (selector.Pattern.Length == 0 || c.Patterns.Contains(selector.Pattern))).ToArray();
}

/// <summary>Builds an observed profile one role at a time from the controls a person selects.</summary>
public sealed class StudioQualificationSession(ObservedStudioProfile? start)
{
    private ObservedStudioProfile? profile = start;

    public ObservedStudioProfile Observe(StudioSnapshot snapshot, string locale, int index, StudioRole role, bool attested, DateTimeOffset now)
    {
        if (index < 0 || index >= snapshot.Controls.Length) throw new InvalidOperationException("selection_changed");
        var control = snapshot.Controls[index];
        string[] wanted = role switch
        {
            StudioRole.AppealText or StudioRole.SourceKind or StudioRole.SourceValue or StudioRole.AuthorizationCode => ["Value"],
            StudioRole.SourcePointer => ["SelectionItem", "Invoke"],
            StudioRole.Incident or StudioRole.SourceStatus => [""],
            _ => ["Invoke"]
        };
        var pattern = wanted.FirstOrDefault(p => p.Length == 0 || control.Patterns.Contains(p))
            ?? throw new InvalidOperationException("pattern_unavailable");
        var earlier = profile is not null && profile.Identity == snapshot.Identity && profile.Version == snapshot.Version
            && profile.Locale == locale ? profile.Controls.Where(c => c.Role != role) : [];
        var selector = new StudioSelector(control.AutomationId, control.ControlType, control.Name, pattern);
        profile = new ObservedStudioProfile(snapshot.Identity, snapshot.Version, locale,
            [.. earlier, new ObservedStudioControl(role, selector, attested, now)]);
        return profile;
    }
}

public static class StudioCalibration
{
    /// <summary>A receipt only when every role of the live profile resolves in this snapshot.</summary>
    public static StudioReceipt? Qualify(ObservedStudioProfile live, StudioSnapshot snapshot, string locale, DateTimeOffset now) =>
        live.Locale == locale && live.Controls.All(c => live.Resolve(c.Role, snapshot, now) is not null)
            ? new StudioReceipt(live.Identity, live.Version, locale, now, live.Controls.Select(c => c.Role).ToArray())
            : null;
}

public interface IStudioOutputAdapter
{
    Task<bool> ObserveAsync(StudioRole role, CancellationToken cancellation);
    Task InvokeAsync(StudioRole role, CancellationToken cancellation);
    Task<bool> FillAsync(StudioRole role, string value, CancellationToken cancellation);
    Task<bool> MatchesAsync(string url, CancellationToken cancellation);
}
