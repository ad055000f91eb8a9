/*
 * Drives the studio window through four entry points, each of which first takes a fresh snapshot
 * via Read and then either checks whether a role is present or hands the role to
 * automation.SourceControlAsync. Read finds the admitted window on identityWorker, inspects it,
 * and rejects any snapshot that the observed profile no longer binds under its locale. The current
 * delegate is checked after every await, so a superseded operation stops before it touches the UI
 * again.
 */
using SynoTro.Ai.Gt.Core;

namespace SynoTro.Ai.Gt.Studio;

public sealed class WindowsStudioOutputAdapter : IStudioOutputAdapter
{
    private readonly WindowsStudioPlatform platform;
    private readonly WindowsStudioAutomation automation;
    private readonly StudioInstallation installation;
    private readonly ObservedStudioProfile profile;
    private readonly Func<bool> current;
    private readonly StudioMtaWorker identityWorker;

    public WindowsStudioOutputAdapter(WindowsStudioPlatform platform, WindowsStudioAutomation automation,
        StudioInstallation installation, ObservedStudioProfile profile, Func<bool> current,
        StudioMtaWorker identityWorker)
    {
        this.platform = platform;
        this.automation = automation;
        this.installation = installation;
        this.profile = profile;
        this.current = current;
        this.identityWorker = identityWorker;
    }

    /// <summary>
    /// Checks current and cancellation before and after each await, because the window lookup and
    /// the inspection may both take time. A null window from platform.Window means the installation
    /// no longer matches, or there were zero or several matching main windows.
    /// </summary>
    private async Task<StudioSnapshot> Read(CancellationToken cancellation)
    {
        NativeExecution.RequireCurrent(current, cancellation);
        var window = await identityWorker.RunAsync(
            _ => platform.Window(installation), cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        if (window == null)
        {
            throw new InvalidOperationException("source_window_unavailable");
        }
        var snapshot = await automation.InspectAsync(installation, window.Value, cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        // A snapshot that the profile does not bind under its locale is refused rather than used,
        // so the later role lookups never run against it.
        if (!profile.Bound(snapshot, profile.Locale))
        {
            throw new InvalidOperationException("source_window_changed");
        }
        return snapshot;
    }

    public async Task<bool> ObserveAsync(StudioRole role, CancellationToken cancellation)
    {
        var snapshot = await Read(cancellation);
        // A role counts as observed when profile.Resolve finds it in the snapshot at the current
        // UTC time; nothing is clicked or typed.
        return profile.Resolve(role, snapshot, DateTimeOffset.UtcNow) != null;
    }

    public async Task InvokeAsync(StudioRole role, CancellationToken cancellation)
    {
        // Only these six roles are accepted here, and they are passed on with a null value; the
        // allow-list is checked before any window is read.
        if (role is not (StudioRole.OpenStudio or StudioRole.OpenCaptures or StudioRole.GameAudio
            or StudioRole.Authorize or StudioRole.StartSource or StudioRole.Close))
        {
            throw new InvalidOperationException("invalid_source_action");
        }
        var snapshot = await Read(cancellation);
        await automation.SourceControlAsync(installation, snapshot, profile, role, null, current,
            cancellation);
    }

    public async Task<bool> FillAsync(StudioRole role, string value, CancellationToken cancellation)
    {
        // Only the two value-bearing roles are allowed, and the boolean from SourceControlAsync is
        // returned unchanged.
        if (role is not (StudioRole.AuthorizationCode or StudioRole.SourceValue))
        {
            throw new InvalidOperationException("invalid_source_action");
        }
        var snapshot = await Read(cancellation);
        return await automation.SourceControlAsync(installation, snapshot, profile, role, value,
            current, cancellation);
    }

    /// <summary>
    /// Checks the source URL field against url with readOnly set, so nothing is typed.
    /// </summary>
    public async Task<bool> MatchesAsync(string url, CancellationToken cancellation)
    {
        var snapshot = await Read(cancellation);
        return await automation.SourceControlAsync(installation, snapshot, profile,
            StudioRole.SourceValue, url, current, cancellation, readOnly: true);
    }
}
