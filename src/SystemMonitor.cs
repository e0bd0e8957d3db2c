using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelteVik;

/// <summary>
/// CPU load and disk activity for the home metrics, and the memory readings the tray, the RAM
/// page and the cleaner use.
/// </summary>
internal sealed class SystemMonitor
{
    // Counters are named in English, which Windows accepts whatever its display language. They
    // are created on the first sample, so a PC without them fails there, not in the form.
    private PerformanceCounter? cpu, diskIdle;

    /// <summary>CPU load and disk active time since the previous sample, each 0..1.</summary>
    public (double Cpu, double Disk) Sample()
    {
        cpu ??= new PerformanceCounter("Processor", "% Processor Time", "_Total");
        diskIdle ??= new PerformanceCounter("PhysicalDisk", "% Idle Time", "_Total");
        return (Math.Clamp(cpu.NextValue() / 100, 0, 1), Math.Clamp(1 - diskIdle.NextValue() / 100, 0, 1));
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatus
    {
        public uint Length, Load;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    /// <summary>Windows' memory figures: physical, commit (page file) and address space.</summary>
    public static MemoryStatus Memory()
    {
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        if (!GlobalMemoryStatusEx(ref status)) throw new System.ComponentModel.Win32Exception();
        return status;
    }

    /// <summary>The share of physical memory in use (0..1) and "used / total" as text.</summary>
    public static (double Used, string Status) Ram()
    {
        var memory = Memory();
        var used = memory.TotalPhys - memory.AvailPhys;
        return ((double)used / memory.TotalPhys, $"{Cleaner.Size((long)used)} / {Cleaner.Size((long)memory.TotalPhys)}");
    }

    public static ulong AvailableRamBytes() => Memory().AvailPhys;

    public static ulong TotalRamBytes() => Memory().TotalPhys;
}
