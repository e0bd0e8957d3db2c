using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace SelteVik;

/// <summary>
/// One tweak as a card. It has a tinted badge carrying a glyph, a bold title,
/// the wrapped detail, an optional note, the tags along the footer, and a
/// toggle at the top right.
/// </summary>
internal sealed class TweakCard : Control
{
    private const int Pad = 20;
    private const int Badge = 36;

    private static readonly Font TitleFont = Theme.Text(11.5f, FontStyle.Bold);
    private static readonly Font DetailFont = Theme.Text(9.5f);
    private static readonly Font NoteFont = Theme.Text(9f);
    private static readonly Font TagFont = Theme.Text(9f, FontStyle.Bold);
    private static readonly Font IconFont = Theme.Icon(14f);

    public Setting Setting { get; }

    private readonly string glyph;
    private readonly Color tint;
    private readonly List<(string Text, Color Color)> tags = [];
    private readonly bool dangerPage;

    /// <summary>The title or detail mentions <paramref name="query"/>. An
    /// empty query matches everything.</summary>
    public bool Matches(string query) =>
        query.Length == 0 ||
        Setting.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
        Setting.Detail.Contains(query, StringComparison.CurrentCultureIgnoreCase);

    /// <summary>
    /// A footnote under the detail, in its own colour. The card grows to fit it.
    /// </summary>
    public void Note(string text, Color color)
    {
        note = text;
        noteColor = color;
        cachedWidth = -1;

        // The width stays as it is, and the height never drops below MinimumSize. Resetting
        // cachedWidth first forces a fresh measure that includes the new note.
        Size = new Size(Width, Math.Max(MinimumSize.Height, NaturalHeight(Width)));
        Invalidate();
    }

    /// <summary>Fixes both edges, so rows of unequal height stay lined up.</summary>
    public void SetWidth(int width)
    {
        // A height of zero leaves both bounds free vertically, so only the width is fixed.
        MinimumSize = MaximumSize = new Size(width, 0);
        // A new width misses the cache and measures again.
        Size = new Size(width, NaturalHeight(width));
    }

    /// <summary>
    /// The layout sizes the card from here. The height follows the proposed
    /// width, or the current one when no width is proposed.
    /// </summary>
    public override Size GetPreferredSize(Size proposed) =>
        new(Width, NaturalHeight(proposed.Width > 0 ? proposed.Width : Width));

    /// <summary>Room for the title between the badge and the toggle.</summary>
    private int TitleWidth(int width) => Math.Max(60, width - Pad * 2 - Badge - 12 - 50 - 12);

    /// <summary>
    /// The title row is at least as tall as the badge, and taller when the
    /// title wraps.
    /// </summary>
    private int HeaderHeight(int width) => Math.Max(Badge, Measure(Setting.Title, TitleFont, TitleWidth(width)));

    /// <summary>
    /// The 22 covers the 11 above the tags and the space below them.
    /// </summary>
    private int FooterHeight(int width) => TagsHeight(width) + 22;

    /// <summary>Height of the rows the tags wrap into at this width.</summary>
    private int TagsHeight(int width)
    {
        // Rows start at one, so a card without tags still keeps a footer 44 high.
        int rows = 1, x = 0;

        foreach (var (text, _) in tags)
        {
            int w = TextRenderer.MeasureText(text, TagFont).Width + 12;

            // A tag never wraps while it is alone on its row, so one wider than the card still
            // takes a single row. The test must match the one in OnPaint, or painted tags spill
            // past the footer.
            if (x > 0 && x + w > width - Pad * 2) { rows++; x = 0; }

            x += w;
        }

        // Each row is 22 high, the same step OnPaint uses between tag rows.
        return rows * 22;
    }

    /// <summary>
    /// Natural height at a given width, cached until the width or the note
    /// changes.
    /// </summary>
    private int cachedWidth = -1, cachedHeight;

