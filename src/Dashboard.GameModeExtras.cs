/*
 * Builds the Game Mode extras and the standalone cards for timer resolution, hosts-file blocking,
 * hidden power settings, display refresh rate, app optimisation and update checks. Each card's
 * handlers call a helper class, then write the result or the exception message into a status
 * label, and reload their list afterwards. A periodic tick starts Game Mode when a profiled game's
 * process appears and stops it when the process is gone, but only for sessions it started itself.
 * The start and stop extras share a flag that records whether Game Mode raised the timer
 * resolution, so stopping releases only what starting acquired.
 */
using System.Diagnostics;
using System.Numerics;

namespace SelteVik;

sealed partial class Dashboard : Form
{
    /// <summary>Builds an affinity label track from whatever CPU topology this machine has.</summary>
    ComboBox AffinityChoice(GameProfile profile)
    {
        // The index is clamped because a stored value may be outside the label range, and the
        // range depends on the topology found on this machine.
        var box = Choice(290, [.. CpuAffinity.Labels.Select(L.T)]);
        box.SelectedIndex = Math.Clamp(profile.Affinity, 0, CpuAffinity.Labels.Length - 1);
        box.Margin = new Padding(0, 6, 0, 0);
        box.SelectionChangeCommitted += async (_, _) =>
        {
            // The old value is captured before the await, so a failed premium check can put the
            // box back where it was.
            int previous = profile.Affinity;
            if (!await VerifyPremiumAsync())
            {
                box.SelectedIndex = Math.Clamp(previous, 0, CpuAffinity.Labels.Length - 1);
                return;
            }
            try
            {
                profiles.SetAffinity(profile, box.SelectedIndex);
                // A mask of zero means the choice does nothing on this CPU, and the message says
                // so. A non-zero mask's popcount is the thread count, so 0b1111_0000 reports 4
                // threads. Index 0 is handled first as "all cores".
                ulong mask = CpuAffinity.Mask(box.SelectedIndex);
                profileStatus.Text = box.SelectedIndex == 0
                    ? L.F("{0}: semua teras (lalai). Buka semula game untuk berkesan.", profile.Name)
                    : mask == 0
                        ? L.F("{0}: pilihan ini tiada kesan pada CPU anda (cth. CPU bukan hibrid atau tiada SMT).", profile.Name)
                        : L.F("{0}: {1} thread digunakan. Berkesan apabila game dibuka (dikesan dalam beberapa saat).", profile.Name, BitOperations.PopCount(mask));
            }
            catch (Exception ex) { profileStatus.Text = ex.Message; }
        };
        return box;
    }

    void UpdateTimerInfo()
    {
        try
        {
            // The tuple comes back as coarse, fine and current, but the label shows them as
            // current, finest and default.
            var (coarse, fine, current) = TimerResolution.Query();
            timerInfo.Text = L.F("Semasa {0:0.###} ms · paling halus {1:0.###} ms · lalai {2:0.###} ms", current, fine, coarse)
                             + (TimerResolution.Held ? "  ·  " + L.T("SelteVik memegang resolusi tinggi") : "");
        }
        catch (Exception ex) { timerInfo.Text = ex.Message; }
    }

