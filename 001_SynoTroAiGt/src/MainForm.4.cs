using System.Drawing.Imaging;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using SynoTro.Ai.Gt.Core;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SynoTro.Ai.Gt;

internal sealed partial class MainForm : Form
{
    /// <summary>
    /// Sends one request to the service and returns a detached copy of the JSON root. Side effects
    /// on failure (clearing the secret, notices, rate-limit backoff) apply only while the session
    /// captured at call start is still the live one.
    /// </summary>
    private async Task<JsonElement> ApiAsync(HttpMethod method, string endpoint, object? body = null, bool authenticated = true)
    {
        // Snapshot the identity and connection state before any await so a reply that arrives
        // after a re-pair, account switch or reconnect cannot act on the newer session.
        var savedAccount = settings.Gate.AccountId;
        var savedDevice = settings.Gate.DeviceId;
        var savedSession = settings.Gate.SessionId;
        var savedSecret = settings.DeviceSecret;
        var savedGeneration = liveGeneration;
        var savedEpoch = gate?.Epoch ?? 0;
        var savedRevision = gate?.Revision ?? 0;
        // The secret is compared only for authenticated calls, since anonymous calls never sent
        // it.
        bool SessionMatches() =>
            (!authenticated || settings.DeviceSecret == savedSecret)
            && settings.Gate.AccountId == savedAccount
            && settings.Gate.DeviceId == savedDevice
            && settings.Gate.SessionId == savedSession
            && liveGeneration == savedGeneration
            && (gate?.Epoch ?? 0) == savedEpoch
            && (gate?.Revision ?? 0) == savedRevision;
        using var request = new HttpRequestMessage(method, Api + endpoint);
        if (authenticated)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", savedSecret);
        }
        if (body != null)
        {
            request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
        }
        // Chat requests go through their own client; every other endpoint shares the general one.
        var client = endpoint == "chat" ? chatHttp : http;
        using var response = await client.SendAsync(request, lifetime.Token);
        var bytes = await response.Content.ReadAsByteArrayAsync(lifetime.Token);
        // Anything over 1 MiB (1048576 bytes) is rejected after the whole body has been read,
        // before any parsing.
        if (bytes.Length > 1048576)
        {
            throw new IOException("response_too_large");
        }
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
        {
            // A 401 for a session that has since been replaced is thrown without touching
            // settings, so a stale reply cannot wipe a fresh pairing.
            if (authenticated && SessionMatches())
            {
                if (NativeCredentialFailure.ShouldForgetDevice(response.StatusCode, bytes))
                {
                    // Local work is stopped and live operations invalidated before the secret is
                    // cleared and saved, so nothing keeps running under a credential that is being
                    // forgotten.
                    CancelConnectionGuide(true);
                    StopLocal();
                    InvalidateLiveOps(true);
                    settings.DeviceSecret = "";
                    gate?.Disconnect();
                    Save();
                    SupportAuthenticationRequired();
                    Notice("pair_required");
                }
                else
                {
                    SupportAuthenticationRequired();
                    Notice("account_reauthentication_required");
                }
            }
            // Every 401 throws, whether or not the device was forgotten.
            throw new HttpRequestException("device_unauthorized");
        }
        if (response.StatusCode == (System.Net.HttpStatusCode)429 && SessionMatches())
        {
            var retryHeader = response.Headers.RetryAfter;
            // Retry-After may be a delta or a date; a missing header means 30 seconds. A date 10
            // seconds ahead gives 10, and any value is clamped to 1..120 seconds.
            var retry = retryHeader?.Delta?.TotalSeconds ?? (retryHeader?.Date is { } date ? (date - clock.Now).TotalSeconds : 30);
            nextLiveStatus = clock.Now.AddSeconds(Math.Clamp(retry, 1, 120));
        }
        // The body is parsed even on error status to read the "error" field, so a non-JSON error
        // body throws from here instead.
        using var document = JsonDocument.Parse(bytes);
        if (!response.IsSuccessStatusCode)
        {
            if (SessionMatches())
            {
                Notice(document.RootElement.TryGetProperty("error", out var error) ? error.GetString() ?? "request_failed" : "request_failed");
            }
            throw new HttpRequestException("request_failed");
        }
        // Clone because the document is disposed on return.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Runs one PC command, reporting accepted, started and a final status. It always ends the
    /// registry entry, even when an early status report throws.
    /// </summary>
    private async Task ExecutePcAsync(PcOperationRegistry.Entry entry)
    {
        var command = entry.Command;
        var cancellation = entry.Cancellation.Token;
        var generation = liveGeneration;
        var navigation = atmoNavigation;
        PcAction.TryParse(command.Payload!.Value, out var action);
        var browser = action.Action.StartsWith("atmo_", StringComparison.Ordinal);
        var connection = socket;
        var account = settings.Gate.AccountId;
        // Owned ignores the cancellation token so a cancelled command can still report "cancelled"
        // while the connection, generation and navigation it started under are still current.
        bool Owned() => Liveness.Active(accepted: command.AccountId == account && connection == socket,
            liveGeneration: liveGeneration,
            commandGeneration: generation,
            cancelled: false,
            page: null,
            atmoNavigation: deliveryClean ? atmoNavigation : null,
            commandNavigation: browser ? navigation : null);
        bool Current() => Liveness.Active(accepted: command.AccountId == account && connection == socket,
            liveGeneration: liveGeneration,
            commandGeneration: generation,
            cancelled: cancellation.IsCancellationRequested,
            page: null,
            atmoNavigation: deliveryClean ? atmoNavigation : null,
            commandNavigation: browser ? navigation : null);
        Task PcResultAsync(string status, PcResult? result = null, string? code = null) =>
            PcOutcomeAsync(command, action, status, result, code, Current, cancellation);
        try
        {
            try
            {
                // Checked before every report and step, so a command that went stale or was
                // cancelled stops without sending further status.
                NativeExecution.RequireCurrent(Current, cancellation);
                await PcResultAsync("accepted");
                NativeExecution.RequireCurrent(Current, cancellation);
                await PcResultAsync("started");
                NativeExecution.RequireCurrent(Current, cancellation);
                (string status, PcResult? result) outcome;
                if (action.Action == "atmo_setup")
                {
                    outcome = await ExecuteGuidedSetupAsync(action, command, Current, cancellation);
                }
                else if (browser)
                {
                    outcome = await ExecuteAtmoAsync(action, command, Current, cancellation);
                }
                else if (action.Action == "spotify_control")
                {
                    outcome = await ExecuteSpotifyAsync(action, Current, cancellation);
                }
                else if (action.Action == "studio_watch")
                {
                    outcome = await ExecuteStudioWatchAsync(action, Current, cancellation);
                }
                else if (action.Action == "pc_diagnostics")
                {
                    var diagnostic = await DiagnosticsAsync(Current, cancellation);
                    outcome = ("completed", diagnostic);
                }
                else if (action.Action == "studio_inspect")
                {
                    outcome = await InspectPcStudioAsync(action, Current, cancellation);
                }
                else if (action.Action == "appeal_prepare")
                {
                    var draftedIncident = evidenceStore?.Find(action.IncidentId);
                    var draft = draftedIncident is null ? null : IncidentEvidenceStore.Draft(draftedIncident, settings.Locale);
                    if (draft is not null)
                    {
                        // The draft is shown for editing only; the result records Submitted =
                        // false.
                        ShowEditableDraft(draftedIncident!, draft, cancellation);
                    }
                    // A missing incident or one with no draft reports "unknown" rather than
                    // failing.
                    outcome = (draft is null ? "unknown" : "completed", new PcResult(
                        draftedIncident?.Source ?? "local_studio_uia",
                        clock.Now,
                        new { action.Action, action.IncidentId, Draft = draft, Submitted = false }));
                }
                else if (action.Action == "appeal_fill")
                {
                    outcome = await FillPcAppealAsync(action, Current, cancellation);
                }
                else
                {
                    var selected = await ConfirmPcStudioAsync(command, action, Current, cancellation);
                    NativeExecution.RequireCurrent(Current, cancellation);
                    // A null selection means the user declined, reported as "cancelled".
                    if (selected is null) { await PcResultAsync("cancelled"); return; }
                    outcome = ("completed", new PcResult(
                        "local_pc",
                        clock.Now,
                        new { action.Action, action.Operation, Status = "confirmed", Selected = selected }));
                }
                NativeExecution.RequireCurrent(Current, cancellation);
                // Serializing here surfaces a payload that cannot be serialized as
                // "observation_failed" through the general catch, rather than failing inside the
                // final report.
                outcome.result!.Serialize();
                await PcResultAsync(outcome.status, outcome.result);
            }
            catch (OperationCanceledException)
            {
                if (Owned())
                {
                    // Passes default so the cancellation report itself is not cancelled by the
                    // same token.
                    await PcOutcomeAsync(command, action, "cancelled", null, null, Owned, default);
                }
            }
            catch (Exception)
            {
                if (Current())
                {
                    await PcResultAsync("unknown", UnknownResult(action), "observation_failed");
                }
            }
        }
        finally
        {
            pcOperations.End(command.CommandId);
        }
    }
}
