/*
 * Immutable records that group one PC telemetry reading by CPU, memory, GPU and network, plus a
 * context record with account, device, session and counter values.
 */
#nullable enable

using System;

namespace SynoTro.Ai.Gt.Core;

public sealed record CpuTelemetry(
    TelemetryMetric SystemPct,
    TelemetryMetric ProcessPct,
    int LogicalProcessors);

public sealed record MemoryTelemetry(
    TelemetryMetric TotalBytes,
    TelemetryMetric AvailableBytes,
    TelemetryMetric ProcessWorkingSetBytes);

public sealed record GpuTelemetry(
    string Metric,
    TelemetryMetric UtilizationPct,
    int? Engines);

public sealed record NetworkTelemetry(
    TelemetryMetric RxBytesPerSecond,
    TelemetryMetric TxBytesPerSecond,
    int? Adapters);

/// <summary>
/// IntervalMs may be null, so consumers must handle a sample that carries no interval.
/// </summary>
public sealed record PcTelemetrySample(
    int Version,
    DateTimeOffset ObservedAt,
    double? IntervalMs,
    CpuTelemetry Cpu,
    MemoryTelemetry Memory,
    GpuTelemetry Gpu,
    NetworkTelemetry Network);

/// <summary>
/// Record equality compares every member, including Connection, which is compared through its own
/// Equals.
/// </summary>
public sealed record PcTelemetryContext(
    string AccountId,
    Guid DeviceId,
    Guid SessionId,
    long LiveGeneration,
    long Epoch,
    long Revision,
    object Connection);
