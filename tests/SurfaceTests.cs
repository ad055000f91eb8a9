using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using SynoTro.Ai.Gt.Core;
using Xunit;

namespace SynoTro.Ai.Gt.Tests;

public class StudioSurfaceTests(StandIn service) : IClassFixture<StandIn>
{
    private async Task<string?> Run(object payload, Action? whileRunning = null)
    {
        var command = await service.Post("stub/command", new { payload });
        whileRunning?.Invoke();
        var result = await service.Result(command);
        return result.GetProperty("status").GetString() + " " + (result.GetProperty("result") is { ValueKind: JsonValueKind.Object } r
            && r.GetProperty("data").TryGetProperty("reason", out var reason) ? reason.GetString() : "");
    }

    [Fact]
    public async Task WatcherFindsIncidentsAndAppealPrepareDraftsOne()
    {
        using var app = await service.Connected();
        Assert.Equal("unknown log_folder_missing", await Run(new { action = "studio_watch", enabled = true }));
        var logs = Directory.CreateDirectory(Path.Combine(app.Home, "TikTok LIVE Studio", "logs")).FullName;
        File.WriteAllText(Path.Combine(logs, "old.log"), "your account was banned\n");
        File.SetLastWriteTimeUtc(Path.Combine(logs, "old.log"), DateTime.UtcNow.AddHours(-1));
        File.WriteAllText(Path.Combine(logs, "live.log"), "stream started\nnotice: community guidelines violation\n");
        app.Call("ShowStudioWizard");
        Assert.Equal("completed ", await Run(new { action = "studio_watch", enabled = true }));
        var incident = Assert.Single(app.Get<IncidentEvidenceStore>("evidenceStore").Incidents);
        Assert.Equal("notice: community guidelines violation", incident.Summary);
        Assert.Contains(incident.Id, app.On(() => app.Form.OwnedForms.Single().Controls[0].Controls.OfType<ListBox>().Last().Items.Cast<string>().ToArray()));
        var draft = await service.Result(await service.Post("stub/command", new { payload = new { action = "appeal_prepare", incidentId = incident.Id } }));
        var data = draft.GetProperty("result").GetProperty("data");
        Assert.Equal(("completed", false), (draft.GetProperty("status").GetString(), data.GetProperty("submitted").GetBoolean()));
        Assert.Contains(incident.Summary, data.GetProperty("draft").GetString());
        Assert.Equal(2, app.On(() => app.Form.OwnedForms.Length));
    }

    [Fact]
    public async Task StudioCommandsSayTheInstallationIsMissingAndAStaleOrDeclinedConfirmationCancels()
    {
        using var app = await service.Connected();
        Assert.Equal("unknown studio_identity_missing", await Run(new { action = "studio_inspect", role = "GoLive" }));
        async Task Asked() => await App.Until(() => app.On(() => app.Form.OwnedForms.Length) == 1);
        Assert.Equal("cancelled ", await Run(new { action = "studio_control", operation = "start" }, () => { Asked().Wait(); app.Click(app.Text("wizard"), app.Text("no")); }));
        Assert.Equal("unknown studio_identity_missing", await Run(new { action = "studio_control", operation = "prepare", url = "https://x" },
            () => { Asked().Wait(); app.Click(app.Text("wizard"), app.Text("yes")); }));
        var revision = app.Get<LiveGate>("gate").Revision;
        Assert.Equal("cancelled ", await Run(new { action = "studio_control", operation = "stop" }, () =>
        {
            Asked().Wait();
            service.Post("stub/lease", new { }).Wait();
            App.Until(() => app.Get<LiveGate>("gate").Revision > revision).Wait();
            app.Click(app.Text("wizard"), app.Text("yes"));
        }));
    }

    [Fact]
    public void WatcherReadsAtMost64KiBOfWholeLines()
    {
        using var app = new App(service.Origin);
        var logs = Directory.CreateDirectory(Path.Combine(app.Home, "TikTok LIVE Studio", "logs")).FullName;
        var log = Path.Combine(logs, "a.log");
        File.WriteAllText(log, string.Concat(Enumerable.Repeat("banner shown\n", 6000)) + "account suspended\nviolation pending");
        string[] Read() { app.Call("WatchStudioLog"); return app.Get<IncidentEvidenceStore>("evidenceStore").Incidents.Select(i => i.Summary).ToArray(); }
        Assert.Empty(Read());
        Assert.Equal(["account suspended"], Read());
        File.AppendAllText(log, "\n");
        Assert.Equal(["account suspended", "violation pending"], Read());
        var incident = app.Get<IncidentEvidenceStore>("evidenceStore").Incidents[0];
        Assert.Contains("account suspended", IncidentEvidenceStore.Draft(incident, "de"));
        Assert.Null(IncidentEvidenceStore.Draft(incident with { Summary = "" }, "de"));
    }
}

