using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Quavefen.Platform.Hardware;

/// <summary>The power state: AC line (0 off, 1 on, 255 unknown), battery percent, and the battery saver flag.</summary>
public readonly record struct PowerStatus(byte ACLineStatus, byte BatteryLifePercent, byte SystemStatusFlag)
{
    /// <summary>
    /// 0 shows the battery percent, 1 shows AC, and anything else, 255 included, shows unknown.
    /// </summary>
    public string PowerLine => ACLineStatus switch { 0 => $"battery {BatteryLifePercent}%", 1 => "AC", _ => "unknown" };
}

/// <summary>Single facts about the machine that decide which inference backends are worth trying.</summary>
public static class HardwareSignals
{
    public static string CpuName() =>
        (Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string)?.Trim()
        ?? Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "unbekannt";

    public static int PhysicalCores()
    {
        // RelationProcessorCore entries, one per physical core.
        uint length = 0;
        // This first call has no buffer and only fills in the length needed, so its false result
        // is expected.
        GetLogicalProcessorInformationEx(0, 0, ref length);
        var buffer = Marshal.AllocHGlobal((int)length);
        try
        {
            // If the query fails, the logical processor count is used instead.
            if (!GetLogicalProcessorInformationEx(0, buffer, ref length)) return Environment.ProcessorCount;
            int cores = 0;
            for (long at = 0; at < length;)
            {
                cores++;
                // Each record's size sits at byte 4 and is the step to the next record; every
                // record counts as one core.
                at += Marshal.ReadInt32(buffer, (int)at + 4);
            }
            return cores;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>
    /// Bytes are divided by 1 &lt;&lt; 20 and truncated, so 17,179,869,184 gives 16384.
    /// </summary>
    public static long TotalMemoryMb() => (long)(MemoryStatus().ullTotalPhys / (1 << 20));
    public static int AvailableMemoryMb() => (int)(MemoryStatus().ullAvailPhys / (1 << 20));

    public static DriveInfo SystemDrive() => new(Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\");

    /// <summary>The bus the drive sits on (NVMe, SATA, USB, …), from the storage adapter descriptor.</summary>
    public static string StorageInterface(string root)
    {
        // A root of C:\ opens \\.\C:. Access 0 is enough for the query; share 3 allows read and
        // write, and disposition 3 opens an existing device.
        using var handle = CreateFileW(@"\\.\" + root.TrimEnd('\\'), 0, 3, 0, 3, 0, 0);
        if (handle.IsInvalid) return "unknown";
        // STORAGE_PROPERTY_QUERY { StorageAdapterProperty, PropertyStandardQuery }
        var query = new byte[12];
        // Only PropertyId is set to 1. The remaining bytes stay zero, which is
        // PropertyStandardQuery with no extra parameters.
        BitConverter.GetBytes(1).CopyTo(query, 0);
        var result = new byte[64];
        if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, query, query.Length, result, result.Length, out _, 0)) return "unknown";
        // STORAGE_ADAPTER_DESCRIPTOR.BusType sits at byte 24.
        return result[24] switch
        {
            1 => "SCSI", 3 => "ATA", 6 => "FibreChannel", 7 => "USB", 8 => "RAID", 10 => "SAS", 11 => "SATA",
            12 => "SD", 13 => "MMC", 15 => "FileBackedVirtual", 17 => "NVMe", _ => "unknown",
        };
    }

    public static PowerStatus BatteryChargePercent() =>
        GetSystemPowerStatus(out var s) ? new(s.ACLineStatus, s.BatteryLifePercent, s.SystemStatusFlag) : new(255, 255, 0);

    public static bool ChargerConnected(byte acLineStatus) => acLineStatus == 1;
    public static bool BatterySavingActive(byte systemStatusFlag) => systemStatusFlag == 1;

    /// <summary>The AMD NPU's kernel driver service is installed.</summary>
    public static bool AmdNpuPresent()
    {
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\kipudrv");
        return key is not null;
    }

    /// <summary>The NPU is there and an ONNX Runtime session ran on it.</summary>
    public static bool AmdNpuRuntimeProven(bool probeSucceeded) => probeSucceeded && AmdNpuPresent();

    public static bool NvidiaGpuAvailable() => SystemInfo.Gpus().Any(g => g.Vendor == "NVIDIA");

    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x2D1400;

    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public uint BatteryLifeTime, BatteryFullLifeTime;
    }

    private static MEMORYSTATUSEX MemoryStatus()
    {
        // dwLength has to be set before the call. The result is not checked, so on failure the
        // other fields stay zero.
        var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        GlobalMemoryStatusEx(ref m);
        return m;
    }

    [DllImport("kernel32.dll")] private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX status);
    [DllImport("kernel32.dll")] private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetLogicalProcessorInformationEx(int relation, nint buffer, ref uint length);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle device, uint code, byte[] input, int inputSize, byte[] output, int outputSize, out int returned, nint overlapped);
}
