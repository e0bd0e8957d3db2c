using System.Management;
using System.Runtime.InteropServices;

namespace SelteVik;

/// <summary>A graphics adapter: its name, dedicated memory in bytes (0 when unknown) and driver version.</summary>
internal sealed record GpuAdapter(string Name, long VramBytes, string Driver);

/// <summary>Hardware and Windows facts for the system information card and the Game Mode options.</summary>
internal static class SystemInfo
{
    private const int RelationProcessorCore = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationship, nint buffer, ref int length);

    /// <summary>
    /// Each physical core with the logical processors it holds (a mask within processor group 0)
    /// and its efficiency class; on a hybrid CPU the E-cores have the lowest class.
    /// </summary>
    public static List<(ulong Mask, byte Efficiency)> Cores()
    {
        int length = 0;
        GetLogicalProcessorInformationEx(RelationProcessorCore, 0, ref length);
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref length))
                throw new System.ComponentModel.Win32Exception();
            var cores = new List<(ulong, byte)>();
            // Each record is Relationship and Size (4 bytes each), then PROCESSOR_RELATIONSHIP:
            // Flags, EfficiencyClass, 20 reserved bytes, GroupCount, and the first GROUP_AFFINITY
            // (its mask first) at offset 32.
            for (int offset = 0; offset < length; offset += Marshal.ReadInt32(buffer, offset + 4))
                cores.Add(((ulong)Marshal.ReadIntPtr(buffer, offset + 32).ToInt64(), Marshal.ReadByte(buffer, offset + 9)));
            return cores;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    public static (int Cores, int Threads) CpuCores()
    {
        var cores = Cores();
        return (cores.Count, cores.Sum(core => Convert.ToString((long)core.Mask, 2).Count(bit => bit == '1')));
    }

    public static IEnumerable<byte> EfficiencyClasses() => Cores().Select(core => core.Efficiency);

    public static string CpuName() =>
        (RegOp.Read(@"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") as string)?.Trim() ?? "—";

    public static List<GpuAdapter> Gpus()
    {
        using var search = new ManagementObjectSearcher("SELECT Name, AdapterRAM, DriverVersion, PNPDeviceID FROM Win32_VideoController");
        return [.. search.Get().Cast<ManagementObject>().Select(gpu =>
        {
            // AdapterRAM stops at 4 GB; the driver's own key holds the full size as a QWORD.
            var driver = RegOp.Read(@"HKLM\SYSTEM\CurrentControlSet\Enum\" + gpu["PNPDeviceID"], "Driver") as string;
            var size = driver == null ? null : RegOp.Read(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\" + driver, "HardwareInformation.qwMemorySize");
            return new GpuAdapter(gpu["Name"] as string ?? "", size as long? ?? Convert.ToInt64(gpu["AdapterRAM"] ?? 0L),
                gpu["DriverVersion"] as string ?? "");
        })];
    }

    public static string WindowsVersion()
    {
        const string key = @"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        var build = RegOp.Read(key, "CurrentBuild") as string ?? "";
        var name = RegOp.Read(key, "ProductName") as string ?? "Windows";
        // Windows 11 still calls itself Windows 10 in ProductName; build 22000 is its first.
        if (int.TryParse(build, out var number) && number >= 22000) name = name.Replace("Windows 10", "Windows 11");
        return $"{name} {RegOp.Read(key, "DisplayVersion")} (build {build}.{RegOp.Read(key, "UBR")})";
    }
}
