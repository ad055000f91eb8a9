using System.Globalization;

namespace SynoTro.Ai.Gt.Core;

public enum SpotifyRole { Login, PlayPause, Next, Previous, Title, Artist, Playlist, Progress, Search }

/// <summary>One step down from a parent: the Index-th child of that control type.</summary>
public sealed record SpotifyPath(string ControlType, int Index);
public sealed record SpotifyControl(string AutomationId, string ControlType, string Name, string Value, bool Enabled,
    bool Offscreen, string[] Patterns, string RuntimeId, string ParentRuntimeId);
public sealed record SpotifySnapshot(string Identity, string Version, string Locale, int ProcessId, long ProcessStarted,
    long WindowHandle, string ClassName, DateTimeOffset ObservedAt, SpotifyControl[] Controls, bool HasModal);
public sealed record SpotifyInstallation(string Path, string Identity, string Version, string Publisher);

public interface ISpotifyPlatform
{
    Task<SpotifyInstallation?> ResolveAsync(Func<bool> current, CancellationToken cancellation);
    Task LaunchAsync(SpotifyInstallation admitted, Func<bool> current, CancellationToken cancellation);
    Task<SpotifySnapshot?> InspectAsync(SpotifyInstallation installation, Func<bool> current, CancellationToken cancellation);
    Task SetValueAsync(SpotifyInstallation installation, SpotifySnapshot snapshot, SpotifyControl control, string value, Func<bool> current, CancellationToken cancellation);
    Task InvokeAsync(SpotifyInstallation installation, SpotifySnapshot snapshot, SpotifyControl control, Func<bool> current, CancellationToken cancellation);
}

public sealed record SpotifyProfile(string Identity, string Version, string Locale, SpotifyBinding[] Bindings, DateTimeOffset ObservedAt)
{
    private static readonly TimeSpan MaximumAge = TimeSpan.FromHours(12);

    /// <summary>
    /// The control with the bound runtime id and type; runtime ids change when the app restarts, so
    /// the relative path from the root is the fallback.
    /// </summary>
    public SpotifyControl? Resolve(SpotifyRole role, SpotifySnapshot snapshot)
    {
        var binding = Bindings.FirstOrDefault(b => b.Role == role);
        if (binding is null) return null;
        var direct = snapshot.Controls.FirstOrDefault(c => c.RuntimeId == binding.RuntimeId && c.ControlType == binding.ControlType);
        if (direct is not null || binding.Relative is null) return direct;
        var control = snapshot.Controls.FirstOrDefault(c => c.ParentRuntimeId.Length == 0);
        foreach (var step in binding.Relative)
        {
            if (control is null) return null;
            var parent = control.RuntimeId;
            control = snapshot.Controls.Where(c => c.ParentRuntimeId == parent && c.ControlType == step.ControlType)
                .ElementAtOrDefault(step.Index);
        }
        return control;
    }

    public bool Bound(SpotifySnapshot snapshot, DateTimeOffset now) =>
        snapshot.Identity == Identity && snapshot.Version == Version && snapshot.Locale == Locale
        && now - ObservedAt <= MaximumAge && Bindings.All(b => Resolve(b.Role, snapshot) is not null);

    public SpotifyObservation Observe(SpotifySnapshot snapshot, DateTimeOffset now)
    {
        string Text(SpotifyRole role) => SpotifyText.Read(Resolve(role, snapshot)) ?? "";
        var multiplier = Bindings.FirstOrDefault(b => b.Role == SpotifyRole.Progress)?.ProgressMultiplier ?? 1;
        int? progress = double.TryParse(Resolve(SpotifyRole.Progress, snapshot)?.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            && value >= 0 && value * multiplier <= int.MaxValue ? (int)(value * multiplier) : null;
        return new SpotifyObservation(true, snapshot.Version, Bound(snapshot, now), Text(SpotifyRole.Login),
            Resolve(SpotifyRole.PlayPause, snapshot)?.Name ?? "", Text(SpotifyRole.Title), Text(SpotifyRole.Artist),
            Text(SpotifyRole.Playlist), progress);
    }
}

/// <summary>Builds a Spotify profile one role at a time from the controls a person selects.</summary>
public sealed class SpotifyQualificationSession(SpotifyProfile? start)
{
    private SpotifyProfile? profile = start;

