using Xunit;

namespace SynoTro.Ai.Gt.Tests;

public class LiveOpsTextTests
{
    [Fact]
    public void FallsBackToItalianAndToTheKey()
    {
        Assert.Equal("Set up Studio", LiveOpsText.Get("en", "wizard"));
        Assert.Equal(LiveOpsText.Get("it", "wizard"), LiveOpsText.Get("en-US", "wizard"));
        Assert.Equal(LiveOpsText.Get("it", "wizard"), LiveOpsText.Get(null!, "wizard"));
        Assert.Equal("no_such_key", LiveOpsText.Get("en", "no_such_key"));
    }
}
