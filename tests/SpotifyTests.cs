using SynoTro.Ai.Gt.Core;
using Xunit;

namespace SynoTro.Ai.Gt.Tests;

public class SpotifyTests
{
    internal static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    internal static SpotifyControl Control(string runtime, string parent, string type, string name, string value = "") =>
        new("", type, name, value, true, false, type == "Button" ? ["Invoke"] : ["Value"], runtime, parent);

    internal static SpotifySnapshot Snapshot(string suffix, string state, string title, string search = "") =>
        new("hash", "1.2", "en", 1, 2, 3, "Chrome", Now, [
            Control("root" + suffix, "", "Window", "Spotify"),
            Control("play" + suffix, "root" + suffix, "Button", state),
            Control("next" + suffix, "root" + suffix, "Button", "Next"),
            Control("title" + suffix, "root" + suffix, "Text", title),
            Control("search" + suffix, "root" + suffix, "Edit", "Search", search),
            Control("progress" + suffix, "root" + suffix, "Slider", "Progress", "12.5")], false);

    internal static SpotifyProfile Profile()
    {
        var session = new SpotifyQualificationSession(null);
        var window = Snapshot("", "Play", "Song");
        session.Observe(window, 1, SpotifyRole.PlayPause, true, Now, 1);
        session.Observe(window, 2, SpotifyRole.Next, true, Now, 1);
        session.Observe(window, 3, SpotifyRole.Title, false, Now, 1);
        session.Observe(window, 5, SpotifyRole.Progress, false, Now, 1000);
        return session.Observe(window, 4, SpotifyRole.Search, true, Now, 1);
    }

    [Fact]
    public void SessionNeedsAttestationForEffects()
    {
        var session = new SpotifyQualificationSession(null);
        var window = Snapshot("", "Play", "Song");
        Assert.Equal("attestation_required", Assert.Throws<InvalidOperationException>(() => session.Observe(window, 1, SpotifyRole.PlayPause, false, Now, 1)).Message);
        Assert.Equal("selection_changed", Assert.Throws<InvalidOperationException>(() => session.Observe(window, -1, SpotifyRole.Title, false, Now, 1)).Message);
        var profile = session.Observe(window, 3, SpotifyRole.Title, false, Now, 1);
        Assert.Equal([new SpotifyPath("Text", 0)], Assert.Single(profile.Bindings).Relative!);
    }

    [Fact]
    public void ResolveByRuntimeIdThenByRelativePath()
    {
        var profile = Profile();
        Assert.Equal("play", profile.Resolve(SpotifyRole.PlayPause, Snapshot("", "Play", "Song"))!.RuntimeId);
        // After a restart every runtime id differs; the relative path still reaches the second button.
        var restarted = Snapshot("-2", "Pause", "Other");
        Assert.Equal("next-2", profile.Resolve(SpotifyRole.Next, restarted)!.RuntimeId);
        Assert.True(profile.Bound(restarted, Now));
        Assert.False(profile.Bound(restarted, Now.AddHours(13)));
        Assert.False(profile.Bound(restarted with { Locale = "it" }, Now));
        var observation = profile.Observe(restarted, Now);
        Assert.Equal(new SpotifyObservation(true, "1.2", true, "", "Pause", "Other", "", "", 12500), observation);
    }

    [Fact]
    public void TextRules()
    {
        Assert.True(SpotifyText.Valid("Blue in Green"));
        Assert.False(SpotifyText.Valid("   "));
        Assert.False(SpotifyText.Valid("https://example.org"));
        Assert.False(SpotifyText.Valid("C:\\music"));
        Assert.False(SpotifyText.Valid("a\u0007b"));
        Assert.False(SpotifyText.Valid(new string('a', 161)));
        Assert.True(SpotifyText.Same(" ＳＯＮＧ ", "song"));
        Assert.False(SpotifyText.Same(null, "song"));
        Assert.Equal("value", SpotifyText.Read(Control("x", "", "Edit", "name", "value")));
        Assert.Equal("name", SpotifyText.Read(Control("x", "", "Edit", "name", " ")));
    }

    /// <summary>A platform whose Spotify window answers each effect as the real app would, or not at all.</summary>
    internal sealed class Platform(bool installed, bool effective) : ISpotifyPlatform
    {
        private SpotifySnapshot window = Snapshot("", "Play", "Song");
        public Task<SpotifyInstallation?> ResolveAsync(Func<bool> current, CancellationToken cancellation) =>
            Task.FromResult(installed ? new SpotifyInstallation("spotify.exe", "hash", "1.2", "Spotify AB") : null);
        public Task LaunchAsync(SpotifyInstallation admitted, Func<bool> current, CancellationToken cancellation) => Task.CompletedTask;
        public Task<SpotifySnapshot?> InspectAsync(SpotifyInstallation installation, Func<bool> current, CancellationToken cancellation) =>
            Task.FromResult<SpotifySnapshot?>(window);
        public Task SetValueAsync(SpotifyInstallation installation, SpotifySnapshot snapshot, SpotifyControl control, string value, Func<bool> current, CancellationToken cancellation)
        {
            if (effective) window = Snapshot("", "Play", "Song", value);
            return Task.CompletedTask;
        }
        public Task InvokeAsync(SpotifyInstallation installation, SpotifySnapshot snapshot, SpotifyControl control, Func<bool> current, CancellationToken cancellation)
        {
            if (effective) window = Snapshot("", control.Name == "Play" ? "Pause" : "Play", control.Name == "Next" ? "Next song" : "Song");
            return Task.CompletedTask;
        }
    }

    internal static PcAction Action(string operation, string? text = null, string? title = null) =>
        new("spotify_control", operation, null, text, title, null, null, null, null, null, null, null, null);

    private static async Task<(string Status, SpotifyResultData Data)> Run(Platform platform, PcAction action)
    {
        var execution = await new SpotifyExecutor(platform, Profile(), () => Now).ExecuteAsync(action, () => true, default);
        Assert.Equal("local_spotify_uia", execution.Result.Source);
        return (execution.Status, (SpotifyResultData)execution.Result.Data!);
    }

    [Fact]
    public async Task ExecutorConfirmsOnlyWhatItSees()
    {
        var search = await Run(new Platform(true, true), Action("search", "Kind of Blue"));
        Assert.Equal(("completed", true, "confirmed"), (search.Status, search.Data.Confirmed, search.Data.Reason));
        var unseen = await Run(new Platform(true, false), Action("search", "Kind of Blue"));
        Assert.Equal(("unknown", false, "unconfirmed"), (unseen.Status, unseen.Data.Confirmed, unseen.Data.Reason));
        var play = await Run(new Platform(true, true), Action("play"));
        Assert.Equal(("completed", "Pause"), (play.Status, play.Data.Spotify.State));
        Assert.Equal("completed", (await Run(new Platform(true, true), Action("next", title: "next song"))).Status);
        Assert.Equal("unconfirmed", (await Run(new Platform(true, true), Action("next", title: "Else"))).Data.Reason);
        var missing = await Run(new Platform(false, true), Action("play"));
        Assert.Equal(("unknown", false, "spotify_not_installed"), (missing.Status, missing.Data.Spotify.Installed, missing.Data.Reason));
        Assert.Equal("invalid_text", (await Run(new Platform(true, true), Action("search", "spotify:track:1"))).Data.Reason);
        Assert.Equal("unsupported_operation", (await Run(new Platform(true, true), Action("delete"))).Data.Reason);
    }
}