public class SpotifySurfaceTests(StandIn service) : IClassFixture<StandIn>
{
    [Fact]
    public async Task SpotifyControlSaysSpotifyIsMissingAndRefusesABadSearch()
    {
        using var app = await service.Connected();
        async Task<string?> Reason(object payload) => (await service.Result(await service.Post("stub/command", new { payload })))
            .GetProperty("result").GetProperty("data").GetProperty("reason").GetString();
        Assert.Equal("spotify_not_installed", await Reason(new { action = "spotify_control", operation = "play" }));
        Assert.Equal("invalid_text", await Reason(new { action = "spotify_control", operation = "search", text = "file:///etc" }));
    }

    [Fact]
    public async Task DialogInspectsResetsOnLocaleAndIsDisposedOnClose()
    {
        using var app = new App(service.Origin);
        app.Call("ShowSpotifyQualification");
        var dialog = app.Get<Form>("spotifyQualificationDialog");
        var controls = app.On(() => dialog.Controls[0].Controls.Cast<Control>().ToArray());
        app.On(() => { ((Button)controls[1]).PerformClick(); return 0; });
        await App.Until(() => app.On(() => controls[8].Text).Contains("Spotify"));
        app.Set("spotifyProfile", SpotifyTests.Profile());
        var revision = app.Get<long>("spotifyProfileRevision");
        app.On(() => ((ComboBox)controls[0]).SelectedItem = "de");
        Assert.Null(app.Get<SpotifyProfile?>("spotifyProfile"));
        Assert.Equal(revision + 1, app.Get<long>("spotifyProfileRevision"));
        app.On(() => { dialog.Close(); return 0; });
        Assert.True(dialog.IsDisposed);
        Assert.Null(app.Get<Form?>("spotifyQualificationDialog"));
    }

    [Fact]
    public async Task ResultUpdatesTheObservationOnlyUnderACurrentProfile()
    {
        using var app = new App(service.Origin);
        app.Set("spotifyPlatform", new SpotifyTests.Platform(true, true));
        async Task<(string, PcResult?)> Execute(string operation) =>
            await app.CallAsync<(string, PcResult?)>("ExecuteSpotifyAsync", SpotifyTests.Action(operation), new Func<bool>(() => true), CancellationToken.None);
        var unqualified = await Execute("play");
        Assert.Equal(("unknown", "not_qualified"), (unqualified.Item1, ((SpotifyResultData)unqualified.Item2!.Data!).Reason));
        Assert.Null(app.Get<SpotifyObservation?>("spotifyObservation"));
        app.Set("spotifyProfile", SpotifyTests.Profile() with { ObservedAt = DateTimeOffset.UtcNow });
        app.Set("spotifyProfileAccount", "");
        app.Set("spotifyObservation", new SpotifyObservation(true, "1.2", true, "", "Play", "Song", "", "", null));
        Assert.Equal("completed", (await Execute("play")).Item1);
        Assert.Equal("Pause", app.Get<SpotifyObservation>("spotifyObservation").State);
    }
}

public class GuideTests(StandIn service) : IClassFixture<StandIn>
{
    private static string? Code(App app) => Regex.Match(app.Status, "[A-Z0-9]{4}-[A-Z0-9]{4}") is { Success: true } m ? m.Value : null;

    [Fact]
    public async Task GuidePairsConnectsAndStopsAtThePage()
    {
        using var app = new App(service.Origin);
        var guide = app.CallAsync("BeginConnectionGuideAsync");
        await App.Until(() => Code(app) is not null);
        await service.Post("stub/approve", new { userCode = Code(app) });
        await guide;
        Assert.StartsWith("gtd_", app.Settings.DeviceSecret);
        Assert.Contains(app.Settings.DeviceSecret, File.ReadAllText(Path.Combine(app.Home, "SynoTroAiGt", "settings.json")));
        Assert.True(app.Get<LiveGate>("gate").HasLease(DateTimeOffset.UtcNow));
        Assert.Equal(app.Text("browser_missing"), app.Status);
        Assert.False(app.Get<bool>("ConnectionGuideCompleted"));
    }

