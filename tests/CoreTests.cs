using System.Text.Json;
using SynoTro.Ai.Gt.Core;
using Xunit;

namespace SynoTro.Ai.Gt.Tests;

public class TelemetryMathTests
{
    internal static readonly DateTimeOffset Epoch = DateTimeOffset.FromUnixTimeSeconds(0);

    private static RawTelemetry Raw(ulong idle, ulong kernel, ulong user, double processMs, params RawAdapter[] adapters) =>
        new(new RawCpu(idle, kernel, user, processMs, 4), new RawMemory(1000, 400, 100), new RawGpu(37.5, 3, "ok"),
            new RawNetwork(adapters, "ok"));

    [Fact]
    public void DeltasBetweenTwoCaptures()
    {
        var first = Raw(100, 300, 100, 1000, new RawAdapter("eth", 1000, 500), new RawAdapter("wifi", 9000, 9000));
        // Kernel grew 200 of which idle 100, user 100: 200 busy of 300 total.
        var second = Raw(200, 500, 200, 1400, new RawAdapter("eth", 3000, 1500), new RawAdapter("wifi", 10, 10),
            new RawAdapter("new", 50, 50));
        var sample = TelemetryMath.Sample(first, second, 1000, Epoch);
        Assert.Equal(1, sample.Version);
        Assert.Equal(200.0 / 300 * 100, sample.Cpu.SystemPct.Value!.Value, 6);
        Assert.Equal(10, sample.Cpu.ProcessPct.Value); // 400 ms over 1000 ms on 4 processors
        Assert.Equal(2000, sample.Network.RxBytesPerSecond.Value); // wifi went back, "new" was not there before
        Assert.Equal(1000, sample.Network.TxBytesPerSecond.Value);
        Assert.Equal(3, sample.Network.Adapters);
        Assert.Equal(new TelemetryMetric(37.5, "ok"), sample.Gpu.UtilizationPct);
        Assert.Equal("engine_max", sample.Gpu.Metric);
        Assert.Equal(400, sample.Memory.AvailableBytes.Value);
    }

    [Fact]
    public void WarmsUpAndKeepsFailingReasons()
    {
        var failing = new RawTelemetry(new RawCpu(null, null, null, null, 2, "unsupported", "access_denied"),
            new RawMemory(null, null, 5, "unsupported"), new RawGpu(null, null, "sensor_error"), new RawNetwork([], "unsupported"));
        var sample = TelemetryMath.Sample(Raw(1, 2, 3, 4), failing, 1000, Epoch);
        Assert.Equal(TelemetryMetric.Missing("unsupported"), sample.Cpu.SystemPct);
        Assert.Equal(TelemetryMetric.Missing("access_denied"), sample.Cpu.ProcessPct);
        Assert.Equal(TelemetryMetric.Missing("unsupported"), sample.Memory.TotalBytes);
        Assert.Equal(5, sample.Memory.ProcessWorkingSetBytes.Value);
        Assert.Equal("sensor_error", sample.Gpu.UtilizationPct.Reason);
        Assert.Equal("unsupported", sample.Network.RxBytesPerSecond.Reason);
        var first = TelemetryMath.Sample(null, Raw(1, 2, 3, 4), null, Epoch);
        Assert.Equal(TelemetryMetric.Missing("warming_up"), first.Cpu.SystemPct);
        Assert.Equal(TelemetryMetric.Missing("warming_up"), first.Network.TxBytesPerSecond);
        Assert.Equal(1000, first.Memory.TotalBytes.Value);
        Assert.Null(TelemetryMetric.Number(double.NaN, 100).Value);
    }
}

public class CommandTests
{
    private static readonly DateTimeOffset Epoch = TelemetryMathTests.Epoch;

    private static bool Parse(string json, out PcAction action) => PcAction.TryParse(JsonDocument.Parse(json).RootElement, out action);

