using System.Runtime.InteropServices;
using Microsoft.Win32;
using Vortice.DXGI;

namespace Quavefen.Platform.Hardware;

/// <summary>One graphics adapter, in DXGI's enumeration order (the index DirectML takes).</summary>
public sealed record GpuInfo(int Index, string Name, string Vendor, long DedicatedMemoryMb, long SharedMemoryMb, bool IsSoftware, string? DriverVersion);

/// <summary>What the machine has, read once at start-up.</summary>
public sealed record SystemSnapshot
{
    public required string WindowsVersion { get; init; }
    public required int WindowsBuild { get; init; }
    public bool IsRemoteSession { get; init; }
    public required string CpuName { get; init; }
    public int LogicalCores { get; init; }
    public int PhysicalCores { get; init; }
    public long MemoryMb { get; init; }
    public required string DotNetVersion { get; init; }
    public IReadOnlyList<GpuInfo> Gpus { get; init; } = [];
}

public static class SystemInfo
{
    private const int SM_REMOTESESSION = 0x1000;
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);

    /// <summary>
    /// Every call queries the registry, DXGI and the hardware again; nothing is cached here.
    /// </summary>
    public static SystemSnapshot Collect() => new()
    {
        WindowsVersion = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", null) as string
                         ?? Environment.OSVersion.VersionString,
        WindowsBuild = Environment.OSVersion.Version.Build,
        IsRemoteSession = GetSystemMetrics(SM_REMOTESESSION) != 0,
        CpuName = HardwareSignals.CpuName(),
        LogicalCores = Environment.ProcessorCount,
        PhysicalCores = HardwareSignals.PhysicalCores(),
        MemoryMb = HardwareSignals.TotalMemoryMb(),
        DotNetVersion = RuntimeInformation.FrameworkDescription,
        Gpus = Gpus(),
    };

    /// <summary>The GPU to run inference on: the hardware adapter with the most dedicated memory; null when there is none.</summary>
    public static GpuInfo? BestGpu(IReadOnlyList<GpuInfo> gpus) =>
        gpus.Where(g => !g.IsSoftware).OrderByDescending(g => g.DedicatedMemoryMb).FirstOrDefault();

    internal static IReadOnlyList<GpuInfo> Gpus()
    {
        var list = new List<GpuInfo>();
        try
        {
            using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            // Enumeration ends at the first index EnumAdapters1 does not succeed on, so Index is
            // the adapter's DXGI position.
            for (uint i = 0; factory.EnumAdapters1(i, out var adapter).Success; i++)
            {
                using var a = adapter;
                var d = a.Description1;
                // The user-mode driver version comes as four 16-bit parts.
                string? driver = a.CheckInterfaceSupport(typeof(IDXGIDevice).GUID, out long v).Success
                    ? $"{(v >> 48) & 0xFFFF}.{(v >> 32) & 0xFFFF}.{(v >> 16) & 0xFFFF}.{v & 0xFFFF}" : null;
                // Sizes are whole mebibytes rounded down, so 8589934592 bytes give 8192. Vendor
                // 0x1414 counts as software even without the Software flag, so BestGpu passes it
                // over.
                list.Add(new GpuInfo((int)i, d.Description, VendorName(d.VendorId), (long)d.DedicatedVideoMemory / (1 << 20),
                    (long)d.SharedSystemMemory / (1 << 20), (d.Flags & AdapterFlags.Software) != 0 || d.VendorId == 0x1414, driver));
            }
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or DllNotFoundException) { }
        // After a DXGI error or a missing DLL, the adapters found so far are returned, which may
        // be none.
        return list;
    }

    /// <summary>
    /// Unknown vendors come out as four upper-case hex digits, so 0x1234 becomes "0x1234".
    /// </summary>
    private static string VendorName(uint id) => id switch
    {
        0x10DE => "NVIDIA", 0x1002 or 0x1022 => "AMD", 0x8086 => "Intel", 0x1414 => "Microsoft", 0x5143 => "Qualcomm",
        _ => $"0x{id:X4}",
    };
}
