using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

namespace SynoTro.Ai.Gt.Tests;

public class ProgramTests(StandIn service) : IClassFixture<StandIn>
{
    private Task<JsonElement> Command(object payload) => service.Post("stub/command", new { payload });

    [Fact]
    public async Task StartsWithoutTheBrowserRuntimeAndSaysSo()
    {
        using var app = new App(service.Origin);
        await App.Until(() => app.Status == app.Text("browser_missing"));
        Assert.Equal(2, app.On(() => app.Form.Controls.OfType<System.Windows.Forms.TabControl>().Single().TabCount));
    }

    [Fact]
    public async Task DiagnosticsComeBackWithASampleOfThisPc()
    {
        using var app = await service.Connected();
        var result = await service.Result(await Command(new { action = "pc_diagnostics" }));
        Assert.Equal("completed", result.GetProperty("status").GetString());
        var sample = result.GetProperty("result").GetProperty("data");
        Assert.Equal(1, sample.GetProperty("version").GetInt32());
        Assert.Equal("ok", sample.GetProperty("cpu").GetProperty("processPct").GetProperty("reason").GetString());
    }

    [Fact]
    public async Task PayloadThatDoesNotParseIsRejected()
    {
        using var app = await service.Connected();
        var result = await service.Result(await Command(new { action = "pc_diagnostics", enabled = "yes" }));
        Assert.Equal(("rejected", "invalid_payload"), (result.GetProperty("status").GetString(), result.GetProperty("code").GetString()));
    }

    [Fact]
    public async Task CancelEndsARunningCommand()
    {
        using var app = await service.Connected();
        // A Studio launch waits for the person's answer, so it is still running when the cancel arrives.
        var command = await Command(new { action = "studio_control", operation = "launch" });
        await App.Until(() => app.On(() => app.Form.OwnedForms.Length) == 1);
        await service.Post("stub/cancel", new { commandId = command.GetProperty("commandId").GetString() });
        Assert.Equal("cancelled", (await service.Result(command)).GetProperty("status").GetString());
        await App.Until(() => app.On(() => app.Form.OwnedForms.Length) == 0);
    }

    [Fact]
    public async Task TelemetryFlowsOnlyWhileEnabled()
    {
        using var app = await service.Connected();
        int Samples() => service.Frames().Count(f => f.GetProperty("type").GetString() == "telemetry");
        var before = Samples();
        await service.Post("stub/telemetry", new { enabled = true });
        await App.Until(() => Samples() >= before + 2);
        await service.Post("stub/telemetry", new { enabled = false });
        await Task.Delay(1500);
        var stopped = Samples();
        await Task.Delay(2500);
        Assert.Equal(stopped, Samples());
    }

    [Fact]
    public async Task StopPostsMediaStop()
    {
        using var app = await service.Connected();
        await app.CallAsync("StopAndReconcileAsync");
        await App.Until(() => { lock (service.Output) return service.Output.Any(l => l.Contains(app.Settings.Gate.DeviceId.ToString())); });
        Assert.Equal(app.Text("stopped"), app.Status);
    }

    [Fact]
    public async Task RevokedDeviceIsForgottenOnTheNextCall()
    {
        using var app = await service.Connected();
        await service.Post("stub/revoke", new { accountId = app.Settings.Gate.AccountId });
        await App.Until(() => app.Status == app.Text("pc_offline"));
        await app.CallAsync("StopAndReconcileAsync");
        Assert.Equal("", app.Settings.DeviceSecret);
        Assert.Contains("\"DeviceSecret\": \"\"", File.ReadAllText(Path.Combine(app.Home, "SynoTroAiGt", "settings.json")));
        Assert.Equal(app.Text("pair_required"), app.Status);
    }

