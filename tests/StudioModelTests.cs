using SynoTro.Ai.Gt.Core;
using Xunit;

namespace SynoTro.Ai.Gt.Tests;

public class StudioModelTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);

    internal static StudioControl Control(string id, string name, params string[] patterns) =>
        new(id, "Button", name, true, false, patterns, "rt-" + id, "", 0, 0, 10, 10);

    internal static StudioSnapshot Snapshot(params StudioControl[] controls) =>
        new("hash", "1.36.6", 10, 20, Now, controls, 30, "Window", false);

    private static readonly StudioSnapshot Window = Snapshot(Control("go", "Go LIVE", "Invoke"), Control("end", "End", "Invoke"),
        Control("text", "Appeal", "Value"), Control("status", "Status"));

    [Fact]
    public void SessionBuildsAProfileRoleByRole()
    {
        var session = new StudioQualificationSession(null);
        session.Observe(Window, "en", 0, StudioRole.GoLive, false, Now);
        var profile = session.Observe(Window, "en", 1, StudioRole.GoLive, true, Now);
        Assert.Equal(new StudioSelector("end", "Button", "End", "Invoke"), Assert.Single(profile.Controls).Selector);
        profile = session.Observe(Window, "en", 2, StudioRole.AppealText, false, Now);
        Assert.Equal("Value", profile.Controls[1].Selector.Pattern);
        Assert.Equal("", session.Observe(Window, "en", 3, StudioRole.SourceStatus, false, Now).Controls[2].Selector.Pattern);
        Assert.Single(session.Observe(Window, "it", 0, StudioRole.GoLive, true, Now).Controls);
        Assert.Equal("selection_changed", Assert.Throws<InvalidOperationException>(() => session.Observe(Window, "en", 4, StudioRole.GoLive, true, Now)).Message);
        Assert.Throws<InvalidOperationException>(() => session.Observe(Window, "en", 3, StudioRole.GoLive, true, Now));
    }

    private static ObservedStudioProfile Qualified(bool attestEnd = true)
    {
        var session = new StudioQualificationSession(null);
        session.Observe(Window, "en", 0, StudioRole.GoLive, true, Now);
        session.Observe(Window, "en", 2, StudioRole.AppealText, false, Now);
        return session.Observe(Window, "en", 1, StudioRole.EndLive, attestEnd, Now);
    }

    [Fact]
    public void BoundAndResolve()
    {
        var profile = Qualified();
        Assert.True(profile.Bound(Window, "en"));
        Assert.False(profile.Bound(Window, "de"));
        Assert.False(profile.Bound(Window with { Version = "1.37" }, "en"));
        var twice = Snapshot([.. Window.Controls, Control("go", "Go LIVE", "Invoke")]);
        Assert.False(profile.Bound(twice, "en"));
        Assert.Null(profile.Resolve(StudioRole.GoLive, twice, Now));
        Assert.Equal("rt-go", profile.Resolve(StudioRole.GoLive, Window, Now)!.RuntimeId);
        Assert.Null(profile.Resolve(StudioRole.GoLive, Window, Now.AddHours(13)));
        Assert.Null(profile.Resolve(StudioRole.Incident, Window, Now));
        var hidden = Snapshot([Window.Controls[0] with { Offscreen = true }, .. Window.Controls.Skip(1)]);
        Assert.Null(profile.Resolve(StudioRole.GoLive, hidden, Now));
    }

    [Fact]
    public void LiveProfileAndCalibration()
    {
        Assert.Null(Qualified(attestEnd: false).LiveProfile());
        var live = Qualified().LiveProfile()!;
        Assert.Equal([StudioRole.GoLive, StudioRole.EndLive], live.Controls.Select(c => c.Role));
        var receipt = StudioCalibration.Qualify(live, Window, "en", Now)!;
        Assert.Equal(new[] { StudioRole.GoLive, StudioRole.EndLive }, receipt.Roles);
        Assert.Equal(Now, receipt.QualifiedAt);
        Assert.Null(StudioCalibration.Qualify(live, Snapshot(Window.Controls[0]), "en", Now));
        Assert.Null(StudioCalibration.Qualify(live, Window, "fr", Now));
    }
}
