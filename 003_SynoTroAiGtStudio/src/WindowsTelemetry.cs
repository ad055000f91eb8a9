/*
 * Collects one raw reading each of CPU, memory, GPU and network, either from a
 * WindowsTelemetrySensors instance or from delegates a caller supplies. Each reading runs through
 * Read, which turns system exceptions into a placeholder record that carries a short reason
 * instead of values, so one failing sensor does not stop the others. Only the parameterless
 * constructor stores a dispose action; with supplied delegates, Dispose does nothing.
 */
using SynoTro.Ai.Gt.Core;

namespace SynoTro.Ai.Gt.Studio;

public sealed class WindowsTelemetry : IPcTelemetryProvider, IDisposable
{
    private readonly Func<RawCpu> cpu;
    private readonly Func<RawMemory> memory;
    private readonly Func<RawGpu> gpu;
    private readonly Func<RawNetwork> network;
    private readonly Action? dispose;

    public WindowsTelemetry()
    {
        var sensors = new WindowsTelemetrySensors();
        cpu = sensors.Cpu;
        memory = sensors.Memory;
        gpu = sensors.Gpu;
        network = sensors.Network;
        dispose = sensors.Dispose;
    }

    public WindowsTelemetry(Func<RawCpu> cpu, Func<RawMemory> memory, Func<RawGpu> gpu, Func<RawNetwork> network)
    {
        this.cpu = cpu;
        this.memory = memory;
        this.gpu = gpu;
        this.network = network;
    }

    /// <summary>
    /// Win32 error 5 is grouped with UnauthorizedAccessException as access_denied. Missing platform
    /// support, a missing DLL or a missing entry point give unsupported, and anything else gives
    /// sensor_error.
    /// </summary>
    internal static string Failure(Exception error) => error switch
    {
        UnauthorizedAccessException or System.ComponentModel.Win32Exception { NativeErrorCode: 5 }
            => "access_denied",
        PlatformNotSupportedException or DllNotFoundException or EntryPointNotFoundException => "unsupported",
        _ => "sensor_error"
    };

    /// <summary>
    /// Cancellation is checked before reading, and OperationCanceledException is excluded from the
    /// filter, so a cancellation raised inside a sensor still propagates. Exceptions that are not
    /// SystemException also propagate.
    /// </summary>
    private static T Read<T>(Func<T> read, Func<string, T> missing,
        CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        try
        {
            return read();
        }
        catch (Exception error) when (error is SystemException
                                            and not OperationCanceledException)
        {
            return missing(Failure(error));
        }
    }

    public RawTelemetry Capture(CancellationToken cancellation)
    {
        // Even a failed CPU reading still reports Environment.ProcessorCount, and the same reason
        // string is passed in both reason positions.
        var cpuRaw = Read(cpu, reason => new RawCpu(null, null, null, null,
            Environment.ProcessorCount, reason, reason), cancellation);
        var memoryRaw = Read(memory, reason => new RawMemory(null, null, null, reason, reason),
            cancellation);
        var gpuRaw = Read(gpu, reason => new RawGpu(null, null, reason), cancellation);
        var networkRaw = Read(network, reason => new RawNetwork(null, reason), cancellation);
        // This final check keeps a result from being returned when cancellation arrived during the
        // last read.
        cancellation.ThrowIfCancellationRequested();
        return new RawTelemetry(cpuRaw, memoryRaw, gpuRaw, networkRaw);
    }

    public void Dispose() => dispose?.Invoke();
}