    [Fact]
    public async Task BadStaleOrDuplicateCommandsAreRejected()
    {
        using var app = await service.Connected();
        var gate = app.Get<LiveGate>("gate");
        void Admit(string id, object payload, long revision) => app.Call("Admit", JsonSerializer.SerializeToElement(new
        {
            commandId = id, accountId = app.Settings.Gate.AccountId, sessionId = app.Settings.Gate.SessionId,
            executorEpoch = gate.Epoch, revision, expiresAt = DateTimeOffset.UtcNow.AddMinutes(1), payload
        }));
        // The first launch waits for the person's answer, so the second one with its id is a duplicate.
        Admit("same", new { action = "studio_control", operation = "launch" }, gate.Revision);
        Admit("same", new { action = "studio_control", operation = "launch" }, gate.Revision);
        Admit("old", new { action = "pc_diagnostics" }, gate.Revision - 1);
        Admit("bad", new { action = 7 }, gate.Revision);
        string? Code(string id) => service.Frames().LastOrDefault(f => f.TryGetProperty("commandId", out var c) && c.GetString() == id
            && f.GetProperty("status").GetString() == "rejected") is { ValueKind: JsonValueKind.Object } f ? f.GetProperty("code").GetString() : null;
        await App.Until(() => Code("same") is not null && Code("old") is not null && Code("bad") is not null);
        Assert.Equal(["busy_or_duplicate", "stale_command", "invalid_payload"], new[] { Code("same"), Code("old"), Code("bad") });
    }

    [Fact]
    public async Task UpdateIsOfferedAndAFileWhoseHashDiffersIsRefused()
    {
        var hash = Core.PcResult.HashText("the real one");
        Listener? listener = null;
        using var _ = listener = new Listener(path => path.EndsWith("release/latest")
            ? (200, JsonSerializer.Serialize(new { version = "9.1", url = listener!.Origin + "setup.exe", sha256 = hash }))
            : (200, "another file"));
        using var app = new App(listener.Origin);
        await App.Until(() => app.Get<ReleaseManifest?>("availableRelease") is not null);
        Assert.True(app.Get<System.Windows.Forms.Button>("updateButton").Visible);
        await app.CallAsync("UpdateAsync");
        Assert.Equal(app.Text("update_rejected"), app.Status);
        Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "SynoTroAiGt-9.1.exe")));
    }
}

public class ServiceCallTests
{
    private static async Task<Exception?> Api(App app, string endpoint) =>
        await Record.ExceptionAsync(() => app.CallAsync<JsonElement>("ApiAsync", HttpMethod.Get, endpoint, null, true));

    private static ClientSettings Paired() => new() { DeviceSecret = "gtd_" + new string('a', 40), Gate = { AccountId = "acct" } };

    [Fact]
    public async Task UnauthorizedForgetsTheDeviceOnlyWhenRevokedOrUnknown()
    {
        using var listener = new Listener(path => (401, path.EndsWith("revoked") ? "{\"error\":\"device_revoked\"}" : "{\"error\":\"session_expired\"}"));
        using var app = new App(listener.Origin, Paired());
        Assert.IsType<HttpRequestException>(await Api(app, "other"));
        Assert.NotEqual("", app.Settings.DeviceSecret);
        Assert.Equal(app.Text("account_reauthentication_required"), app.Status);
        Assert.IsType<HttpRequestException>(await Api(app, "revoked"));
        Assert.Equal("", app.Settings.DeviceSecret);
        Assert.Equal(app.Text("pair_required"), app.Status);
    }

    [Fact]
    public async Task TooManyRequestsBacksOffAndALargeBodyIsRefused()
    {
        using var listener = new Listener(path => path.EndsWith("large") ? (200, "[" + new string(' ', 1 << 20) + "]") : (429, "{\"error\":\"rate_limited\"}"));
        using var app = new App(listener.Origin, Paired());
        Assert.IsType<HttpRequestException>(await Api(app, "busy"));
        var next = app.Get<DateTimeOffset>("nextLiveStatus") - DateTimeOffset.UtcNow;
        Assert.InRange(next.TotalSeconds, 80, 90);
        Assert.Equal("response_too_large", Assert.IsType<IOException>(await Api(app, "large")).Message);
    }
}
