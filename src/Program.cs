/*
 * Starts the app and measures background CPU load while games run. Main creates a per-user folder
 * under local app data and signs the user in. It then runs a dashboard inside a message loop that
 * can keep the window hidden, and runs the uninstall routine when the sign-in dialog or the
 * dashboard asks for it. LagMonitor compares each process's total CPU time between Sample calls
 * made after Start. A process that takes at least 8% of all cores counts as a spike, and Stop
 * ranks the worst names into a report that can be saved and loaded as JSON.
 */
using System.Diagnostics;

namespace SelteVik;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelteVik");
        Directory.CreateDirectory(folder);
        // Perf gets the folder before its first Mark call.
        Perf.Folder = folder;
        Perf.Mark("Main mula");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var account = new JalroliaAccount(folder);
        // PowerSession and TweakEngine are built whatever the sign-in result, because the
        // uninstall path below needs them even when nobody signed in.
        var signedIn = SignIn(account, out var uninstall);
        var session = new PowerSession(folder);
        var engine = new TweakEngine(Path.Combine(folder, "journal.json"), SettingCatalog.All());
        if (!signedIn)
        {
            if (uninstall) UninstallApp.Run(engine, session, folder);
            return;
        }
        var dashboard = new Dashboard(session, engine, folder, account);
        dashboard.StartDashboard();
        // With --tray (the logon task) the window stays hidden and only the tray icon shows.
        var context = new ApplicationContext();
        dashboard.FormClosed += (_, _) => context.ExitThread();
        if (!args.Contains("--tray")) dashboard.Show();
        Application.Run(context);
        // The flag is read before Dispose, and uninstall runs only after the message loop has
        // exited.
        var uninstallRequested = dashboard.UninstallRequested;
        dashboard.Dispose();
        if (uninstallRequested) UninstallApp.Run(engine, session, folder);
    }

    /// <summary>
    /// Shows the sign-in dialog; a saved session is restored first while the dialog says so.
    /// False when the dialog was closed without a sign-in; uninstall then says whether the user
    /// asked to uninstall from it.
    /// </summary>
    internal static bool SignIn(JalroliaAccount account, out bool uninstall)
    {
        using var login = new JalroliaLogin(account);
        if (account.HasSession)
        {
            login.SetRestoringSession(true);
            // Restoring starts only once the dialog is visible, so the restoring state shows. The
            // dialog may close during the await, hence the IsDisposed check. Setting DialogResult
            // to OK closes the modal dialog; on failure the dialog falls back to a normal sign-in.
            login.Shown += async (_, _) =>
            {
                var restored = await account.RestoreAsync();
                if (login.IsDisposed) return;
                if (restored) login.DialogResult = DialogResult.OK;
                else login.SetRestoringSession(false);
            };
        }
        var result = login.ShowDialog();
        uninstall = login.UninstallRequested;
        // Closing with OK is not enough; the account must also report SignedIn.
        return result == DialogResult.OK && account.SignedIn;
    }
}

/// <summary>Processes caught pegging the CPU while a session ran.</summary>
internal sealed record LagCulprit(string Name, int Spikes, double PeakCpu, double AverageCpu, long PeakMemory);

/// <summary>What a <see cref="LagMonitor"/> session recorded.</summary>
internal sealed record LagReport(
    DateTime Start, DateTime End, int Samples, int RamPressure, List<LagCulprit> Culprits);

/// <summary>
/// Samples every process while the player plays and collects the ones that
/// take CPU time in the background. These are the names behind a stutter.
/// The foreground window, the games and this app are left out.
/// </summary>
internal sealed class LagMonitor
{
    /// <summary>
    /// The ratio is CPU time divided by wall time times core count. With 8 cores and 1000 ms
    /// between samples the window is 8000 ms, so 640 ms of CPU gives 0.08 and counts.
    /// </summary>
    private const double SpikeThreshold = 0.08;            // 8% of all cores over one sample

