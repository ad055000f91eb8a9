using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SynoTro.Ai.Gt.Core;

namespace SynoTro.Ai.Gt;

/// <summary>The connection guide, pairing, and the bound browser page.</summary>
internal sealed partial class MainForm
{
    private CancellationTokenSource? connectionGuideCancellation;
    private CancellationTokenSource? signInCancellation;
    private bool ConnectionGuideCompleted;
    private string connectionGuideAccount = "";
    private Guid connectionGuideDevice;
    private long connectionGuideNavigation;
    private TaskCompletionSource<bool> connectionGuideReady = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource<bool> connectionGuidePage = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool supportPageObserved;
    private string supportPageAccount = "";
    private long supportPageNavigation;

    /// <summary>
    /// Pairs when unpaired, connects the PC, waits for the trusted page and signs it in; then shows the page.
    /// </summary>
    private async Task BeginConnectionGuideAsync()
    {
        var guide = new ConnectionGuideCancel
        {
            owner = this,
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token),
            originalDevice = settings.Gate.DeviceId,
            initiallyPaired = settings.DeviceSecret.Length > 0,
            originalSecret = settings.DeviceSecret,
            originalAccount = settings.Gate.AccountId,
            expectedSecret = settings.DeviceSecret,
            expectedAccount = settings.Gate.AccountId
        };
        if (guide.ReuseCurrent()) { tabs.SelectedIndex = 1; return; }
        CancelConnectionGuide(false);
        connectionGuideCancellation = guide.cancellation;
        var cancellation = guide.cancellation.Token;
        try
        {
            if (!guide.Paired()) await guide.PairAsync(cancellation);
            await guide.ConnectPcAsync(cancellation);
            await guide.PrepareAsync(cancellation);
            await guide.SignInAsync(true, cancellation);
            NativeExecution.RequireCurrent(guide.ExpectedCurrent, cancellation);
            ConnectionGuideCompleted = true;
            connectionGuideAccount = settings.Gate.AccountId;
            connectionGuideDevice = settings.Gate.DeviceId;
            connectionGuideNavigation = atmoNavigation;
            ReportConnectionGuide("guide_done");
            tabs.SelectedIndex = 1;
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (error is IOException or HttpRequestException or InvalidOperationException or TimeoutException or JsonException
                                          or KeyNotFoundException)
        {
            if (guide.Current()) ReportConnectionGuide(error is HttpRequestException or KeyNotFoundException or JsonException ? "guide_failed" : error.Message);
        }
        finally
        {
            if (ReferenceEquals(connectionGuideCancellation, guide.cancellation)) connectionGuideCancellation = null;
            guide.cancellation.Dispose();
        }
    }

    private void CancelConnectionGuide(bool report)
    {
        var running = connectionGuideCancellation;
        connectionGuideCancellation = null;
        running?.Cancel();
        if (report && running is not null) ReportConnectionGuide("guide_cancelled");
    }

    private void ReportConnectionGuide(string step) => Notice(step);

    /// <summary>Waits, at most 30 seconds, until ready holds; a failed wait task ends it with that failure.</summary>
    private static async Task WaitForConnectionGuideAsync(Func<bool> ready, Func<Task> wait, Func<bool> current, CancellationToken cancellation)
    {
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        bound.CancelAfter(TimeSpan.FromSeconds(30));
        while (true)
        {
            NativeExecution.RequireCurrent(current, cancellation);
            if (ready()) return;
            if (bound.IsCancellationRequested) throw new TimeoutException("guide_timeout");
            var signal = wait();
            await Task.WhenAny(signal, Task.Delay(signal.IsCompleted ? 250 : 1000, bound.Token));
            if (signal.IsFaulted) await signal;
        }
    }