    private int NaturalHeight(int width)
    {
        // The layout asks on every resize, and measuring the texts each time
        // is what makes dragging the window stutter.
        if (width == cachedWidth)
            return cachedHeight;

        cachedWidth = width;
        return cachedHeight = MeasureHeight(width);
    }

    /// <summary>Adds up the height of every part at this width.</summary>
    private int MeasureHeight(int width)
    {
        // Detail and note wrap to the card width less padding on both sides, as in OnPaint.
        int cardWidth = width - Pad * 2;

        // These are the 18 top margin, the header and a gap of 10. OnPaint places the detail at
        // the same y.
        int height = 18 + HeaderHeight(width) + 10
                   + Measure(Setting.Detail, DetailFont, cardWidth);

        // The note adds its height plus a gap of 8 only when it holds text.
        if (note.Length > 0)
            height += 8 + Measure(note, NoteFont, cardWidth);

        return height + 18 + FooterHeight(width);
    }

    /// <summary>
    /// An empty string measures 0, so a blank detail or note takes up no height.
    /// </summary>
    private static int Measure(string text, Font font, int width) =>
        text.Length == 0 ? 0 : TextRenderer.MeasureText(text, font, new Size(width, int.MaxValue), Wrap).Height;

    // Wrapped at word breaks, without padding, with "&" kept verbatim.
    private const TextFormatFlags Wrap =
        TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    /// <summary>The on/off switch at the top right.</summary>
    public ToggleState Toggle { get; }

    private string note = "";
    private Color noteColor = Theme.Muted;
    private bool hoverToggle;
    private readonly Tween hoverAnim;

    public TweakCard(Setting setting, bool dangerPage)
    {
        Setting = setting;
        this.dangerPage = dangerPage;

        // The toggle can repaint the whole card or only its own rectangle.
        Toggle = new ToggleState(Invalidate, () => Invalidate(ToggleBounds()),
            () => Tween.Live(this));
        hoverAnim = new Tween(Invalidate, 150, 0f);

        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Margin = new Padding(0, 0, 14, 14);

        BackColor = Theme.Surface;

        (glyph, tint) = setting.Category switch
        {
            Category.Umum => ("\uE713", Theme.Accent),
            Category.Prestasi => ("\uEC4A", Theme.Accent2),
            Category.CpuRam => ("\uE950", Theme.Accent),
            Category.Rangkaian => ("\uE968", Theme.Info),
            Category.Gpu => ("\uE7F4", Theme.Pink),
            _ => ("\uE7BA", Theme.Danger),                          // Category.Bahaya
        };

        // A danger category takes the danger tag in place of the advanced performance one, never
        // both.
        if (setting.Category == Category.Bahaya)
            tags.Add((L.T("⛔ Berbahaya"), Theme.Danger));
        else if (setting.AdvancedPerformance)
            tags.Add((L.T("Prestasi lanjutan"), Theme.Warn));

        if ((setting.Tags & Mark.Recommended) != 0) tags.Add((L.T("✓ Disyorkan"), Theme.Accent));
        if ((setting.Tags & Mark.Breaking) != 0) tags.Add((L.T("⚠ Boleh rosakkan fungsi"), Theme.Warn));
        if ((setting.Tags & Mark.PowerHungry) != 0) tags.Add((L.T("⚡ Guna lebih kuasa"), Theme.Danger));
        if ((setting.Tags & Mark.Experimental) != 0) tags.Add((L.T("◆ Eksperimen"), Theme.Info));
        if ((setting.Tags & Mark.Reboot) != 0) tags.Add((L.T("↻ Perlu restart"), Theme.Muted));
    }

    /// <summary>The toggle's place at the top right.</summary>
    private Rectangle ToggleBounds() => new(Width - Pad - 50, 22, 50, 28);