    /// <summary>Timer resolution control — independent of Game Mode so it can be checked in isolation.</summary>
    CardPanel BuildTimerCard()
    {
        var card = UI.Card("Resolusi Pemasa",
            "Pemasa Windows lalai berdetik setiap 15.6 ms. Resolusi 0.5 ms menjadikan frame pacing dan input game lebih tepat, dengan sedikit penggunaan kuasa tambahan. Dilepaskan secara automatik apabila SelteVik ditutup. " +
            "Pada Windows 11, hidupkan juga tweak \"Resolusi pemasa global\" dalam Prestasi.", "\uEC4A");

        var toggle = UI.Button(TimerResolution.Held ? "Lepaskan" : "Tetapkan 0.5 ms", primary: !TimerResolution.Held);
        toggle.Click += (_, _) =>
        {
            // The request asks for the opposite of the current hold. The caption is then read back
            // from Held even if the request threw, so it always matches the real state.
            try { TimerResolution.Request(!TimerResolution.Held); }
            catch (Exception ex) { timerInfo.Text = ex.Message; }
            toggle.Text = L.T(TimerResolution.Held ? "Lepaskan" : "Tetapkan 0.5 ms");
            UpdateTimerInfo();
        };

        var measure = UI.Button("Ukur ketepatan Sleep(1)");
        var measured = UI.Label("", 10, Theme.Muted, wrap: true);
        measure.Click += async (_, _) =>
        {
            // The button stays disabled while the measurement runs on the thread pool, so a second
            // measurement cannot overlap the first.
            measure.Enabled = false;
            measured.Text = L.T("Mengukur…");
            var (avg, worst) = await Task.Run(() => TimerResolution.MeasureSleep());
            measured.Text = L.F("Sleep(1) sebenar: purata {0:0.000} ms, paling lama {1:0.000} ms. Lebih hampir dengan 1 ms = lebih tepat.", avg, worst);
            measure.Enabled = true;
            UpdateTimerInfo();
        };

        card.Controls.Add(timerInfo);
        card.Controls.Add(UI.Row(toggle, measure));
        card.Controls.Add(measured);
        UpdateTimerInfo();
        return card;
    }

    /// <summary>hosts file editor for domains Windows itself ignores. Only lines SelteVik marks are ever changed.</summary>
    CardPanel BuildHostsCard()
    {
        var card = UI.Card("Sekat Domain (Fail hosts)",
            "Halang PC daripada menghubungi pelayan tertentu, contohnya telemetri pemacu NVIDIA. Hanya bahagian bertanda SelteVik dalam fail hosts diubah. " +
            "Domain Microsoft tidak disertakan kerana Windows Defender akan menganggapnya sebagai ancaman.", "\uEA18");

        var input = new TextBox { Width = 280, BackColor = Theme.Raised, ForeColor = Theme.Ink, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = L.T("contoh: telemetry.example.com") };
        input.Margin = new Padding(0, 4, 8, 0);
        input.Font = Theme.Text(10);
        var add = UI.Button("Sekat");
        add.Click += (_, _) =>
        {
            // The input is trimmed and lower-cased before validation, so " Foo.COM " is checked
            // and stored as "foo.com".
            string domain = input.Text.Trim().ToLowerInvariant();
            if (!HostsFile.IsDomain(domain))
            {
                hostsStatus.Text = L.T("Masukkan nama domain yang sah.");
                return;
            }
            // The input is cleared only after SaveHosts returns. A save failure is shown in the
            // status label, not thrown.
            SaveHosts(blocked => blocked.Append(domain), L.F("{0} disekat.", domain));
            input.Clear();
        };

        var nvidia = UI.Button("Sekat telemetri NVIDIA");
        nvidia.Click += (_, _) => SaveHosts(blocked => blocked.Concat(HostsFile.VendorTelemetry), L.T("Pelayan telemetri NVIDIA disekat."));

        var openFile = UI.Button("Buka fail hosts");
        openFile.Click += (_, _) => Launch("notepad.exe", HostsFile.FilePath);

        card.Controls.Add(UI.Row(new Field(input), add, nvidia, openFile));
        card.Controls.Add(hostsStatus);
        card.Controls.Add(hostsList);
        ShowHosts();
        return card;
    }

    /// <summary>
    /// The transform receives the blocked list freshly read from the file and returns the new full
    /// list. Add, vendor-block and remove all go through this one path. The list is re-rendered
    /// even after a failure, so the UI matches the file again.
    /// </summary>
    void SaveHosts(Func<List<string>, IEnumerable<string>> change, string message)
    {
        try
        {
            HostsFile.Save(change(HostsFile.Blocked()));
            hostsStatus.Text = message;
        }
        catch (Exception ex) { hostsStatus.Text = ex.Message; }
        ShowHosts();
    }

