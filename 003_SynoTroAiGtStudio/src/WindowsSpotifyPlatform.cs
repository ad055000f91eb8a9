/*
 * Finds a signed Spotify executable, starts it, records its main window's UI Automation tree as a
 * snapshot, and later acts on one control from that snapshot. Each public method runs on the
 * shared StudioMtaWorker and calls NativeExecution.RequireCurrent between native steps, so a
 * cancelled or stale caller stops before the next step. Resolve builds the installation identity,
 * and launch, inspect and act each resolve again and throw if the result differs from the admitted
 * installation. Effect uses the process id, start time, window handle and runtime ids saved by
 * InspectAsync to find the same control again before it sets a value or invokes it.
 */
using SynoTro.Ai.Gt.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Automation;

namespace SynoTro.Ai.Gt.Studio;
public sealed class WindowsSpotifyPlatform : ISpotifyPlatform
{
    /// <summary>
    /// Copied into every snapshot; clock, when set, supplies the capture time, otherwise
    /// DateTimeOffset.UtcNow is used.
    /// </summary>
    private string locale;
    private Func<DateTimeOffset>? clock;

    /// <summary>
    /// One worker runs all resolve, launch, inspect and effect work for this instance.
    /// </summary>
    private readonly StudioMtaWorker worker = new(null);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint window, ref Guid action, ref TrustData data);
    public WindowsSpotifyPlatform(string locale, Func<DateTimeOffset>? now = null)
    { this.locale = locale; clock = now; }

    /// <summary>
    /// Yields the per-user install path first, then at most eight matching package folders under
    /// WindowsApps. If listing that folder throws an IO or access error, only the first path is
    /// yielded. Existence is checked later, not here.
    /// </summary>
    private static IEnumerable<string> Candidates()
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Spotify", "Spotify.exe");
        var apps = Array.Empty<string>(); try { apps = Directory.GetDirectories(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsApps"), "SpotifyAB.SpotifyMusic_*_x64__zpdnekdrzrea0", SearchOption.TopDirectoryOnly); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        foreach (var app in apps.Take(8)) yield return Path.Combine(app, "Spotify.exe");
    }
    /// <summary>
    /// Returns false when the file is missing or when the file, or any directory from its folder up
    /// to the root, has the reparse-point attribute.
    /// </summary>
    private static bool SafePath(string path)
    {
        if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return false;
        for (var d = new DirectoryInfo(Path.GetDirectoryName(path)!); d is not null; d = d.Parent) if ((d.Attributes & FileAttributes.ReparsePoint) != 0) return false;
        return true;
    }
    /// <summary>
    /// Returns the first candidate that passes, in order: path check, signature check, a signer
    /// subject containing "CN=Spotify AB," or ending in "CN=Spotify AB", product name exactly
    /// "Spotify", and a non-blank version of at most 80 characters. A listed exception skips to the
    /// next candidate, and null means none passed.
    /// </summary>
    private static SpotifyInstallation? Resolve()
    {
        foreach (string candidate in Candidates())
        {
            try
            {
                string full = Path.GetFullPath(candidate); if (!SafePath(full) || !VerifySignature(full)) continue;
                using var cert = X509Certificate.CreateFromSignedFile(full); if (!cert.Subject.Contains("CN=Spotify AB,", StringComparison.Ordinal) && !cert.Subject.EndsWith("CN=Spotify AB", StringComparison.Ordinal)) continue;
                var info = FileVersionInfo.GetVersionInfo(full); if (info.ProductName != "Spotify" || string.IsNullOrWhiteSpace(info.FileVersion) || info.FileVersion.Length > 80) continue;
                using var file = File.OpenRead(full);
                // The SHA-256 of the file contents, as hex, goes into the installation value that
                // later calls compare against a fresh Resolve result.
                return new(full, Convert.ToHexString(SHA256.HashData(file)), info.FileVersion, "Spotify AB");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or System.ComponentModel.Win32Exception) { }
        }
        return null;
    }
    /// <summary>
    /// Checks at most 64 processes named Spotify and keeps those whose main module path equals the
    /// admitted path and that have a main window. It returns a value only when exactly one matches,
    /// so zero or several matches both give null. Processes that exit or deny access are skipped.
    /// </summary>
    private static (int Id, long Started, nint Window)? Window(SpotifyInstallation admitted)
    {
        var live = new List<(int, long, nint)>();
        foreach (var process in Process.GetProcessesByName("Spotify").Take(64))
        {
            using (process) try { if (process.MainModule?.FileName == admitted.Path && process.MainWindowHandle != IntPtr.Zero) live.Add((process.Id, process.StartTime.ToUniversalTime().Ticks, process.MainWindowHandle)); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        return live.Count == 1 ? live[0] : null;
    }
    /// <summary>
    /// The start time is compared as well as the id, so a new process that reuses the same id does
    /// not count as the same window.
    /// </summary>
    private static bool SameWindow(SpotifyInstallation installation, SpotifySnapshot s)
    { var live = Window(installation); return live is not null && live.Value.Id == s.ProcessId && live.Value.Started == s.ProcessStarted && live.Value.Window == (nint)s.WindowHandle; }

    /// <summary>
    /// Currency is checked again after Resolve, so a caller that went stale during the file and
    /// signature work gets no result.
    /// </summary>
    public Task<SpotifyInstallation?> ResolveAsync(Func<bool> current, CancellationToken cancellation) => worker.RunAsync(_ => { NativeExecution.RequireCurrent(current, cancellation); var resolved = Resolve(); NativeExecution.RequireCurrent(current, cancellation); return resolved; }, cancellation);
    public Task LaunchAsync(SpotifyInstallation admitted, Func<bool> current, CancellationToken cancellation) => worker.RunAsync(_ =>
    {
        NativeExecution.RequireCurrent(current, cancellation);
        // Launch starts only a binary that still resolves to the admitted installation.
        if (Resolve() != admitted) throw new InvalidOperationException("spotify_identity_changed");
        NativeExecution.RequireCurrent(current, cancellation);
        // With UseShellExecute off, the executable starts directly, in its own folder as working
        // directory.
        var startInfo = new ProcessStartInfo(admitted.Path) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(admitted.Path)! };
        using var process = Process.Start(startInfo) ?? throw new InvalidOperationException("spotify_launch_failed"); return true;
    }, cancellation);
    public Task<SpotifySnapshot?> InspectAsync(SpotifyInstallation installation, Func<bool> current, CancellationToken cancellation) => worker.RunAsync<SpotifySnapshot?>(work =>
    {
        NativeExecution.RequireCurrent(current, work);
        if (Resolve() != installation) throw new InvalidOperationException("spotify_identity_changed");
        // No single matching window gives a null snapshot, not an exception.
        var window = Window(installation); if (!window.HasValue) return null;
        var root = AutomationElement.FromHandle(window.Value.Window);
        // chars is the running total of names, ids and values across the whole tree, capped at
        // 32768.
        var controls = new List<SpotifyControl>(); var walker = TreeWalker.ControlViewWalker; var modal = false; int chars = 0;
        // Depth-first preorder over the control view that records each element with its parent's
        // runtime id, using "" for the root. It throws past depth 16, at 500 recorded controls, on
        // an oversized string, or on an element from another process. A password element returns
        // before its children are visited, so its whole subtree is left out.
        void Walk(AutomationElement element, int depth, string parent = "")
        {
            NativeExecution.RequireCurrent(current, work);
            if (depth > 16 || controls.Count >= 500) throw new InvalidOperationException("spotify_tree_too_large");
            var info = element.Current; if (info.ProcessId != window.Value.Id) throw new InvalidOperationException("spotify_window_changed");
            if (info.IsPassword) return;
            var raw = WindowsStudioAutomation.SafeName(info.Name ?? ""); var rawId = info.AutomationId ?? ""; var value = "";
            if (raw.Length > 2000 || rawId.Length > 200 || (chars += raw.Length + rawId.Length) > 32768) throw new InvalidOperationException("spotify_tree_too_large");
            if (element.TryGetCurrentPattern(WindowPattern.Pattern, out var windowValue) && ((WindowPattern)windowValue).Current.IsModal) modal = true;
            // A value pattern takes priority, and a range value is formatted in the invariant
            // culture, so 0.5 becomes "0.5" whatever the system locale.
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var v)) value = ((ValuePattern)v).Current.Value ?? "";
            else if (element.TryGetCurrentPattern(RangeValuePattern.Pattern, out var rv)) value = ((RangeValuePattern)rv).Current.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            value = WindowsStudioAutomation.SafeName(value);
            if (value.Length > 2000 || (chars += value.Length) > 32768) throw new InvalidOperationException("spotify_tree_too_large");
            // Trims names, for example "InvokePatternIdentifiers.Pattern" becomes "Invoke", and
            // keeps at most 20.
            var patterns = element.GetSupportedPatterns().Select(p => p.ProgrammaticName.Replace("PatternIdentifiers.Pattern", "")).Take(20).ToArray();
            // The runtime id is joined with dots, for example [42, 1234, 7] becomes "42.1234.7",
            // and Effect finds its target by this exact string.
            var runtimeId = string.Join('.', element.GetRuntimeId()); controls.Add(new(rawId, info.ControlType.ProgrammaticName.Replace("ControlType.", ""), raw, value, info.IsEnabled, info.IsOffscreen, patterns, runtimeId, parent));
            for (var child = walker.GetFirstChild(element); child is not null; child = walker.GetNextSibling(child)) Walk(child, depth + 1, runtimeId);
        }
        Walk(root, 0);
        NativeExecution.RequireCurrent(current, work);
        // Tuple equality checks id, start ticks and handle, so a window that changed during the
        // walk throws instead of producing a snapshot.
        var live = Window(installation);
        if (!Equals(live, window)) throw new InvalidOperationException("spotify_window_changed");
        return new(installation.Identity, installation.Version, locale, window.Value.Id, window.Value.Started, window.Value.Window, root.Current.ClassName, clock?.Invoke() ?? DateTimeOffset.UtcNow, controls.ToArray(), modal);
    }, cancellation);
    /// <summary>
    /// Shared path for SetValueAsync (value not null) and InvokeAsync (null). The tree search
    /// throws on any modal window, any password element or any element from another process, which
    /// is stricter than Walk, where a password element is only skipped.
    /// </summary>
    private Task Effect(SpotifyInstallation installation, SpotifySnapshot snapshot, SpotifyControl expected, string? value, Func<bool> current, CancellationToken cancellation) => worker.RunAsync(work =>
    {
        NativeExecution.RequireCurrent(current, work);
        if (Resolve() != installation || !SameWindow(installation, snapshot)) throw new InvalidOperationException("spotify_identity_changed");
        var root = AutomationElement.FromHandle((nint)snapshot.WindowHandle); var walker = TreeWalker.ControlViewWalker; AutomationElement? target = null; var count = 0;
        void Find(AutomationElement element, int depth)
        {
            NativeExecution.RequireCurrent(current, work);
            // count includes every visited element, while Walk counts only recorded controls.
            if (depth > 16 || ++count > 500) throw new InvalidOperationException("spotify_tree_too_large");
            var info = element.Current; if (info.ProcessId != snapshot.ProcessId || info.IsPassword || (element.TryGetCurrentPattern(WindowPattern.Pattern, out var modalValue) && ((WindowPattern)modalValue).Current.IsModal)) throw new InvalidOperationException("spotify_window_changed");
            if (string.Join('.', element.GetRuntimeId()) == expected.RuntimeId)
            {
                // A second element with the same runtime id throws rather than picking one.
                if (target is not null) throw new InvalidOperationException("spotify_control_ambiguous");
                target = element;
            }
            for (var child = walker.GetFirstChild(element); child is not null; child = walker.GetNextSibling(child)) Find(child, depth + 1);
        }
        Find(root, 0); if (target is null) throw new InvalidOperationException("spotify_control_changed");
        var tinfo = target.Current; if (tinfo.AutomationId != expected.AutomationId || tinfo.ControlType.ProgrammaticName.Replace("ControlType.", "") != expected.ControlType || tinfo.Name != expected.Name || !tinfo.IsEnabled || tinfo.IsOffscreen || tinfo.IsPassword) throw new InvalidOperationException("spotify_control_changed");
        // The window is checked again after the search, just before acting.
        if (!SameWindow(installation, snapshot)) throw new InvalidOperationException("spotify_window_changed");
        NativeExecution.RequireCurrent(current, work);
        // Setting a value needs a writable ValuePattern. Without a value, InvokePattern is tried
        // first, then SelectionItemPattern.Select, and if neither is available it throws.
        if (value is not null)
        {
            if (!target.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) || ((ValuePattern)pattern).Current.IsReadOnly) throw new InvalidOperationException("spotify_value_unavailable");
            NativeExecution.RequireCurrent(current, work);
            ((ValuePattern)pattern).SetValue(value);
        }
        else if (target.TryGetCurrentPattern(InvokePattern.Pattern, out var invokeValue)) { NativeExecution.RequireCurrent(current, work); ((InvokePattern)invokeValue).Invoke(); }
        else if (target.TryGetCurrentPattern(SelectionItemPattern.Pattern, out var selectionValue)) { NativeExecution.RequireCurrent(current, work); ((SelectionItemPattern)selectionValue).Select(); }
        else throw new InvalidOperationException("spotify_invoke_unavailable");
        return true;
    }, cancellation);
    public Task SetValueAsync(SpotifyInstallation installation, SpotifySnapshot snapshot, SpotifyControl control, string value, Func<bool> current, CancellationToken cancellation) => Effect(installation, snapshot, control, value, current, cancellation);
    public Task InvokeAsync(SpotifyInstallation installation, SpotifySnapshot snapshot, SpotifyControl control, Func<bool> current, CancellationToken cancellation) => Effect(installation, snapshot, control, null, current, cancellation);
    /// <summary>
    /// Returns true only when WinVerifyTrust returns 0. The finally block releases the marshalled
    /// path string and the unmanaged block even when the call throws.
    /// </summary>
    private static bool VerifySignature(string path)
    {
        var file = new TrustFile { Size = (uint)Marshal.SizeOf<TrustFile>(), Path = path };
        var ptr = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFile>());
        try
        {
            // fDeleteOld is false because the newly allocated block holds no earlier structure to
            // release.
            Marshal.StructureToPtr(file, ptr, false);
            var data = new TrustData { Size = (uint)Marshal.SizeOf<TrustData>(), Ui = 2, Union = 1, File = ptr, Flags = 0x00001000 };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0;
        }
        finally { Marshal.DestroyStructure<TrustFile>(ptr); Marshal.FreeHGlobal(ptr); }
    }
    /// <summary>
    /// These layouts follow the native field order and each Size field is set from Marshal.SizeOf,
    /// so fields must not be reordered, added or removed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile { public uint Size; [MarshalAs(UnmanagedType.LPWStr)] public string Path; public nint Handle; public nint Subject; }
    private struct TrustData { public uint Size; public nint Policy; public nint Sip; public uint Ui; public uint Revocation; public uint Union; public nint File; public uint State; public nint StateData; public nint Url; public uint Flags; public uint Context; }
}
