/*
 * Nested helper types for MainForm that each capture a snapshot of the owner's state when
 * asynchronous work starts, and later compare it with the live state through a Current-style
 * predicate. The owner's state here means its account, device secret, device id, generation
 * counters and the cancellation source in use. Async steps check these predicates before and after
 * each await, often through NativeExecution.RequireCurrent, so results that arrive after the
 * session, pairing, command or update has moved on are dropped. The Spotify scope re-inspects the
 * UI and rebuilds the owner's profile from the control the user picked.
 */
using SynoTro.Ai.Gt.Core;
using SynoTro.Ai.Gt.Studio;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Collections.Concurrent;
using System.Data;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SynoTro.Ai.Gt;

internal sealed partial class MainForm : Form
{
    private sealed partial class SpotifyQualificationScope
    {
        /// <summary>
        /// Async void, so every failure after the guard is caught here and shown as a status
        /// message rather than thrown to the caller.
        /// </summary>
        private async void RefreshAsync()
        {
            // Needs an earlier snapshot, a selected row and a chosen role; otherwise it does
            // nothing and leaves the button enabled.
            if (visible == null || list.SelectedIndex < 0 || role.SelectedItem is not SpotifyRole semantic) return;
            // The selected control is captured from the old snapshot before awaiting. The select
            // button stays disabled until the finally block, which blocks re-entrant refreshes.
            SpotifyControl observed = visible.Controls[list.SelectedIndex]; select.Enabled = false;
            try
            {
                // The scope is checked again after the inspection await because the dialog may
                // have changed meanwhile.
                if (await SpInspect() is not { } snapshot || !Current()) return;
                // The old control is matched in the fresh snapshot on all four identity fields. If
                // none matches, FindIndex yields -1 and that value is passed on unchanged.
                int index = Array.FindIndex(snapshot.Controls, c => c.RuntimeId == observed.RuntimeId && c.AutomationId == observed.AutomationId && c.Name == observed.Name && c.ControlType == observed.ControlType);
                owner.spotifyProfile = builder.Observe(snapshot, index, semantic, attestation.Checked, owner.clock.Now, seconds.Checked ? 1000 : 1);
                // The new profile is recorded with the session and account it belongs to, and the
                // revision is bumped. The executor and next capabilities are cleared along with
                // it.
                owner.spotifyProfileSession = session; owner.spotifyProfileAccount = account; owner.spotifyProfileRevision++;
                owner.spotifyExecutor = null;
                // The observation uses the profile just stored on the owner, so it must follow the
                // assignment on the earlier line.
                owner.spotifyObservation = owner.spotifyProfile.Observe(snapshot, owner.clock.Now); owner.spotifyObservedAt = owner.clock.Now; owner.nextCapabilities = default;
                // For example, two bindings with roles A and B give "A, B · " followed by the
                // localized qualified or not-qualified text.
                status.Text = string.Join(", ", owner.spotifyProfile.Bindings.Select(b => b.Role)) + " · " + owner.L(owner.spotifyObservation.Qualified ? "qualified" : "notQualified");
                // The attestation box is cleared after each successful refresh, so it must be
                // ticked again for the next one.
                attestation.Checked = false;
            }
            catch (Exception) { if (Current()) status.Text = owner.PcText("selectionChanged"); }
            finally { if (!dialog.IsDisposed) select.Enabled = true; }
        }
    }
    /// <summary>
    /// Holds the identity under which a command was accepted.
    /// </summary>
    private sealed class CommandLease
    {
        public string secret = "";
        public MainForm owner = null!;
        public string account = "";
        public long generation;
        public Command command;
        /// <summary>
        /// The expiry test uses a strict comparison, so a command is already stale at exactly
        /// ExpiresAt.
        /// </summary>
        public bool Current() => secret == owner.settings.DeviceSecret && account == owner.settings.Gate.AccountId && owner.LiveCurrent(generation, command.SessionId, command.ExecutorEpoch, command.Revision) && owner.clock.Now < command.ExpiresAt;
        public DateTimeOffset Now() => owner.clock.Now;
    }
    private sealed class StudioProfileRoles
    {
        public ObservedStudioProfile profile;
        /// <summary>
        /// True when each requested role appears on at least one control; an empty role list gives
        /// true.
        /// </summary>
        public bool Has(params StudioRole[] roles) => roles.All(role => profile.Controls.Any(c => c.Role == role));
    }
    private sealed class ConnectionGuideCancel
    {
        public MainForm owner = null!;
        public CancellationTokenSource cancellation = null!;
        public Guid originalDevice;
        public bool initiallyPaired;
        public string originalSecret = "", originalAccount = "", expectedAccount = "", expectedSecret = "";
        public Func<bool>? ready, route; public Func<Task>? wait, routeWait;
        /// <summary>
        /// Decides whether a finished connection guide can be reused: account, device and
        /// navigation must be unchanged, the lease valid, the socket open and the trusted page
        /// loaded.
        /// </summary>
        public bool ReuseCurrent() => owner.ConnectionGuideCompleted && !owner.lifetime.IsCancellationRequested && !owner.IsDisposed && owner.connectionGuideAccount == owner.settings.Gate.AccountId && owner.connectionGuideDevice == owner.settings.Gate.DeviceId && owner.connectionGuideNavigation == owner.atmoNavigation && owner.gate.HasLease(owner.clock.Now) && owner.socket?.State == WebSocketState.Open && owner.SupportPageIdentityCurrent() && owner.atmoLoaded && owner.atmo.CoreWebView2 != null && AtmoTrust.Parent(owner.atmo.Source?.AbsoluteUri);
        /// <summary>
        /// The guide's own cancellation source must still be the installed one. The secret and
        /// account are compared only if the device was already paired at the start, since pairing
        /// itself changes them.
        /// </summary>
        public bool Current() => ReferenceEquals(owner.connectionGuideCancellation, cancellation) && !cancellation.IsCancellationRequested && !owner.IsDisposed && originalDevice == owner.settings.Gate.DeviceId && (!initiallyPaired || (originalSecret == owner.settings.DeviceSecret && originalAccount == owner.settings.Gate.AccountId));
        /// <summary>
        /// Once pairing has run, the credentials must also equal the ones pairing returned.
        /// </summary>
        public bool ExpectedCurrent() => Current() && expectedAccount == owner.settings.Gate.AccountId && expectedSecret == owner.settings.DeviceSecret;
        public bool Paired() => owner.settings.DeviceSecret.Length > 0;
        public async Task PairAsync(CancellationToken ct) { owner.ReportConnectionGuide("confirm_browser"); var account = await owner.PairForConnectionGuideAsync(Current, ct); expectedAccount = account.Item1; expectedSecret = account.Item2; }
        /// <summary>
        /// A connection is started only when the socket is not open and none is in progress. The
        /// ??= assignments cache the predicates, so repeat calls reuse the same delegates.
        /// </summary>
        public async Task ConnectPcAsync(CancellationToken ct) { NativeExecution.RequireCurrent(ExpectedCurrent, ct); owner.ReportConnectionGuide("connecting_pc"); if (owner.socket?.State != WebSocketState.Open && !owner.connecting) owner.ConnectAsync(); await WaitForConnectionGuideAsync(ready ??= () => owner.gate.HasLease(owner.clock.Now) && owner.socket?.State == WebSocketState.Open, wait ??= () => owner.connectionGuideReady.Task, ExpectedCurrent, ct); }
        public async Task PrepareAsync(CancellationToken ct) { owner.ReportConnectionGuide("preparing_page"); await WaitForConnectionGuideAsync(route ??= () => owner.atmoLoaded && owner.atmo.CoreWebView2 != null && AtmoTrust.Parent(owner.atmo.Source?.AbsoluteUri), routeWait ??= () => owner.connectionGuidePage.Task, ExpectedCurrent, ct); }
        public async Task SignInAsync(bool allowRenewal, CancellationToken ct) { NativeExecution.RequireCurrent(ExpectedCurrent, ct); await owner.CompleteNativeSignInAsync(allowRenewal, ExpectedCurrent, ct); }
    }
    private sealed class ConnectionGuideBrowser
    {
        public Func<bool> current = null!;
        public CancellationToken cancellation;
        public MainForm owner = null!;
        /// <summary>
        /// Ignored when the guide is stale or cancelled; otherwise marks the guide incomplete and
        /// asks for reconnection.
        /// </summary>
        public void InvalidateCredential() { if (!current() || cancellation.IsCancellationRequested) return; owner.ConnectionGuideCompleted = false; owner.ObserveSupportPageIdentity(false); owner.ReportConnectionGuide("reconnect_required"); }
        /// <summary>
        /// The fault-only continuation observes the request's exception if WaitAsync gives up on
        /// cancellation first. Currency is checked both before sending and after the response.
        /// </summary>
        public async Task<JsonElement> BrowserApiAsync(string endpoint) { NativeExecution.RequireCurrent(current, cancellation); Task<JsonElement> request = owner.ApiAsync(HttpMethod.Get, endpoint, null, true); Task failureTail = request.ContinueWith(static t => t.Exception, TaskContinuationOptions.OnlyOnFaulted); _ = failureTail; var body = await request.WaitAsync(cancellation); NativeExecution.RequireCurrent(current, cancellation); return body; }
    }
    private sealed class TelemetryRequestState
    {
        public MainForm owner = null!;
        public long generation;
        public PcTelemetryContext original;
        /// <summary>
        /// Requires telemetry to be explicitly disabled (a null state fails), with the same
        /// generation and context as at capture.
        /// </summary>
        public bool Current() => owner.telemetryState?.Enabled == false && owner.telemetryState.Generation == generation && owner.CurrentTelemetryContext() == original;
    }
    private sealed class AdvisoryTelemetry { public IPcTelemetryProvider provider = null!; public CancellationToken cancellation; public MainForm owner = null!; public PcTelemetryContext original; public long generation; public RawTelemetry Capture() => provider.Capture(cancellation); }
    /// <summary>
    /// A classification stays current only while its sample is at most five seconds old by the
    /// telemetry clock.
    /// </summary>
    private sealed class BackupTelemetryClassification { public long sampledAt; public AdvisoryTelemetry observed = null!; public bool Current() => observed.owner.TelemetryCurrent(observed.original, observed.generation) && !observed.cancellation.IsCancellationRequested && observed.owner.telemetryTime.GetElapsedTime(sampledAt) <= TimeSpan.FromSeconds(5); }
    private sealed class BrowserSession
    {
        public MainForm owner = null!;
        public Func<bool> current = null!;
        public string beforeAccount = "", beforeSecret = "";
        public Guid beforeDevice;
        public CancellationToken cancellation;
        /// <summary>
        /// Combines the caller's predicate with a check that the account, secret and device have
        /// not changed since the session began.
        /// </summary>
        public bool Current() => current() && beforeSecret == owner.settings.DeviceSecret && beforeAccount == owner.settings.Gate.AccountId && beforeDevice == owner.settings.Gate.DeviceId;
        public async Task<JsonElement> JsonRequestAsync(string endpoint, object body)
        {
            NativeExecution.RequireCurrent(Current, cancellation);
            Task<JsonElement> request = owner.ApiAsync(HttpMethod.Post, endpoint, body);
            // Observes a later fault of the request so it is not left unobserved when the wait is
            // cancelled.
            Task failureTail = request.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            _ = failureTail;
            var result = await request.WaitAsync(cancellation);
            NativeExecution.RequireCurrent(Current, cancellation);
            return result;
        }
        public async Task<PairingTicket> start()
        {
            // The machine name is cut to at most 80 characters; a 100-character name sends its
            // first 80.
            var ticket = JsonSerializer.Deserialize<PairingTicket>(await JsonRequestAsync("pair/start", new { deviceName = Environment.MachineName[..Math.Min(80, Environment.MachineName.Length)], locale = owner.settings.Locale, deviceId = beforeDevice }), Json) ?? throw new IOException("pair_invalid");
            // Rejects an empty pairing id, a secret shorter than 40 characters or lacking the
            // "gtd_" prefix, and a user code outside 6–24 uppercase letters, digits or hyphens.
            // "ABCD-1234" passes; "abcd" fails.
            if (ticket.PairingId == Guid.Empty || ticket.DeviceSecret.Length < 40 || !ticket.DeviceSecret.StartsWith("gtd_", StringComparison.Ordinal) || !Regex.IsMatch(ticket.UserCode, "^[A-Z0-9-]{6,24}$")) throw new IOException("pair_invalid");
            return ticket;
        }
        public async Task<PairingStatus> status(Guid id, string secret) => JsonSerializer.Deserialize<PairingStatus>(await JsonRequestAsync("pair/status", new { pairingId = id, deviceSecret = secret }), Json) ?? throw new IOException("pair_invalid");
        /// <summary>
        /// Saves settings only if the session is still current.
        /// </summary>
        public void accept() { NativeExecution.RequireCurrent(Current, cancellation); owner.Save(); }
    }
    private sealed class UpdateSession
    {
        public MainForm owner = null!;
        public CancellationTokenSource cancel = null!;
        public long intent;
        public ReleaseManifest expected = null!;
        /// <summary>
        /// The update stays current only while the form is alive, its cancellation source and
        /// intent counter are unchanged, and the available release still equals the expected
        /// manifest.
        /// </summary>
        public bool Current() => !owner.IsDisposed && !owner.Disposing && !owner.lifetime.IsCancellationRequested && ReferenceEquals(owner.updateWorkCancellation, cancel) && intent == owner.updateIntent && owner.availableRelease == expected;
    }
}