    public SpotifyProfile Observe(SpotifySnapshot snapshot, int index, SpotifyRole role, bool attested, DateTimeOffset now, int progressMultiplier)
    {
        if (index < 0 || index >= snapshot.Controls.Length) throw new InvalidOperationException("selection_changed");
        // Roles that act on Spotify need the person's explicit attestation.
        if (role is SpotifyRole.PlayPause or SpotifyRole.Next or SpotifyRole.Previous or SpotifyRole.Search && !attested)
            throw new InvalidOperationException("attestation_required");
        var control = snapshot.Controls[index];
        var pattern = role switch
        {
            SpotifyRole.Search => "Value",
            SpotifyRole.PlayPause or SpotifyRole.Next or SpotifyRole.Previous => "Invoke",
            _ => ""
        };
        var binding = new SpotifyBinding(role, control.RuntimeId, control.ParentRuntimeId, control.AutomationId,
            control.ControlType, control.Name, pattern, PathTo(control, snapshot),
            role == SpotifyRole.Progress ? progressMultiplier : 1);
        var earlier = profile is not null && profile.Identity == snapshot.Identity && profile.Version == snapshot.Version
            && profile.Locale == snapshot.Locale ? profile.Bindings.Where(b => b.Role != role) : [];
        profile = new SpotifyProfile(snapshot.Identity, snapshot.Version, snapshot.Locale, [.. earlier, binding], now);
        return profile;
    }

    private static SpotifyPath[]? PathTo(SpotifyControl control, SpotifySnapshot snapshot)
    {
        var steps = new List<SpotifyPath>();
        for (var current = control; current.ParentRuntimeId.Length > 0;)
        {
            var parent = snapshot.Controls.FirstOrDefault(c => c.RuntimeId == current.ParentRuntimeId);
            if (parent is null) return null;
            var siblings = snapshot.Controls.Where(c => c.ParentRuntimeId == parent.RuntimeId && c.ControlType == current.ControlType).ToList();
            steps.Insert(0, new SpotifyPath(current.ControlType, siblings.IndexOf(current)));
            current = parent;
        }
        return [.. steps];
    }
}

/// <summary>
/// Runs one spotify_control operation and reports it completed only when a fresh inspection shows
/// its effect.
/// </summary>
public sealed class SpotifyExecutor(ISpotifyPlatform platform, SpotifyProfile profile, Func<DateTimeOffset> now)
{
    private static readonly SpotifyObservation Absent = new(false, "", false, "", "", "", "", "", null);

    public async Task<SpotifyExecution> ExecuteAsync(PcAction action, Func<bool> current, CancellationToken cancellation)
    {
        var operation = action.Operation ?? "";
        SpotifyExecution Result(SpotifyObservation observation, bool confirmed, string reason) =>
            new(confirmed ? "completed" : "unknown", new PcResult("local_spotify_uia", now(),
                new SpotifyResultData(action.Action, operation, observation, confirmed, reason)));
        if (operation is not ("observe" or "launch" or "play" or "pause" or "next" or "previous" or "search"))
            return Result(Absent, false, "unsupported_operation");
        // Texts are checked on the way in: the search text, and what the person expects to see after.
        if (operation == "search" && !SpotifyText.Valid(action.Text)
            || new[] { action.Title, action.Artist, action.Playlist }.Any(t => t is not null && !SpotifyText.Valid(t)))
            return Result(Absent, false, "invalid_text");
        NativeExecution.RequireCurrent(current, cancellation);
        var installation = await platform.ResolveAsync(current, cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        if (installation is null) return Result(Absent, false, "spotify_not_installed");
        if (operation == "launch")
        {
            await platform.LaunchAsync(installation, current, cancellation);
            NativeExecution.RequireCurrent(current, cancellation);
        }
        var snapshot = await platform.InspectAsync(installation, current, cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        if (snapshot is null) return Result(Absent with { Installed = true, Version = installation.Version }, false, "spotify_window_missing");
        var before = profile.Observe(snapshot, now());
        if (!profile.Bound(snapshot, now())) return Result(before, false, "not_qualified");
        if (operation is "observe" or "launch") return Result(before, Expected(before), Expected(before) ? "confirmed" : "unconfirmed");
        var role = operation switch
        {
            "search" => SpotifyRole.Search,
            "next" => SpotifyRole.Next,
            "previous" => SpotifyRole.Previous,
            _ => SpotifyRole.PlayPause
        };
        var control = profile.Resolve(role, snapshot);
        if (control is null || !control.Enabled || control.Offscreen) return Result(before, false, "control_unavailable");
        if (operation == "search") await platform.SetValueAsync(installation, snapshot, control, action.Text!, current, cancellation);
        else await platform.InvokeAsync(installation, snapshot, control, current, cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        var later = await platform.InspectAsync(installation, current, cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        if (later is null) return Result(before, false, "spotify_window_missing");
        var after = profile.Observe(later, now());
        var effect = operation switch
        {
            "search" => SpotifyText.Same(SpotifyText.Read(profile.Resolve(SpotifyRole.Search, later)), action.Text),
            "next" or "previous" => after.Title != before.Title,
            _ => after.State != before.State
        };
        var confirmed = effect && Expected(after);
        return Result(after, confirmed, confirmed ? "confirmed" : "unconfirmed");

        bool Expected(SpotifyObservation seen) =>
            (action.Title is null || SpotifyText.Same(action.Title, seen.Title))
            && (action.Artist is null || SpotifyText.Same(action.Artist, seen.Artist))
            && (action.Playlist is null || SpotifyText.Same(action.Playlist, seen.Playlist));
    }
}