    void ShowHosts()
    {
        List<string> blocked;
        // If the file cannot be read, the previous rows stay on screen and only the status shows
        // the error.
        try { blocked = HostsFile.Blocked(); }
        catch (Exception ex) { hostsStatus.Text = ex.Message; return; }

        Fill(hostsList, [.. blocked.Select(domain =>
        {
            var remove = UI.Button("Buang");
            // Removal filters by equality, so every copy of that domain is dropped from the saved
            // list.
            remove.Click += (_, _) => SaveHosts(list => list.Where(d => d != domain), L.F("{0} tidak lagi disekat.", domain));
            return ListRow(domain, "", remove);
        })]);
        // The empty-state label is added after Fill, so it appears only when the file holds no
        // blocked domains.
        if (blocked.Count == 0) hostsList.Controls.Add(UI.Label("Tiada domain disekat oleh SelteVik.", 10, Theme.Muted, wrap: true));
    }

    CardPanel BuildHiddenPowerCard()
    {
        // Unhide and Restore are both given this same file under the app folder.
        string backup = Path.Combine(folder, "power-attributes.json");
        var card = UI.Card("Tetapan Kuasa Tersembunyi",
            "Windows menyembunyikan banyak tetapan kuasa lanjutan (dasar boost pemproses, core parking, latensi interrupt, pengurusan kuasa PCIe dan lain-lain). " +
            "Tunjukkan semuanya dalam Pilihan Kuasa Lanjutan untuk ditala sendiri. Boleh disembunyikan semula.", "\uE713");
        var status = UI.Label("", 10, Theme.Muted, wrap: true);

        var unhide = UI.Button("Tunjukkan semua", primary: true);
        unhide.Click += (_, _) =>
        {
            try
            {
                int count = HiddenPowerSettings.Unhide(backup);
                // A count of zero is reported as "everything already visible", not as a failure.
                status.Text = count == 0
                    ? L.T("Semua tetapan kuasa sudah kelihatan.")
                    : L.F("{0} tetapan kuasa tersembunyi didedahkan dalam Options kuasa lanjutan.", count);
            }
            catch (Exception ex) { status.Text = ex.Message; }
        };

        var hideAll = UI.Button("Sembunyikan semula");
        hideAll.Click += (_, _) =>
        {
            try { status.Text = L.F("{0} tetapan kuasa kembali tersembunyi.", HiddenPowerSettings.Restore(backup)); }
            catch (Exception ex) { status.Text = ex.Message; }
        };

        var open = UI.Button("Pilihan Kuasa Lanjutan");
        open.Click += (_, _) => Launch("control.exe", "powercfg.cpl,,3");

        card.Controls.Add(UI.Row(unhide, hideAll, open));
        card.Controls.Add(status);
        return card;
    }
    /// <summary>Extra Game Mode toggles.</summary>
    void AddGameModeExtras(CardPanel options)
    {
        optLaunchers = ToggleRow(options, "Kurangkan RAM pelancar game",
            "Steam, Discord, Epic, Battle.net, Riot Client dan lain-lain melepaskan RAM yang tidak digunakan. Ia tidak ditutup dan kekal berfungsi.", on: true);

        optEco = ToggleRow(options, "Mod cekap untuk apl latar (EcoQoS)",
            "Windows 11 menjalankan apl latar pada frekuensi CPU rendah, sama seperti \"Mod cekap\" dalam Task Manager. Kurang haba dan lebih kuasa untuk game.", on: true);

        // The CPU counts as hybrid when cores report more than one distinct Efficiency value. Only
        // the description text changes with this.
        bool hybridCpu = CpuAffinity.Cores().Select(c => c.Efficiency).Distinct().Count() > 1;
        optIsolate = ToggleRow(options, "Asingkan apl latar dari teras game", hybridCpu
            ? "Apl latar dipindahkan ke teras E supaya teras P kekal untuk game. Game itu sendiri tidak disentuh (selamat untuk anti-cheat)."
            : "Apl latar dipindahkan ke beberapa thread terakhir supaya teras lain kekal untuk game. Game itu sendiri tidak disentuh (selamat untuk anti-cheat).");

        optTimer = ToggleRow(options, "Resolusi pemasa 0.5 ms", "Frame pacing dan input lebih tepat selama Mod Game aktif.", on: true);

        optWinKey = ToggleRow(options, "Kunci kekunci Windows dan Sticky Keys", "Elak menu Mula atau tetingkap Sticky Keys (Shift 5 kali) muncul dan keluar daripada game skrin penuh.");

        optAuto = ToggleRow(options, "Mulakan Mod Game secara automatik (PRO)", "Apabila game dalam Profil Game dibuka, Mod Game bermula sendiri dan berhenti apabila game ditutup. Berjalan selagi SelteVik dibuka, termasuk di tray. Memerlukan Pelan JALROLIA.", traySettings.AutoGameMode);
        // The switch is greyed out without premium. Its initial state comes from the persisted
        // tray setting, not from a default.
        optAuto.Enabled = account.Premium;
        optAuto.Click += async (_, _) =>
        {
            // Turning it on runs the premium check. On failure the switch reverts to the saved
            // value and nothing is persisted. Turning it off skips the check.
            if (optAuto.On && !await VerifyPremiumAsync()) { optAuto.On = traySettings.AutoGameMode; return; }
            traySettings.AutoGameMode = optAuto.On;
            // If the settings file cannot be written, the change still holds for this session.
            try { traySettings.Save(TrayFile); } catch { }
        };
    }

