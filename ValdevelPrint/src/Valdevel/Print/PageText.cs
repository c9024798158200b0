/*
 * Draws and measures text in the Graphics' page units. libgdiplus (Mono) lays text out in 96 dpi
 * pixels whatever the page unit, rounds its sizes to whole units and drops a first line taller than
 * the frame and hints advances at small pixel sizes; here text is measured untransformed and drawn
 * through the world transform in hundredths of a page unit with the first line always laid out,
 * which gives GDI+'s own result on both.
 */
using System.Drawing.Drawing2D;

namespace Valdevel.Print;

static class PageText
{
    static float Pixels(Graphics g) => g.PageScale * g.PageUnit switch
    {
        GraphicsUnit.Point => g.DpiX / 72, GraphicsUnit.Millimeter => g.DpiX / 25.4f,
        GraphicsUnit.Inch => g.DpiX, GraphicsUnit.Document => g.DpiX / 300, _ => 1
    };

    static T In<T>(Graphics g, Font font, bool draw, Func<Font, T> body)
    {
        var pixels = Pixels(g);
        var size = (font.Unit == GraphicsUnit.World ? font.Size : font.SizeInPoints * g.DpiX / 72 / pixels) * 100;
        var state = g.Save();
        try
        {
            g.PageUnit = GraphicsUnit.Pixel; g.PageScale = 1;
            if (draw) { g.ScaleTransform(0.01f, 0.01f); g.ScaleTransform(pixels, pixels, MatrixOrder.Append); }
            else g.ResetTransform();
            using var scaled = new Font(font.FontFamily, size, font.Style, GraphicsUnit.World);
            return body(scaled);
        }
        finally { g.Restore(state); }
    }

    static RectangleF Hundredths(Font f, RectangleF box)
        => new(box.X * 100, box.Y * 100, box.Width * 100, box.Height == 0 ? 0 : TemplateLayout.LayoutHeight(f, box.Height * 100));

    internal static SizeF Measure(Graphics g, string text, Font font, SizeF area, StringFormat format)
        => In(g, font, false, f => { var s = g.MeasureString(text, f, Hundredths(f, new RectangleF(PointF.Empty, area)).Size, format); return new SizeF(s.Width / 100, s.Height / 100); });

    internal static void Draw(Graphics g, string text, Font font, Brush brush, RectangleF box, StringFormat format)
        => In(g, font, true, f => { g.DrawString(text, f, brush, Hundredths(f, box), format); return 0; });

    /// <summary>
    /// libgdiplus can't lay text out on a printer's surface, so a printed page is drawn in the given
    /// unit on a 300 dpi bitmap, as the previews are, and placed on the page whole.
    /// </summary>
    internal const float Dpi = 300;

    internal static void OnBitmap(Graphics page, GraphicsUnit unit, SizeF size, Action<Graphics> draw)
    {
        var perInch = unit == GraphicsUnit.Millimeter ? 25.4f : 72;
        using var picture = new Bitmap((int)Math.Ceiling(size.Width / perInch * Dpi), (int)Math.Ceiling(size.Height / perInch * Dpi));
        picture.SetResolution(Dpi, Dpi);
        using (var g = Graphics.FromImage(picture)) { g.Clear(Color.White); g.PageUnit = unit; draw(g); }
        page.PageUnit = unit;
        page.DrawImage(picture, new RectangleF(PointF.Empty, size));
    }
}