    protected override void OnMouseMove(MouseEventArgs e)
    {
        bool over = ToggleBounds().Contains(e.Location);
        // Cursor and animation change only on crossing the edge, not on every move.
        if (over != hoverToggle)
        {
            hoverToggle = over;
            Cursor = over && Toggle.Enabled ? Cursors.Hand : Cursors.Default;
            Toggle.Hover.To(over ? 1f : 0f);
        }

        base.OnMouseMove(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hoverAnim.To(1f);
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hoverToggle = false;
        Toggle.Hover.To(0f);
        Cursor = Cursors.Default;
        hoverAnim.To(0f);
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        // A disabled toggle ignores clicks even inside its bounds.
        if (e.Button == MouseButtons.Left && Toggle.Enabled && ToggleBounds().Contains(e.Location))
            Toggle.RaiseClick();

        base.OnMouseClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The corners outside the rounded card take the parent's colour when
        // that colour is opaque.
        g.Clear(Parent?.BackColor is { A: 255 } bg ? bg : Theme.Background);

        int width = Width - Pad * 2;
        using var card = UI.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 14f);

        using (var surface = new SolidBrush(Theme.Surface))
            g.FillPath(surface, card);

        // The footer is measured from the bottom so it lines up with the height MeasureHeight
        // reserved for it.
        int foot = Height - FooterHeight(Width);

        // Clipped to the card, so the footer follows its rounded bottom corners.
        g.SetClip(card);
        using (var footer = new SolidBrush(Theme.Footer))
            g.FillRectangle(footer, 0, foot, Width, Height - foot);

        using (var divider = new Pen(Theme.Border))
            g.DrawLine(divider, 0, foot, Width, foot);

        g.ResetClip();

        // On hover the border moves towards the accent. On a danger page it
        // turns a deeper red.
        float hover = hoverAnim.Value;
        using var border = new Pen(dangerPage
            ? Color.FromArgb((int)(90 + 50 * hover), Theme.Danger)
            : UI.Blend(Theme.Border, UI.Blend(Theme.Surface, Theme.Accent, 70 / 255.0), hover));
        g.DrawPath(border, card);

        var badge = new Rectangle(Pad, 18, Badge, Badge);
        using (var plate = UI.Rounded(badge, 10))
        using (var tone = new SolidBrush(Color.FromArgb(34, tint)))
            g.FillPath(tone, plate);

        TextRenderer.DrawText(g, glyph, IconFont, badge, tint,
            TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

        int titleHeight = Measure(Setting.Title, TitleFont, TitleWidth(Width));
        // A one-line title is centred on the badge. A wrapped one taller than 36 starts at the
        // top.
        int titleY = 18 + Math.Max(0, (Badge - titleHeight) / 2);

        TextRenderer.DrawText(g, Setting.Title, TitleFont,
            new Rectangle(Pad + Badge + 12, titleY, TitleWidth(Width), titleHeight + 2),
            Theme.Ink, Wrap);

        int y = 18 + HeaderHeight(Width) + 10;
        int detailHeight = Measure(Setting.Detail, DetailFont, width);

        TextRenderer.DrawText(g, Setting.Detail, DetailFont,
            new Rectangle(Pad, y, width, detailHeight + 2), Theme.Muted, Wrap);
        y += detailHeight;

        if (note.Length > 0)
        {
            y += 8;
            TextRenderer.DrawText(g, note, NoteFont,
                new Rectangle(Pad, y, width, Measure(note, NoteFont, width) + 2),
                noteColor, Wrap);
        }

        // Tags wrap onto a new row when they reach the right edge.
        int tagX = Pad, tagRow = foot + 11;

        foreach (var (text, color) in tags)
        {
            int w = TextRenderer.MeasureText(text, TagFont).Width + 12;

            // Same wrap rule as TagsHeight, measured from Pad rather than from 0.
            if (tagX > Pad && tagX + w > Width - Pad) { tagX = Pad; tagRow += 22; }

            TextRenderer.DrawText(g, text, TagFont, new Point(tagX, tagRow), color, TextFormatFlags.NoPrefix);
            tagX += w;
        }

        PaintToggle(g);
    }

    private void PaintToggle(Graphics g) =>
        UI.PaintToggle(g, ToggleBounds(), Toggle.Progress, Toggle.Hover.Value, Toggle.Enabled, Theme.Surface);
}
