using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SynoTro.Ai.Gt.Core;
using SynoTro.Ai.Gt.Studio;

namespace SynoTro.Ai.Gt;

/// <summary>The Studio wizard, the Studio commands, the log watcher and the output source.</summary>
internal sealed partial class MainForm
{
    private WindowsStudioPlatform? studioPlatform;
    private StudioInstallation? studioInstallation;
    private readonly WindowsStudioAutomation studioAutomation = new();
    private readonly StudioMtaWorker platformWorker = new("platform");
    private ObservedStudioProfile? observedProfile;
    private StudioReceipt? studioReceipt;
    private bool watcherEnabled;
    private string? editorIncidentId;
    private IncidentEvidenceStore? evidenceStore;
    private string? watchedLog;
    private long watchedOffset;
    private StudioQualificationScope? studioWizard;

    private static string StudioLogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TikTok LIVE Studio", "logs");

    private sealed partial class StudioQualificationScope
    {
        public MainForm owner = null!;
        public Form dialog = null!;
        public long generation;
        public StudioSnapshot? visible;
        public StudioQualificationSession builder = null!;
        public CheckBox watch = null!, attestation = null!;
        public Button inspect = null!, select = null!;
        public ListBox list = null!, incidentList = null!;
        public ComboBox role = null!;
        public Label status = null!;

        internal bool Current() => !dialog.IsDisposed && generation == owner.liveGeneration && !owner.nativeLifetime.IsCancellationRequested;
    }

