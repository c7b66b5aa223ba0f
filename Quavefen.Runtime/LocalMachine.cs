/*
 * Collects a snapshot of the local machine into an immutable record and picks the backends to
 * benchmark from it. ProfileAsync reads the system drive once, for both the storage label and free
 * space. It reads power status once, for the charger, battery-saver and power-line fields. The NPU
 * runtime flag depends on an awaited probe for "NPU" that receives the cancellation token. The
 * planner then reads that record.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using Quavefen.Platform.Hardware;

namespace Quavefen.Runtime;

public static class LocalMachine
{
    public static async Task<MachineProfile> ProfileAsync(CancellationToken ct)
    {
        var drive = HardwareSignals.SystemDrive();
        var storageLabel = HardwareSignals.StorageInterface(drive.RootDirectory.FullName);
        // Keeps only interfaces that are up and not loopback, each formatted as "type:name", so
        // the list may be empty.
        var network = NetworkInterface.GetAllNetworkInterfaces()
            .Where(item => item.OperationalStatus == OperationalStatus.Up && item.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(item => $"{item.NetworkInterfaceType}:{item.Name}")
            .ToList();
        var powerStatus = HardwareSignals.BatteryChargePercent();
        // Sizes are converted from bytes to MB by integer division, truncating: 17,179,869,184
        // bytes gives 16384. Total memory is cast to int, while free disk stays long.
        return new MachineProfile(
            Environment.OSVersion.ToString(),
            RuntimeInformation.OSArchitecture.ToString(),
            Environment.ProcessorCount,
            HardwareSignals.CpuName(),
            (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / 1024 / 1024),
            HardwareSignals.AvailableMemoryMb(),
            HardwareSignals.AmdNpuPresent(),
            HardwareSignals.AmdNpuRuntimeProven(await OnnxRuntimeProbe.ProbeAsync("NPU", ct)),
            HardwareSignals.NvidiaGpuAvailable(),
            HardwareSignals.ChargerConnected(powerStatus.ACLineStatus),
            HardwareSignals.BatterySavingActive(powerStatus.SystemStatusFlag),
            drive.AvailableFreeSpace / 1024 / 1024,
            storageLabel,
            network,
            powerStatus.PowerLine
        );
    }
}

public sealed record MachineProfile(
    string Os,
    string Architecture,
    int Cpus,
    string CpuName,
    int TotalMemoryMb,
    int AvailableMemoryMb,
    bool NpuPresent,
    bool NpuRuntimeProven,
    bool GpuPresent,
    bool ChargerConnected,
    bool BatterySaverActive,
    long AvailableDiskMb,
    string StorageInterface,
    IReadOnlyList<string> Network,
    string PowerLine
)
{
    /// <summary>
    /// An empty network list prints as "none detected", and the GPU flag prints as "NVIDIA present"
    /// or "not detected".
    /// </summary>
    public override string ToString()
        => $"OS: {Os}; architecture: {Architecture}; CPU: {CpuName}; logical processors: {Cpus}; memory: {TotalMemoryMb} MB total, {AvailableMemoryMb} MB available; NPU present: {NpuPresent}; NPU runtime proven: {NpuRuntimeProven}; GPU: {(GpuPresent ? "NVIDIA present" : "not detected")}; charger: {ChargerConnected}; battery saver: {BatterySaverActive}; disk free: {AvailableDiskMb} MB on {StorageInterface}; network: {(Network.Count == 0 ? "none detected" : string.Join(", ", Network))}; power: {PowerLine}.";
}

public static class SymposiumBenchmarkPlanner
{
    /// <summary>
    /// Builds a new list in priority order: NPU only when its runtime is proven, since presence
    /// alone is not enough, then CUDA when a GPU is present. CPU is always added last, so the
    /// result is never empty.
    /// </summary>
    public static IReadOnlyList<string> BackendsForMachine(MachineProfile machine)
    {
        var backends = new List<string>();
        if (machine.NpuRuntimeProven)
        {
            backends.Add("NPU");
        }

        if (machine.GpuPresent)
        {
            backends.Add("CUDA");
        }

        backends.Add("CPU");
        return backends;
    }
}

/// <summary>
/// Error defaults to null when the caller supplies none.
/// </summary>
public sealed record BackendBenchmark(string Backend, double MedianMs, double CpuCores, string? Error = null);
