/*
 * Lets the user pick a game window and show a performance overlay over it. Refresh reloads the
 * window list. Start stores a new overlay in owner.performanceOverlay and starts renderTimer,
 * whose ticks render the overlay at the chosen corner and set the status line. Every stop path
 * goes through CloseAsync, which awaits owner.StopPerformanceOverlay. The owner's
 * performanceOverlay and performanceStopping fields gate every button: nothing new starts while an
 * overlay exists or a previous stop task is unfinished.
 */
namespace SelteVik;

internal sealed partial class Dashboard
{
    private sealed class PerformanceDashboardPage
    {
        public Label status = null!;
        public CardPanel card = null!;
        public Dashboard owner = null!;
        public FlatComboBox targets = null!;
        public Button refresh = null!;
        public Button start = null!;
        public Button stop = null!;
        public System.Windows.Forms.Timer renderTimer = null!;
        public FlatComboBox positions = null!;

        internal void Status(string text, Color? color = null)
        {
            // The card is rewrapped only when the text changes, so repeated timer ticks with the
            // same message cause no layout. The colour is set on every call and falls back to
            // muted when none is given.
            if (status.Text != text)
            {
                status.Text = text;
                if (card.Visible)
                {
                    UI.Wrap(card);
                }
            }
            status.ForeColor = color ?? Theme.Muted;
        }

        internal void UpdateButtons()
        {
            bool overlayActive = owner.performanceOverlay is not null;
            bool stopping = owner.performanceStopping is not null && !owner.performanceStopping.IsCompleted;
            // The target list and refresh are locked while an overlay runs or is still stopping.
            // Start additionally needs a selected target.
            targets.Enabled = refresh.Enabled = !overlayActive && !stopping;
            start.Enabled = !overlayActive && !stopping && targets.SelectedItem is GameWindowTarget;
            stop.Enabled = overlayActive;
        }

        internal void Refresh()
        {
            IReadOnlyList<GameWindowTarget> found = GameWindowTarget.FindTargets();
            // The previous choice is remembered by window handle, so the same window stays
            // selected after reloading. If it is gone, SelectedItem becomes null.
            nint? previous = (targets.SelectedItem as GameWindowTarget)?.Window;
            targets.BeginUpdate();
            targets.Items.Clear();
            targets.Items.AddRange(found.ToArray());
            targets.SelectedItem = found.FirstOrDefault(target => target.Window == previous);
            // When nothing matched and exactly one window was found, that window is selected
            // automatically.
            if (targets.SelectedIndex < 0 && found.Count == 1)
            {
                targets.SelectedIndex = 0;
            }
            targets.EndUpdate();
            Status(L.T(found.Count == 0
                ? "Tiada tetingkap ditemui. Buka game dan muat semula senarai."
                : "Pilih tetingkap game untuk mula."));
            UpdateButtons();
        }

        internal async Task CloseAsync(string reason)
        {
            // UpdateButtons runs before the await, so the buttons reflect whatever state
            // StopPerformanceOverlay set before returning its task.
            Task stopping = owner.StopPerformanceOverlay();
            UpdateButtons();
            Status(L.T(reason));
            await stopping;
            // The form may have been closed during the await, so its controls are touched only
            // while it is still alive.
            if (!owner.Disposing && !owner.IsDisposed)
            {
                UpdateButtons();
            }
        }

        internal void targets_SelectedIndexChanged(object? sender, EventArgs e)
        {
            UpdateButtons();
        }

        internal void refresh_Click(object? sender, EventArgs e)
        {
            Refresh();
        }

        internal void start_Click(object? sender, EventArgs e)
        {
            // These are the same conditions that enable the start button, checked again inside the
            // handler.
            if (owner.performanceOverlay is not null || (owner.performanceStopping is not null && !owner.performanceStopping.IsCompleted)
                || targets.SelectedItem is not GameWindowTarget target)
            {
                return;
            }
            if (!target.IsOpen)
            {
                // Refresh sets its own status, which the next line then overrides with the
                // closed-window message.
                Refresh();
                Status(L.T("Tetingkap game ditutup. Muat semula senarai untuk memilih tetingkap lain."));
                return;
            }
            owner.performanceOverlay = new PerformanceOverlay(target);
            Status(L.T("Kembali ke game untuk melihat paparan."), Theme.Ok);
            renderTimer.Start();
            UpdateButtons();
        }

        internal async void stop_Click(object? sender, EventArgs e)
        {
            await CloseAsync("Paparan prestasi dihentikan.");
        }

        internal async void renderTimer_Tick(object? sender, EventArgs e)
        {
            // A local copy keeps the checks and the render on the same overlay even if the field
            // changes during an await.
            PerformanceOverlay? overlay = owner.performanceOverlay;
            if (overlay is null)
            {
                return;
            }
            if (!overlay.TargetIsOpen)
            {
                await CloseAsync("Tetingkap game ditutup. Muat semula senarai untuk memilih tetingkap lain.");
                return;
            }
            bool visible;
            // A reading that fails stops the overlay with its reason, as the home tiles catch the
            // same readings.
            try { visible = overlay.Render((OverlayCorner)positions.SelectedIndex); }
            catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or PlatformNotSupportedException)
            {
                await CloseAsync(ex.Message);
                return;
            }
            // A missing frame source takes precedence over visibility when choosing the status
            // message.
            if (!overlay.FrameSourceAvailable)
            {
                Status(L.T("Sumber FPS tidak tersedia. Bacaan sistem masih dipaparkan ketika bermain."), Theme.Warn);
            }
            else if (visible)
            {
                Status(L.T("Paparan prestasi aktif."), Theme.Ok);
            }
            else
            {
                Status(L.T("Kembali ke game untuk melihat paparan."));
            }
        }

        internal void card_VisibleChanged(object? sender, EventArgs e)
        {
            // The list reloads only when the page becomes visible with no overlay running or
            // stopping, so an active overlay's selection is not replaced.
            if (card.Visible && owner.performanceOverlay is null
                && (owner.performanceStopping is null || owner.performanceStopping.IsCompleted))
            {
                Refresh();
            }
        }
    }
}
