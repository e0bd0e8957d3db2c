using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace SelteVik;

/// <summary>
/// Game Mode's changes to the rest of the PC: background apps lowered, put in EcoQoS and moved off
/// the game's cores, and background services paused. What it changes is written to
/// <see cref="StateFile"/> first, so Stop, or the next start after a crash, undoes exactly that.
/// </summary>
internal sealed class GameBooster
{
    // The apps the Game Mode card names: browsers, cloud sync, chat and music.
    private static readonly string[] BackgroundApps =
        ["chrome", "msedge", "firefox", "opera", "brave", "OneDrive", "Teams", "ms-teams", "Spotify", "Dropbox", "GoogleDriveFS"];

    // Windows Search, SysMain, telemetry, maps, error reporting, Windows Update, Delivery Optimization.
    private static readonly string[] Services = ["WSearch", "SysMain", "DiagTrack", "MapsBroker", "WerSvc", "wuauserv", "DoSvc"];

    // Launchers that keep running beside the game and give their idle memory back.
    private static readonly string[] Launchers =
        ["steam", "steamwebhelper", "Discord", "EpicGamesLauncher", "EpicWebHelper", "Battle.net", "RiotClientServices",
         "RiotClientUx", "EADesktop", "GalaxyClient", "upc", "UbisoftConnect"];

    /// <summary>One background process as it was before Game Mode touched it.</summary>
    private sealed record Change(int Id, string Name, ProcessPriorityClass Priority, long Affinity, bool Lowered, bool Eco, bool Isolated);

    private sealed record State(List<Change> Processes, List<string> Services);

    public string StateFile { get; set; } = "";

    public bool Active { get; private set; }

    public string Start(bool apps, bool services, bool eco, bool isolate)
    {
        var changes = new List<Change>();
        if (apps || eco || isolate)
            foreach (var process in BackgroundApps.SelectMany(Process.GetProcessesByName))
                using (process)
                    try { changes.Add(new(process.Id, process.ProcessName, process.PriorityClass, (long)process.ProcessorAffinity, apps, eco, isolate)); }
                    catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        var paused = services ? RunningServices() : [];
        Save(new State(changes, paused));
        Active = true;

        var affinity = isolate ? BackgroundMask() : 0;
        foreach (var change in changes)
            Touch(change, process =>
            {
                if (change.Lowered) process.PriorityClass = ProcessPriorityClass.BelowNormal;
                if (change.Eco) Throttle(process, true);
                // A mask equal to the whole CPU would move nothing, so it is left as it is.
                if (change.Isolated && affinity != 0) process.ProcessorAffinity = (nint)affinity;
            });
        if (paused.Count > 0)
            Shell.Run(Shell.PowerShell("Stop-Service -Force -ErrorAction SilentlyContinue -Name " + string.Join(",", paused)), true);
        return L.F("Mod Game aktif: {0} apl latar diubah, {1} servis dijeda.", changes.Count, paused.Count);
    }

    public string Stop()
    {
        var (apps, services) = Undo();
        return L.F("Mod Game dihentikan: {0} apl dan {1} servis dipulihkan.", apps, services);
    }

    /// <summary>Undoes a session a crash left behind; null when there is none.</summary>
    public string? RecoverPreviousSession()
    {
        if (!File.Exists(StateFile)) return null;
        var (apps, services) = Undo();
        return L.F("Sesi Mod Game yang terganggu dipulihkan: {0} apl dan {1} servis.", apps, services);
    }

    /// <summary>Empties the launchers' working sets; returns the bytes they gave back.</summary>
    public static long TrimLaunchers()
    {
        long freed = 0;
        foreach (var process in Launchers.SelectMany(Process.GetProcessesByName))
            using (process)
                try
                {
                    var before = process.WorkingSet64;
                    if (!EmptyWorkingSet(process.Handle)) continue;
                    process.Refresh();
                    freed += Math.Max(0, before - process.WorkingSet64);
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
        return freed;
    }

    private (int Apps, int Services) Undo()
    {
        var state = JsonSerializer.Deserialize<State>(File.ReadAllText(StateFile))!;
        var apps = state.Processes.Count(change => Touch(change, process =>
        {
            if (change.Lowered) process.PriorityClass = change.Priority;
            if (change.Eco) Throttle(process, false);
            if (change.Isolated) process.ProcessorAffinity = (nint)change.Affinity;
        }));
        if (state.Services.Count > 0)
            Shell.Run(Shell.PowerShell("Start-Service -ErrorAction SilentlyContinue -Name " + string.Join(",", state.Services)), true);
        File.Delete(StateFile);
        Active = false;
        return (apps, state.Services.Count);
    }

    // Runs the change on the process if it still is the one recorded: after a crash or a restart
    // the id may belong to another program by now.
    private static bool Touch(Change change, Action<Process> action)
    {
        try
        {
            using var process = Process.GetProcessById(change.Id);
            if (!process.ProcessName.Equals(change.Name, StringComparison.OrdinalIgnoreCase)) return false;
            action(process);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    private static List<string> RunningServices()
    {
        var output = Shell.Run(Shell.PowerShell("ConvertTo-Json -Compress -InputObject @(Get-Service -ErrorAction SilentlyContinue -Name " +
            string.Join(",", Services) + " | Where-Object Status -eq 'Running' | ForEach-Object Name)"));
        return JsonSerializer.Deserialize<List<string>>(output) ?? [];
    }

    // E-cores on a hybrid CPU, else the last quarter of the threads (at least one): the game keeps
    // the rest to itself.
    private static long BackgroundMask()
    {
        var cores = CpuAffinity.Cores();
        if (cores.Select(core => core.Efficiency).Distinct().Count() > 1)
        {
            var lowest = cores.Min(core => core.Efficiency);
            return (long)cores.Where(core => core.Efficiency == lowest).Aggregate(0UL, (mask, core) => mask | core.Mask);
        }
        var threads = Math.Min(Environment.ProcessorCount, 64);
        var last = Math.Max(1, threads / 4);
        return threads <= 1 ? 0 : (long)((ulong.MaxValue >> (64 - threads)) & ~(ulong.MaxValue >> (64 - threads + last)));
    }

    private void Save(State state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottling
    {
        public uint Version, ControlMask, StateMask;
    }

    private const int ProcessPowerThrottling = 4, ExecutionSpeed = 1;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(nint process, int infoClass, ref PowerThrottling info, int size);

    [DllImport("psapi.dll", SetLastError = true)]
    private static extern bool EmptyWorkingSet(nint process);

    // On turns EcoQoS on; off hands the choice back to Windows rather than forcing full speed.
    private static void Throttle(Process process, bool on)
    {
        var info = new PowerThrottling { Version = 1, ControlMask = on ? ExecutionSpeed : 0u, StateMask = on ? ExecutionSpeed : 0u };
        if (!SetProcessInformation(process.Handle, ProcessPowerThrottling, ref info, Marshal.SizeOf<PowerThrottling>()))
            throw new Win32Exception();
    }
}
