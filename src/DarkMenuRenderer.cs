/*
 * Draws the dark tray context menu. The colour table supplies the surface, border, selection and
 * separator colours that the base professional renderer reads as it paints. The renderer itself
 * replaces the arrow and item-text colours with palette colours before handing off to the base
 * drawing code. It also paints its own rounded check mark.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SelteVik;

/// <summary>
/// Context menu renderer whose colours all come from the app palette, so highlight,
/// text and surface always agree.
/// </summary>
internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
{
    /// <summary>
    /// The base renderer reads its backgrounds and borders from this table, so the overrides below
    /// only cover arrows, text and checks.
    /// </summary>
    public DarkMenuRenderer() : base(new DarkMenuColors()) { }

    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
    {
        e.ArrowColor = Theme.Muted;
        base.OnRenderArrow(e);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items use the muted palette colour instead of the system's greyed text.
        e.TextColor = e.Item.Enabled ? Theme.Ink : Theme.Muted;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderItemCheck(ToolStripItemImageRenderEventArgs e)
    {
        var b = e.ImageRectangle;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Trimming one pixel from the width and height keeps the rounded fill inside the image
        // rectangle.
        using var path = UI.Rounded(new RectangleF(b.X, b.Y, b.Width - 1, b.Height - 1),
            4f);
        // An alpha of 50 out of 255 gives a faint accent tint behind the glyph, which is then
        // drawn in full accent.
        using var fill = new SolidBrush(Color.FromArgb(50, Theme.Accent));
        e.Graphics.FillPath(fill, path);
        TextRenderer.DrawText(e.Graphics, "✓", Theme.Text(9f, FontStyle.Bold), b, Theme.Accent,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}

internal sealed class DarkMenuColors : ProfessionalColorTable
{
    public override Color ToolStripDropDownBackground => Theme.Surface;
    public override Color MenuBorder => Theme.Divider;
    public override Color MenuItemBorder => Color.FromArgb(40, Theme.Accent);
    public override Color MenuItemSelected => Theme.Raised;
    /// <summary>
    /// Each gradient begins and ends on the same colour, so hover and press show a flat fill.
    /// </summary>
    public override Color MenuItemSelectedGradientBegin => Theme.Raised;
    public override Color MenuItemSelectedGradientEnd => Theme.Raised;
    public override Color MenuItemPressedGradientBegin => Theme.Raised;
    public override Color MenuItemPressedGradientEnd => Theme.Raised;
    // Keep the icon/text column as flat as the rest of the menu.
    public override Color ImageMarginGradientBegin => Theme.Surface;
    public override Color ImageMarginGradientMiddle => Theme.Surface;
    public override Color ImageMarginGradientEnd => Theme.Surface;
    public override Color SeparatorDark => Theme.Divider;
    public override Color SeparatorLight => Theme.Divider;
    public override Color CheckBackground => Color.FromArgb(40, Theme.Accent);
    public override Color CheckSelectedBackground => Color.FromArgb(60, Theme.Accent);
    public override Color CheckPressedBackground => Color.FromArgb(60, Theme.Accent);
}
