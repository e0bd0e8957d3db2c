using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SelteVik;

/// <summary>The areas of memory the RAM cleaner can empty.</summary>
internal enum MemoryCleanMode
{
    WorkingSets,
    SystemFileCache,
    ModifiedFileCache,
    ModifiedList,
    Standby,
    LowPriorityStandby,
    RegistryCache,
    CombineLists,
}

/// <summary>What a clean freed, and the labels of the areas that could not be cleaned.</summary>
internal sealed record CleanResult(long Freed, List<string> Failed);

/// <summary>
/// Empties memory areas through Windows' own memory-list commands. Freed bytes are the rise in
/// available memory over the clean.
/// </summary>
internal static class MemoryCleaner
{
    /// <summary>Areas whose cleaning can stall the PC for up to a minute and slow apps afterwards.</summary>
    public static readonly MemoryCleanMode[] Freezing = [MemoryCleanMode.ModifiedList, MemoryCleanMode.Standby];

    public static MemoryCleanMode[] Defaults =>
        [MemoryCleanMode.WorkingSets, MemoryCleanMode.SystemFileCache, MemoryCleanMode.LowPriorityStandby];

    /// <summary>The Malay label (a translation key) of an area.</summary>
    public static string Label(MemoryCleanMode mode) => mode switch
    {
        MemoryCleanMode.WorkingSets => "Set kerja proses",
        MemoryCleanMode.SystemFileCache => "Cache fail sistem",
        MemoryCleanMode.ModifiedFileCache => "Cache fail diubah suai",
        MemoryCleanMode.ModifiedList => "Senarai halaman diubah suai",
        MemoryCleanMode.Standby => "Senarai standby",
        MemoryCleanMode.LowPriorityStandby => "Senarai standby keutamaan rendah",
        MemoryCleanMode.RegistryCache => "Cache registry",
        _ => "Gabungkan halaman memori",
    };

    // NtSetSystemInformation classes and the SYSTEM_MEMORY_LIST_COMMAND values.
    private const int MemoryListInformation = 80, CombinePhysicalMemoryInformation = 130, RegistryReconciliationInformation = 155;
    private const int EmptyWorkingSets = 2, FlushModifiedList = 3, PurgeStandby = 4, PurgeLowPriorityStandby = 5;
    private const int ProfileSingleProcessPrivilege = 13, IncreaseQuotaPrivilege = 5;

    [StructLayout(LayoutKind.Sequential)]
    private struct CombineInformation
    {
        public nint Handle;
        public nuint PagesCombined;
        public uint Flags;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, ref int command, int length);

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, ref CombineInformation info, int length);

    [DllImport("ntdll.dll")]
    private static extern int NtSetSystemInformation(int infoClass, nint info, int length);

    [DllImport("ntdll.dll")]
    private static extern int RtlAdjustPrivilege(int privilege, [MarshalAs(UnmanagedType.U1)] bool enable,
        [MarshalAs(UnmanagedType.U1)] bool currentThread, [MarshalAs(UnmanagedType.U1)] out bool wasEnabled);

    [DllImport("ntdll.dll")]
    private static extern int RtlNtStatusToDosError(int status);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetSystemFileCacheSize(nint minimum, nint maximum, int flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, nint security, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FlushFileBuffers(SafeFileHandle file);

    /// <summary>Empties the standby list; returns the bytes freed and throws when Windows refuses.</summary>
    public static long PurgeStandbyList() => Measure(() => Run(MemoryCleanMode.Standby));

    /// <summary>Cleans each area in turn; an area that fails is named in the result and the rest still run.</summary>
    public static CleanResult Clean(IEnumerable<MemoryCleanMode> areas)
    {
        var failed = new List<string>();
        var freed = Measure(() =>
        {
            foreach (var area in areas)
            {
                try { Run(area); }
                catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException) { failed.Add(Label(area)); }
            }
        });
        return new(freed, failed);
    }

    private static long Measure(Action clean)
    {
        var before = SystemMonitor.AvailableRamBytes();
        clean();
        var after = SystemMonitor.AvailableRamBytes();
        return after > before ? (long)(after - before) : 0;
    }

    private static void Run(MemoryCleanMode mode)
    {
        switch (mode)
        {
            case MemoryCleanMode.SystemFileCache:
                Privilege(IncreaseQuotaPrivilege);
                // Minimum and maximum of -1 ask Windows to trim the whole system file cache.
                if (!SetSystemFileCacheSize(-1, -1, 0)) throw new Win32Exception();
                break;
            case MemoryCleanMode.ModifiedFileCache:
                // Writing each fixed volume's modified cache to disk lets Windows drop those pages.
                foreach (var drive in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady))
                {
                    using var volume = CreateFile(@"\\.\" + drive.Name.TrimEnd('\\'), 0xC0000000, 3, 0, 3, 0, 0);
                    if (volume.IsInvalid || !FlushFileBuffers(volume)) throw new Win32Exception();
                }
                break;
            case MemoryCleanMode.RegistryCache:
                Check(NtSetSystemInformation(RegistryReconciliationInformation, 0, 0));
                break;
            case MemoryCleanMode.CombineLists:
                Privilege(ProfileSingleProcessPrivilege);
                var combine = new CombineInformation();
                Check(NtSetSystemInformation(CombinePhysicalMemoryInformation, ref combine, Marshal.SizeOf<CombineInformation>()));
                break;
            default:
                Privilege(ProfileSingleProcessPrivilege);
                var command = mode switch
                {
                    MemoryCleanMode.WorkingSets => EmptyWorkingSets,
                    MemoryCleanMode.ModifiedList => FlushModifiedList,
                    MemoryCleanMode.Standby => PurgeStandby,
                    _ => PurgeLowPriorityStandby,
                };
                Check(NtSetSystemInformation(MemoryListInformation, ref command, sizeof(int)));
                break;
        }
    }

    private static void Privilege(int privilege) => Check(RtlAdjustPrivilege(privilege, true, false, out _));

    // A negative NTSTATUS is a failure; it is shown as the matching Windows error.
    private static void Check(int status)
    {
        if (status < 0) throw new Win32Exception(RtlNtStatusToDosError(status));
    }
}
