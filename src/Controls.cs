using System.Drawing.Drawing2D;

namespace SelteVik;

/// <summary>A rounded card that stacks its children in one column, as tall as its content.</summary>
internal class CardPanel : TableLayoutPanel
{
    public float Radius { get; set; } = 16f;

    /// <summary>Colours the border to draw the eye to the card; null keeps the plain border.</summary>
    public Color? Glow { get; set; }

    public CardPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
        ColumnCount = 1;
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Theme.Surface;
        Padding = new Padding(24, 20, 24, 20);
        Margin = new Padding(0, 0, 0, 16);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The corners outside the card show whatever solid colour lies behind it.
        Control? behind = Parent;
        while (behind is { BackColor.A: < 255 }) behind = behind.Parent;
        g.Clear(behind?.BackColor ?? Theme.Background);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = UI.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Radius);
        using (var fill = new SolidBrush(BackColor))
            g.FillPath(fill, path);
        using var border = new Pen(Glow is { } glow ? Color.FromArgb(150, glow) : Theme.Border);
        g.DrawPath(border, path);
    }
}

/// <summary>The accent-tinted card at the top of a page.</summary>
internal sealed class HeroPanel : CardPanel
{
    public HeroPanel()
    {
        BackColor = UI.Blend(Theme.Surface, Theme.Accent, .14);
        Glow = Theme.Accent;
    }
}

/// <summary>A drop-down list in the palette's colours.</summary>
internal class FlatComboBox : ComboBox
{
    public FlatComboBox()
    {
        DropDownStyle = ComboBoxStyle.DropDownList;
        FlatStyle = FlatStyle.Flat;
        BackColor = Theme.Raised;
        ForeColor = Theme.Ink;
    }
}

/// <summary>The interrupt priorities 0 to 10 a device can be given.</summary>
internal sealed class PriorityCombo : FlatComboBox
{
    public PriorityCombo() => Items.AddRange(Enumerable.Range(0, 11).Select(i => i.ToString()).ToArray());

    public int Value() => Math.Max(0, SelectedIndex);
}

/// <summary>
/// A value that eases towards its target over a fixed time, repainting as it goes. When the
/// owner is not on screen it jumps straight there.
/// </summary>
internal sealed class Tween
{
    private readonly Action repaint;
    private readonly int duration;
    private readonly Func<bool>? live;
    private System.Windows.Forms.Timer? timer;
    private float from, target;
    private long start;

    public Tween(Action repaint, int duration, float value, Func<bool>? live = null)
    {
        this.repaint = repaint;
        this.duration = duration;
        this.live = live;
        Value = target = value;
    }

    public float Value { get; private set; }

    /// <summary>Animating only pays off for a control that is shown.</summary>
    public static bool Live(Control control) => control.IsHandleCreated && control.Visible;

    public void To(float value)
    {
        if (value == target) return;
        target = value;
        if (live?.Invoke() == false)
        {
            timer?.Stop();
            Value = value;
            repaint();
            return;
        }
        from = Value;
        start = Environment.TickCount64;
        if (timer is null)
        {
            timer = new System.Windows.Forms.Timer { Interval = 15 };
            timer.Tick += (_, _) => Step();
        }
        timer.Start();
    }

    private void Step()
    {
        float t = Math.Min(1f, (Environment.TickCount64 - start) / (float)duration);
        // Eases out: quick at first, settling gently on the target.
        Value = from + (target - from) * (1 - (1 - t) * (1 - t) * (1 - t));
        if (t >= 1) timer!.Stop();
        repaint();
    }
}

/// <summary>
/// An on/off switch painted by its owner: the state, the slide and hover animations and the
/// click. Setting On slides the knob; a click only asks, the owner decides.
/// </summary>
internal sealed class ToggleState
{
    private readonly Action repaint;
    private readonly Tween slide;
    private bool on, enabled = true;

    /// <param name="repaint">Repaints the whole owner, for a change of look beyond the switch.</param>
    /// <param name="repaintToggle">Repaints the switch alone, for each animation step.</param>
    /// <param name="live">Whether the owner is on screen, so animating is worth it.</param>
    public ToggleState(Action repaint, Action repaintToggle, Func<bool> live)
    {
        this.repaint = repaint;
        slide = new Tween(repaintToggle, 160, 0f, live);
        Hover = new Tween(repaintToggle, 120, 0f, live);
    }