    /// <summary>Lists connected displays and offers the highest refresh rate each one supports.</summary>
    CardPanel BuildDisplayCard()
    {
        var card = UI.Card("Kadar Segar Monitor",
            "Monitor 144/165/240 Hz sering berjalan pada 60 Hz selepas Windows atau pemacu GPU dipasang semula. Pastikan setiap monitor menggunakan kadar segar tertinggi yang disokong.", "\uE7F4");
        card.Controls.Add(displayStatus);
        card.Controls.Add(displayList);
        LoadDisplays();
        return card;
    }

    void LoadDisplays()
    {
        List<DisplayInfo> displays;
        try { displays = DisplayTools.Displays(); }
        catch (Exception ex) { displayStatus.Text = ex.Message; return; }

        // A display counts as slow when its current rate is below its maximum. For example, 60 Hz
        // on a 144 Hz panel counts, and the status reports the number of such displays.
        int slow = displays.Count(d => d.Hz < d.MaxHz);
        displayStatus.Text = slow == 0 ? L.T("✓ Semua monitor sudah menggunakan kadar segar tertinggi.") : L.F("{0} monitor tidak menggunakan kadar segar tertinggi.", slow);
        Fill(displayList, [.. displays.Select(display =>
        {
            string size = L.F("{0}×{1} · {2} Hz sekarang · maksimum {3} Hz", display.Width, display.Height, display.Hz, display.MaxHz);
            // Displays already at their maximum get a plain row with no button.
            if (display.Hz >= display.MaxHz) return ListRow(display.Name, size);

            var apply = UI.Button(L.F("Guna {0} Hz", display.MaxHz), primary: true);
            apply.Click += async (_, _) =>
            {
                if (!await VerifyPremiumAsync()) return;
                try
                {
                    DisplayTools.SetRefreshRate(display.Device, display.MaxHz);
                    displayStatus.Text = L.F("{0} kini {1} Hz.", display.Name, display.MaxHz);
                }
                catch (Exception ex) { displayStatus.Text = ex.Message; }
                // The list is rebuilt whether or not the change succeeded, so the rows show the
                // rate the display actually reports.
                LoadDisplays();
            };
            return ListRow(display.Name, size, apply);
        })]);
    }

