/*
 * Holds per-page state objects. The dashboard fills their fields with its controls and wires their
 * methods as event handlers. GameFilterState runs either a colour-filter overlay or an upscaler on
 * a chosen game window. Its start handlers refuse to start one while the other exists, and both
 * share filterTimer, set to 24 ms for the overlay and 100 ms for the upscaler. A separate measure
 * timer polls an optional frame-measurement session. SettingsState handles theme, start-up and
 * uninstall, while AppListState builds app rows whose AppRowState removes apps through a
 * PowerShell transaction. All of them read and write fields on the owning Dashboard, such as
 * gameFilterOverlay, gameUpscaler, gameFilterMetrics and busy, so their checks depend on that
 * shared state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelteVik;

sealed partial class Dashboard : Form
{
    static class Helpers
    {
        /// <summary>
        /// Grades the average latency into bands: null means no reply, then below 40, below 80 and
        /// below 150, and anything from 150 up falls into the last danger band. For example, 95.0
        /// fails the first two tests, matches &lt; 150d and gets the warning colour.
        /// </summary>
        internal static CardPanel PingRow(PingResult result)
        {
            (string Text, Color Color) rating = result.Average switch
            {
                null => (L.T("Tiada jawapan"), Theme.Danger),
                < 40d => (L.T("Cemerlang"), Theme.Accent),
                < 80d => (L.T("Baik"), Theme.Accent2),
                < 150d => (L.T("Sederhana"), Theme.Warn),
                _ => (L.T("Tinggi"), Theme.Danger),
            };
            Label label = UI.Label(rating.Text, 10f, rating.Color, true, false);
            // With an average, the detail shows rounded milliseconds, jitter, loss and the method
            // and region; P0 formats a loss of 0.05 as 5 %. Without an average, only the method
            // and region follow the failure word.
            string detail = result.Average is double average
                ? L.F("{0:0} ms · jitter {1:0.0} ms · loss {2:P0} · {3} · {4}", average, result.Jitter, result.Loss, result.Method, result.Target.Region)
                : L.F("Gagal · {0} · {1}", result.Method, result.Target.Region);
            // The loss hint is added only when some replies arrived; a row with no average already
            // reports failure.
            if (result.Loss > 0d && result.Average.HasValue)
            {
                detail = detail + " · " + L.T("ada packet loss: semak Wi-Fi atau kabel");
            }
            return ListRow(L.T(result.Target.Name), detail, label);
        }

        /// <summary>
        /// Predicate that matches only items whose state is exactly Queued.
        /// </summary>
        internal static bool IsQueued(StoreQueueItem item)
        {
            return item.State == StoreInstallState.Queued;
        }
    }

    /// <summary>
    /// Fields are assigned by the page builder before any handler runs. values holds four spinners
    /// in the order brightness, contrast, saturation, warmth, as PresetChanged shows. strengths is
    /// indexed by the strength combo's selected index.
    /// </summary>
    sealed class GameFilterState
    {
        public NumericUpDown[] values;
        public Dashboard owner;
        public FlatComboBox windows;
        public Button refresh;
        public Button start;
        public Button stop;
        public Button startUpscale;
        public Button stopUpscale;
        public FlatComboBox strength;
        public Button measure;
        public Button endMeasure;
        public Label measureStatus;
        public Label gameReading;
        public Label directReading;
        public Label upscaleReading;
        /// <summary>
        /// Mode seen on the last measuring tick; null means unknown, so the next eligible tick
        /// restarts the settle wait.
        /// </summary>
        public bool? measureUpscaling;
        public System.Windows.Forms.Timer measureTimer;
        public CardPanel measureCard;
        public bool upscalerActive;
        /// <summary>
        /// Clock milliseconds at the last mode change; readings are held back until 1600 ms after
        /// this.
        /// </summary>
        public long measureModeSince;
        /// <summary>
        /// Last visibility returned by overlay.Render, so the status text changes only on a
        /// transition.
        /// </summary>
        public bool rendering;
        public Label status;
        public FlatComboBox presets;
        /// <summary>
        /// Set while a preset loads, so ValueChanged ignores the four spinner updates it causes.
        /// </summary>
        public bool applyingPreset;
        public Label upscaleStatus;
        public CardPanel upscaleCard;
        public System.Windows.Forms.Timer filterTimer;
        public float[] strengths;

        /// <summary>
        /// Reads the spinners in fixed order; the cast from decimal to int drops any fraction.
        /// </summary>
        internal GameFilterSettings CurrentSettings()
        {
            return new GameFilterSettings((int)values[0].Value, (int)values[1].Value, (int)values[2].Value, (int)values[3].Value);
        }

        /// <summary>
        /// Idle means neither an overlay nor an upscaler exists. With an overlay running, both
        /// start buttons are off, stop is on, and strength stays on because the upscaler is null.
        /// The window list and refresh also lock while a measurement session exists. Measuring
        /// needs a selection, no session and a completed previous stop.
        /// </summary>
        internal void UpdateControls()
        {
            bool idle = owner.gameFilterOverlay == null && owner.gameUpscaler == null;
            bool selected = windows.SelectedItem is GameWindowTarget;
            windows.Enabled = refresh.Enabled = idle && owner.gameFilterMetrics == null;
            start.Enabled = idle && selected;
            stop.Enabled = owner.gameFilterOverlay != null;
            startUpscale.Enabled = idle && selected;
            stopUpscale.Enabled = owner.gameUpscaler != null;
            strength.Enabled = owner.gameUpscaler == null;
            measure.Enabled = selected && owner.gameFilterMetrics == null && owner.gameFilterMeasureStop.IsCompleted;
            endMeasure.Enabled = owner.gameFilterMetrics != null;
        }

        /// <summary>
        /// Controls are refreshed once while the stop is pending and again after it finishes. The
        /// second refresh is skipped if the form is being disposed.
        /// </summary>
        internal async Task EndMeasurement(string message)
        {
            measureStatus.Text = L.T(message);
            Task stopping = owner.StopGameFilterMeasurement();
            UpdateControls();
            await stopping;
            if (!owner.IsDisposed && !owner.Disposing)
            {
                UpdateControls();
            }
        }

        internal void MeasureClick(object sender, EventArgs e)
        {
            // Leaves if a session exists, a previous stop is still running, nothing is selected or
            // the window has closed.
            if (owner.gameFilterMetrics != null || !owner.gameFilterMeasureStop.IsCompleted || windows.SelectedItem is not GameWindowTarget target || !target.IsOpen)
            {
                return;
            }
            gameReading.Text = directReading.Text = upscaleReading.Text = "";
            try
            {
                // The session is given the game's process id and this process's id. Failures of
                // the listed exception types are logged and shown, and the timer is then left
                // stopped.
                owner.gameFilterMetrics = new(target.ProcessId, (uint)Environment.ProcessId);
                // Resetting the mode makes the first eligible tick start a fresh settle wait.
                measureUpscaling = null;
                measureStatus.Text = L.T("Pengukuran berjalan. Paparan ini menyimpan bacaan terakhir bagi setiap mod.");
                measureTimer.Start();
            }
            catch (Exception ex) when (ex is ArgumentException or System.ComponentModel.Win32Exception or IOException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
            {
                Perf.Mark("Game Filters PresentMon: " + ex.Message);
                measureStatus.Text = L.T("Pengukuran bingkai Windows tidak tersedia dalam sesi ini.");
            }
            UI.Wrap(measureCard);
            UpdateControls();
        }

        internal async void EndMeasureClick(object sender, EventArgs e) => await EndMeasurement("Pengukuran dihentikan.");

        internal async void MeasureTick(object sender, EventArgs e)
        {
            PresentMonSession? session = owner.gameFilterMetrics;
            if (session == null)
            {
                return;
            }
            // A session that exited or a closed or deselected window ends the measurement with a
            // matching message.
            if (session.HasExited || windows.SelectedItem is not GameWindowTarget target || !target.IsOpen)
            {
                await EndMeasurement(session.HasExited ? "Pengukuran bingkai Windows tidak tersedia dalam sesi ini." : "Tetingkap game ditutup. Pengukuran dihentikan.");
                return;
            }
            // Ticks are skipped when the game is not in the foreground, while the overlay runs, or
            // while an upscaler exists but is not yet active. Resetting the mode there restarts
            // the 1600 ms wait once measuring resumes.
            if (!target.TryGetForegroundClientBounds(out _) || owner.gameFilterOverlay != null || owner.gameUpscaler is { } && !upscalerActive)
            {
                measureUpscaling = null;
                return;
            }
            long time = PresentMonFrames.ClockMilliseconds(Stopwatch.GetTimestamp());
            bool upscaling = owner.gameUpscaler != null;
            // The first tick after a mode change only records the time. For example, a switch at
            // 10000 ms yields readings from 11600 ms on.
            if (measureUpscaling != upscaling)
            {
                measureUpscaling = upscaling;
                measureModeSince = time;
                return;
            }
            if (time - measureModeSince < 1600)
            {
                return;
            }
            // The game's own presented FPS is read from the game frames every time.
            FramePacingReading? gameFrames = session.Frames.GetPacing(time);
            if (gameFrames is { PresentedFps: { } gameFps })
            {
                gameReading.Text = L.F("FPS dihantar oleh game · {0:F0}", gameFps);
            }
            // Upscaled output comes from OutputFrames, which may be null; otherwise the game
            // frames are reused. Each mode writes its own label, so the last reading of the other
            // mode stays visible.
            FramePacingReading? visible = upscaling ? session.OutputFrames?.GetPacing(time) : gameFrames;
            if (visible is { DisplayedFps: { } fps, P95FrameMs: { } frameTime })
            {
                (upscaling ? upscaleReading : directReading).Text = L.F(upscaling ? "Dengan upscaling · {0:F0} FPS paparan · P95 {1:F1} ms · {2}/{3} bingkai gugur" : "Tanpa upscaling · {0:F0} FPS paparan · P95 {1:F1} ms · {2}/{3} bingkai gugur", fps, frameTime, visible.Value.Dropped, visible.Value.Total);
                UI.Wrap(measureCard);
            }
        }

        /// <summary>
        /// Also resets rendering, so the next overlay start reports its first visibility change;
        /// failed picks the danger colour.
        /// </summary>
        internal void StopFilter(string message, bool failed = false)
        {
            owner.StopGameFilter();
            rendering = false;
            status.Text = L.T(message);
            status.ForeColor = failed ? Theme.Danger : Theme.Muted;
            UpdateControls();
        }

        internal void RefreshWindows()
        {
            // The previous selection is kept by matching its window handle in the new list, and
            // stays empty if that window is gone.
            GameWindowTarget? selected = windows.SelectedItem as GameWindowTarget;
            IReadOnlyList<GameWindowTarget> targets = GameWindowTarget.FindTargets();
            windows.BeginUpdate();
            windows.Items.Clear();
            windows.Items.AddRange(targets.ToArray());
            windows.SelectedItem = targets.FirstOrDefault(target => target.Window == selected?.Window);
            // A single game window needs no extra decision before Game Filters opens.
            if (windows.SelectedIndex == -1 && targets.Count == 1)
            {
                windows.SelectedIndex = 0;
            }
            windows.EndUpdate();
            status.Text = L.T(targets.Count == 0 ? "Tiada tetingkap ditemui. Buka game dan muat semula senarai." : "Pilih tetingkap yang anda mahu tapis.");
            status.ForeColor = Theme.Muted;
            UpdateControls();
        }

        /// <summary>
        /// Does nothing without an overlay; an InvalidOperationException from the update stops the
        /// filter and reports a failure.
        /// </summary>
        internal void ApplyFilter()
        {
            try
            {
                owner.gameFilterOverlay?.Update(CurrentSettings());
            }
            catch (InvalidOperationException)
            {
                StopFilter("Windows tidak dapat memaparkan penapis dalam sesi ini.", true);
            }
        }

        internal void PresetChanged(object? sender, EventArgs e)
        {
            // Indexes outside the preset array are ignored, including the extra entry at index
            // Length that ValueChanged selects.
            if (presets.SelectedIndex < 0 || presets.SelectedIndex >= GameFilterPresets.Length)
            {
                return;
            }
            // The guard keeps the four assignments from switching the combo to the custom entry,
            // and the filter is applied once at the end instead of four times.
            applyingPreset = true;
            GameFilterSettings settings = GameFilterPresets[presets.SelectedIndex].Settings;
            values[0].Value = settings.Brightness;
            values[1].Value = settings.Contrast;
            values[2].Value = settings.Saturation;
            values[3].Value = settings.Warmth;
            applyingPreset = false;
            ApplyFilter();
        }

        internal void ValueChanged(object? sender, EventArgs e)
        {
            if (!applyingPreset)
            {
                // A manual edit selects index Length, one past the last preset, so the combo must
                // hold at least one more item than GameFilterPresets; PresetChanged ignores that
                // index.
                presets.SelectedIndex = GameFilterPresets.Length;
                ApplyFilter();
            }
        }

        internal void ShowUpscaleStatus(string message, Color color)
        {
            // An unchanged message returns early, so the 100 ms upscale ticks do not recolour and
            // re-wrap the card each time.
            if (upscaleStatus.Text == message)
            {
                return;
            }
            upscaleStatus.ForeColor = color;
            upscaleStatus.Text = message;
            UI.Wrap(upscaleCard);
        }

        internal void StopUpscaling(string message, Color color)
        {
            owner.StopGameFilter();
            // Clearing upscalerActive makes measuring ticks treat the upscaler as inactive.
            upscalerActive = false;
            ShowUpscaleStatus(message, color);
            UpdateControls();
        }

        internal void StartUpscaleClick(object sender, EventArgs e)
        {
            if (owner.gameFilterOverlay != null || owner.gameUpscaler != null || windows.SelectedItem is not GameWindowTarget target)
            {
                return;
            }
            // Upscaling needs Windows 10 build 18362 or later; older systems get a danger message
            // and nothing is created.
            if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362))
            {
                ShowUpscaleStatus(L.T("Upscaling memerlukan Windows 10 versi 1903 atau lebih baharu."), Theme.Danger);
                return;
            }
            // The upscaler is only created here; FilterTick does the rendering every 100 ms.
            owner.gameUpscaler = new(target);
            ShowUpscaleStatus(L.T("Kembali ke tetingkap game untuk memulakan upscaling."), Theme.Muted);
            filterTimer.Interval = 100;
            filterTimer.Start();
            UpdateControls();
        }

        internal void StopUpscaleClick(object? sender, EventArgs e)
        {
            StopUpscaling(L.T("Upscaling dihentikan."), Theme.Muted);
        }

        internal void WindowChanged(object? sender, EventArgs e)
        {
            UpdateControls();
        }

        internal void RefreshClick(object? sender, EventArgs e)
        {
            RefreshWindows();
        }

        internal void StopClick(object? sender, EventArgs e)
        {
            StopFilter("Penapis dimatikan.");
        }

        internal void StartClick(object? sender, EventArgs e)
        {
            if (owner.gameFilterOverlay != null || owner.gameUpscaler != null ||
                windows.SelectedItem is not GameWindowTarget target)
            {
                return;
            }
            try
            {
                // The overlay starts with the current spinner values and is redrawn every 24 ms.
                // The three caught exception types stop it with the same failure message.
                owner.gameFilterOverlay = GameFilterOverlay.Start(target, CurrentSettings());
                filterTimer.Interval = 24;
                filterTimer.Start();
                status.ForeColor = Theme.Ok;
                status.Text = L.F("Penapis sedia untuk {0}. Kembali ke tetingkap itu untuk melihat kesannya.", target.Title);
                UpdateControls();
            }
            catch (InvalidOperationException)
            {
                StopFilter("Windows tidak dapat memaparkan penapis dalam sesi ini.", true);
            }
            catch (DllNotFoundException)
            {
                StopFilter("Windows tidak dapat memaparkan penapis dalam sesi ini.", true);
            }
            catch (EntryPointNotFoundException)
            {
                StopFilter("Windows tidak dapat memaparkan penapis dalam sesi ini.", true);
            }
        }

        internal void FilterTick(object? sender, EventArgs e)
        {
            // The upscaler is checked first and the tick returns after handling it, so the overlay
            // branch runs only when no upscaler exists.
            if (owner.gameUpscaler is { } upscaler)
            {
                if (!upscaler.TargetIsOpen)
                {
                    StopUpscaling(L.T("Tetingkap game ditutup. Muat semula senarai untuk memilih tetingkap lain."), Theme.Muted);
                    return;
                }
                try
                {
                    // The strength combo is disabled while an upscaler exists, so the index read
                    // here stays fixed during a session.
                    UpscaleState state = upscaler.Render(strengths[strength.SelectedIndex]);
                    // Recomputed on every tick, and read by MeasureTick to decide whether upscaled
                    // frames can be measured.
                    upscalerActive = state == UpscaleState.Active;
                    switch (state)
                    {
                        case UpscaleState.WaitingForGame:
                            ShowUpscaleStatus(L.T("Kembali ke tetingkap game untuk memulakan upscaling."), Theme.Muted);
                            break;
                        case UpscaleState.LowerResolutionNeeded:
                            ShowUpscaleStatus(L.T("Pilih resolusi game yang lebih rendah daripada skrin dalam mod bertetingkap."), Theme.Warn);
                            break;
                        case UpscaleState.WaitingForFrame:
                            ShowUpscaleStatus(L.T("Menunggu imej daripada game…"), Theme.Muted);
                            break;
                        case UpscaleState.Active:
                            Size source = upscaler.SourceSize;
                            Size output = upscaler.OutputSize;
                            ShowUpscaleStatus(L.F("Upscaling aktif · {0} × {1} → {2} × {3}", source.Width, source.Height, output.Width, output.Height), Theme.Ok);
                            break;
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
                {
                    StopUpscaling(L.T("Windows tidak dapat menangkap tetingkap game ini untuk upscaling. Cuba mod bertetingkap dan semak sokongan pemacu grafik."), Theme.Danger);
                }
                return;
            }
            if (owner.gameFilterOverlay is not { } overlay)
            {
                return;
            }
            if (!overlay.TargetIsOpen)
            {
                StopFilter("Tetingkap game ditutup. Muat semula senarai untuk memilih tetingkap lain.");
                return;
            }
            try
            {
                // Render reports whether the filter is visible; the status text changes only when
                // that flips.
                bool visible = overlay.Render();
                if (rendering == visible)
                {
                    return;
                }
                rendering = visible;
                status.Text = L.T(visible ? "Penapis aktif." : "Penapis dijeda. Kembali ke tetingkap game untuk menyambung.");
            }
            catch (InvalidOperationException)
            {
                StopFilter("Windows tidak dapat memaparkan penapis dalam sesi ini.", true);
            }
        }
    }

    sealed class SettingsState
    {
        public ComboBox theme;
        public Dashboard owner;
        public ToggleSwitch startupToggle;
        public Label startupStatus;
        public Panel page;

        internal void ThemeChanged(object? sender, EventArgs e)
        {
            // The combo index maps into Theme.Modes. If ApplySetting reports failure, the combo is
            // reset to the current mode. That reset re-enters this handler, but the mode then
            // equals Theme.Mode, so it stops.
            string mode = Theme.Modes[theme.SelectedIndex];
            if (mode != Theme.Mode && !owner.ApplySetting(() => Theme.Save(mode)))
            {
                theme.SelectedIndex = Array.IndexOf(Theme.Modes, Theme.Mode);
            }
        }

        internal void ShowStartup(bool on, string? error = null)
        {
            startupToggle.On = on;
            startupToggle.Enabled = true;
            // Any error gives the danger colour; otherwise on gives the ok colour and off gives
            // the muted colour. Re-enabling the toggle also ends the disabled phase that
            // PageVisibleChanged checks.
            startupStatus.ForeColor = error == null ? on ? Theme.Ok : Theme.Muted : Theme.Danger;
            startupStatus.Text = error ?? L.T(on
                ? "Hidup · SelteVik akan bermula di tray selepas log masuk."
                : "Mati · Buka SelteVik sendiri apabila perlu.");
        }

        internal async void PageVisibleChanged(object? sender, EventArgs e)
        {
            // The start-up state is read off the UI thread only when the page becomes visible
            // while the toggle is still disabled.
            if (!page.Visible || startupToggle.Enabled)
            {
                return;
            }
            ShowStartup(await Task.Run(StartupEnabled));
        }

        internal async void StartupChanged(object? sender, EventArgs e)
        {
            bool enable = startupToggle.On;
            // The toggle is disabled during the save. Any exception's message becomes the status,
            // and the stored state is read back afterwards, so the toggle shows what was actually
            // saved, even after a failure.
            startupToggle.Enabled = false;
            startupStatus.ForeColor = Theme.Muted;
            startupStatus.Text = L.T("Menyimpan…");
            string? error = null;
            try
            {
                await Task.Run(() => SetStartup(enable));
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            ShowStartup(await Task.Run(StartupEnabled), error);
        }

        internal void UninstallClick(object? sender, EventArgs e)
        {
            // Confirmation comes first; the request is then refused while owner.working is above
            // zero or busy is set.
            if (!UninstallApp.Request(owner))
            {
                return;
            }
            if (owner.working > 0 || owner.busy)
            {
                MessageBox.Show(owner, L.T("Tunggu sehingga tindakan semasa selesai."), owner.Text);
                return;
            }
            owner.UninstallRequested = true;
            // Disables the window's controls and hides the tray icon before exit, so no further
            // actions start during shutdown; the form itself stays enabled, as Mono ignores a close
            // of a disabled form.
            foreach (Control control in owner.Controls) control.Enabled = false;
            owner.tray.Visible = false;
            owner.ExitFromTray();
        }
    }

    sealed class AppListState
    {
        public Dictionary<string, string> installed;
        public Dashboard owner;

        internal CardPanel AppRow((string Package, string Name) app)
        {
            AppRowState row = new AppRowState();
            row.list = this;
            row.app = app;
            // Apps missing from the installed map get a reinstall button and a not-installed note.
            // Only installed apps set row.remove, with the package name as the detail.
            if (!installed.TryGetValue(app.Package, out _))
            {
                Button install = UI.Button("Pasang semula", false);
                install.Click += row.ReinstallClick;
                return ListRow(app.Name, L.T("Tidak dipasang"), install);
            }
            row.remove = UI.Button("Buang", false, Theme.Danger);
            row.remove.Click += row.RemoveClick;
            return ListRow(app.Name, app.Package, row.remove);
        }
    }

    sealed partial class AppRowState
    {
        public (string package, string name) app;
        public Button remove;
        public AppListState list;

        internal void ReinstallClick(object? sender, EventArgs e)
        {
            // The name is escaped for the query; "Xbox Game Bar" becomes "Xbox%20Game%20Bar".
            list.owner.Launch("ms-windows-store://search/?query=" + Uri.EscapeDataString(app.name));
        }

        internal async void RemoveClick(object? sender, EventArgs e)
        {
            if (!UI.Ask(list.owner, L.F("Buang aplikasi ini?\n\n{0}", app.name), L.T("Buang"), MessageBoxIcon.Warning))
            {
                return;
            }
            // Both the confirmation and the checkpoint must succeed before the button is disabled
            // and the transaction starts.
            if (!list.owner.Checkpoint(false))
            {
                return;
            }
            remove.Enabled = false;
            // The script takes the package as the $Package parameter instead of splicing it in. It
            // records the full names, removes them, then removes any full name that was not there
            // before. It throws if the package remains, which makes the result fail.
            var result = await list.owner.Transaction("Buang aplikasi", @"Buang {
    param($Package)
    $before = @(Get-AppxPackage -Name $Package -ErrorAction SilentlyContinue| % { $_.PackageFullName })
    if ($before.Count -gt 0) {
        Get-AppxPackage -Name $Package | Remove-AppxPackage
        foreach ($item in @(Get-AppxPackage -Name $Package -ErrorAction SilentlyContinue)) {
            if ($before -notcontains $item.PackageFullName) { Remove-AppxPackage $item.PackageFullName }
        }
    }
    if (Get-AppxPackage -Name $Package -ErrorAction SilentlyContinue) { throw 'Aplikasi masih dipasang.' }
}", new string[] { app.package },
                    "Remove-AppxPackage -Package $appxPackage.PackageFullName", Rule("App:" + app.name)).WaitAsync(CancellationToken.None);
            // After logging, a killed run reports the timeout message and any other failure asks
            // for the Windows password. The store apps are refreshed either way, and busy is
            // cleared only if the form still exists.
            list.owner.Log("Buang aplikasi", result.Output, result.Code, result.Killed);
            if (!result.Ok)
            {
                list.owner.Fail("Aplikasi tidak dapat dibuang", result.Killed ? "Aplikasi mengambil masa terlalu lama dan telah dihentikan." : L.T("Masukkan kata laluan Windows untuk membenarkan buang aplikasi."), result.Output);
            }
            await list.owner.RefreshInstalledStoreApps();
            if (!list.owner.IsDisposed)
            {
                list.owner.busy = false;
                list.owner.SetBusy(false);
            }
        }

        internal string RemoveApp()
        {
            // Single quotes are doubled so the name fits a single-quoted PowerShell literal: O'Pkg
            // becomes 'O''Pkg'.
            return Shell.Run(Shell.PowerShell(QuietUtf8Script("Get-AppxPackage -Name '" + app.package.Replace("'", "''") + "' | Remove-AppxPackage")), true, 120000);
        }
    }
}