    /// <summary>
    /// Shows the user code, opens the verification page and polls every 2 s; the new secret and
    /// account are adopted only on approval.
    /// </summary>
    private async Task<(string, string)> PairForConnectionGuideAsync(Func<bool> current, CancellationToken cancellation)
    {
        var session = new BrowserSession
        {
            owner = this,
            current = current,
            beforeAccount = settings.Gate.AccountId,
            beforeSecret = settings.DeviceSecret,
            beforeDevice = settings.Gate.DeviceId,
            cancellation = cancellation
        };
        var ticket = await session.start();
        status.Text = L("confirm_browser") + "\n" + ticket.UserCode;
        try { Process.Start(new ProcessStartInfo(ticket.VerificationUrl) { UseShellExecute = true })?.Dispose(); }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or IOException) { }
        while (true)
        {
            await Task.Delay(2000, cancellation);
            var state = await session.status(ticket.PairingId, ticket.DeviceSecret);
            if (state.Status == "pending") continue;
            if (state.Status != "approved" || state.AccountId is not { Length: > 0 } account) throw new IOException("pair_" + state.Status);
            session.accept();
            settings.DeviceSecret = ticket.DeviceSecret;
            settings.Gate.AccountId = account;
            Save();
            return (account, ticket.DeviceSecret);
        }
    }

    internal void ObserveSupportPageIdentity(bool observed, string? account = default)
    {
        supportPageObserved = observed;
        supportPageAccount = account ?? "";
        supportPageNavigation = atmoNavigation;
    }

    private bool SupportPageIdentityCurrent() => supportPageObserved && supportPageAccount == settings.Gate.AccountId
        && supportPageNavigation == atmoNavigation;

    /// <summary>
    /// Signs the page in as this PC's account: a session the service already holds is reused, else
    /// a one-time code from the service is handed to the bound page.
    /// </summary>
    private async Task CompleteNativeSignInAsync(bool allowRenewal, Func<bool> current, CancellationToken cancellation)
    {
        CancelNativeSignIn();
        var own = signInCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        var browser = new ConnectionGuideBrowser { current = current, cancellation = own.Token, owner = this };
        try
        {
            var session = await browser.BrowserApiAsync("browser/session");
            var account = session.GetProperty("accountId").GetString();
            if (!session.GetProperty("signedIn").GetBoolean() || account != settings.Gate.AccountId)
            {
                if (!allowRenewal) throw new InvalidOperationException("sign_in_required");
                var code = (await browser.BrowserApiAsync("browser/sign-in")).GetProperty("code").GetString() ?? "";
                using var handshake = await AcquireBrowserBindingAsync(null, current, own.Token)
                    ?? throw new InvalidOperationException("page_unavailable");
                var script = "(()=>{try{return (" + BrowserCheck(handshake) + ")&&window.atmoNativeBinding.signIn(" +
                             JsonSerializer.Serialize(code) + ")===true}catch{return false}})()";
                if (await BrowserScriptAsync(script, handshake.IsBindingUsable, own.Token) != "true")
                    throw new InvalidOperationException("sign_in_failed");
            }
            ObserveSupportPageIdentity(true, settings.Gate.AccountId);
        }
        catch (HttpRequestException)
        {
            browser.InvalidateCredential();
            throw;
        }
        finally
        {
            if (ReferenceEquals(signInCancellation, own)) signInCancellation = null;
            own.Dispose();
        }
    }

    private void CancelNativeSignIn()
    {
        var running = signInCancellation;
        signInCancellation = null;
        running?.Cancel();
    }

    internal async Task<string> BrowserScriptAsync(string script, Func<bool> current, CancellationToken cancellation)
    {
        NativeExecution.RequireCurrent(current, cancellation);
        if (atmo.CoreWebView2 is null) throw new InvalidOperationException("browser_missing");
        var result = await atmo.ExecuteScriptAsync(script).WaitAsync(cancellation);
        NativeExecution.RequireCurrent(current, cancellation);
        return result;
    }

    private string BrowserCheck(BindingHandshake handshake) =>
        "(" + handshake.handshakeGuard + ")&&window.atmoNativeBinding?.isCurrent(" + JsonSerializer.Serialize(handshake.context) + ")===true";

    /// <summary>
    /// Binds the trusted page to this PC for one context (and command): the service issues a
    /// challenge that the page attests. Null when the page is not there or the binding fails.
    /// </summary>
    private async Task<BindingHandshake?> AcquireBrowserBindingAsync(Command? command, Func<bool> current, CancellationToken cancellation)
    {
        if (atmo.CoreWebView2 is null || !atmoLoaded || !deliveryClean || socket is null || !AtmoTrust.Parent(atmo.Source?.AbsoluteUri)) return null;
        var handshake = new BindingHandshake
        {
            current = current,
            cancellation = cancellation,
            connection = socket,
            form = this,
            account = settings.Gate.AccountId,
            device = settings.Gate.DeviceId,
            navigation = atmoNavigation,
            generation = liveGeneration,
            session = settings.Gate.SessionId,
            epoch = gate.Epoch,
            revision = gate.Revision,
            deadline = new CancellationTokenSource(TimeSpan.FromSeconds(30)),
            context = Guid.NewGuid().ToString("N"),
            handshakeGuard = "location.origin===" + JsonSerializer.Serialize(ServiceOrigin),
            command = command!
        };
        handshake.handshakeCancellation = handshake.deadline.Token;
        try
        {
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, handshake.deadline.Token);
            handshake.binding = await lifecycle.BindAsync(new BrowserBindingRequest(handshake.device, handshake.context,
                ServiceOrigin, command?.CommandId), handshake.AttestAsync, linked.Token);
            if (handshake.IsBindingUsable()) return handshake;
        }
        catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException or JsonException
                                          or OperationCanceledException && !cancellation.IsCancellationRequested) { }
        handshake.Dispose();
        return null;
    }

    /// <summary>atmo_navigate clicks the page's section button; atmo_tts sets its speech controls.</summary>
    private async Task<(string, PcResult?)> ExecuteAtmoAsync(PcAction action, Command command, Func<bool> current, CancellationToken cancellation)
    {
        string? body = action.Action switch
        {
            "atmo_navigate" when action.Section is { } section && Regex.IsMatch(section, "^[a-z_]{1,32}$") =>
                "const b=one('button.nav-item[data-section=" + section + "]');if(!b)return false;b.click();return true",
            "atmo_tts" when action.Enabled is not null || action.Volume is >= 0 and <= 1 =>
                "const t=one('#ttsEnabled'),v=one('#ttsVol');" +
                (action.Enabled is { } on ? "if(!t)return false;if(t.checked!==" + (on ? "true" : "false") + ")t.click();" : "") +
                (action.Volume is { } volume ? "if(!v)return false;v.value=" + JsonSerializer.Serialize(volume) + ";v.dispatchEvent(new Event('input',{bubbles:true}));" : "") +
                "return true",
            _ => null
        };
        return await RunOnPageAsync(action, command, body, current, cancellation);
    }

    private async Task<(string, PcResult?)> ExecuteGuidedSetupAsync(PcAction action, Command command, Func<bool> current, CancellationToken cancellation)
    {
        var body = action.Locale is "it" or "en" or "es" or "fr" or "de"
            ? "return window.AtmoGuidedSetup.start(" + JsonSerializer.Serialize(action.Locale) + ")===true" : null;
        return await RunOnPageAsync(action, command, body, current, cancellation);
    }

    private async Task<(string, PcResult?)> RunOnPageAsync(PcAction action, Command command, string? body, Func<bool> current, CancellationToken cancellation)
    {
        using var handshake = body is null ? null : await AcquireBrowserBindingAsync(command, current, cancellation);
        if (handshake is null) return ("unknown", UnknownResult(action));
        var script = "(()=>{try{if(!(" + BrowserCheck(handshake) + "))return false;const one=s=>{const a=document.querySelectorAll(s);" +
                     "return a.length===1&&a[0].getClientRects().length>0&&!a[0].disabled?a[0]:null};" + body + "}catch{return false}})()";
        var done = await BrowserScriptAsync(script, () => current() && handshake.IsBindingUsable(), cancellation) == "true";
        return (done ? "completed" : "unknown", new PcResult("local_atmo_page", clock.Now, new { action.Action, action.Section, action.Locale, Done = done }));
    }

    /// <summary>Still the same page, navigation and live state as when the capture began.</summary>
    private sealed class cw
    {
        public MainForm zf = null!;
        public long generation, navigation, epoch, revision;
        public Guid session;
        public bool zg() => zf.LiveCurrent(generation, session, epoch, revision) && navigation == zf.atmoNavigation && zf.atmoLoaded;
    }
}

