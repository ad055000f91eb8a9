using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SynoTro.Ai.Gt.Core;
using SynoTro.Ai.Gt.Studio;

namespace SynoTro.Ai.Gt;

/// <summary>Start, window, settings, the PC socket and its commands, telemetry, updates and STOP.</summary>
internal sealed partial class MainForm
{
    internal const string ServiceOrigin = "https://www.atmoelite.com";
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>The service, or the origin SYNOTRO_API names instead (a stand-in on this machine).</summary>
    internal static string Api => (Environment.GetEnvironmentVariable("SYNOTRO_API") is { Length: > 0 } origin
        ? origin.TrimEnd('/') : ServiceOrigin) + "/atmolive/api/";

    private readonly ClientSettings settings = ClientSettings.Load();
    private readonly LiveGate gate = new();
    private readonly Clock clock = new();
    private readonly CancellationTokenSource lifetime = new();
    private CancellationTokenSource nativeLifetime;
    private ClientWebSocket? socket;
    private bool connecting;
    private readonly HttpClient http = new(), chatHttp = new(), speechHttp = new();
    private readonly System.Windows.Forms.Timer timer = new() { Interval = 1000 };
    private readonly TabControl tabs = new() { Dock = DockStyle.Fill };
    private readonly WebView2 atmo = new() { Dock = DockStyle.Fill };
    private readonly Label status = new() { Dock = DockStyle.Bottom, Height = 60 };
    private readonly Button updateButton = new() { AutoSize = true, Visible = false };
    private readonly SemaphoreSlim sendLock = new(1);
    private readonly FormLifecycle lifecycle;
    private long liveGeneration;
    private long atmoNavigation;
    private bool atmoLoaded;
    private bool deliveryClean;
    private bool ticking;
    private readonly PcOperationRegistry pcOperations = new();
    private DateTimeOffset nextCapabilities;
    private DateTimeOffset nextLiveStatus;
    private TelemetryState? telemetryState;
    private long telemetryGeneration;
    private readonly TimeProvider telemetryTime = TimeProvider.System;
    private WindowsTelemetry? telemetryProvider;
    private RawTelemetry? telemetryPrevious;
    private long telemetryPreviousAt;
    private PcTelemetrySample? telemetryLast;
    private BackupTelemetryClassification? telemetryBackup;
    private bool telemetryBusy;
    private CancellationTokenSource? updateWorkCancellation;
    private long updateIntent;
    private ReleaseManifest? availableRelease;
    private HttpClient? updateHttp;

    private sealed record TelemetryState(bool Enabled, long Generation);

    public MainForm(bool smoke)
    {
        nativeLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        lifecycle = new FormLifecycle { form = this, settings = settings, smoke = smoke };
        Text = "SynoTroAiGt";
        Width = 900;
        Height = 640;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        Button Add(string key, EventHandler click)
        {
            var button = new Button { Text = L(key), AutoSize = true };
            button.Click += click;
            buttons.Controls.Add(button);
            return button;
        }
        Add("guide", lifecycle.GuideClicked);
        Add("wizard", lifecycle.OpenStudioWizard);
        Add("spotify", (_, _) => ShowSpotifyQualification());
        Add("sourceTitle", async (_, _) => await ShowOutputSourceAsync());
        Add("stopMedia", lifecycle.StopClicked).ForeColor = System.Drawing.Color.DarkRed;
        updateButton.Text = L("update");
        updateButton.Click += async (_, _) => await UpdateAsync();
        buttons.Controls.Add(updateButton);
        var pc = new TabPage("PC");
        pc.Controls.Add(status);
        pc.Controls.Add(buttons);
        var page = new TabPage("Atmo");
        var back = new Button { Text = L("back"), Dock = DockStyle.Top };
        back.Click += lifecycle.ShowFirstTab;
        page.Controls.Add(atmo);
        page.Controls.Add(back);
        tabs.TabPages.Add(pc);
        tabs.TabPages.Add(page);
        Controls.Add(tabs);
        http.BaseAddress = new Uri(Api);
        Shown += lifecycle.FormStarted;
        FormClosing += lifecycle.FormClosing;
        FormClosed += lifecycle.FormClosed;
        timer.Tick += lifecycle.TimerTick;
        tabs.Selecting += lifecycle.TabSelecting;
    }

