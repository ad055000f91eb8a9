namespace SynoTro.Ai.Gt.Core;

/// <summary>
/// Value is null exactly when Reason is not "ok".
/// </summary>
public sealed record TelemetryMetric(double? Value, string Reason)
{
    public static TelemetryMetric Missing(string reason) => new(null, reason);
    /// <summary>
    /// Accepts only finite values in [0, maximum]; NaN, infinities, negatives and values above
    /// maximum all become Missing("sensor_error"), e.g. Number(120, 100) yields a null Value.
    /// </summary>
    public static TelemetryMetric Number(double value, double maximum) =>
        double.IsFinite(value) && value >= 0 && value <= maximum ? new TelemetryMetric(value, "ok") : Missing("sensor_error");
}

/// <summary>
/// Reasons default to "ok", so only failing sources need to set them.
/// </summary>
public sealed record RawCpu(ulong? Idle, ulong? Kernel, ulong? User, double? ProcessMilliseconds, int LogicalProcessors,
    string SystemReason = "ok", string ProcessReason = "ok");
public sealed record RawMemory(ulong? TotalBytes, ulong? AvailableBytes, long? ProcessWorkingSetBytes,
    string SystemReason = "ok", string ProcessReason = "ok");
public sealed record RawGpu(double? Value, int? Engines, string Reason);
public sealed record RawAdapter(string Key, ulong Received, ulong Sent);
public sealed record RawNetwork(IReadOnlyList<RawAdapter> Adapters, string Reason);
public sealed record RawTelemetry(RawCpu Cpu, RawMemory Memory, RawGpu Gpu, RawNetwork Network);