    public event EventHandler? Click;

    public Tween Hover { get; }

    /// <summary>Where the knob is, 0 off to 1 on.</summary>
    public float Progress => slide.Value;

    public bool On
    {
        get => on;
        set
        {
            on = value;
            slide.To(value ? 1f : 0f);
        }
    }

    public bool Enabled
    {
        get => enabled;
        set
        {
            if (enabled == value) return;
            enabled = value;
            repaint();
        }
    }

    public void RaiseClick() => Click?.Invoke(this, EventArgs.Empty);
}

/// <summary>An on/off switch control. Click does not flip it: the handler sets On once the change holds.</summary>
internal sealed class ToggleSwitch : Control
{
    private readonly ToggleState state;

    public ToggleSwitch()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        state = new ToggleState(Invalidate, Invalidate, () => Tween.Live(this));
        Size = new Size(50, 28);
        BackColor = Color.Transparent;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.CheckButton;
    }

    public bool On
    {
        get => state.On;
        set => state.On = value;
    }

    protected override void OnEnabledChanged(EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        state.Hover.To(1f);
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        state.Hover.To(0f);
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Control? behind = Parent;
        while (behind is { BackColor.A: < 255 }) behind = behind.Parent;
        UI.PaintToggle(e.Graphics, ClientRectangle, state.Progress, state.Hover.Value, Enabled, behind?.BackColor ?? Theme.Background);
    }
}

/// <summary>A thin bar filled to Value, 0 to 1.</summary>
internal sealed class Meter : Control
{
    private double value;

    public Meter()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Dock = DockStyle.Top;
        Height = 6;
        Margin = new Padding(0, 6, 0, 4);
    }

    public double Value
    {
        get => value;
        set
        {
            this.value = Math.Clamp(value, 0, 1);
            Invalidate();
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var track = UI.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), Height / 2f))
        using (var back = new SolidBrush(Theme.Raised))
            g.FillPath(back, track);
        float filled = (float)((Width - 1) * value);
        if (filled < 1) return;
        using var bar = UI.Rounded(new RectangleF(0, 0, filled, Height - 1), Height / 2f);
        using var fill = new SolidBrush(Theme.Accent);
        g.FillPath(fill, bar);
    }
}

/// <summary>A small line graph of the last samples over its baseline.</summary>
internal sealed class Sparkline : Control
{
    public Sparkline()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                 ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Dock = DockStyle.Top;
        Height = 48;
    }

    // The last two minutes of CPU load (0..1) at one sample per metrics tick.
    private readonly Queue<double> samples = new();

    public void Add(double sample)
    {
        samples.Enqueue(Math.Clamp(sample, 0, 1));
        if (samples.Count > 60) samples.Dequeue();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        using var line = new Pen(Theme.Divider);
        e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
        if (samples.Count < 2) return;
        float step = (float)Width / 59;
        var points = samples.Select((value, i) => new PointF(Width - (samples.Count - 1 - i) * step, (float)((Height - 2) * (1 - value)))).ToArray();
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var pen = new Pen(Theme.Accent, 2);
        e.Graphics.DrawLines(pen, points);
    }
}

/// <summary>A round dial in the logo's arc, filled to its value.</summary>
internal sealed class Gauge : Control
{
    public Gauge()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint |
                 ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
        Size = new Size(120, 120);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        float size = Math.Min(Width, Height) - 14;
        using var track = new Pen(Theme.Raised, 10) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawArc(track, 7, 7, size, size, Logo.StartAngle, Logo.Sweep);
        if (value <= 0) return;
        using var fill = new Pen(Theme.Accent, 10) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        g.DrawArc(fill, 7, 7, size, size, Logo.StartAngle, (float)(Logo.Sweep * value));
    }

    private double value;

    /// <summary>How much of the arc is filled, 0..1.</summary>
    public double Value
    {
        get => value;
        set { this.value = Math.Clamp(value, 0, 1); Invalidate(); }
    }
}

/// <summary>One link in the sidebar: a glyph and a label, marked PRO or locked when it is a paid page.</summary>
internal sealed class NavItem : Control
{
    private static readonly Font LabelFont = Theme.Text(10.5f);
    private static readonly Font GlyphFont = Theme.Icon(12f);
    private static readonly Font TagFont = Theme.Text(7.5f, FontStyle.Bold);

