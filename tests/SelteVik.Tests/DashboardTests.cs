/*
 * Builds the real Dashboard on a fresh temporary app folder and drives it on the test's own
 * thread. The static constructor runs stubs/build.sh and loads libkernel32.so globally before any
 * dashboard exists. Each test instance clears the ToastEnabled value on creation and on Dispose,
 * and Dispose also deletes the folder. OwnMessageQueue must run before a Dashboard is constructed;
 * Pump then handles WinForms messages and the queued await continuations, and Run repeats Pump
 * until a task ends. Private members such as pages, updateBannerText and CheckForAppUpdateAsync
 * are reached through reflection, and the internal static helpers are reused by DevicesPageTests.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SelteVik.Tests;

// The dashboard as Main builds it, on a fresh app folder. Mono sends kernel32 imports to the
// runtime itself, so the kernel32 stand-in is loaded into the global scope first, as LD_PRELOAD
// does for a run.
public class DashboardTests : IDisposable
{
    /// <summary>
    /// The key whose ToastEnabled value the "toasts" setting writes; both the constructor and
    /// Dispose reset it, so no test sees a value left by another.
    /// </summary>
    private const string Toasts = @"Software\Microsoft\Windows\CurrentVersion\PushNotifications";

    /// <summary>
    /// xunit makes a new instance for each test, so each test gets its own journal, tray settings
    /// and account files.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "seltevik-dashboard-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// dlopen from glibc's libdl, used only by the static constructor.
    /// </summary>
    [DllImport("libdl.so.2")]
    private static extern nint dlopen(string file, int mode);

    static DashboardTests()
    {
        // Walks up from the output folder until one holds stubs/build.sh; at the file system root
        // GetDirectoryName gives null and Path.Combine throws, so a missing stubs folder fails
        // instead of looping.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "build.sh"))) root = Path.GetDirectoryName(root)!;
        // Waiting makes sure the build has finished before dlopen; the exit code is not read, so a
        // failed build shows up as the dlopen assert failing.
        using (var build = Process.Start("sh", Path.Combine(root, "stubs", "build.sh"))) build.WaitForExit();
        // RTLD_NOW (2) resolves every symbol at load time and RTLD_GLOBAL (0x100) makes the
        // symbols visible to libraries loaded later, which is what lets the kernel32 imports bind
        // to them.
        const int Now = 2, Global = 0x100;
        // dlopen returns 0 on failure, so this assert fails the static constructor and with it
        // every test in the class.
        Assert.NotEqual(0, (long)dlopen(Path.Combine(root, "stubs", "win32", "out", "libkernel32.so"), Now | Global));
    }

    /// <summary>
    /// CreateSubKey opens or creates the key, and DeleteValue with false does nothing when the
    /// value is already absent.
    /// </summary>
    public DashboardTests() => Registry.CurrentUser.CreateSubKey(Toasts)!.DeleteValue("ToastEnabled", false);

    public void Dispose()
    {
        Registry.CurrentUser.CreateSubKey(Toasts)!.DeleteValue("ToastEnabled", false);
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// The TweakEngine writes this file, and tests read it to see which settings were recorded.
    /// </summary>
    private string Journal => Path.Combine(folder, "journal.json");

    // Mono's WinForms context posts every await's continuation to the thread that made its first
    // context, and xunit runs tests on changing threads, so the tests give the dashboard a context
    // of their own that Pump runs on the test's thread.
    private sealed class PumpedContext : SynchronizationContext
    {
        /// <summary>
        /// A concurrent queue, because Post can be called from thread-pool threads while Run drains
        /// the queue on the test thread.
        /// </summary>
        private readonly System.Collections.Concurrent.ConcurrentQueue<(SendOrPostCallback Work, object? State)> queue = new();

        /// <summary>
        /// Post only enqueues, so a continuation runs only when Pump calls Run.
        /// </summary>
        public override void Post(SendOrPostCallback work, object? state) => queue.Enqueue((work, state));

        /// <summary>
        /// Work that posts more work while it runs is drained in the same call, because the loop
        /// keeps dequeuing until the queue is empty.
        /// </summary>
        public void Run()
        {
            while (queue.TryDequeue(out var item)) item.Work(item.State);
        }
    }

    internal static void OwnMessageQueue()
    {
        // With AutoInstall off, creating WinForms controls does not replace the current context,
        // so the PumpedContext set next stays current for the dashboard's awaits.
        WindowsFormsSynchronizationContext.AutoInstall = false;
        SynchronizationContext.SetSynchronizationContext(new PumpedContext());
    }

    internal static void Pump()
    {
        // Window messages and timers go first, then the continuations they may have queued.
        Application.DoEvents();
        (SynchronizationContext.Current as PumpedContext)?.Run();
    }

    // An account signed in through the tests' own JALROLIA service, the only one that answers paid.
    internal static JalroliaAccount Account(string folder, bool paid) => Task.Run(async () =>
    {
        // Task.Run keeps these awaits off any context of the caller, so GetResult cannot wait on
        // continuations that nothing would pump.
        var account = new JalroliaAccount(folder, new HttpClient(new AccountTests.Service { Paid = paid }));
        // Sign-in takes two steps: BeginAsync's result is passed straight to SignInAsync together
        // with AccountTests.Code.
        await account.SignInAsync(await account.BeginAsync("ali@contoh.my", "rahsia"), AccountTests.Code);
        return account;
    }).GetAwaiter().GetResult();

    private Dashboard Open(bool premium = false)
    {
        // The non-premium case uses an account that has never signed in.
        var account = premium ? Account(folder, true) : new JalroliaAccount(folder);
        // Called before the constructor, so awaits the dashboard starts while being built post to
        // the PumpedContext.
        OwnMessageQueue();
        // The PowerSession's function returns "" for every input, and the engine gets the whole
        // catalog with this test's journal.
        return new(new PowerSession(folder, _ => ""), new TweakEngine(Journal, SettingCatalog.All()), folder, account);
    }

    /// <summary>
    /// Depth first, each child before its own descendants; the root itself is left out.
    /// </summary>
    internal static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    // Runs an async dashboard job as the UI thread would, pumping its messages until it ends.
    private static void Run(Task job)
    {
        while (!job.IsCompleted)
        {
            Pump();
            Thread.Sleep(10);
        }
        // GetResult rethrows the job's exception, so a job that failed fails the test.
        job.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The page host is the one Panel docked Fill directly on the dashboard; Single throws when
    /// there is not exactly one.
    /// </summary>
    private static Panel Host(Dashboard dashboard) => dashboard.Controls.OfType<Panel>().Single(panel => panel.Dock == DockStyle.Fill);

    [Fact]
    public void ShowPageBuildsALazyPageOnceAndTitlesIt()
    {
        using var dashboard = Open();
        var host = Host(dashboard);
        // A lazy page stays empty until shown, so the pages that have children count the pages
        // built so far.
        var built = host.Controls.Cast<Control>().Count(page => page.HasChildren);

        dashboard.ShowPage("diagnose");
        var pages = host.Controls.Cast<Control>().Where(page => page.HasChildren).ToList();
        dashboard.ShowPage("home");
        dashboard.ShowPage("diagnose");

        // Showing "diagnose" builds exactly one more page, and showing it again after "home"
        // builds nothing, since the same built pages remain.
        Assert.Equal(built + 1, pages.Count);
        Assert.Equal(pages, host.Controls.Cast<Control>().Where(page => page.HasChildren));
        // Single also checks that only one title is on screen at a time.
        Assert.Equal("Diagnosis Rangkaian & Crash", All(dashboard).OfType<TitleText>().Single().Text);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ALockedProPageOpensTheAccountPage(bool premium)
    {
        using var dashboard = Open(premium);

        dashboard.ShowPage("power");

        // "power" is a PRO page: a premium account sees its own title, and any other account is
        // sent to the account page.
        Assert.Equal(premium ? "Pelan Kuasa" : "Akaun JALROLIA", All(dashboard).OfType<TitleText>().Single().Text);
    }

    [Fact]
    public void EverySidebarPageOpens()
    {
        using var dashboard = Open(premium: true);
        // The values are (NavItem, Control, string) tuples, and the loop compares the string with
        // the title on screen.
        var pages = (System.Collections.IDictionary)typeof(Dashboard)
            .GetField("pages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(dashboard)!;

        foreach (var key in pages.Keys.Cast<string>().ToList())
        {
            dashboard.ShowPage(key);
            // Pumping lets work posted while the page was shown finish before the checks.
            Pump();
            var (_, view, title) = ((NavItem, Control, string))pages[key]!;
            Assert.True(view.HasChildren, key);
            Assert.Equal(title, All(dashboard).OfType<TitleText>().Single().Text);
        }
    }

    [Fact]
    public void ATweakPageHoldsItsSettingsAndTheDangerPageTheAdvancedOnesToo()
    {
        using var dashboard = Open(premium: true);
        var pages = (System.Collections.IDictionary)typeof(Dashboard)
            .GetField("pages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(dashboard)!;
        // Shows a page and lists the setting ids of the TweakCards in its view, in control order.
        List<string> Cards(string key)
        {
            dashboard.ShowPage(key);
            var (_, view, _) = ((NavItem, Control, string))pages[key]!;
            return [.. All(view).OfType<TweakCard>().Select(card => card.Setting.Id)];
        }

        // Equal compares in order, so the card order on the page is checked as well as the set of
        // cards.
        Assert.Equal(["search-index", "gamedvr", "toasts", "telemetry"], Cards("umum"));
        var danger = Cards("bahaya");
        Assert.Contains("spectre", danger);
        Assert.Contains("turbo", danger);
        Assert.DoesNotContain("cpu-min", danger);
    }

    [Fact]
    public void ToggleCardChangesTheRegistryAndTheJournal()
    {
        using var dashboard = Open();
        dashboard.ShowPage("umum");
        var card = All(Host(dashboard)).OfType<TweakCard>().Single(c => c.Setting.Id == "toasts");

        // Turning "toasts" on writes ToastEnabled as 0 and records the id in the journal.
        Run(dashboard.ToggleCard(card, true, false));
        Assert.Equal(0, Registry.CurrentUser.OpenSubKey(Toasts)!.GetValue("ToastEnabled"));
        Assert.Contains("toasts", File.ReadAllText(Journal));
        Assert.True(card.Toggle.On);

        Run(dashboard.ToggleCard(card, false, false));
        // Turning it off deletes the value rather than writing another one, which leaves the key
        // as it was before the test.
        Assert.Null(Registry.CurrentUser.OpenSubKey(Toasts)!.GetValue("ToastEnabled"));
        Assert.False(card.Toggle.On);
    }

    [Fact]
    public void LoadTweakStatesShowsWhatIsAppliedOnTheCards()
    {
        // A separate engine enables "toasts" on the same journal before the dashboard opens, so
        // the dashboard can only learn the state by loading it.
        new TweakEngine(Journal, SettingCatalog.All()).Enable(SettingCatalog.All().Single(s => s.Id == "toasts"));
        using var dashboard = Open();
        dashboard.ShowPage("umum");
        var cards = All(Host(dashboard)).OfType<TweakCard>().ToList();
        // Toggles stay disabled until the states have been loaded.
        Assert.All(cards, card => Assert.False(card.Toggle.Enabled));

        Run(dashboard.LoadTweakStates());

        Assert.All(cards, card => Assert.Equal(card.Setting.Id == "toasts", card.Toggle.On));
        Assert.All(cards, card => Assert.True(card.Toggle.Enabled));
    }

    [Fact]
    public void RefreshMetricsFillsTheRamTileAndTheUsageCapsule()
    {
        using var dashboard = Open();

        dashboard.RefreshMetrics();

        // The pattern allows an optional space before the percent sign.
        Assert.Matches(@"RAM \d+ ?%", All(dashboard).OfType<UsageCapsule>().Single().Text);
    }

    [Fact]
    public void TheSystemInformationCardShowsEachAdapterFromPowerShellAndTheWindowsLine()
    {
        // A shell script named powershell.exe, put first on PATH, answers the dashboard's
        // PowerShell call with one adapter as JSON.
        var tools = Directory.CreateDirectory(Path.Combine(folder, "bin")).FullName;
        var powershell = Path.Combine(tools, "powershell.exe");
        // AdapterRAM 4293918720 is just under 4294967296 bytes, yet the card shows "4 GB", so the
        // VRAM is rounded rather than truncated.
        File.WriteAllText(powershell, "#!/bin/sh\necho '{\"Name\":\"NVIDIA GeForce RTX 4070\",\"AdapterRAM\":4293918720,\"DriverVersion\":\"32.0.15.6094\",\"PNPDeviceID\":null}'\n");
        Shell.Run(["chmod", "+x", powershell]);
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH belongs to the whole process, so the finally block puts the old value back.
        Environment.SetEnvironmentVariable("PATH", tools + Path.PathSeparator + path);
        try
        {
            using var dashboard = Open();

            var card = All(dashboard).OfType<CardPanel>().Single(panel => All(panel).OfType<Label>().Any(label => label.Text == "Maklumat Sistem"));
            // Each line is a TableLayoutPanel whose first control is the label and whose second is
            // the value.
            var lines = card.Controls.OfType<TableLayoutPanel>().Select(row => (row.Controls[0].Text, row.Controls[1].Text)).ToList();
            Assert.Equal(["Pemproses", "Teras / thread", "RAM", "GPU", "Windows"], lines.Select(line => line.Item1));
            Assert.Equal("NVIDIA GeForce RTX 4070 · 4 GB VRAM · pemacu 32.0.15.6094", lines[3].Item2);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void TheUpdateBannerShowsOnlyAVersionNewerThanTheInstalledOne()
    {
        using var dashboard = Open();
        var banner = (Label)typeof(Dashboard).GetField("updateBannerText", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(dashboard)!;
        // Calls the private update check with an HttpClient whose feed answers 200 with the given
        // version; the $$ raw string keeps single braces literal and fills in {{version}}.
        void Publish(string version) => Run((Task)typeof(Dashboard).GetMethod("CheckForAppUpdateAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .Invoke(dashboard, [new HttpClient(new AppUpdatesTests.Feed(System.Net.HttpStatusCode.OK, $$"""{"version":"{{version}}"}"""))])!);

        Publish("99.1.0");
        Assert.Equal("SelteVik 99.1.0 tersedia.", banner.Text);
        // The installed version is not newer than itself, so the banner text is cleared to "".
        Publish(AppUpdates.Installed.ToString());
        Assert.Equal("", banner.Text);
    }

    [Fact]
    public void AUserCloseHidesToTheTrayAndAShutdownClosesForReal()
    {
        using var dashboard = Open();

        var close = new FormClosingEventArgs(CloseReason.UserClosing, false);
        // The close handler is called directly with the dashboard as sender, once for a user close
        // and once for a Windows shutdown.
        dashboard.CloseDashboard(dashboard, close);
        var exit = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
        dashboard.CloseDashboard(dashboard, exit);

        // A user close is cancelled (the window hides to the tray) and saves TrayHintShown in
        // tray.json; a shutdown is not cancelled.
        Assert.True(close.Cancel);
        Assert.True(TraySettings.Load(Path.Combine(folder, "tray.json")).TrayHintShown);
        Assert.False(exit.Cancel);
    }
}
