/*
 * Event handlers and layout helpers for the dashboard form. Button handlers hand off to async
 * loaders and savers, and power actions go through UpdatePower. Each startup row stores its
 * enabled state in its Tag, and UpdateStartupStatus counts disabled rows from those Tags.
 * LayoutPage sizes the tweak cards into one or two columns, with equal heights in each row.
 * ReadPowerState runs a power action and reads the session state, turning exceptions into text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelteVik;

internal sealed partial class Dashboard : Form {
    async void LoadEditorClick(object sender, EventArgs e) => await LoadEditor();
    async void SaveEditorClick(object sender, EventArgs e) => await SaveEditor();
    static void ActivatePowerPlan(PowerPlan plan) => PowerSession.RunPowerCfg(new[] { "/setactive", plan.Id.ToString() });

    void LayoutTopBar(Panel top) {
        int margin = LogicalToDeviceUnits(32);
        usage.Left = top.ClientSize.Width - margin - usage.Width;
        usage.Top = (top.Height - usage.Height) / 2;
        searchBox.Left = top.ClientSize.Width - margin - searchBox.Width;
        searchBox.Top = (top.Height - searchBox.Height) / 2;
        // The usage label and search box share the same right-aligned spot, and the title stops 16
        // logical units before whichever one shows. For example, at 96 DPI with a 1000-wide bar
        // and a 200-wide search box, the title is 1000-32-200-32-16 = 720 wide, clamped at zero.
        int right = searchBox.Visible ? searchBox.Left : usage.Left;
        pageTitle.SetBounds(margin, 0, Math.Max(0, right - margin - LogicalToDeviceUnits(16)), top.Height);
    }

    void UpdateStartupStatus(List<StartupItem> items) {
        startupStatus.Text = L.F("{0} apl permulaan · {1} dimatikan.", new object[] {
            items.Count,
            startupList.Controls.OfType<CardPanel>().Count(r => r.Tag is bool enabled && !enabled)
        });
    }

    CardPanel CreateStartupRow(StartupItem item, List<StartupItem> items) {
        var toggle = new ToggleSwitch { On = item.Enabled, AccessibleName = item.Name };
        // Declared before the lambda so the handler captures the row assigned below; clicks can
        // only arrive after that assignment.
        CardPanel row = null;
        toggle.Click += (s, e) => {
            try {
                // The new state is applied before the toggle and Tag change. If SetEnabled throws,
                // the switch keeps its old state and the status line shows the error.
                StartupManager.SetEnabled(item, !toggle.On);
                toggle.On = !toggle.On;
                row.Tag = toggle.On;
                UpdateStartupStatus(items);
            } catch (Exception ex) {
                startupStatus.Text = item.Name + ": " + ex.Message;
            }
        };
        row = ListRow(item.Name, L.T(item.Source) + " · " + Clip(item.Command, 150), new Control[] { toggle });
        row.Tag = item.Enabled;
        return row;
    }

    static bool AppearsOnPage(Setting setting, Category category) => setting.AppearsOn(category);

    void OpenToolsPage(object sender, EventArgs e) => ShowPage("tools");

    async void ApplyPageRecommended(List<TweakCard> pageCards) => await ApplyRecommended(pageCards);

    async void TurnOffPageCards(List<TweakCard> pageCards) {
        // The list is snapshotted first because turning cards off changes Toggle.On during the
        // loop; cards are switched one at a time.
        foreach (TweakCard card in pageCards.Where(card => card.Toggle.On).ToList())
            await ToggleCard(card, false, false);
    }

    async void FlipCard(TweakCard card) => await ToggleCard(card, !card.Toggle.On, false);

    void LayoutPage(FlowLayoutPanel flow, TableLayoutPanel header, List<TweakCard> pageCards) {
        if (!flow.Visible) return;
        // For example, 800 available gives two columns of max(240, 400-12) = 388, and the header
        // gets 788. Below 760 a single full-width column is used.
        int available = flow.ClientSize.Width - flow.Padding.Horizontal - 4;
        header.MinimumSize = header.MaximumSize = new Size(Math.Max(200, available - 12), 0);
        int columns = available >= 760 ? 2 : 1;
        int width = Math.Max(240, available / columns - 12);
        flow.SuspendLayout();
        foreach (TweakCard card in pageCards)
            card.SetWidth(width);
        string query = search.Text.Trim();
        // Only cards matching the trimmed search text are grouped into rows. Each row's cards get
        // the tallest preferred height as their minimum, so they line up.
        List<TweakCard> matching = pageCards.Where(card => card.Matches(query)).ToList();
        for (int i = 0; i < matching.Count; i += columns) {
            List<TweakCard> rowCards = matching.Skip(i).Take(columns).ToList();
            int height = rowCards.Max(card => card.GetPreferredSize(new Size(width, 0)).Height);
            foreach (TweakCard card in rowCards)
                card.MinimumSize = new Size(width, height);
        }
        flow.ResumeLayout();
    }

    async void ApplyAllRecommendedClick(object sender, EventArgs e) => await ApplyRecommended(cards);
    void OpenGeneralPage(object sender, EventArgs e) => ShowPage("umum");

    async void StartBoostClick(object sender, EventArgs e) => await UpdatePower(L.T("Mengaktifkan Boost…"), () => {
        session.Start();
        return L.T("Sesi Boost aktif. Pilih Pulihkan Sesi apabila selesai.");
    });

    async void RestoreSessionClick(object sender, EventArgs e) => await UpdatePower(L.T("Memulihkan sesi…"), RestoreMessage);
    async void RefreshProcessesClick(object sender, EventArgs e) => await LoadProcesses();

    async void RaisePriorityClick(object sender, EventArgs e) {
        if (processes.SelectedItem is not ProcessChoice choice) return;
        // The button stays disabled while the work runs. It is re-enabled only if the process list
        // still has items.
        raise.Enabled = false;
        try {
            priorityStatus.Text = await Task.Run(() => priority.Raise(choice));
        } catch (Exception ex) {
            priorityStatus.Text = ex.Message;
        } finally {
            raise.Enabled = processes.Items.Count > 0;
        }
    }

    (string Plan, bool Pending, string Message, string Error) ReadPowerState(Func<string> action) {
        // Both message and error can come back together with the plan name, so the caller can show
        // partial results.
        string message = null;
        string error = null;
        try {
            // A null action leaves message null and only reads the state.
            message = action?.Invoke();
        } catch (Exception ex) {
            error = ex.Message;
        }
        // Read after the action so it reflects whatever the action changed.
        bool pending = session.Pending;
        try {
            return (session.Active().Name, pending, message, error);
        } catch (Exception ex) {
            // If the active plan can't be read, a fallback name is returned. An earlier action
            // error takes precedence over this one.
            return (L.T("Tidak tersedia"), pending, message, error ?? ex.Message);
        }
    }
}