    async void AutoGameTick()
    {
        // Subscription lapsed — close Game Mode instead of driving a feature the account no longer owns.
        if (autoStarted && !account.Premium && !autoGameBusy && working == 0)
        {
            autoStarted = false;
            if (booster.Active) await StopGameMode();
            return;
        }
        // Premium is tested before the counter increments, so the counter only advances while
        // premium is active. A scan then runs on every third such tick, for example on ticks 3, 6
        // and 9. The busy flag stops a slow scan from overlapping the next tick across the awaits.
        if (!account.Premium || ++autoGameTick % 3 != 0 || autoGameBusy || !traySettings.AutoGameMode || working != 0) return;
        autoGameBusy = true;
        try
        {
            // Profile executables are reduced to names without extension, such as "game.exe" to
            // "game", because that is the form GetProcessesByName matches. The first profile in
            // load order with a running process wins.
            var names = profiles.Load().Select(p => Path.GetFileNameWithoutExtension(p.Exe)).ToList();
            string? game = await Task.Run(() => names.FirstOrDefault(name =>
            {
                var processes = Process.GetProcessesByName(name);
                // Only the count matters, so each Process handle is released immediately.
                foreach (var process in processes) process.Dispose();
                return processes.Length > 0;
            }));
            // The uninstaller restores the hosts file and timer while this scan may still be mid-flight.
            if (UninstallRequested) return;
            // Premium is re-checked after the background scan. A session that is already active,
            // including one started by hand, is never taken over.
            if (game != null && account.Premium && !booster.Active && !autoStarted)
            {
                autoStarted = true;
                // StartGameMode reads the Mod Game page's switches, so the page is built first.
                EnsurePage("gamemode");
                await StartGameMode();
                if (traySettings.Notify) tray.ShowBalloonTip(3000, StartupTask, L.F("Mod Game dimulakan automatik untuk {0}.", game), ToolTipIcon.Info);
            }
            else if (game == null && autoStarted)
            {
                // The flag clears even if Game Mode was already stopped by hand. In that case
                // there is nothing to stop and no balloon is shown.
                autoStarted = false;
                if (booster.Active)
                {
                    await StopGameMode();
                    if (traySettings.Notify) tray.ShowBalloonTip(3000, StartupTask, L.T("Game ditutup. Mod Game dihentikan dan tetapan dipulihkan."), ToolTipIcon.Info);
                }
            }
        }
        catch { /* nothing to check, try again next tick */ }
        finally { autoGameBusy = false; }
    }
    /// <summary>Applies whichever extras are enabled.</summary>
    string StartGameModeExtras()
    {
        var done = new List<string>();

        // This records whether Game Mode itself raised the resolution. If the timer card already
        // holds it, the value stays false, and stopping Game Mode leaves the user's hold in place.
        timerByGameMode = optTimer.On && !TimerResolution.Held;
        if (optTimer.On)
        {
            try { TimerResolution.Request(true); done.Add(L.F("pemasa {0:0.###} ms", TimerResolution.Query().CurrentMs)); }
            catch (Exception ex) { done.Add(L.T("pemasa") + ": " + ex.Message); }
        }
        if (optWinKey.On)
        {
            // A failure to disable the accessibility shortcuts is ignored. The key lock still
            // applies, and its reported state comes from winKeyLock.Enabled.
            try { AccessibilityKeys.Disable(); } catch { }
            winKeyLock.Enable();
            done.Add(L.T(winKeyLock.Enabled ? "kekunci Windows dikunci" : "kekunci Windows gagal dikunci"));
        }
        // The result is either empty or begins with a space and ends with a full stop, for example
        // " pemasa 0.5 ms, kekunci Windows dikunci.", so it can be appended straight onto a status
        // sentence.
        return done.Count == 0 ? "" : " " + string.Join(", ", done) + ".";
    }

    /// <summary>Reverses only what StartGameModeExtras changed, and only if it was ours to begin with.</summary>
    void StopGameModeExtras()
    {
        // The key lock and accessibility keys are reset even if that option was off when Game Mode
        // started.
        winKeyLock.Disable();
        try { AccessibilityKeys.Restore(); } catch { }
        // The timer is released only when StartGameModeExtras acquired it. The flag is cleared
        // first, so a second stop cannot release it again.
        if (timerByGameMode)
        {
            timerByGameMode = false;
            try { TimerResolution.Request(false); } catch { }
        }
    }