    [Fact]
    public async Task CancelledGuideLeavesSettingsAsTheyWere()
    {
        using var app = new App(service.Origin);
        var guide = app.CallAsync("BeginConnectionGuideAsync");
        await App.Until(() => Code(app) is not null);
        app.Call("CancelConnectionGuide", true);
        await guide;
        await service.Post("stub/approve", new { userCode = Code(app) });
        await Task.Delay(2500);
        Assert.Equal("", app.Settings.DeviceSecret);
        Assert.False(File.Exists(Path.Combine(app.Home, "SynoTroAiGt", "settings.json")));
    }

    [Fact]
    public async Task PairingRefusesBadTicketsAndEndsWhenExpiredOrDenied()
    {
        var ticket = new Dictionary<string, object> { ["pairingId"] = Guid.NewGuid(), ["deviceSecret"] = "gtd_" + new string('x', 40), ["userCode"] = "ABCD-1234", ["verificationUrl"] = "" };
        var status = "expired";
        using var listener = new Listener(path => (200, path.EndsWith("start") ? JsonSerializer.Serialize(ticket) : JsonSerializer.Serialize(new { status })));
        using var app = new App(listener.Origin);
        async Task<string?> Pair() => (await Record.ExceptionAsync(() =>
            app.CallAsync<(string, string)>("PairForConnectionGuideAsync", new Func<bool>(() => true), CancellationToken.None)))?.Message;
        foreach (var (key, value) in new (string, object)[] { ("pairingId", Guid.Empty), ("deviceSecret", "gtd_short"), ("deviceSecret", "xyz_" + new string('x', 40)), ("userCode", "abcd-1234") })
        {
            var kept = ticket[key];
            ticket[key] = value;
            Assert.Equal("pair_invalid", await Pair());
            ticket[key] = kept;
        }
        Assert.Equal("pair_expired", await Pair());
        status = "denied";
        Assert.Equal("pair_denied", await Pair());
        Assert.Equal("", app.Settings.DeviceSecret);
    }

    [Fact]
    public async Task BindingEndsOnAFailedAttestation()
    {
        var expires = DateTimeOffset.UtcNow.AddMinutes(1);
        using var listener = new Listener(_ => (200, JsonSerializer.Serialize(new { bindingId = "b1", challenge = new string('c', 43), expiresAt = expires })));
        using var http = new HttpClient { BaseAddress = new Uri(listener.Origin) };
        var request = new BrowserBindingRequest(Guid.NewGuid(), "context", MainForm.ServiceOrigin, null);
        Task<BrowserBinding> Bind(bool attested) => NativeIntegrationClient.BindAsync(http, "gtd_x", request, (_, _) => Task.FromResult(attested), () => DateTimeOffset.UtcNow, default);
        Assert.Equal("attestation_failed", (await Assert.ThrowsAsync<InvalidOperationException>(() => Bind(false))).Message);
        Assert.DoesNotContain("/browser/bind/confirm", listener.Requests);
        Assert.Equal("b1", (await Bind(true)).BindingId);
        Assert.Contains("/browser/bind/confirm", listener.Requests);
        expires = DateTimeOffset.UtcNow.AddMinutes(-1);
        await Assert.ThrowsAsync<IOException>(() => Bind(true));
    }

    [Fact]
    public void ForgetDeviceAndTrustedPageRules()
    {
        byte[] Body(string error) => JsonSerializer.SerializeToUtf8Bytes(new { error });
        Assert.True(NativeCredentialFailure.ShouldForgetDevice(HttpStatusCode.Unauthorized, Body("device_revoked")));
        Assert.True(NativeCredentialFailure.ShouldForgetDevice(HttpStatusCode.Unauthorized, Body("device_unknown")));
        Assert.False(NativeCredentialFailure.ShouldForgetDevice(HttpStatusCode.Unauthorized, Body("token_expired")));
        Assert.False(NativeCredentialFailure.ShouldForgetDevice(HttpStatusCode.Forbidden, Body("device_revoked")));
        Assert.False(NativeCredentialFailure.ShouldForgetDevice(HttpStatusCode.Unauthorized, [0x7b]));
        Assert.True(AtmoTrust.Parent("https://www.atmoelite.com/atmolive/panel"));
        Assert.False(AtmoTrust.Parent("http://www.atmoelite.com/atmolive/panel"));
        Assert.False(AtmoTrust.Parent("https://www.atmoelite.com.evil.example/atmolive/"));
        Assert.False(AtmoTrust.Parent("https://www.atmoelite.com/other/"));
        Assert.False(AtmoTrust.Parent(null));
    }
}