    [Fact]
    public void TryParseReadsFieldsAndRefusesOthers()
    {
        Assert.True(Parse("""{"action":"spotify_control","operation":"search","text":"Song","volume":0.5,"enabled":true,"role":null}""", out var action));
        Assert.Equal(new PcAction("spotify_control", "search", null, "Song", null, null, null, null, 0.5, null, true, null, null), action);
        Assert.False(Parse("""{"action":"atmo_tts","enabled":"yes"}""", out _));
        Assert.False(Parse("""{"action":"atmo_tts","volume":"1"}""", out _));
        Assert.False(Parse("""{"action":"Studio-Control"}""", out _));
        Assert.False(Parse("""{"action":""}""", out _));
        Assert.False(Parse($$"""{"action":"{{new string('a', 65)}}"}""", out _));
        Assert.False(Parse("""{"operation":"play"}""", out _));
        Assert.False(Parse("""["pc_diagnostics"]""", out _));
        Assert.False(Parse("""{"action":"pc_diagnostics","unknown":1}""", out _));
    }

    [Fact]
    public void LivenessNeedsEveryCondition()
    {
        Assert.True(Liveness.Active(true, 3, 3, false, null, null, null));
        Assert.True(Liveness.Active(true, 3, 3, false, true, 7, 7));
        Assert.False(Liveness.Active(false, 3, 3, false, null, null, null));
        Assert.False(Liveness.Active(true, 4, 3, false, null, null, null));
        Assert.False(Liveness.Active(true, 3, 3, true, null, null, null));
        Assert.False(Liveness.Active(true, 3, 3, false, false, null, null));
        Assert.False(Liveness.Active(true, 3, 3, false, null, 8, 7));
        Assert.False(Liveness.Active(true, 3, 3, false, null, null, 7));
    }

    private static Command Command(string id) => new(id, "acct", Guid.NewGuid(), 1, 1, DateTimeOffset.MaxValue, null);

    [Fact]
    public void RegistryAdmitsEachIdOnceAndEightAtMost()
    {
        var registry = new PcOperationRegistry();
        var entry = registry.Begin(Command("a"), default)!;
        Assert.Null(registry.Begin(Command("a"), default));
        Assert.True(registry.Cancel("a"));
        Assert.True(entry.Cancellation.IsCancellationRequested);
        Assert.False(registry.Cancel("missing"));
        registry.End("a");
        Assert.False(registry.Cancel("a"));
        Assert.NotNull(registry.Begin(Command("a"), default));
        for (var i = 1; i < 8; i++) Assert.NotNull(registry.Begin(Command("b" + i), default));
        Assert.Null(registry.Begin(Command("c"), default));
        using var lifetime = new CancellationTokenSource();
        registry.End("a");
        var linked = registry.Begin(Command("d"), lifetime.Token)!;
        lifetime.Cancel();
        Assert.True(linked.Cancellation.IsCancellationRequested);
    }

    [Fact]
    public void SerializeAndHash()
    {
        Assert.Equal("""{"source":"s","observedAt":"1970-01-01T00:00:00+00:00","data":{"n":1}}""",
            new PcResult("s", Epoch, new { N = 1 }).Serialize());
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", PcResult.HashText("abc"));
        Assert.ThrowsAny<Exception>(() => new PcResult("s", Epoch, double.NaN).Serialize());
    }

    [Fact]
    public async Task GuardedWriterWritesOnlyWhileGuardHolds()
    {
        var gate = new SemaphoreSlim(1);
        var writes = 0;
        Assert.True(await GuardedWriter.SendAsync(gate, () => true, () => { writes++; return Task.CompletedTask; }, default));
        Assert.False(await GuardedWriter.SendAsync(gate, () => false, () => { writes++; return Task.CompletedTask; }, default));
        Assert.Equal(1, writes);
        Assert.Equal(1, gate.CurrentCount);
    }

    [Fact]
    public void StaleCallerIsCancelledBeforeTheEffect()
    {
        var effects = 0;
        NativeEffect.QueryThenEffect(() => 1, _ => effects++, () => true, default);
        Assert.Throws<OperationCanceledException>(() => NativeEffect.QueryThenEffect(() => 1, _ => effects++, () => false, default));
        Assert.Equal(1, effects);
    }
}
