using System.Text.Json;

namespace SelteVik;

/// <summary>A graphics adapter: its name, dedicated memory in bytes (0 when unknown) and driver version.</summary>
internal sealed record GpuAdapter(string Name, long VramBytes, string Driver);

/// <summary>Hardware and Windows facts for the system information card.</summary>
internal static class SystemInfo
{
    public static (int Cores, int Threads) CpuCores()
    {
        var cores = CpuAffinity.Cores();
        return (cores.Count, cores.Sum(core => System.Numerics.BitOperations.PopCount(core.Mask)));
    }

    public static IEnumerable<byte> EfficiencyClasses() => CpuAffinity.Cores().Select(core => core.Efficiency);

    public static string CpuName() =>
        (RegOp.Read(@"HKLM\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString") as string)?.Trim() ?? "—";

    public static List<GpuAdapter> Gpus() =>
        [.. DeviceTools.Json("Get-CimInstance Win32_VideoController | Select-Object Name,AdapterRAM,DriverVersion,PNPDeviceID").Select(gpu =>
        {
            // AdapterRAM stops at 4 GB; the driver's own key holds the full size as a QWORD.
            var driver = RegOp.Read(@"HKLM\SYSTEM\CurrentControlSet\Enum\" + DeviceTools.Text(gpu, "PNPDeviceID"), "Driver") as string;
            var size = driver == null ? null : RegOp.Read(@"HKLM\SYSTEM\CurrentControlSet\Control\Class\" + driver, "HardwareInformation.qwMemorySize");
            var ram = gpu.TryGetProperty("AdapterRAM", out var value) && value.ValueKind == JsonValueKind.Number ? value.GetInt64() : 0L;
            return new GpuAdapter(DeviceTools.Text(gpu, "Name"), size as long? ?? ram, DeviceTools.Text(gpu, "DriverVersion"));
        })];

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
