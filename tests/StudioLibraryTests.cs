using SynoTro.Ai.Gt.Core;
using SynoTro.Ai.Gt.Studio;
using Xunit;

namespace SynoTro.Ai.Gt.Tests;

public class StudioLibraryTests
{
    [Fact]
    public void CaptureGivesEachFailingReaderItsReason()
    {
        var telemetry = new WindowsTelemetry(() => throw new DllNotFoundException(), () => throw new UnauthorizedAccessException(),
            () => throw new InvalidCastException(), () => new RawNetwork([new RawAdapter("eth", 1, 2)], "ok"));
        var raw = telemetry.Capture(default);
        Assert.Equal(("unsupported", Environment.ProcessorCount), (raw.Cpu.SystemReason, raw.Cpu.LogicalProcessors));
        Assert.Equal("access_denied", raw.Memory.ProcessReason);
        Assert.Equal("sensor_error", raw.Gpu.Reason);
        Assert.Equal("eth", Assert.Single(raw.Network.Adapters).Key);
        Assert.Throws<OperationCanceledException>(() => telemetry.Capture(new CancellationToken(true)));
        var cancelling = new WindowsTelemetry(() => throw new OperationCanceledException(), () => null!, () => null!, () => null!);
        Assert.Throws<OperationCanceledException>(() => cancelling.Capture(default));
    }

    [Fact]
    public void RealSensorsOnThisMachine()
    {
        using var telemetry = new WindowsTelemetry();
        var clock = System.Diagnostics.Stopwatch.StartNew();
        var first = telemetry.Capture(default);
        Thread.Sleep(200);
        var second = telemetry.Capture(default);
        var sample = TelemetryMath.Sample(first, second, clock.Elapsed.TotalMilliseconds, DateTimeOffset.UtcNow);
        // Whatever this machine lacks is a reason, never an exception; the process and network parts are portable.
        Assert.Equal("ok", second.Cpu.ProcessReason);
        Assert.Equal("ok", sample.Cpu.ProcessPct.Reason);
        Assert.True(sample.Memory.ProcessWorkingSetBytes.Value > 0);
        Assert.Equal("ok", sample.Network.RxBytesPerSecond.Reason);
        if (Environment.OSVersion.Platform != PlatformID.Win32NT)
        {
            Assert.Equal("unsupported", sample.Cpu.SystemPct.Reason);
            Assert.Equal("unsupported", sample.Memory.TotalBytes.Reason);
            Assert.Null(sample.Gpu.UtilizationPct.Value);
        }
    }

    [Fact]
    public async Task WorkerRunsInOrderOnOneMtaThread()
    {
        var worker = new StudioMtaWorker("test");
        var order = new List<int>();
        var gate = new ManualResetEventSlim();
        var first = worker.RunAsync(_ => { gate.Wait(); order.Add(1); return Thread.CurrentThread.GetApartmentState(); }, default);
        var second = worker.RunAsync(_ => { order.Add(2); return Thread.CurrentThread.ManagedThreadId; }, default);
        using var cancel = new CancellationTokenSource();
        var skipped = worker.RunAsync(_ => { order.Add(3); return 0; }, cancel.Token);
        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => skipped);
        gate.Set();
        Assert.Equal(ApartmentState.MTA, await first);
        Assert.NotEqual(Thread.CurrentThread.ManagedThreadId, await second);
        var failure = await Assert.ThrowsAsync<InvalidOperationException>(() => worker.RunAsync<int>(_ => throw new InvalidOperationException("boom"), default));
        Assert.Equal("boom", failure.Message);
        Assert.Equal([1, 2], order);
    }
}