    private readonly string glyph;
    private readonly Color tint;
    private bool premium, locked, hover;

    public NavItem(string glyph, string label, Color? tint)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        this.glyph = glyph;
        this.tint = tint ?? Theme.Muted;
        Text = AccessibleName = L.T(label);
        AccessibleRole = AccessibleRole.PushButton;
        BackColor = Theme.Sidebar;
        Size = new Size(236, 40);
        Margin = new Padding(0, 1, 0, 1);
        Cursor = Cursors.Hand;
    }

    public bool Premium
    {
        get => premium;
        set { premium = value; Invalidate(); }
    }

    /// <summary>A paid page whose actions the account cannot use yet.</summary>
    public bool Locked
    {
        get => locked;
        set { locked = value; Invalidate(); }
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        hover = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hover = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (hover)
        {
            using var plate = UI.Rounded(new RectangleF(0, 0, Width - 1, Height - 1), 10);
            using var fill = new SolidBrush(Theme.Raised);
            g.FillPath(fill, plate);
        }
        const TextFormatFlags Middle = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
        TextRenderer.DrawText(g, glyph, GlyphFont, new Rectangle(12, 0, 24, Height), tint, Middle | TextFormatFlags.HorizontalCenter);
        int right = Width - 10;
        if (premium)
        {
            // A locked page shows a padlock, an unlocked paid page its PRO tag.
            string mark = locked ? "\uE72E" : "PRO";
            var font = locked ? GlyphFont : TagFont;
            int width = TextRenderer.MeasureText(mark, font).Width;
            right -= width;
            TextRenderer.DrawText(g, mark, font, new Rectangle(right, 0, width, Height), locked ? Theme.Muted : Theme.Accent, Middle);
        }
        TextRenderer.DrawText(g, Text, LabelFont, new Rectangle(46, 0, Math.Max(0, right - 52), Height), Theme.Ink,
            Middle | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>
/// The top bar's search frame. The text box placed in it fills it beside the search glyph; the
/// frame lights up while the box has focus.
/// </summary>
internal sealed class SearchBox : Control
{
    public SearchBox()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Size = new Size(300, 40);
        BackColor = Theme.Background;
    }

    protected override void OnControlAdded(ControlEventArgs e)
    {
        if (e.Control is TextBox box)
        {
            box.BorderStyle = BorderStyle.None;
            box.BackColor = Theme.Raised;
            box.ForeColor = Theme.Ink;
        }
        base.OnControlAdded(e);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        foreach (Control child in Controls)
            child.SetBounds(38, (Height - child.Height) / 2, Math.Max(0, Width - 50), child.Height);
        base.OnLayout(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var frame = UI.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Height / 2f);
        using (var fill = new SolidBrush(Theme.Raised))
            g.FillPath(fill, frame);
        using (var border = new Pen(ContainsFocus ? Theme.Accent : Theme.Border))
            g.DrawPath(border, frame);
        using var glyph = Theme.Icon(11f);
        TextRenderer.DrawText(g, "\uE721", glyph, new Rectangle(12, 0, 20, Height), Theme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }
}

/// <summary>A capsule in the top bar showing its Text, the live usage readout.</summary>
internal sealed class UsageCapsule : Control
{
    public UsageCapsule()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Size = new Size(240, 34);
        BackColor = Theme.Background;
        Font = Theme.Text(9.5f);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var capsule = UI.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), Height / 2f))
        using (var fill = new SolidBrush(Theme.Surface))
        using (var border = new Pen(Theme.Border))
        {
            g.FillPath(fill, capsule);
            g.DrawPath(border, capsule);
        }
        TextRenderer.DrawText(g, Text, Font, ClientRectangle, Theme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }
}

/// <summary>The page title in the top bar, cut with "…" when the bar is narrow.</summary>
internal sealed class TitleText : Control
{
    public TitleText()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Size = new Size(400, 92);
        BackColor = Theme.Background;
        Font = Theme.Text(20f, FontStyle.Bold);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.Clear(BackColor);
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, Theme.Ink,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine);
    }
}

/// <summary>The sidebar's note that PRO pages need a JALROLIA plan; clicking it opens the account page.</summary>
internal sealed class ProHint : Control
{
    private static readonly Font TagFont = Theme.Text(9f, FontStyle.Bold);
    private static readonly Font NoteFont = Theme.Text(8.5f);