    internal string L(string key) => LiveOpsText.Get(settings.Locale, key);
    internal string PcText(string key) => L(key);
    private void Notice(string code) { if (!IsDisposed) status.Text = L(code); }
    private void Save() => settings.Save();

    private async Task InitializeAsync()
    {
        if (settings.StudioQualificationRecord is { } record && settings.StudioProfileIdentity is { } identity)
        {
            try { observedProfile = JsonSerializer.Deserialize<ObservedStudioProfile>(record, Json) is { } p && p.Identity == identity ? p : null; }
            catch (JsonException) { observedProfile = null; }
        }
        evidenceStore = IncidentEvidenceStore.Load();
        timer.Start();
        if (settings.DeviceSecret.Length > 0) ConnectAsync();
        try
        {
            atmo.CoreWebView2InitializationCompleted += (_, e) => { if (!e.IsSuccess) BrowserUnavailable(); };
            atmo.NavigationStarting += (_, e) => { atmoNavigation++; atmoLoaded = false; deliveryClean = false; ObserveSupportPageIdentity(false); };
            atmo.NavigationCompleted += (_, e) =>
            {
                atmoLoaded = e.IsSuccess && AtmoTrust.Parent(atmo.Source?.AbsoluteUri);
                deliveryClean = atmoLoaded;
                if (atmoLoaded) connectionGuidePage.TrySetResult(true);
                nextCapabilities = default;
            };
            await atmo.EnsureCoreWebView2Async();
            atmo.Source = new Uri(ServiceOrigin + "/atmolive/");
        }
        // The browser runtime may be missing (or the platform may have none): the PC side keeps working.
        catch (Exception) { BrowserUnavailable(); }
        await CheckUpdateAsync();
    }

    private void BrowserUnavailable()
    {
        connectionGuidePage.TrySetException(new InvalidOperationException("browser_missing"));
        Notice("browser_missing");
    }

    private async Task TickAsync()
    {
        if (ticking || lifetime.IsCancellationRequested) return;
        ticking = true;
        try
        {
            if (settings.DeviceSecret.Length > 0 && socket?.State != WebSocketState.Open && !connecting) ConnectAsync();
            if (socket?.State == WebSocketState.Open && gate.HasLease(clock.Now) && clock.Now >= nextCapabilities)
            {
                nextCapabilities = clock.Now.AddMinutes(1);
                await SendCapabilitiesAsync();
            }
            if (telemetryState is { Enabled: true }) await SendTelemetryAsync();
            if (watcherEnabled) WatchStudioLog();
            if (settings.DeviceSecret.Length > 0 && clock.Now >= nextLiveStatus)
            {
                nextLiveStatus = clock.Now.AddSeconds(30);
                var live = await ApiAsync(HttpMethod.Get, "live/status");
                if (live.TryGetProperty("live", out var value) && value.ValueKind == JsonValueKind.True) Notice("live");
            }
        }
        catch (Exception error) when (error is HttpRequestException or IOException or JsonException or OperationCanceledException
                                          or InvalidOperationException or WebSocketException or ObjectDisposedException) { }
        finally { ticking = false; }
    }

    private async Task SendCapabilitiesAsync()
    {
        var roles = observedProfile is null ? null : new StudioProfileRoles { profile = observedProfile };
        var page = await ProbeSupportPageAsync();
        await SendFrameAsync(new
        {
            type = "capabilities",
            studio = new
            {
                qualified = studioReceipt is not null,
                watch = watcherEnabled,
                appeal = roles?.Has(StudioRole.Incident, StudioRole.AppealText) == true,
                prepare = roles?.Has(StudioRole.SourceValue) == true
            },
            page = new { navigate = page.Item1, tts = page.Item2, setup = page.Item3 },
            spotify = new { qualified = SpotifyProfileCurrent() && spotifyObservation!.Qualified, observation = spotifyObservation }
        }, null, default);
    }