    private void ShowStudioWizard()
    {
        if (studioWizard is { dialog.IsDisposed: false } open) { open.dialog.Activate(); return; }
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        var scope = studioWizard = new StudioQualificationScope
        {
            owner = this,
            dialog = new Form { Text = L("wizard"), Width = 760, Height = 720 },
            generation = liveGeneration,
            builder = new StudioQualificationSession(observedProfile),
            watch = new CheckBox { Text = L("logsOptIn"), AutoSize = true, Checked = watcherEnabled },
            attestation = new CheckBox { Text = L("nativeOptIn"), AutoSize = true },
            inspect = new Button { Text = L("inspect"), AutoSize = true },
            select = new Button { Text = L("select"), AutoSize = true, Enabled = false },
            list = new ListBox { Width = 720, Height = 240, HorizontalScrollbar = true },
            incidentList = new ListBox { Width = 720, Height = 80 },
            role = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 },
            status = new Label { Width = 720, Height = 60 }
        };
        var verify = new Button { Text = L("verify"), AutoSize = true };
        foreach (var value in Enum.GetValues(typeof(StudioRole))) scope.role.Items.Add(value);
        scope.incidentList.Items.AddRange(evidenceStore?.Incidents.Select(i => (object)i.Id).ToArray() ?? []);
        scope.watch.CheckedChanged += scope.ToggleStudioWatch;
        scope.inspect.Click += scope.InspectStudio;
        scope.select.Click += scope.SelectStudio;
        verify.Click += async (_, _) =>
        {
            verify.Enabled = false;
            try
            {
                var resolved = await ResolveStudioInstallationAsync(scope.Current, lifetime.Token);
                scope.status.Text = resolved is null ? L("identityMissing") : $"{resolved.Publisher} · {resolved.Version}";
            }
            catch (OperationCanceledException) { }
            finally { if (!verify.IsDisposed) verify.Enabled = true; }
        };
        layout.Controls.AddRange([new Label { Text = L("guarded"), Width = 720, Height = 48 }, scope.watch, verify, scope.inspect,
            new Label { Text = L("inspection"), AutoSize = true }, scope.list, scope.role, scope.incidentList, scope.attestation,
            scope.select, scope.status]);
        scope.dialog.Controls.Add(layout);
        scope.dialog.FormClosed += (_, _) => scope.dialog.Dispose();
        scope.dialog.Show(this);
    }

    private async Task<StudioSnapshot?> InspectQualifiedWindowAsync(Func<bool> current, CancellationToken cancellation)
    {
        if (studioPlatform is not { } platform || studioInstallation is not { } installation) return null;
        var window = await platformWorker.RunAsync(_ => platform.Window(installation), cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        return window is null ? null : await studioAutomation.InspectAsync(installation, window.Value, cancellation);
    }

    private async Task<StudioInstallation?> ResolveStudioInstallationAsync(Func<bool> current, CancellationToken cancellation)
    {
        var platform = studioPlatform ??= new WindowsStudioPlatform();
        var resolved = await platformWorker.RunAsync(_ => platform.Resolve(), cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        return studioInstallation = resolved;
    }

    /// <summary>studio_inspect: what the window shows, and whether the asked role resolves in it.</summary>
    private async Task<(string, PcResult?)> InspectPcStudioAsync(PcAction action, Func<bool> current, CancellationToken cancellation)
    {
        if (await ResolveStudioInstallationAsync(current, cancellation) is null) return ("unknown", UnknownResult(action));
        var snapshot = await InspectQualifiedWindowAsync(current, cancellation);
        if (snapshot is null) return ("unknown", new PcResult("local_studio_uia", clock.Now, new { action.Action, Reason = "studio_window_missing" }));
        bool? resolves = Enum.TryParse<StudioRole>(action.Role, out var role)
            ? observedProfile?.Resolve(role, snapshot, clock.Now) is not null : null;
        return ("completed", new PcResult("local_studio_uia", clock.Now, new
        {
            action.Action, snapshot.Version, Controls = snapshot.Controls.Length, snapshot.HasModal,
            Qualified = studioReceipt is not null, action.Role, Resolves = resolves
        }));
    }

    /// <summary>Turns the bounded log watcher on (the Studio log folder must exist) or off.</summary>
    private Task<(string, PcResult?)> ExecuteStudioWatchAsync(PcAction action, Func<bool> current, CancellationToken cancellation)
    {
        NativeExecution.RequireCurrent(current, cancellation);
        var enable = action.Enabled == true;
        if (enable && !Directory.Exists(StudioLogFolder))
            return Task.FromResult<(string, PcResult?)>(("unknown", new PcResult("local_studio_logs", clock.Now, new { action.Action, Enabled = false, Reason = "log_folder_missing" })));
        if (enable != watcherEnabled) { watchedLog = null; watchedOffset = 0; }
        watcherEnabled = enable;
        nextCapabilities = default;
        if (enable) WatchStudioLog();
        return Task.FromResult<(string, PcResult?)>(("completed", new PcResult("local_studio_logs", clock.Now, new { action.Action, Enabled = enable })));
    }

    private static readonly Regex IncidentLine = new(@"violat|\bban(ned)?\b|suspen", RegexOptions.IgnoreCase);

    /// <summary>
    /// Reads at most 64 KiB of new whole lines of the newest Studio log and records each line that
    /// names a violation, a ban or a suspension as an incident.
    /// </summary>
    private void WatchStudioLog()
    {
        try
        {
            var newest = new DirectoryInfo(StudioLogFolder).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
            if (newest is null) return;
            if (newest.FullName != watchedLog || newest.Length < watchedOffset) { watchedLog = newest.FullName; watchedOffset = 0; }
            using var file = new FileStream(newest.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            file.Position = watchedOffset;
            var buffer = new byte[64 * 1024];
            var count = file.Read(buffer, 0, buffer.Length);
            var end = Array.LastIndexOf(buffer, (byte)'\n', Math.Max(count - 1, 0), count);
            if (end < 0) return;
            var start = watchedOffset;
            watchedOffset += end + 1;
            foreach (var line in Encoding.UTF8.GetString(buffer, 0, end).Split('\n'))
            {
                if (!IncidentLine.IsMatch(line)) continue;
                var summary = line.Trim();
                var incident = new StudioIncident("inc_" + PcResult.HashText(newest.FullName + start + summary)[..16], "local_studio_logs",
                    clock.Now, summary[..Math.Min(summary.Length, 300)]);
                if (evidenceStore?.Record(incident) == true && studioWizard is { dialog.IsDisposed: false } wizard)
                    wizard.incidentList.Items.Add(incident.Id);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>An editable draft of the appeal for the person to read and send themselves.</summary>
    private void ShowEditableDraft(StudioIncident incident, string draft, CancellationToken cancellation)
    {
        var dialog = new Form { Text = incident.Id, Width = 640, Height = 420 };
        var text = new TextBox { Multiline = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Vertical, Text = draft };
        dialog.Controls.Add(text);
        var registration = cancellation.Register(() => CloseDialogOnUi(dialog));
        dialog.FormClosed += (_, _) => { registration.Dispose(); dialog.Dispose(); };
        dialog.Show(this);
    }

    /// <summary>appeal_fill: writes the appeal text into Studio's editor for the incident chosen in the wizard.</summary>
    private async Task<(string, PcResult?)> FillPcAppealAsync(PcAction action, Func<bool> current, CancellationToken cancellation)
    {
        if (action.IncidentId is null || action.IncidentId != editorIncidentId || evidenceStore?.Find(action.IncidentId) is not { } incident
            || observedProfile is not { } profile)
            return ("unknown", new PcResult("local_studio_uia", clock.Now, new { action.Action, action.IncidentId, Reason = "incident_not_selected" }));
        var text = action.Text ?? IncidentEvidenceStore.Draft(incident, settings.Locale) ?? "";
        if (await ResolveStudioInstallationAsync(current, cancellation) is not { } installation) return ("unknown", UnknownResult(action));
        var snapshot = await InspectQualifiedWindowAsync(current, cancellation) ?? throw new InvalidOperationException("studio_window_missing");
        var hash = await studioAutomation.FillAppealAsync(installation, snapshot, profile, text, current, cancellation);
        return ("completed", new PcResult("local_studio_uia", clock.Now, new { action.Action, action.IncidentId, TextSha256 = hash, Submitted = false }));
    }

    /// <summary>
    /// studio_control: each operation is confirmed by the person under a lease on the command;
    /// returns the control acted on, or null when declined.
    /// </summary>
    private async Task<string?> ConfirmPcStudioAsync(Command command, PcAction action, Func<bool> current, CancellationToken cancellation)
    {
        var question = action.Operation switch
        {
            "launch" => "confirmLaunch",
            "prepare" => "confirmPrepare",
            "start" => "confirmStart",
            "stop" => "confirmStop",
            _ => throw new InvalidOperationException("invalid_operation")
        };
        var lease = new CommandLease { secret = settings.DeviceSecret, owner = this, account = settings.Gate.AccountId, generation = liveGeneration, command = command };
        bool Both() => current() && lease.Current();
        NativeExecution.RequireCurrent(Both, cancellation);
        if (!await ConfirmAsync(L(question), cancellation)) return null;
        NativeExecution.RequireCurrent(Both, cancellation);
        var installation = await ResolveStudioInstallationAsync(Both, cancellation) ?? throw new InvalidOperationException("studio_identity_missing");
        var platform = studioPlatform!;
        if (action.Operation == "launch")
        {
            await platformWorker.RunAsync(_ => { platform.Launch(installation, Both, cancellation); return true; }, cancellation);
            return Path.GetFileName(installation.Path);
        }
        if (action.Operation == "prepare")
        {
            if (observedProfile is not { } profile || action.Url is not { } url) throw new InvalidOperationException("source_not_qualified");
            var adapter = new WindowsStudioOutputAdapter(platform, studioAutomation, installation, profile, Both, platformWorker);
            var roles = new StudioProfileRoles { profile = profile };
            foreach (var step in new[] { StudioRole.OpenStudio, StudioRole.OpenCaptures, StudioRole.GameAudio, StudioRole.Authorize })
                if (roles.Has(step)) await adapter.InvokeAsync(step, cancellation);
            if (!await adapter.FillAsync(StudioRole.SourceValue, url, cancellation) || !await adapter.MatchesAsync(url, cancellation))
                throw new InvalidOperationException("source_value_unconfirmed");
            foreach (var step in new[] { StudioRole.StartSource, StudioRole.Close })
                if (roles.Has(step)) await adapter.InvokeAsync(step, cancellation);
            return nameof(StudioRole.SourceValue);
        }
        if (studioReceipt is null || observedProfile is not { } live) throw new InvalidOperationException("studio_not_qualified");
        var target = action.Operation == "start" ? StudioRole.GoLive : StudioRole.EndLive;
        var snapshot = await InspectQualifiedWindowAsync(Both, cancellation) ?? throw new InvalidOperationException("studio_window_missing");
        var control = live.Resolve(target, snapshot, clock.Now) ?? throw new InvalidOperationException("studio_control_unavailable");
        var selector = live.Controls.Single(c => c.Role == target).Selector;
        await studioAutomation.InvokeAsync(installation, (snapshot.ProcessId, snapshot.ProcessStarted, (nint)snapshot.WindowHandle),
            selector, control.RuntimeId, Both, cancellation);
        return control.Name;
    }

    /// <summary>Asks the person; a cancelled command closes the question unanswered.</summary>
    private async Task<bool> ConfirmAsync(string question, CancellationToken cancellation)
    {
        var answer = new TaskCompletionSource<bool>();
        var dialog = new Form { Text = L("wizard"), Width = 520, Height = 220, StartPosition = FormStartPosition.CenterParent };
        var yes = new Button { Text = L("yes") };
        var no = new Button { Text = L("no") };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([no, yes]);
        dialog.Controls.AddRange([new Label { Text = question, Dock = DockStyle.Fill }, buttons]);
        yes.Click += (_, _) => { answer.TrySetResult(true); dialog.Close(); };
        no.Click += (_, _) => dialog.Close();
        dialog.FormClosed += (_, _) => { answer.TrySetResult(false); dialog.Dispose(); };
        using var registration = cancellation.Register(() => CloseDialogOnUi(dialog));
        dialog.Show(this);
        return await answer.Task;
    }

    /// <summary>The output source URL of the account: masked until revealed, then copied or opened.</summary>
    private async Task ShowOutputSourceAsync()
    {
        string url;
        try { url = (await ApiAsync(HttpMethod.Get, "output/source")).GetProperty("url").GetString() ?? ""; }
        catch (Exception error) when (error is HttpRequestException or IOException or JsonException or OperationCanceledException or InvalidOperationException
                                         or KeyNotFoundException) { return; }
        if (!url.StartsWith(ServiceOrigin + "/atmolive/assistant/output.html#token=gto_", StringComparison.Ordinal)) { Notice("request_failed"); return; }
        var dialog = new Form { Text = L("sourceTitle"), Width = 640, Height = 260 };
        var layout = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown };
        var box = new TextBox { Text = url, ReadOnly = true, UseSystemPasswordChar = true, Width = 600 };
        var reveal = new Button { Text = L("reveal"), AutoSize = true };
        var copy = new Button { Text = L("copySource"), AutoSize = true };
        var open = new Button { Text = L("openSource"), AutoSize = true };
        reveal.Click += (_, _) => box.UseSystemPasswordChar = !box.UseSystemPasswordChar;
        copy.Click += (_, _) => Clipboard.SetText(url);
        open.Click += (_, _) =>
        {
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
            catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        };
        layout.Controls.AddRange([new Label { Text = L("sourceSecret"), Width = 600, Height = 80 }, box, reveal, copy, open]);
        dialog.Controls.Add(layout);
        dialog.FormClosed += (_, _) => dialog.Dispose();
        dialog.Show(this);
    }
}

internal sealed record StudioIncident(string Id, string Source, DateTimeOffset ObservedAt, string Summary);

/// <summary>The incidents the log watcher found, kept as JSON beside the settings.</summary>
internal sealed class IncidentEvidenceStore
{
    private static string File => Path.Combine(ClientSettings.Folder, "incidents.json");
    private readonly List<StudioIncident> incidents;

    private IncidentEvidenceStore(List<StudioIncident> incidents) => this.incidents = incidents;

    public IReadOnlyList<StudioIncident> Incidents => incidents;

    public static IncidentEvidenceStore Load()
    {
        try { return new(JsonSerializer.Deserialize<List<StudioIncident>>(System.IO.File.ReadAllText(File)) ?? []); }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { return new([]); }
    }

    public StudioIncident? Find(string? id) => incidents.FirstOrDefault(i => i.Id == id);

    /// <summary>False when the incident is known already.</summary>
    public bool Record(StudioIncident incident)
    {
        if (Find(incident.Id) is not null) return false;
        incidents.Add(incident);
        Directory.CreateDirectory(ClientSettings.Folder);
        System.IO.File.WriteAllText(File, JsonSerializer.Serialize(incidents));
        return true;
    }

    public static string? Draft(StudioIncident incident, string locale) =>
        incident.Summary.Length == 0 ? null
            : string.Format(LiveOpsText.Get(locale, "appealDraft"), incident.ObservedAt.ToString("u"), incident.Summary);
}
