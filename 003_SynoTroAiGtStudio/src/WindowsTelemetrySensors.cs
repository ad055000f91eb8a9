using System.ComponentModel;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SynoTro.Ai.Gt.Core;

namespace SynoTro.Ai.Gt.Studio;

/// <summary>
/// The real readings behind WindowsTelemetry. Each part that fails keeps its own reason and leaves
/// the others standing.
/// </summary>
internal sealed class WindowsTelemetrySensors : IDisposable
{
    private PerformanceCounter[]? engines;

    private static T Part<T>(Func<T> read, Func<string, T> failed)
    {
        try { return read(); }
        catch (Exception error) when (error is SystemException) { return failed(WindowsTelemetry.Failure(error)); }
    }

    public RawCpu Cpu()
    {
        var processors = Environment.ProcessorCount;
        var system = Part(() => GetSystemTimes(out var idle, out var kernel, out var user)
                ? (idle, kernel, user, "ok")
                : throw new Win32Exception(Marshal.GetLastWin32Error()),
            reason => (0UL, 0UL, 0UL, reason));
        var process = Part<(double?, string)>(() =>
        {
            using var current = Process.GetCurrentProcess();
            return (current.TotalProcessorTime.TotalMilliseconds, "ok");
        }, reason => (null, reason));
        var ok = system.Item4 == "ok";
        return new RawCpu(ok ? system.Item1 : null, ok ? system.Item2 : null, ok ? system.Item3 : null, process.Item1,
            processors, system.Item4, process.Item2);
    }

    public RawMemory Memory()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        var reason = Part(() => GlobalMemoryStatusEx(ref status) ? "ok" : throw new Win32Exception(Marshal.GetLastWin32Error()), r => r);
        var workingSet = Part<(long?, string)>(() =>
        {
            using var current = Process.GetCurrentProcess();
            return (current.WorkingSet64, "ok");
        }, r => (null, r));
        var ok = reason == "ok";
        return new RawMemory(ok ? status.TotalPhysical : null, ok ? status.AvailablePhysical : null, workingSet.Item1,
            reason, workingSet.Item2);
    }

    /// <summary>The busiest GPU engine's utilization, from the "GPU Engine" counters.</summary>
    public RawGpu Gpu() => Part(() =>
    {
        engines ??= new PerformanceCounterCategory("GPU Engine").GetInstanceNames()
            .Select(name => new PerformanceCounter("GPU Engine", "Utilization Percentage", name, true)).ToArray();
        return engines.Length == 0
            ? new RawGpu(null, 0, "unsupported")
            : new RawGpu(engines.Max(counter => (double)counter.NextValue()), engines.Length, "ok");
    }, reason => new RawGpu(null, null, reason));

    public RawNetwork Network() => Part(() => new RawNetwork(NetworkInterface.GetAllNetworkInterfaces()
        .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(adapter =>
        {
            var statistics = adapter.GetIPv4Statistics();
            return new RawAdapter(adapter.Id, (ulong)statistics.BytesReceived, (ulong)statistics.BytesSent);
        }).ToArray(), "ok"), reason => new RawNetwork([], reason));

    public void Dispose()
    {
        foreach (var counter in engines ?? []) counter.Dispose();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatus
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);
}
