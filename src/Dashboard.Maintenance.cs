/*
 * Builds the dashboard's maintenance cards: bloatware scanning, one-click Windows repairs, restore
 * points, drive optimization, cache cleanup and a per-game network priority toggle. Each
 * long-running action runs a shell or PowerShell command through Shell.Run on a background task,
 * then reports back into a status label once the await resumes on the UI thread. The triggering
 * button is disabled for the duration and re-enabled in a finally block, so it comes back even
 * when the command throws. RunFix and the drive optimizer also raise and lower the shared working
 * counter around their work. The scan and restore-point loaders fill their lists by parsing
 * PowerShell JSON output, which they accept as either a single object or an array.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace SelteVik;

internal sealed partial class Dashboard : Form
{
    /// <summary>
    /// The scan button only reads and writes the shared bloatStatus and bloatList fields. They are
    /// added below the button row, so results appear under it.
    /// </summary>
    private CardPanel BuildBloatCard()
    {
        CardPanel card = UI.Card("Buang Bloatware", "Apl terbina Windows yang jarang digunakan tetapi memakan ruang dan kadangkala berjalan di latar. Dibuang untuk akaun anda sahaja. Boleh dipasang semula daripada Microsoft Store pada bila-bila masa.", "\uE74D");
        Button scan = UI.Button("Imbas bloatware", true);
        scan.Click += async (_, _) => await ScanBloat(scan);
        card.Controls.Add(UI.Row(scan));
        card.Controls.Add(this.bloatStatus);
        card.Controls.Add(this.bloatList);
        return card;
    }

    // Silences PowerShell's errors and sets its console to UTF-8, so non-ASCII names (apps, restore
    // points, volumes) come through intact.
    private static string QuietUtf8Script(string body) =>
        "$ErrorActionPreference='SilentlyContinue'; [Console]::OutputEncoding=[Text.Encoding]::UTF8; " + body;

    /// <summary>
    /// Passes the whole Bloatware table to one Get-AppxPackage filter rather than querying per app.
    /// The matches come back as a map from package name to family name, which ShowBloat turns into
    /// rows.
    /// </summary>
    private async Task ScanBloat(Button button)
    {
        button.Enabled = false;
        this.bloatStatus.Text = L.T("Mengimbas pakej Windows…");
        try
        {
            // Quotes each package name and joins them into a PowerShell list body. For example,
            // entries A and B produce 'A','B', which goes inside @( ) for the -in test.
            string names = string.Join(",", Bloatware.Select(b => "'" + b.PackageName + "'"));
            string json = await Task.Run(
                () => Shell.Run(Shell.PowerShell(QuietUtf8Script("@(Get-AppxPackage | Where-Object { $_.Name -in @(" + names + ") } | Select-Object Name,PackageFamilyName) | ConvertTo-Json -Compress")), true, 60000).Trim());
            // Keys are compared case-insensitively, so a casing difference between a Bloatware
            // entry and the name Get-AppxPackage reports still counts as installed. A repeated
            // name keeps the last family name.
            var installed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // When nothing matches, the command may print nothing at all, so parsing is skipped
            // and the map stays empty.
            if (json.Length > 0)
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                // ConvertTo-Json writes a lone match as a bare object rather than a one-element
                // array, so both shapes are normalized to a list here.
                List<JsonElement> items = doc.RootElement.ValueKind == JsonValueKind.Array
                    ? doc.RootElement.EnumerateArray().ToList()
                    : [doc.RootElement];
                foreach (JsonElement item in items)
                    installed[item.GetProperty("Name").GetString()!] = item.GetProperty("PackageFamilyName").GetString()!;
            }
            ShowBloat(installed);
        }
        catch (Exception ex) { this.bloatStatus.Text = ex.Message; }
        finally { button.Enabled = true; }
    }

    /// <summary>
    /// Lists every Bloatware entry, not just the installed ones, and enables Remove only for
    /// installed ones. The count line compares matches with the table size, for example 3 of 12.
    /// </summary>
    private void ShowBloat(Dictionary<string, string> installed)
    {
        this.bloatStatus.Text = L.F("{0} daripada {1} apl ini dipasang.", installed.Count, Bloatware.Length);
        Fill(this.bloatList, Bloatware.Select(app =>
        {
            string status = installed.ContainsKey(app.PackageName) ? app.PackageName + " · " + L.T("Dipasang") : app.PackageName + " · " + L.T("Tidak dipasang");
            Button remove = UI.Button("Buang", false);
            remove.Enabled = installed.ContainsKey(app.PackageName);
            // Each handler captures its own app and the map from this scan, so a later rescan
            // builds new rows with a fresh map.
            remove.Click += async (_, _) => await RemoveBloat(remove, app, installed);
            return ListRow(app.Label, status, remove);
        }));
    }

    /// <summary>
    /// The network, Windows Update and icon-cache repairs ask for Yes/No confirmation and then go
    /// through RunFix. The system-file and Store repairs start a separate process without
    /// confirmation and without waiting for it.
    /// </summary>
    private CardPanel BuildFixesCard()
    {
        CardPanel card = UI.Card("Pembaikan Pantas", "Baiki masalah Windows yang biasa dengan satu klik. Setiap pembaikan menggunakan alat rasmi Windows.", "\uE90F");

        Button sfc = UI.Button("Baiki fail sistem (DISM + SFC)", true);
        sfc.Click += (_, _) => {
            try
            {
                using Process? p = Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), "/k DISM /Online /Cleanup-Image /RestoreHealth && sfc /scannow") { UseShellExecute = true });
                fixStatus.Text = L.T("DISM dan SFC sedang berjalan dalam tetingkap baharu. Biarkan selesai, kemudian mulakan semula PC.");
            }
            catch (Exception ex) { fixStatus.Text = ex.Message; }
        };

        Button network = UI.Button("Set semula rangkaian", false);
        network.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, L.T("Set semula Winsock, TCP/IP dan cache DNS? PC perlu dimulakan semula selepas itu."), L.T("Pembaikan Pantas"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Each inner array is one command, and RunFix runs them in this order: Winsock reset,
            // IP stack reset, then DNS cache flush.
            await RunFix(network, L.T("Rangkaian ditetapkan semula. Mulakan semula PC untuk melengkapkan."),
                ["netsh.exe", "winsock", "reset"], ["netsh.exe", "int", "ip", "reset"], ["ipconfig.exe", "/flushdns"]);
        };

        Button update = UI.Button("Baiki Windows Update", false);
        update.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, L.T("Hentikan servis Windows Update, kosongkan cache muat turunnya dan mulakan semula? Kemas kini yang sedang dimuat turun akan dimulakan semula."), L.T("Pembaikan Pantas"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Appending a 14-digit timestamp gives each run's renamed folders a new name, so a
            // second run does not collide with a folder left by an earlier one.
            string stamp = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The three services are stopped before the folders are renamed and started again
            // afterwards in reverse order. -EA 0 lets a failed rename pass silently so the
            // services still restart.
            await RunFix(update,
                L.T("Cache Windows Update dikosongkan. Semak kemas kini semula dalam Tetapan."),
                ["net.exe", "stop", "wuauserv"], ["net.exe", "stop", "bits"], ["net.exe", "stop", "cryptsvc"],
                ["WindowsPowerShell\\v1.0\\powershell.exe", "-NoProfile", "-Command",
                    $"Rename-Item \"$env:windir\\SoftwareDistribution\" \"SoftwareDistribution.{stamp}.old\" -EA 0; " +
                    $"Rename-Item \"$env:windir\\System32\\catroot2\" \"catroot2.{stamp}.old\" -EA 0"],
                ["net.exe", "start", "cryptsvc"], ["net.exe", "start", "bits"], ["net.exe", "start", "wuauserv"]);
        };

        Button icons = UI.Button("Bina semula cache ikon", false);
        icons.Click += async (_, _) =>
        {
            if (MessageBox.Show(this, L.T("Explorer (taskbar dan desktop) akan dimulakan semula seketika. Teruskan?"), L.T("Pembaikan Pantas"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Explorer is killed first so it releases the cache database files. The same
            // PowerShell command that deletes them then starts explorer.exe again, even if some
            // deletions were skipped.
            await RunFix(icons,
                L.T("Cache ikon dan thumbnail dibina semula."),
                ["taskkill.exe", "/f", "/im", "explorer.exe"],
                ["WindowsPowerShell\\v1.0\\powershell.exe", "-NoProfile", "-Command",
                    "Remove-Item \"$env:LOCALAPPDATA\\IconCache.db\" -Force -EA 0; Remove-Item \"$env:LOCALAPPDATA\\Microsoft\\Windows\\Explorer\\iconcache_*.db\",\"$env:LOCALAPPDATA\\Microsoft\\Windows\\Explorer\\thumbcache_*.db\" -Force -EA 0; Start-Process explorer.exe"]);
        };

        Button store = UI.Button("Set semula Microsoft Store", false);
        store.Click += (_, _) =>
        {
            // wsreset.exe is launched without waiting, so the status message is set right away
            // rather than when the reset finishes.
            Launch(Path.Combine(Environment.SystemDirectory, "wsreset.exe"), null);
            fixStatus.Text = L.T("Cache Microsoft Store dikosongkan. Store akan dibuka apabila selesai.");
        };

        card.Controls.Add(UI.Row(sfc, network, update, icons, store));
        card.Controls.Add(this.fixStatus);
        return card;
    }

    /// <summary>
    /// Runs the commands one after another on a single background task. If any Shell.Run call
    /// throws, the remaining commands are skipped and the exception message replaces the status.
    /// Otherwise the done text is shown. The working counter is balanced in finally whichever path
    /// is taken.
    /// </summary>
    private async Task RunFix(Button button, string done, params string[][] commands)
    {
        button.Enabled = false;
        this.working++;
        this.fixStatus.Text = L.T("Sedang membaiki…");
        try
        {
            await Task.Run(() => { foreach (string[] c in commands) Shell.Run(c, true, 180000); });
            this.fixStatus.Text = done;
        }
        catch (Exception ex) { this.fixStatus.Text = ex.Message; }
        finally { this.working--; button.Enabled = true; }
    }

    private CardPanel BuildRestorePointsCard()
    {
        CardPanel card = UI.Card("Titik Pemulihan", "Senarai titik pemulihan Windows pada PC ini. Pulihkan jika sesuatu rosak selepas tweak atau kemas kini.", "\uEA18");

        Button load = UI.Button("Muat senarai", false);
        load.Click += async (_, _) => await LoadRestorePoints(load);

        Button enable = UI.Button("Hidupkan System Restore", false);
        enable.Click += async (_, _) =>
        {
            enable.Enabled = false;
            this.restoreStatus.Text = L.T("Menghidupkan System Restore…");
            try
            {
                // Turns on restore for the system drive, then caps its shadow storage at 5% of the
                // disk. The vssadmin output is discarded.
                await Task.Run(() => Shell.Run(Shell.PowerShell("Enable-ComputerRestore -Drive \"$env:SystemDrive\\\"; vssadmin resize shadowstorage /for=$env:SystemDrive /on=$env:SystemDrive /maxsize=5% | Out-Null"), true, 120000));
                this.restoreStatus.Text = L.T("System Restore dihidupkan untuk pemacu sistem (5% ruang cakera).");
            }
            catch (Exception ex) { this.restoreStatus.Text = ex.Message; }
            finally { enable.Enabled = true; }
        };

        card.Controls.Add(UI.Row(load, enable));
        card.Controls.Add(this.restoreStatus);
        card.Controls.Add(this.restoreList);
        return card;
    }

    /// <summary>
    /// Reads restore points newest first by sequence number and rebuilds restoreList, giving each
    /// row a button that restores to that point.
    /// </summary>
    private async Task LoadRestorePoints(Button button)
    {
        button.Enabled = false;
        this.restoreStatus.Text = L.T("Membaca titik pemulihan…");
        try
        {
            // Creation time is converted inside PowerShell to a round-trip 'o' string, so
            // DateTime.TryParse here can read it regardless of how PowerShell would format a date.
            string json = await Task.Run(() => Shell.Run(
                Shell.PowerShell(QuietUtf8Script("@(Get-ComputerRestorePoint | Sort-Object SequenceNumber -Descending | Select-Object SequenceNumber,Description,@{n='Time';e={$_.ConvertToDateTime($_.CreationTime).ToString('o')}}) | ConvertTo-Json -Compress")), true, 60000).Trim());
            var points = new List<(int number, string description, DateTime time)>();
            if (json.Length > 0)
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                List<JsonElement> items = doc.RootElement.ValueKind == JsonValueKind.Array ? doc.RootElement.EnumerateArray().ToList() : [doc.RootElement];
                foreach (JsonElement item in items)
                {
                    // A missing description becomes an empty string, and an unparseable time
                    // becomes DateTime.MinValue rather than failing the whole list.
                    points.Add((item.GetProperty("SequenceNumber").GetInt32(), item.GetProperty("Description").GetString() ?? "", DateTime.TryParse(item.GetProperty("Time").GetString(), out DateTime time) ? time : DateTime.MinValue));
                }
            }
            this.restoreStatus.Text = points.Count == 0 ? L.T("Tiada titik pemulihan. Hidupkan System Restore, kemudian cipta satu dalam Backup & Pemulihan.") : L.F("{0} titik pemulihan.", points.Count);
            Fill(this.restoreList, points.Select(point =>
            {
                Button button = UI.Button("Pulihkan", false);
                button.Click += async (_, _) => {
                    // The default button is the second one (No), so pressing Enter cancels a
                    // restore that restarts the PC.
                    if (MessageBox.Show(this, L.F("Pulihkan Windows ke \"{0}\" ({1:dd/MM/yyyy HH:mm})?\nPC akan dimulakan semula serta-merta. Simpan kerja anda dahulu. Fail peribadi tidak terjejas.", point.description, point.time), L.T("Titik Pemulihan"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                    // Only the sequence number is passed to Restore-Computer. A success sets no
                    // status text, and only a thrown exception is reported.
                    try { await Task.Run(() => Shell.Run(Shell.PowerShell($"Restore-Computer -RestorePoint {point.number} -Confirm:$false"), true, 120000)); }
                    catch (Exception ex) { this.restoreStatus.Text = ex.Message; }
                };
                return ListRow(point.description, point.time.ToString("dd/MM/yyyy HH:mm") + " · #" + point.number, button);
            }));
        }
        catch (Exception ex) { this.restoreStatus.Text = ex.Message; }
        finally { button.Enabled = true; }
    }

    private static string WindowsRoot => Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>
    /// Unlike the other cards, the status label here is local to the card rather than a shared
    /// field.
    /// </summary>
    private CardPanel BuildDrivesCard()
    {
        CardPanel card = UI.Card("Optimumkan Cakera", "Jalankan TRIM pada SSD dan defrag pada HDD untuk semua cakera dalaman. Windows memilih kaedah yang betul untuk setiap jenis cakera. HDD besar boleh mengambil masa lama.", "\uEDA2");
        Label status = UI.Label("", 10f, Theme.Muted, false, true);
        Button run = UI.Button("Optimumkan semua cakera", true);
        run.Click += async (_, _) =>
        {
            run.Enabled = false;
            this.working++;
            status.Text = L.T("Mengoptimumkan cakera…");
            try
            {
                // Covers only fixed volumes that have a drive letter. Each volume has its own
                // try/catch, so one failure does not stop the rest. Results are joined with " · ",
                // for example "C: OK · D: <error text>". No qualifying volumes gives an empty
                // result.
                string result = await Task.Run(() => Shell.Run(
                    Shell.PowerShell(QuietUtf8Script("$r=@(); foreach ($v in Get-Volume | Where-Object { $_.DriveType -eq 'Fixed' -and $_.DriveLetter }) { try { Optimize-Volume -DriveLetter $v.DriveLetter -ErrorAction Stop; $r += \"$($v.DriveLetter): OK\" } catch { $r += \"$($v.DriveLetter): $($_.Exception.Message)\" } }; $r -join ' · '")), true, 3600000).Trim());
                status.Text = result.Length > 0 ? result : L.T("Tiada cakera untuk dioptimumkan.");
            }
            catch (Exception ex) { status.Text = ex.Message; }
            finally { this.working--; run.Enabled = true; }
        };
        card.Controls.Add(UI.Row(run, Shortcut("Optimize Drives", "dfrgui.exe")));
        card.Controls.Add(status);
        return card;
    }

    /// <summary>
    /// Each button hands CleanFiles a function that builds the file list, a label and false, so the
    /// folders are only scanned when that button is clicked.
    /// </summary>
    private CardPanel BuildDeepCleanCard()
    {
        CardPanel card = UI.Card("Pembersihan Lanjutan", "Kosongkan cache dan fail sisa yang tidak dibersihkan oleh Disk Cleanup. Fail yang sedang digunakan dilangkau.", "\uE74D");

        Button browser = UI.Button("Cache pelayar", false);
        browser.Click += async (_, _) => await CleanFiles(browser, BrowserCacheFiles, L.T("cache pelayar"), false);

        Button update = UI.Button("Cache Windows Update", false);
        update.Click += async (_, _) => await CleanFiles(update, () => FilesIn(
            Path.Combine(WindowsRoot, "SoftwareDistribution", "Download"),
            Path.Combine(WindowsRoot, "ServiceProfiles", "NetworkService", "AppData", "Local", "Microsoft", "Windows", "DeliveryOptimization", "Cache")), L.T("cache Windows Update"), false);

        Button dumps = UI.Button("Crash dump & laporan ralat", false);
        dumps.Click += async (_, _) => await CleanFiles(dumps, () =>
        {
            var files = FilesIn(
                Path.Combine(WindowsRoot, "Minidump"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CrashDumps"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER", "ReportArchive"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Microsoft", "Windows", "WER", "ReportQueue"));
            // MEMORY.DMP sits directly in the Windows folder rather than in a dump folder, so it
            // is added separately, and only when it exists.
            return files.Concat(File.Exists(Path.Combine(WindowsRoot, "MEMORY.DMP")) ? new[] { new FileInfo(Path.Combine(WindowsRoot, "MEMORY.DMP")) } : Array.Empty<FileInfo>()).ToList();
        }, L.T("crash dump"), false);

        Button logs = UI.Button("Log Windows lama", false);
        // Only files in the Logs tree last written more than seven days ago are selected.
        logs.Click += async (_, _) => await CleanFiles(logs, () => FilesIn(Path.Combine(WindowsRoot, "Logs")).Where(f => f.LastWriteTime < DateTime.Now.AddDays(-7)).ToList(), L.T("log Windows"), false);

        card.Controls.Add(UI.Row(browser, update, dumps, logs));
        return card;
    }

    /// <summary>
    /// Folders that do not exist are skipped. Each remaining folder is enumerated recursively with
    /// inaccessible entries ignored. AttributesToSkip is None, so hidden and system files are
    /// included. If enumerating one folder throws, that folder contributes nothing, but the others
    /// are kept. Overlapping folders can yield the same file twice.
    /// </summary>
    private static List<FileInfo> FilesIn(params string[] folders)
    {
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None };
        return [.. folders.Where(Directory.Exists).SelectMany(folder =>
        {
            try { return new DirectoryInfo(folder).EnumerateFiles("*", options).ToList(); }
            catch { return []; }
        })];
    }

    /// <summary>
    /// Each Chromium-style root is treated as a set of profiles: every subdirectory plus the root
    /// itself. The root counts because Opera keeps its caches directly under Opera Stable. For
    /// example, a Chrome root with Default and Profile 1 yields nine candidate cache folders.
    /// Candidates that do not exist are dropped later by FilesIn.
    /// </summary>
    private static List<FileInfo> BrowserCacheFiles()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var folders = new List<string>();
        foreach (string chromium in new[]
        {
            Path.Combine(local, "Google", "Chrome", "User Data"),
            Path.Combine(local, "Microsoft", "Edge", "User Data"),
            Path.Combine(local, "BraveSoftware", "Brave-Browser", "User Data"),
            Path.Combine(roaming, "Opera Software", "Opera Stable")
        })
        {
            if (!Directory.Exists(chromium)) continue;
            foreach (string profile in Directory.EnumerateDirectories(chromium).Append(chromium))
                folders.AddRange(new[] { "Cache", "Code Cache", "GPUCache" }.Select(cache => Path.Combine(profile, cache)));
        }
        string firefox = Path.Combine(local, "Mozilla", "Firefox", "Profiles");
        // Firefox caches are looked up under the local profile folders, one cache2 folder per
        // profile directory.
        if (Directory.Exists(firefox)) folders.AddRange(Directory.EnumerateDirectories(firefox).Select(p => Path.Combine(p, "cache2")));
        return FilesIn([.. folders]);
    }

    /// <summary>
    /// Builds a row with a switch and a hint for one game profile's QoS setting. The switch is
    /// changed in code only after profiles.SetQos returns without throwing.
    /// </summary>
    private Control QosToggle(GameProfile profile)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, BackColor = Color.Transparent, Margin = new Padding(0, 6, 0, 0) };
        var toggle = new ToggleSwitch { On = profile.Qos, AccessibleName = L.T("Keutamaan rangkaian (QoS)") };
        Label hint = UI.Label("Keutamaan rangkaian (QoS) · paket game dihantar dahulu oleh router/Wi-Fi", 9.5f, Theme.Muted, false, false);
        hint.Margin = new Padding(8, 5, 0, 0);

        toggle.Click += async (_, _) =>
        {
            // The target is the opposite of the current state. The premium check applies only when
            // turning QoS on, so turning it off is never blocked.
            bool enable = !toggle.On;
            if (enable && !await VerifyPremiumAsync()) return;
            toggle.Enabled = false;
            try
            {
                await Task.Run(() => profiles.SetQos(profile, enable));
                // On is set only after SetQos succeeds. If SetQos throws, the switch keeps its old
                // state and the error is shown in profileStatus.
                toggle.On = enable;
                profileStatus.Text = (enable
                    ? L.F("{0}: keutamaan rangkaian dihidupkan (DSCP 46). Buka semula game untuk berkesan.", profile.Name)
                    : L.F("{0}: keutamaan rangkaian dimatikan.", profile.Name));
            }
            catch (Exception ex) { profileStatus.Text = ex.Message; }
            finally { toggle.Enabled = true; }
        };
        row.Controls.Add(toggle);
        row.Controls.Add(hint);
        return row;
    }
}
