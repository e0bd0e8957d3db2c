using System.Diagnostics;
using System.Runtime.InteropServices;

namespace SelteVik;

/// <summary>One physical core: the logical processors it holds and its efficiency class.</summary>
internal readonly record struct CpuCore(ulong Mask, byte Efficiency);

/// <summary>The CPU affinity choices of the game profiles, built from this machine's cores.</summary>
internal static class CpuAffinity
{
    /// <summary>The choices in Malay; index 0 leaves the game on all cores.</summary>
    public static readonly string[] Labels =
        ["Semua teras (lalai)", "Teras P sahaja", "Satu thread setiap teras (tanpa SMT)"];

    /// <summary>The mask of a choice, or 0 where it means nothing on this CPU.</summary>
    public static ulong Mask(int index)
    {
        var cores = Cores();
        // The highest efficiency class holds the performance cores; one class means no hybrid.
        var top = cores.Max(c => c.Efficiency);
        return index switch
        {
            1 when cores.Any(c => c.Efficiency != top) => Join(cores.Where(c => c.Efficiency == top).Select(c => c.Mask)),
            // The lowest bit of each core keeps one thread per core; without SMT that is all of them.
            2 when cores.Any(c => (c.Mask & (c.Mask - 1)) != 0) => Join(cores.Select(c => c.Mask & (~c.Mask + 1))),
            _ => 0UL,
        };
    }

    public static List<CpuCore> Cores()
    {
        // 0 is RelationProcessorCore. The first call only reports the size needed.
        int size = 0;
        Native.GetLogicalProcessorInformationEx(0, 0, ref size);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!Native.GetLogicalProcessorInformationEx(0, buffer, ref size))
                throw new System.ComponentModel.Win32Exception();
            var cores = new List<CpuCore>();
            for (int offset = 0; offset < size; offset += Marshal.ReadInt32(buffer, offset + 4))
            {
                // PROCESSOR_RELATIONSHIP: EfficiencyClass at 9, the first GROUP_AFFINITY at 32
                // (mask, then group). Only group 0 is used: a mask holds at most 64 threads.
                var mask = (ulong)Marshal.ReadIntPtr(buffer, offset + 32).ToInt64();
                if (Marshal.ReadInt16(buffer, offset + 32 + IntPtr.Size) == 0)
                    cores.Add(new(mask, Marshal.ReadByte(buffer, offset + 9)));
            }
            return cores;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Sets each profiled game's chosen mask on its running processes.</summary>
    public static void Apply(List<GameProfile> profiles)
    {
        foreach (var profile in profiles.Where(p => p.Affinity != 0))
        {
            var mask = Mask(profile.Affinity);
            if (mask == 0) continue;
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(profile.Exe)))
                using (process)
                    try
                    {
                        if ((ulong)process.ProcessorAffinity.ToInt64() != mask) process.ProcessorAffinity = (nint)(long)mask;
                    }
                    // Protected or exiting processes are left alone.
                    catch (System.ComponentModel.Win32Exception) { }
                    catch (InvalidOperationException) { }
        }
    }

    private static ulong Join(IEnumerable<ulong> masks) => masks.Aggregate(0UL, (a, b) => a | b);

    private static class Native
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetLogicalProcessorInformationEx(int relationship, nint buffer, ref int length);
    }
}