internal sealed record PairingTicket(Guid PairingId, string DeviceSecret, string UserCode, string VerificationUrl);
internal sealed record PairingStatus(string Status, string? AccountId);
internal sealed record BrowserBinding(string BindingId, DateTimeOffset ExpiresAt);
internal sealed record BrowserBindingRequest(Guid DeviceId, string Context, string Origin, string? CommandId);

/// <summary>Only https pages of the service's own origin under /atmolive/ are trusted.</summary>
internal static class AtmoTrust
{
    public static bool Parent(string? uri) => Uri.TryCreate(uri, UriKind.Absolute, out var parsed) && parsed.Scheme == Uri.UriSchemeHttps
        && parsed.GetLeftPart(UriPartial.Authority) == MainForm.ServiceOrigin && parsed.AbsolutePath.StartsWith("/atmolive/", StringComparison.Ordinal);
}

internal static class NativeCredentialFailure
{
    /// <summary>Only a 401 that says the device is revoked or unknown forgets the device.</summary>
    public static bool ShouldForgetDevice(HttpStatusCode status, byte[] body)
    {
        if (status != HttpStatusCode.Unauthorized) return false;
        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("error", out var error)
                && error.ValueKind == JsonValueKind.String && error.GetString() is "device_revoked" or "device_unknown";
        }
        catch (JsonException) { return false; }
    }
}