    public ProHint()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Dock = DockStyle.Bottom;
        Height = 84;
        BackColor = Theme.Sidebar;
        Cursor = Cursors.Hand;
        AccessibleRole = AccessibleRole.Link;
        AccessibleName = L.T("Ciri PRO — perlukan Pelan JALROLIA. Klik untuk lihat pelan.");
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        var box = new Rectangle(14, 6, Width - 28, Height - 14);
        using (var plate = UI.Rounded(box, 12))
        using (var fill = new SolidBrush(UI.Blend(Theme.Sidebar, Theme.Accent, .12)))
        using (var border = new Pen(Color.FromArgb(120, Theme.Accent)))
        {
            g.FillPath(fill, plate);
            g.DrawPath(border, plate);
        }
        TextRenderer.DrawText(g, "★ PRO", TagFont, new Point(box.X + 12, box.Y + 8), Theme.Accent, TextFormatFlags.NoPrefix);
        TextRenderer.DrawText(g, AccessibleName, NoteFont, new Rectangle(box.X + 12, box.Y + 28, box.Width - 24, box.Height - 32),
            Theme.Muted, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis);
    }
}

/// <summary>A rounded input frame around a text box or number box, with an optional glyph before it.</summary>
internal sealed class Field : Control
{
    private readonly Control input;
    private readonly string? glyph;

    public Field(Control input, int width = 240, string? glyph = null)
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint |
                 ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        this.input = input;
        this.glyph = glyph;
        if (input is TextBox box) box.BorderStyle = BorderStyle.None;
        else if (input is UpDownBase number) number.BorderStyle = BorderStyle.None;
        input.BackColor = Theme.Raised;
        input.ForeColor = Theme.Ink;
        input.GotFocus += (_, _) => Invalidate();
        input.LostFocus += (_, _) => Invalidate();
        Size = new Size(width, 36);
        BackColor = Theme.Surface;
        Margin = new Padding(0, 4, 10, 4);
        Controls.Add(input);
    }

    protected override void OnLayout(LayoutEventArgs e)
    {
        int left = glyph is null ? 10 : 34;
        input.SetBounds(left, (Height - input.Height) / 2, Math.Max(0, Width - left - 10), input.Height);
        base.OnLayout(e);
    }

    protected override void OnClick(EventArgs e)
    {
        input.Focus();
        base.OnClick(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Control? behind = Parent;
        while (behind is { BackColor.A: < 255 }) behind = behind.Parent;
        g.Clear(behind?.BackColor ?? BackColor);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var frame = UI.Rounded(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), 8);
        using (var fill = new SolidBrush(Theme.Raised))
            g.FillPath(fill, frame);
        using (var border = new Pen(input.ContainsFocus ? Theme.Accent : Theme.Border))
            g.DrawPath(border, frame);
        if (glyph is null) return;
        using var font = Theme.Icon(10.5f);
        TextRenderer.DrawText(g, glyph, font, new Rectangle(10, 0, 18, Height), Theme.Muted,
            TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }
}

/// <summary>The look of a sign-in provider's button.</summary>
internal enum ButtonKind { Google }

/// <summary>A sign-in provider's button in that provider's own colours.</summary>
internal sealed class FancyButton : Button
{
    private static readonly Font MarkFont = Theme.Text(13f, FontStyle.Bold);
    private readonly ButtonKind kind;

    public FancyButton(string text, ButtonKind kind)
    {
        this.kind = kind;
        Text = L.T(text);
        FlatStyle = FlatStyle.Flat;
        UseVisualStyleBackColor = false;
        BackColor = Color.White;
        ForeColor = Color.FromArgb(0x1F, 0x1F, 0x1F);
        Font = Theme.Text(10.5f, FontStyle.Bold);
        Cursor = Cursors.Hand;
        FlatAppearance.BorderColor = Color.FromArgb(0xDA, 0xDC, 0xE0);
        FlatAppearance.MouseOverBackColor = Color.FromArgb(0xF3, 0xF4, 0xF6);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Google's "G" in its blue before the centred text.
        if (kind == ButtonKind.Google)
            TextRenderer.DrawText(e.Graphics, "G", MarkFont, new Rectangle(16, 0, 24, Height), Color.FromArgb(0x42, 0x85, 0xF4),
                TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
    }
}