    CardPanel BuildAppOptimizerCard()
    {
        var card = UI.Card("Optimumkan Apl",
            "Tetapan kekal untuk pelayar, launcher game dan apl lain yang dipasang supaya kurang memakan RAM dan CPU di latar. Setiap suis boleh dimatikan untuk kembali ke asal. " +
            "Polisi pelayar menyebabkan pelayar memaparkan \"Diurus oleh organisasi anda\" — itu normal dan hilang apabila suis dimatikan.", "\uEC4A");
        var apply = UI.Button("Optimumkan semua", primary: true);
        apply.Click += (_, _) =>
        {
            int failed = 0;
            // Only tweaks that are currently off are applied. Each failure is counted and the loop
            // continues with the next tweak.
            foreach (var tweak in appTweaks.Where(t => !t.On))
            {
                try { tweak.Set(true); }
                catch { failed++; }
            }
            LoadAppOptimizer();
            LoadStartup();      // StartupUnapproved may have been written
            // The failure count is appended to whatever the status label holds when this line
            // runs.
            if (failed > 0) appOptStatus.Text += " " + L.F("{0} gagal (perlu Admin).", failed);
        };
        var reload = UI.Button("Muat semula");
        reload.Click += (_, _) => LoadAppOptimizer();
        card.Controls.Add(UI.Row(apply, reload));
        card.Controls.Add(appOptStatus);
        card.Controls.Add(appOptList);
        return card;
    }

    async void LoadAppOptimizer()
    {
        // Building the tweak list runs on the thread pool. If it fails, the existing rows stay and
        // the error is shown.
        try { appTweaks = await Task.Run(AppOptimizer.List); }
        catch (Exception ex) { appOptStatus.Text = ex.Message; return; }

        Fill(appOptList, [.. appTweaks.Select(tweak =>
        {
            var toggle = new ToggleSwitch { On = tweak.On, AccessibleName = tweak.App + " " + L.T(tweak.Title) };
            // The click handler needs the row before the row exists. The handler is wired first
            // and the variable is assigned at 371, before any click can happen.
            CardPanel row = null!;
            toggle.Click += (_, _) =>
            {
                try
                {
                    // The switch flips only after Set succeeds, so a failed tweak leaves the
                    // switch on its real state. The row's Tag carries the same on/off value that
                    // ApplyRowTint reads afterwards.
                    tweak.Set(!toggle.On);
                    toggle.On = !toggle.On;
                    row.Tag = toggle.On;
                    ApplyRowTint();
                    // The untranslated title identifies the startup tweak, so the Startup list is
                    // refreshed only when that tweak changes.
                    if (tweak.Title == "Jangan buka bersama Windows") LoadStartup();
                }
                catch (Exception ex) { appOptStatus.Text = tweak.App + ": " + ex.Message; }
            };
            row = ListRow(tweak.App + " · " + L.T(tweak.Title), tweak.Detail, toggle);
            row.Tag = tweak.On;
            return row;
        })]);
        if (appTweaks.Count == 0) appOptList.Controls.Add(UI.Label("Tiada apl yang boleh dioptimumkan ditemui.", 10, Theme.Muted, wrap: true));
        ApplyRowTint();
    }

    /// <summary>Quiet top-of-page notice, hidden until the check finds something newer.</summary>
    Control BuildUpdateBanner()
    {
        // The banner starts hidden. RenderUpdateState makes it visible whenever a newer version is
        // pending.
        updateBanner = new Panel
        {
            Dock = DockStyle.Top, AutoSize = true, BackColor = Theme.Background,
            Padding = new Padding(30, 0, 20, 6), Visible = false,
        };
        updateBannerText = UI.Label("", 10.5f, Theme.Accent, bold: true);
        updateBannerText.Margin = new Padding(0, 13, 16, 0);
        // The banner and the settings card each get their own download button from the same
        // factory.
        updateBanner.Controls.Add(UI.Row(updateBannerText, UpdateDownloadButton()));
        return updateBanner;
    }

