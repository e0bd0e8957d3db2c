/*
 * Draws a rounded-tile gauge logo whose every proportion comes from the target rectangle's width,
 * so one drawing routine serves all sizes. Render paints it on a transparent square bitmap with a
 * small padding. WriteIco renders each requested size and packs them into an ICO stream.
 * CreateIcon builds an in-memory icon from IconSizes. LogoMark calls the same drawing routine on
 * each paint at the control's current size.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SelteVik;

static class Logo {
  /// <summary>
  /// Degrees, as DrawArc expects: the dim track spans Sweep from StartAngle, and the gradient arc
  /// covers Filled of it (201 of 252).
  /// </summary>
  internal const float StartAngle = 144, Sweep = 252, Filled = 201;
  public static readonly int[] IconSizes = [16, 20, 24, 32, 40, 48, 64, 128, 256];

  // Everything is derived from the bounds, so all button/tab/taskbar sizes share
  // one design instead of a blurry downscaled image.
  public static void Draw(Graphics g, RectangleF r) {
    g.SmoothingMode = SmoothingMode.AntiAlias;
    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
    float D = r.Width;
    // Sizes up to 32 (16 to 32 in IconSizes) skip the glow and use thicker strokes and a brighter
    // edge, so the mark stays legible at few pixels.
    bool compact = D <= 32;
    using var tile = UI.Rounded(r, D * .27f);
    using var bg = new LinearGradientBrush(r, Color.FromArgb(42, 53, 101), Color.FromArgb(15, 20, 36), LinearGradientMode.ForwardDiagonal);
    g.FillPath(bg, tile);
    if (!compact) {
      // The clip is saved and restored so it only confines the glow to the tile; the edge stroke
      // drawn afterwards is not clipped.
      var state = g.Save();
      g.SetClip(tile, CombineMode.Intersect);
      using var glow = new GraphicsPath();
      glow.AddEllipse(r.X - D * .6f, r.Y - D * .5f, D * 1.85f, D * 1.4f);
      using var glowBrush = new PathGradientBrush(glow) {
        CenterColor = Color.FromArgb(160, 109, 104, 247),
        SurroundColors = [Color.FromArgb(0, 109, 104, 247)],
      };
      g.FillPath(glowBrush, glow);
      g.Restore(state);
    }
    // The 0.8 floor stops the outline vanishing at small sizes; at D = 248 the width is 248/95 ≈
    // 2.6.
    using var edge = new Pen(Color.FromArgb(compact ? 155 : 123, 181, 196, 255), Math.Max(.8f, D / 95));
    g.DrawPath(edge, tile);

    float arcGap = D * (compact ? .235f : .25f);
    float arcSize = D - arcGap * 2;
    // The arc square is shifted down by 3.5% of D.
    var outer = new RectangleF(r.X + arcGap, r.Y + arcGap + D * .035f, arcSize, arcSize);
    float thick = D * (compact ? .112f : .083f);
    using var track = new Pen(Color.FromArgb(82, 183, 201, 255), thick) { StartCap = LineCap.Round, EndCap = LineCap.Round };
    g.DrawArc(track, outer, StartAngle, Sweep);
    using var gradient = new LinearGradientBrush(r, Color.FromArgb(189, 157, 255), Color.FromArgb(96, 238, 219), LinearGradientMode.Horizontal);
    using var fg = new Pen(gradient, thick) { StartCap = LineCap.Round, EndCap = LineCap.Round };
    g.DrawArc(fg, outer, StartAngle, Filled);

    // The needle points at a fixed angle of 325 degrees, given in radians.
    var center = new PointF(outer.X + arcSize / 2, outer.Y + arcSize / 2);
    float hand = 5.6723204f;
    float needleLength = arcSize * .34f;
    using var accent = new Pen(Color.White, D * (compact ? .083f : .048f)) { StartCap = LineCap.Round, EndCap = LineCap.Round };
    g.DrawLine(accent, center, new PointF(center.X + needleLength * MathF.Cos(hand), center.Y + needleLength * MathF.Sin(hand)));
    float hubSize = D * (compact ? .11f : .092f);
    g.FillEllipse(Brushes.White, center.X - hubSize / 2, center.Y - hubSize / 2, hubSize, hubSize);
  }

  public static Bitmap Render(int size) {
    var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
    using var g = Graphics.FromImage(bitmap);
    g.Clear(Color.Transparent);
    // At size 16 the padding is max(0.5, 0.25) = 0.5, giving a 15px drawing; at 256 it is 4,
    // giving 248px.
    float pad = Math.Max(.5f, size / 64f);
    Draw(g, new(pad, pad, size - pad * 2, size - pad * 2));
    return bitmap;
  }

  // Renders every size and writes one .ico. The 256px member is PNG-encoded (the
  // format Windows expects there); the rest are 32bpp DIBs.
  public static void WriteIco(Stream output, params int[] sizes) {
    // ToList runs the rendering immediately; each bitmap is disposed once its bytes are copied
    // out.
    var images = sizes.Select(size => {
      using var bitmap = Render(size);
      using var buffer = new MemoryStream();
      if (size >= 256) bitmap.Save(buffer, ImageFormat.Png);
      else WriteDib(buffer, bitmap);
      return (Size: size, Data: buffer.ToArray());
    }).ToList();
    using var w = new BinaryWriter(output, System.Text.Encoding.UTF8, true);
    w.Write((short)0);
    w.Write((short)1);
    w.Write((short)images.Count);
    // The first image starts after the 6-byte header and one 16-byte entry per image; with the
    // nine IconSizes that is 150.
    int offset = 6 + 16 * images.Count;
    foreach (var (size, data) in images) {
      // The directory stores width and height in one byte each, where 0 means 256.
      w.Write((byte)(size >= 256 ? 0 : size));
      w.Write((byte)(size >= 256 ? 0 : size));
      w.Write((byte)0);
      w.Write((byte)0);
      w.Write((short)1);
      w.Write((short)32);
      w.Write(data.Length);
      w.Write(offset);
      offset += data.Length;
    }
    // Image data follows in the same order as the entries, so the running offsets match.
    foreach (var (_, data) in images) w.Write(data);
  }

  static void WriteDib(Stream output, Bitmap bitmap) {
    int size = bitmap.Width;
    using var w = new BinaryWriter(output, System.Text.Encoding.UTF8, true);
    w.Write(40);
    w.Write(size);
    w.Write(size * 2); //image and AND-mask heights
    w.Write((short)1);
    w.Write((short)32);
    w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0); w.Write(0);
    // Rows go bottom-up as the DIB format requires, each pixel as B, G, R, A.
    for (int y = size - 1; y >= 0; y--) for (int x = 0; x < size; x++) {
      var color = bitmap.GetPixel(x, y);
      w.Write(color.B); w.Write(color.G); w.Write(color.R); w.Write(color.A);
    }
    // Mask rows are 1 bit per pixel, padded to 4 bytes: size 16 gives 4 bytes and size 48 gives 8.
    int stride = (size + 31) / 32 * 4;
    for (int y = size - 1; y >= 0; y--) {
      var mask = new byte[stride];
      // Fully transparent pixels set their mask bit, with the leftmost pixel in the high bit.
      for (int x = 0; x < size; x++) if (bitmap.GetPixel(x, y).A == 0) mask[x / 8] |= (byte)(0x80 >> (x % 8));
      w.Write(mask);
    }
  }

  public static Icon CreateIcon() {
    var buffer = new MemoryStream();
    WriteIco(buffer, IconSizes);
    // WriteIco leaves the position at the end, so it is rewound before the Icon reads it.
    buffer.Position = 0;
    return new(buffer);
  }
}

// The logo as a standalone WinForms control that repaints itself at its current
// size, so it stays sharp at any DPI.
sealed class LogoMark : Control {
  public LogoMark() {
    // With user painting, double buffering and redraw on resize, every size change repaints the
    // logo without flicker.
    SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
    Size = new(46, 46);
    Margin = new(0, 0, 12, 0);
    BackColor = Theme.Sidebar;
  }

  protected override void OnPaint(PaintEventArgs e) {
    e.Graphics.Clear(BackColor);
    Logo.Draw(e.Graphics, new(.5f, .5f, Width - 1.5f, Height - 1.5f));
  }
}