    /// <summary>
    /// CPU time per process id from the last sample; the next sample subtracts it.
    /// </summary>
    private readonly Dictionary<int, TimeSpan> previous = [];
    /// <summary>
    /// Keyed by name without case, so several processes with one name share a single entry.
    /// </summary>
    private readonly Dictionary<string, (int Spikes, double Peak, double TotalRatio, long PeakMemory)> culprits =
        new(StringComparer.OrdinalIgnoreCase);
    private DateTime previousTime, start;
    private int samples, ramPressure;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint window, out uint processId);

    public bool Running { get; private set; }

    public void Start()
    {
        previous.Clear();
        culprits.Clear();
        samples = ramPressure = 0;
        start = previousTime = DateTime.Now;
        Running = true;

        // The first sample only seeds the CPU counters, so it comes before
        // anyone can have been hit.
        Sample(new HashSet<string>());
    }

    public void Sample(ISet<string> games)
    {
        if (!Running)
        {
            return;
        }

        DateTime now = DateTime.Now;
        double window = (now - previousTime).TotalMilliseconds * Environment.ProcessorCount;
        int active = ForegroundProcessId();
        // True only on the first call after Start: no ratios are computed and the call is not
        // counted in samples.
        bool seed = samples == 0 && previous.Count == 0;

        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    // Ids 0 and 4 and this process are skipped.
                    if (process.Id is 0 or 4 || process.Id == Environment.ProcessId)
                    {
                        continue;
                    }

                    var total = process.TotalProcessorTime;

                    // A process needs an earlier reading to be measured, so one that appears
                    // between samples is only recorded this pass. The foreground process, games
                    // and Idle are excluded here but still recorded below.
                    if (previous.TryGetValue(process.Id, out var before) && window > 0 && !seed
                        && process.Id != active && !games.Contains(process.ProcessName)
                        && !process.ProcessName.Equals("Idle", StringComparison.OrdinalIgnoreCase))
                    {
                        // Clamped to 0..1 so that timing jitter cannot push the ratio out of
                        // range.
                        double ratio = Math.Clamp((total - before).TotalMilliseconds / window, 0, 1);

                        if (ratio >= SpikeThreshold)
                        {
                            // On a miss the tuple is all zeros, so a first hit stores 1 spike.
                            culprits.TryGetValue(process.ProcessName, out var hit);
                            culprits[process.ProcessName] = (
                                hit.Spikes + 1,
                                Math.Max(hit.Peak, ratio),
                                hit.TotalRatio + ratio,
                                Math.Max(hit.PeakMemory, process.WorkingSet64));
                        }
                    }

                    previous[process.Id] = total;
                }
                catch (InvalidOperationException) { }           // exited between snapshot and reading
                catch (System.ComponentModel.Win32Exception) { }// protected/system processes
            }
        }

        if (!seed)
        {
            samples++;
        }

        // Counted on every sample, the seeding one included.
        if (SystemMonitor.Ram().Used >= 0.9)
        {
            ramPressure++;
        }

        previousTime = now;
    }

    public LagReport Stop()
    {
        Running = false;

        // The top 8 are ranked by spike count, then by peak. Spikes is at least 1, so the average
        // divides safely: spikes of 0.10 and 0.20 give an average of 0.15 and a peak of 0.20.
        var found = culprits
            .OrderByDescending(c => c.Value.Spikes)
            .ThenByDescending(c => c.Value.Peak)
            .Take(8)
            .Select(c => new LagCulprit(c.Key, c.Value.Spikes, c.Value.Peak, c.Value.TotalRatio / c.Value.Spikes, c.Value.PeakMemory))
            .ToList();

        return new(start, DateTime.Now, samples, ramPressure, found);
    }

    public static LagReport? Load(string file)
    {
        // Any failure, such as a missing file or bad JSON, yields null.
        try { return System.Text.Json.JsonSerializer.Deserialize<LagReport>(File.ReadAllText(file)); }
        catch { return null; }
    }

    public static void Save(string file, LagReport report) =>
        File.WriteAllText(file, System.Text.Json.JsonSerializer.Serialize(report));

    /// <summary>
    /// The name is lower-cased before matching; names that match nothing get the general hint.
    /// </summary>
    public static string Advice(string name) => name.ToLowerInvariant() switch
    {
        "msmpeng" or "mpdefendercoreservice" => L.T("Windows Defender sedang mengimbas. Tambah folder game sebagai pengecualian dalam Windows Security."),
        "searchindexer" or "searchprotocolhost" => L.T("Pengindeksan carian Windows. Hidupkan tweak \"Hadkan pengindeksan carian\" dalam Tweak Umum."),
        "msiexec" or "wuauclt" or "tiworker" or "trustedinstaller" or "usoclient" => L.T("Windows Update sedang memasang. Biarkan selesai sebelum bermain."),
        "dropbox" or "googledrivefs" or "onedrive" => L.T("Penyegerakan awan. Jeda penyegerakan semasa bermain."),
        "firefox" or "chrome" or "msedge" or "opera" or "brave" => L.T("Pelayar dengan tab aktif (video, strim). Tutup tab atau pelayar semasa bermain."),
        "discord" or "steamwebhelper" or "epicgameslauncher" => L.T("Pelancar atau Discord. Matikan pecutan perkakasan dalam tetapannya atau tutup tetingkapnya."),
        _ => L.T("Jika tidak diperlukan, matikan dalam halaman Permulaan atau tutup sebelum bermain."),
    };

    private static int ForegroundProcessId()
    {
        // The id comes back as uint and is cast so it compares with Process.Id.
        GetWindowThreadProcessId(GetForegroundWindow(), out uint id);
        return (int)id;
    }
}