    private Task SendFrameAsync(object frame, Func<bool>? current, CancellationToken cancellation) => new FrameSend
    {
        scope = CancellationTokenSource.CreateLinkedTokenSource(cancellation, lifetime.Token),
        form = this,
        connection = socket!,
        account = settings.Gate.AccountId,
        session = settings.Gate.SessionId,
        generation = liveGeneration,
        epoch = gate.Epoch,
        revision = gate.Revision,
        operationCurrent = current!,
        frame = frame
    }.SendAsync();

    private Task PcOutcomeAsync(Command command, PcAction? action, string status, PcResult? result, string? code,
        Func<bool> current, CancellationToken cancellation) =>
        SendFrameAsync(new { type = "pc_result", commandId = command.CommandId, action = action?.Action, status, result, code },
            current, cancellation);

    /// <summary>Connects the PC socket with the device secret and reads its frames until it closes.</summary>
    private async void ConnectAsync()
    {
        if (connecting || settings.DeviceSecret.Length == 0 || lifetime.IsCancellationRequested) return;
        connecting = true;
        var connection = new ClientWebSocket();
        try
        {
            connection.Options.SetRequestHeader("Authorization", "Bearer " + settings.DeviceSecret);
            await connection.ConnectAsync(new Uri(Regex.Replace(Api, "^http", "ws") + "pc/socket"), lifetime.Token);
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or IOException or HttpRequestException)
        {
            connection.Dispose();
            connecting = false;
            return;
        }
        var previous = socket;
        socket = connection;
        connecting = false;
        previous?.Dispose();
        try { await ReceiveAsync(connection); }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
        if (connection.State == WebSocketState.Open) connection.Abort();
        if (ReferenceEquals(socket, connection))
        {
            gate.Disconnect();
            InvalidateLiveOps(false);
            connectionGuideReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!lifetime.IsCancellationRequested) Notice("pc_offline");
        }
    }

    private async Task ReceiveAsync(ClientWebSocket connection)
    {
        var buffer = new byte[1 << 20];
        while (connection.State == WebSocketState.Open)
        {
            var count = 0;
            WebSocketReceiveResult received;
            do
            {
                if (count == buffer.Length) throw new IOException("frame_too_large");
                received = await connection.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), lifetime.Token);
                count += received.Count;
            } while (!received.EndOfMessage);
            if (received.MessageType == WebSocketMessageType.Close) return;
            // A frame that does not parse or lacks a field is dropped; the connection goes on.
            try
            {
                using var document = JsonDocument.Parse(new ReadOnlyMemory<byte>(buffer, 0, count));
                Dispatch(document.RootElement.Clone());
            }
            catch (Exception error) when (error is JsonException or KeyNotFoundException or InvalidOperationException or FormatException) { }
        }
    }

    private void Dispatch(JsonElement frame)
    {
        var type = frame.TryGetProperty("type", out var t) ? t.GetString() : null;
        if (type is "hello" or "lease")
        {
            var session = frame.GetProperty("sessionId").GetGuid();
            if (frame.GetProperty("accountId").GetString() != settings.Gate.AccountId) return;
            if (type == "hello") { settings.Gate.SessionId = session; liveGeneration++; }
            else if (session != settings.Gate.SessionId) return;
            gate.Apply(frame.GetProperty("epoch").GetInt64(), frame.GetProperty("revision").GetInt64(),
                clock.Now.AddSeconds(frame.GetProperty("leaseSeconds").GetDouble()));
            nextCapabilities = default;
            if (type == "hello") { connectionGuideReady.TrySetResult(true); Notice("pc_connected"); }
        }
        else if (type == "command") Admit(frame.GetProperty("command"));
        else if (type == "cancel") pcOperations.Cancel(frame.GetProperty("commandId").GetString() ?? "");
        else if (type == "telemetry")
        {
            if (frame.GetProperty("enabled").GetBoolean()) RequestTelemetry();
            else RevokeTelemetry();
        }
    }

    /// <summary>
    /// A command runs only when it is for this account, session, epoch and revision, has not
    /// expired, parses and is admitted; any other gets a rejected result.
    /// </summary>
    private void Admit(JsonElement frame)
    {
        var command = frame.Deserialize<Command>(Json)!;
        var parsed = command.Payload is { } payload && PcAction.TryParse(payload, out var action) ? action : null;
        var stale = command.AccountId != settings.Gate.AccountId || command.SessionId != settings.Gate.SessionId
            || command.ExecutorEpoch != gate.Epoch || command.Revision != gate.Revision || command.ExpiresAt <= clock.Now
            || !gate.HasLease(clock.Now);
        // A page command needs a page whose navigation completed on the trusted origin.
        if (parsed is not null && !stale && parsed.Action.StartsWith("atmo_", StringComparison.Ordinal) && !deliveryClean)
        {
            _ = PcOutcomeAsync(command, parsed, "unknown", UnknownResult(parsed), "page_unavailable", () => true, default);
            return;
        }
        var entry = parsed is null || stale ? null : pcOperations.Begin(command, lifetime.Token);
        if (entry is not null) { _ = ExecutePcAsync(entry); return; }
        _ = PcOutcomeAsync(command, parsed, "rejected", null,
            parsed is null ? "invalid_payload" : stale ? "stale_command" : "busy_or_duplicate", () => true, default);
    }

    internal bool LiveCurrent(long generation, Guid session, long epoch, long revision) =>
        generation == liveGeneration && session == settings.Gate.SessionId && epoch == gate.Epoch && revision == gate.Revision;

    /// <summary>
    /// Ends every live operation; with native set, native (Windows automation) work and its dialogs end too.
    /// </summary>
    private void InvalidateLiveOps(bool native)
    {
        liveGeneration++;
        pcOperations.CancelAll();
        RevokeTelemetry();
        nextCapabilities = default;
        if (!native) return;
        var previous = nativeLifetime;
        nativeLifetime = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        previous.Cancel();
    }

    private void SupportAuthenticationRequired()
    {
        ConnectionGuideCompleted = false;
        ObserveSupportPageIdentity(false);
    }

    private PcResult UnknownResult(PcAction action) => new("local_pc", clock.Now, new
    {
        action.Action,
        action.Operation,
        Reason = action.Action.StartsWith("studio_", StringComparison.Ordinal) && studioInstallation is null ? "studio_identity_missing" : null
    });

    private PcTelemetryContext? CurrentTelemetryContext() => socket is null ? null : new(settings.Gate.AccountId,
        settings.Gate.DeviceId, settings.Gate.SessionId, liveGeneration, gate.Epoch, gate.Revision, socket);

    private bool TelemetryCurrent(PcTelemetryContext context, long generation) =>
        telemetryState?.Generation == generation && CurrentTelemetryContext() == context;

    /// <summary>Telemetry is enabled only once a first capture has come back while the request is still current.</summary>
    private async void RequestTelemetry()
    {
        if (CurrentTelemetryContext() is not { } context) return;
        var request = new TelemetryRequestState { owner = this, generation = ++telemetryGeneration, original = context };
        telemetryState = new TelemetryState(false, request.generation);
        telemetryPrevious = null;
        var advisory = new AdvisoryTelemetry { provider = telemetryProvider ??= new WindowsTelemetry(), cancellation = lifetime.Token, owner = this, original = context, generation = request.generation };
        try
        {
            var raw = await Task.Run(advisory.Capture);
            if (!request.Current()) return;
            telemetryPrevious = raw;
            telemetryPreviousAt = telemetryTime.GetTimestamp();
            telemetryState = telemetryState with { Enabled = true };
        }
        catch (OperationCanceledException) { }
    }

    private async Task SendTelemetryAsync()
    {
        if (telemetryBusy || telemetryState is not { } state || CurrentTelemetryContext() is not { } context) return;
        telemetryBusy = true;
        try
        {
            var advisory = new AdvisoryTelemetry { provider = telemetryProvider!, cancellation = lifetime.Token, owner = this, original = context, generation = state.Generation };
            var raw = await Task.Run(advisory.Capture);
            if (!TelemetryCurrent(context, state.Generation)) return;
            var now = telemetryTime.GetTimestamp();
            var sample = TelemetryMath.Sample(telemetryPrevious, raw, telemetryTime.GetElapsedTime(telemetryPreviousAt, now).TotalMilliseconds, clock.Now);
            telemetryPrevious = raw;
            telemetryPreviousAt = now;
            telemetryLast = sample;
            telemetryBackup = new BackupTelemetryClassification { sampledAt = now, observed = advisory };
            await SendFrameAsync(new { type = "telemetry", sample }, () => TelemetryCurrent(context, state.Generation), default);
        }
        finally { telemetryBusy = false; }
    }

    private void RevokeTelemetry()
    {
        telemetryState = null;
        telemetryPrevious = null;
        telemetryBackup = null;
    }

    private void DisposeTelemetry()
    {
        RevokeTelemetry();
        telemetryProvider?.Dispose();
    }

    /// <summary>The last streamed sample while it is at most five seconds old, else two fresh captures.</summary>
    private async Task<PcResult> DiagnosticsAsync(Func<bool> current, CancellationToken cancellation)
    {
        if (telemetryBackup?.Current() == true && telemetryLast is { } last) return new PcResult("local_pc_telemetry", clock.Now, last);
        var provider = telemetryProvider ??= new WindowsTelemetry();
        var started = telemetryTime.GetTimestamp();
        var first = await Task.Run(() => provider.Capture(cancellation));
        await Task.Delay(250, cancellation);
        var second = await Task.Run(() => provider.Capture(cancellation));
        NativeExecution.RequireCurrent(current, cancellation);
        return new PcResult("local_pc_telemetry", clock.Now,
            TelemetryMath.Sample(first, second, telemetryTime.GetElapsedTime(started).TotalMilliseconds, clock.Now));
    }

    private async Task CheckUpdateAsync()
    {
        try
        {
            var manifest = (await ApiAsync(HttpMethod.Get, "release/latest", null, false)).Deserialize<ReleaseManifest>(Json);
            if (manifest is null || !Version.TryParse(manifest.Version, out var offered)
                || offered <= typeof(MainForm).Assembly.GetName().Version) return;
            availableRelease = manifest;
            updateButton.Text = L("update") + " " + manifest.Version;
            updateButton.Visible = true;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or JsonException or OperationCanceledException) { }
    }

    /// <summary>
    /// Downloads the offered release and starts it only when its SHA-256 matches and the update is
    /// still the one the person asked for.
    /// </summary>
    private async Task UpdateAsync()
    {
        if (availableRelease is not { } expected) return;
        updateWorkCancellation?.Cancel();
        var session = new UpdateSession { owner = this, cancel = new CancellationTokenSource(), intent = ++updateIntent, expected = expected };
        updateWorkCancellation = session.cancel;
        updateButton.Enabled = false;
        try
        {
            updateHttp ??= new HttpClient();
            var bytes = await updateHttp.GetByteArrayAsync(expected.Url).WaitAsync(session.cancel.Token);
            if (!session.Current()) return;
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), expected.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Notice("update_rejected");
                return;
            }
            var file = Path.Combine(Path.GetTempPath(), "SynoTroAiGt-" + expected.Version + Path.GetExtension(new Uri(expected.Url).AbsolutePath));
            File.WriteAllBytes(file, bytes);
            if (!session.Current()) return;
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true })?.Dispose();
            Notice("update_started");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or OperationCanceledException or System.ComponentModel.Win32Exception
                                          or UriFormatException or InvalidOperationException)
        {
            if (session.Current()) Notice("update_failed");
        }
        finally { if (!updateButton.IsDisposed) updateButton.Enabled = true; }
    }

    private void DisposeUpdateClient()
    {
        updateWorkCancellation?.Cancel();
        updateHttp?.Dispose();
    }

    /// <summary>Pauses every media element of the page on this PC.</summary>
    private void StopLocal()
    {
        if (atmo.CoreWebView2 is not null) _ = atmo.ExecuteScriptAsync("document.querySelectorAll('audio,video').forEach(m=>m.pause())");
    }

    private async Task StopAndReconcileAsync()
    {
        StopLocal();
        if (settings.DeviceSecret.Length == 0) return;
        try
        {
            await ApiAsync(HttpMethod.Post, "media/stop", new { deviceId = settings.Gate.DeviceId });
            Notice("stopped");
        }
        catch (Exception error) when (error is HttpRequestException or IOException or JsonException or OperationCanceledException) { }
    }
}

internal sealed record ReleaseManifest(string Version, string Url, string Sha256);
