/*
 * Turns two successive raw captures of CPU, memory, GPU and network counters into a
 * PcTelemetrySample. Each metric holds either a range-checked number or the reason it is missing.
 * Cumulative CPU and network counters are diffed against the previous capture, while memory and
 * GPU values are taken from the current capture alone. Callers keep the previous RawTelemetry and
 * pass the elapsed interval between the two captures.
 */
namespace SynoTro.Ai.Gt.Core;

public sealed record TelemetryMetric(double? Value, string Reason)
{
    public static TelemetryMetric Missing(string reason) => new(null, reason);
    /// <summary>
    /// NaN, infinity, negative and over-maximum values all become "sensor_error", so a 0/0 rate or
    /// a missing interval turns into a missing metric instead of a bad number.
    /// </summary>
    public static TelemetryMetric Number(double value, double maximum) =>
        !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0 && value <= maximum ? new TelemetryMetric(value, "ok") : Missing("sensor_error");
}

public sealed record RawCpu(ulong? Idle, ulong? Kernel, ulong? User, double? ProcessMilliseconds, int LogicalProcessors,
    string SystemReason = "ok", string ProcessReason = "ok");
public sealed record RawMemory(ulong? TotalBytes, ulong? AvailableBytes, long? ProcessWorkingSetBytes,
    string SystemReason = "ok", string ProcessReason = "ok");
public sealed record RawGpu(double? Value, int? Engines, string Reason);
public sealed record RawAdapter(string Key, ulong Received, ulong Sent);
public sealed record RawNetwork(IReadOnlyList<RawAdapter> Adapters, string Reason);
public sealed record RawTelemetry(RawCpu Cpu, RawMemory Memory, RawGpu Gpu, RawNetwork Network);

/// <summary>
/// Turns two raw captures into a sample: rates and percentages come from the deltas between them.
/// </summary>
public static class TelemetryMath
{
    private const string Ok = "ok";

    public static PcTelemetrySample Sample(RawTelemetry? previous, RawTelemetry current, double? intervalMs, DateTimeOffset observedAt)
    {
        var cpu = current.Cpu;
        var before = previous?.Cpu;
        var interval = intervalMs ?? double.NaN;
        // Kernel time includes idle time, so busy time is kernel plus user less idle.
        var system = Delta(cpu.SystemReason, before?.SystemReason, () =>
        {
            // The null-forgiving use of before is sound because Delta only runs this lambda when
            // the previous reason is "ok", which needs a non-null previous capture.
            if (cpu.Idle is not { } idle || cpu.Kernel is not { } kernel || cpu.User is not { } user
                || before!.Idle is not { } idle0 || before.Kernel is not { } kernel0 || before.User is not { } user0)
                return TelemetryMetric.Missing("sensor_error");
            var total = (double)kernel - kernel0 + ((double)user - user0);
            // Kernel 300, user 100 and idle 250 ticks give a total of 400 and busy 150, so 37.5; a
            // zero total yields NaN and so "sensor_error".
            return TelemetryMetric.Number((total - ((double)idle - idle0)) / total * 100, 100);
        });
        var process = Delta(cpu.ProcessReason, before?.ProcessReason, () =>
            cpu.ProcessMilliseconds is { } ms && before!.ProcessMilliseconds is { } ms0
                ? TelemetryMetric.Number((ms - ms0) / (interval * cpu.LogicalProcessors) * 100, 100)
                : TelemetryMetric.Missing("sensor_error"));
        var memory = current.Memory;
        // Without a known total, available and working-set bytes are bounded only by
        // double.MaxValue, so they can still report.
        var total = memory.TotalBytes is { } t ? (double)t : double.MaxValue;
        var gpu = current.Gpu;
        var network = current.Network;
        var rx = TelemetryMetric.Missing("warming_up");
        var tx = rx;
        // A failed network read overrides both rates with its own reason; a missing or failed
        // previous read leaves them at "warming_up".
        if (network.Reason != Ok) rx = tx = TelemetryMetric.Missing(network.Reason);
        else if (previous?.Network is { Reason: Ok, Adapters: { } earlier })
        {
            double received = 0, sent = 0;
            foreach (var adapter in network.Adapters)
            {
                // Adapters are matched by Key, and one that is absent from the previous capture
                // adds nothing.
                var old = earlier.FirstOrDefault(a => a.Key == adapter.Key);
                // A counter that went back (a reset adapter) is left out rather than counted.
                if (old is null || adapter.Received < old.Received || adapter.Sent < old.Sent) continue;
                received += adapter.Received - old.Received;
                sent += adapter.Sent - old.Sent;
            }
            // The interval is in milliseconds, so multiplying by 1000 gives bytes per second.
            rx = TelemetryMetric.Number(received * 1000 / interval, double.MaxValue);
            tx = TelemetryMetric.Number(sent * 1000 / interval, double.MaxValue);
        }
        return new PcTelemetrySample(1, observedAt, intervalMs,
            new CpuTelemetry(system, process, cpu.LogicalProcessors),
            new MemoryTelemetry(
                Value(memory.SystemReason, memory.TotalBytes, double.MaxValue),
                Value(memory.SystemReason, memory.AvailableBytes, total),
                Value(memory.ProcessReason, memory.ProcessWorkingSetBytes, total)),
            new GpuTelemetry("engine_max", Value(gpu.Reason, gpu.Value, 100), gpu.Engines),
            new NetworkTelemetry(rx, tx, network.Reason == Ok ? network.Adapters.Count : null));
    }

    /// <summary>
    /// The current reason wins over the previous one, and compute runs only when both are "ok".
    /// </summary>
    private static TelemetryMetric Delta(string reason, string? previousReason, Func<TelemetryMetric> compute) =>
        reason != Ok ? TelemetryMetric.Missing(reason)
        : previousReason != Ok ? TelemetryMetric.Missing("warming_up")
        : compute();

    private static TelemetryMetric Value(string reason, double? value, double maximum) =>
        reason != Ok ? TelemetryMetric.Missing(reason)
        : value is { } number ? TelemetryMetric.Number(number, maximum)
        : TelemetryMetric.Missing("sensor_error");
}