    Control BuildUpdateSettings()
    {
        var card = UI.Card("Kemas kini SelteVik", icon: "\uE71D");
        card.Controls.Add(UI.Label(L.F("Versi dipasang {0}", AppUpdates.Installed), 10, Theme.Ink, wrap: true));
        updateSettingsStatus = UI.Label("", 10, Theme.Muted, wrap: true);
        card.Controls.Add(updateSettingsStatus);

        checkUpdateButton = UI.Button("Semak kemas kini");
        checkUpdateButton.Click += async (_, _) => await CheckForAppUpdateAsync();
        settingsDownloadButton = UpdateDownloadButton();
        card.Controls.Add(UI.Row(checkUpdateButton, settingsDownloadButton));
        // The card renders immediately, so it reflects any check that finished before the card was
        // built.
        RenderUpdateState();
        return card;
    }

    Button UpdateDownloadButton()
    {
        var button = UI.Button("Muat turun di jalrolia.com", primary: true);
        button.Click += (_, _) => Launch("https://downloads.example/#dusungaming", null);
        return button;
    }

    /// <summary>Reads the published version without downloading or applying anything.</summary>
    async Task CheckForAppUpdateAsync(HttpClient? transport = null)
    {
        // The method returns at once if a check is already running or the update lifetime has been
        // cancelled. The optional transport replaces the HTTP client used for the read.
        if (checkingUpdate || updateLifetime.IsCancellationRequested) return;
        checkingUpdate = true;
        RenderUpdateState();
        try
        {
            var latest = await AppUpdates.ReadLatestAsync(updateLifetime.Token, transport);
            if (updateLifetime.IsCancellationRequested) return;

            // An update is pending only when the published version is strictly greater than the
            // installed one. Otherwise any earlier pending update is cleared.
            pendingUpdate = latest > AppUpdates.Installed ? new UpdateInfo(latest) : null;
            updateChecked = true;
            updateCheckFailed = false;
            // TickCount64 counts milliseconds and is not affected by clock changes. The next check
            // is scheduled 6 hours ahead after success and 15 minutes ahead after failure.
            nextUpdateCheck = Environment.TickCount64 + (long)TimeSpan.FromHours(6).TotalMilliseconds;
            // The balloon appears only when the window is hidden or minimised and the tray icon is
            // visible. It is shown at most once per pending version, because the announced version
            // is remembered.
            if (pendingUpdate is not null && pendingUpdate != updateBalloonVersion && (!Visible || WindowState == FormWindowState.Minimized) && tray.Visible)
            {
                tray.ShowBalloonTip(5000, L.T("Kemas kini SelteVik"),
                    L.F("SelteVik {0} tersedia.", pendingUpdate.Version), ToolTipIcon.Info);
                updateBalloonVersion = pendingUpdate;
            }
        }
        catch (OperationCanceledException) when (updateLifetime.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or System.Text.Json.JsonException or InvalidDataException)
        {
            updateCheckFailed = true;
            nextUpdateCheck = Environment.TickCount64 + (long)TimeSpan.FromMinutes(15).TotalMilliseconds;
        }
        finally
        {
            checkingUpdate = false;
            // No UI is touched after the lifetime is cancelled.
            if (!updateLifetime.IsCancellationRequested) RenderUpdateState();
        }
    }

    /// <summary>
    /// Every control is null-checked, because this can run before the banner or the settings card
    /// has been built. The settings status picks the first match in this order: checking, failed,
    /// update available, up to date, blank.
    /// </summary>
    void RenderUpdateState()
    {
        string available = pendingUpdate is null ? ""
            : L.F("SelteVik {0} tersedia.", pendingUpdate.Version);
        if (updateBanner is not null && updateBannerText is not null)
        {
            updateBannerText.Text = available;
            updateBanner.Visible = pendingUpdate is not null;
        }
        if (updateSettingsStatus is not null)
        {
            updateSettingsStatus.Text = checkingUpdate ? L.T("Menyemak kemas kini…")
                : updateCheckFailed ? L.T("Semakan kemas kini gagal. Cuba lagi nanti.")
                : pendingUpdate is not null ? available
                : updateChecked ? L.T("Anda menggunakan versi terbaru.") : "";
        }
        if (checkUpdateButton is not null) checkUpdateButton.Enabled = !checkingUpdate;
        if (settingsDownloadButton is not null) settingsDownloadButton.Visible = pendingUpdate is not null;
    }
}
