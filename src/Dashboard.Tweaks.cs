namespace SelteVik;

sealed partial class Dashboard : Form
{
    /// <summary>One tweak page: a card for every setting that appears on the category.</summary>
    Control TweakPage(Category category, string description, string? warning = null)
    {
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = Theme.Background,
            Padding = new Padding(30, 8, 16, 24),
        };
        Theme.DarkControl(flow);
        var header = UI.Stack(0);
        header.Dock = DockStyle.None;
        header.AutoSize = true;
        header.Margin = new Padding(0, 0, 0, 12);
        header.Controls.Add(UI.Label(description, 10.5f, Theme.Muted, wrap: true));
        if (warning is not null) header.Controls.Add(UI.Label(warning, 10f, Theme.Danger, true, wrap: true));
        var pageCards = engine.All.Where(s => AppearsOnPage(s, category))
            .Select(s => new TweakCard(s, category == Category.Bahaya)).ToList();
        var recommended = UI.Button("Guna yang disyorkan", true);
        recommended.Click += (_, _) => ApplyPageRecommended(pageCards);
        var off = UI.Button("Matikan semua");
        off.Click += (_, _) => TurnOffPageCards(pageCards);
        var buttons = UI.Row(recommended, off);
        if (warning is not null)
        {
            // The restore point the warning asks for is made on Alat & Backup.
            var tools = UI.Button("Alat & Backup");
            tools.Click += OpenToolsPage;
            buttons.Controls.Add(tools);
        }
        header.Controls.Add(buttons);
        flow.Controls.Add(header);
        flow.SetFlowBreak(header, true);
        foreach (var card in pageCards)
        {
            card.Toggle.Click += (_, _) => FlipCard(card);
            ShowCardState(card);
            flow.Controls.Add(card);
        }
        cards.AddRange(pageCards);
        void Layout() => LayoutPage(flow, header, pageCards);
        flowLayouts.Add(Layout);
        flow.Resize += (_, _) => Layout();
        flow.VisibleChanged += (_, _) => Layout();
        return flow;
    }

    /// <summary>Reads every setting's state through the engine off the UI thread.</summary>
    internal async Task LoadTweakStates()
    {
        var states = await Task.Run(() => engine.All.ToDictionary(s => s.Id, engine.IsApplied));
        if (IsDisposed) return;
        applied = states;
        foreach (var card in cards) ShowCardState(card);
        UpdateScore();
    }

    /// <summary>Until the states are read the toggle stays off and disabled.</summary>
    void ShowCardState(TweakCard card)
    {
        card.Toggle.Enabled = applied.TryGetValue(card.Setting.Id, out var on) && !changingTweaks.Contains(card.Setting.Id);
        card.Toggle.On = on;
    }

    /// <summary>
    /// Turns a setting on or off through the engine. Settings that need it are confirmed first
    /// unless <paramref name="confirmed"/>; a failure shows on the card's note.
    /// </summary>
    internal async Task ToggleCard(TweakCard card, bool on, bool confirmed)
    {
        var setting = card.Setting;
        if (changingTweaks.Contains(setting.Id)) return;
        if (on && !confirmed && setting.RequiresConfirmation &&
            !UI.Ask(this, setting.Title + "\n\n" + L.T("Tetapan ini boleh menjejaskan kestabilan. Cipta titik pemulihan dahulu jika belum. Hidupkan?"), "Hidupkan", MessageBoxIcon.Warning))
            return;
        // Switching off is always allowed.
        if (on && IsPro(setting) && !await VerifyPremiumAsync()) return;
        changingTweaks.Add(setting.Id);
        card.Toggle.Enabled = false;
        working++;
        try
        {
            await Task.Run(() => { if (on) engine.Enable(setting); else engine.Disable(setting); });
            card.Note("", Theme.Muted);
        }
        catch (Exception ex) { card.Note(ex.Message, Theme.Danger); }
        finally
        {
            working--;
            changingTweaks.Remove(setting.Id);
        }
        applied[setting.Id] = await Task.Run(() => engine.IsApplied(setting));
        // The same setting can show on two pages (its own and Bahaya).
        foreach (var same in cards.Where(c => c.Setting == setting)) ShowCardState(same);
        UpdateScore();
    }

    // A setting's own page decides whether it is PRO; every page but Tweak Umum is.
    static bool IsPro(Setting setting) => PremiumPages.Contains(setting.Category.ToString().ToLowerInvariant());

    /// <summary>Turns on the recommended settings among the cards that are still off, PRO ones only with a plan.</summary>
    async Task ApplyRecommended(List<TweakCard> pageCards)
    {
        var pending = pageCards.Where(c => c.Setting.Tags.HasFlag(Mark.Recommended) && !c.Toggle.On && (account.Premium || !IsPro(c.Setting)))
            .GroupBy(c => c.Setting).Select(g => g.First()).ToList();
        if (pending.Count == 0) return;
        if (!UI.Ask(this, L.F("Hidupkan {0} tweak yang disyorkan?", pending.Count), "Hidupkan", MessageBoxIcon.Question)) return;
        foreach (var card in pending) await ToggleCard(card, true, true);
    }
}