/// <summary>
/// Binds the page: the service issues a challenge, the page attests it, and the service confirms
/// the binding. A failed attestation ends the binding before it is confirmed.
/// </summary>
internal static class NativeIntegrationClient
{
    private static JsonSerializerOptions Json => MainForm.Json;

    public static async Task<BrowserBinding> BindAsync(HttpClient http, string secret, BrowserBindingRequest request,
        Func<string, CancellationToken, Task<bool>> attest, Func<DateTimeOffset> now, CancellationToken cancellation)
    {
        var issued = await PostAsync(http, secret, "browser/bind", request, cancellation);
        var bindingId = issued.GetProperty("bindingId").GetString() ?? throw new IOException("binding_invalid");
        if (issued.GetProperty("expiresAt").GetDateTimeOffset() <= now()) throw new IOException("binding_expired");
        if (!await attest(issued.GetProperty("challenge").GetString() ?? "", cancellation)) throw new InvalidOperationException("attestation_failed");
        var binding = (await PostAsync(http, secret, "browser/bind/confirm", new { bindingId }, cancellation)).Deserialize<BrowserBinding>(Json);
        return binding is not null && binding.BindingId == bindingId && binding.ExpiresAt > now() ? binding : throw new IOException("binding_invalid");
    }

    private static async Task<JsonElement> PostAsync(HttpClient http, string secret, string endpoint, object body, CancellationToken cancellation)
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json")
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", secret);
        using var response = await http.SendAsync(message, cancellation);
        if (!response.IsSuccessStatusCode) throw new HttpRequestException("binding_refused");
        using var document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
        return document.RootElement.Clone();
    }
}
