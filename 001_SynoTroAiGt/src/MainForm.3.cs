/*
 * Part of the main window that checks whether browser bindings and WebSocket frames still match
 * the form's live state before using them, and forwards window and tab events to form methods.
 * BindingHandshake and FrameSend each copy the socket, account, session, generation, epoch and
 * revision at creation and compare them with the form's current fields before acting. That way a
 * reconnect or account change makes older work stale. ProbeSupportPageAsync acquires a browser
 * binding and runs a script that reports three page capabilities.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SynoTro.Ai.Gt.Core;
using SynoTro.Ai.Gt.Studio;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Path = System.IO.Path;

namespace SynoTro.Ai.Gt;

/// <summary>main window.</summary>
internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Holds the values captured when a binding handshake starts. Dispose releases only the
    /// deadline source, not the tokens or socket it references.
    /// </summary>
    sealed class BindingHandshake : IDisposable
    {
        public void Dispose() => deadline.Dispose();
        public Func<bool> current;
        public CancellationToken cancellation;
        public WebSocket connection;
        public MainForm form;
        public string account;
        public Guid device;
        public long navigation;
        public long generation;
        public Guid session;
        public long epoch;
        public long revision;
        public CancellationToken handshakeCancellation;
        public CancellationTokenSource deadline;
        public string context;
        public string handshakeGuard;
        public BrowserBinding binding;
        public Command command;
        /// <summary>
        /// Every check must pass. ReferenceEquals requires the very same socket instance, so a
        /// reconnected socket makes the handshake stale even if it is open.
        /// </summary>
        internal bool IsCurrent() => current() && !cancellation.IsCancellationRequested &&
                                        ReferenceEquals(connection, form.socket) &&
                                        account == form.settings.Gate.AccountId &&
                                        device == form.settings.Gate.DeviceId &&
                                        navigation == form.atmoNavigation && form.atmoLoaded &&
                                        form.LiveCurrent(generation, session, epoch, revision);
        internal bool IsHandshakeCurrent() => IsCurrent() && !handshakeCancellation.IsCancellationRequested;
        internal async Task<bool> AttestAsync(string challenge, CancellationToken requestedCancellation)
        {
            // Challenges outside 32 to 128 characters of letters, digits, underscore and hyphen
            // return false without running any script.
            if (!Regex.IsMatch(challenge, "^[A-Za-z0-9_-]{32,128}$")) return false;
            // Either the handshake deadline or the caller's token ends the script call.
            using var attestation = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, requestedCancellation);
            // Serialized as a JSON array so the script can spread it, e.g. ["ctx","abc…"] becomes
            // attest("ctx","abc…").
            var arguments = JsonSerializer.Serialize(new[] { context, challenge });
            // The script yields true only if the guard passes, isCurrent(context) is strictly true
            // and attest returns strictly true. Any thrown error becomes false, and only the
            // string "true" counts as success.
            return await form.BrowserScriptAsync("(()=>{try{if(!(" + handshakeGuard +
                                                ")||window.atmoNativeBinding.isCurrent(" +
                                                JsonSerializer.Serialize(context) + ")!==true)return false;return " +
                                                "window.atmoNativeBinding.attest(..." + arguments +
                                                ")===true}catch{return false}})()", IsCurrent, attestation.Token) == "true";
        }
        /// <summary>
        /// The command expiry is checked only when a command is attached.
        /// </summary>
        internal bool IsBindingUsable() => IsCurrent() && form.clock.Now < binding.ExpiresAt &&
                               (command is null || form.clock.Now < command.ExpiresAt);
    }

    sealed class FormLifecycle
    {
        public MainForm form;
        public ClientSettings settings;
        public bool smoke;
        public Func<DateTimeOffset> now;
        internal Task<BrowserBinding> BindAsync(BrowserBindingRequest request,
            Func<string, CancellationToken, Task<bool>> attest, CancellationToken ct)
        {
            // Falls back to the form clock on first use if no time source was assigned.
            now ??= () => form.clock.Now;
            return NativeIntegrationClient.BindAsync(form.http, settings.DeviceSecret, request, attest, now, ct);
        }
        internal void ShowFirstTab(object b, EventArgs c) => form.tabs.SelectedIndex = 0;
        internal void OpenStudioWizard(object b, EventArgs c) => form.ShowStudioWizard();
        internal async void StopClicked(object b, EventArgs c) => await form.StopAndReconcileAsync();
        internal async void GuideClicked(object b, EventArgs c) => await form.BeginConnectionGuideAsync();
        internal async void TabSelecting(object b, TabControlCancelEventArgs e)
        {
            // Page index 1 stays locked until the connection guide is complete, except in smoke
            // mode.
            if (e.TabPageIndex == 1 && !form.ConnectionGuideCompleted && !smoke)
            {
                e.Cancel = true;
                await form.BeginConnectionGuideAsync();
            }
        }
        internal async void FormStarted(object b, EventArgs c) => await form.InitializeAsync();
        internal void FormClosing(object b, FormClosingEventArgs c)
        {
            // Cancels and stops activity here. Disposing the HTTP clients, telemetry and socket
            // waits until FormClosed.
            form.CancelConnectionGuide(true);
            form.CancelNativeSignIn();
            form.RevokeTelemetry();
            form.StopLocal();
            form.lifetime.Cancel();
            form.socket?.Abort();
            form.timer.Stop();
        }
        internal void FormClosed(object b, FormClosedEventArgs c)
        {
            form.DisposeTelemetry();
            form.DisposeUpdateClient();
            form.http.Dispose();
            form.chatHttp.Dispose();
            form.speechHttp.Dispose();
            form.socket?.Dispose();
        }
        internal async void TimerTick(object b, EventArgs c) => await form.TickAsync();
    }

    /// <summary>
    /// One outgoing frame plus the connection state captured when it was queued. It owns scope and
    /// disposes it after sending.
    /// </summary>
    sealed class FrameSend
    {
        public CancellationTokenSource scope;
        public MainForm form;
        public WebSocket connection;
        public string account;
        public Guid session;
        public long generation;
        public long epoch;
        public long revision;
        public Func<bool> operationCurrent;
        public object frame;
        internal async Task SendAsync()
        {
            using (scope)
            {
                // Under the shared send lock, the frame is written only if the same socket is
                // still open and the account, session, generation, epoch and revision all match. A
                // null operation check counts as passing.
                await GuardedWriter.SendAsync(form.sendLock, () =>
                    ReferenceEquals(connection, form.socket) && connection?.State == WebSocketState.Open &&
                    account == form.settings.Gate.AccountId && session == form.settings.Gate.SessionId &&
                    generation == form.liveGeneration && epoch == form.gate.Epoch && revision == form.gate.Revision &&
                    (operationCurrent?.Invoke() ?? true),
                    async () =>
                    {
                        // Sent as one complete text message using the form's Json options.
                        var bytes = JsonSerializer.SerializeToUtf8Bytes(frame, Json);
                        await connection.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, scope.Token);
                    }, scope.Token);
            }
        }
    }

    /// <summary>
    /// Returns (live navigation button usable, speech control usable, guided setup available), or
    /// all false on any failure.
    /// </summary>
    async Task<(bool, bool, bool)> ProbeSupportPageAsync()
    {
        var scope = new cw();
        scope.zf = this;
        scope.generation = liveGeneration;
        scope.navigation = atmoNavigation;
        scope.epoch = gate.Epoch;
        scope.revision = gate.Revision;
        scope.session = settings.Gate.SessionId;
        var cancellation = nativeLifetime.Token;
        try
        {
            // Acquired with no command. A null binding records a failed identity observation only
            // if the captured state is still current.
            using var execution = await AcquireBrowserBindingAsync(null, scope.zg, cancellation);
            if (execution is null)
            {
                if (scope.zg()) ObserveSupportPageIdentity(false, default);
                return (false, false, false);
            }
            // The page check runs before and after the queries. one() accepts a selector only when
            // exactly one rendered, enabled element matches. The speech flag needs a checkbox
            // #ttsEnabled or a 0-to-1 range #ttsVol.
            var script = "(()=>{try{if(!(" + BrowserCheck(execution) +
                         "))return [false,false,false];const one=s=>{const a=document.querySelectorAll(s);return a.length===1&&a[0].getClientRects().length>0&&!a[0].disabled?a[0]:null};const n=one('button.nav-item[data-section=live]'),t=one('#ttsEnabled'),v=one('#ttsVol');if(!(" +
                         BrowserCheck(execution) +
                         "))return [false,false,false];return [!!n,!!(t&&t.type==='checkbox'||v&&v.type==='range'&&v.min==='0'&&v.max==='1'),window.AtmoGuidedSetup?.available()===true]}catch{return [false,false,false]}})()";
            // The script returns a three-element boolean array, read by index below.
            using var result = JsonDocument.Parse(await BrowserScriptAsync(script, scope.zg, cancellation));
            var root = result.RootElement;
            return (root[0].GetBoolean(), root[1].GetBoolean(), root[2].GetBoolean());
        }
        catch (Exception)
        {
            // Any exception, cancellation included, gives all false.
            if (scope.zg()) ObserveSupportPageIdentity(false, default);
            return (false, false, false);
        }
    }
}
