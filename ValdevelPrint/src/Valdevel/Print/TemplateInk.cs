/*
 * Finds where each template element actually leaves ink by rendering it at 300 dpi and scanning
 * for dark pixels, then reports elements whose ink boxes overlap. Bounds draws one element index
 * per pass on a single bitmap that is cleared before each pass; an element that draws nothing gets
 * an empty rectangle. Conflicts feeds those boxes pairwise to TemplateLayout.Overlaps.
 * TemplateInkVerification exercises this with stacked text, an empty logo frame, alignment changes
 * and rotation.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
namespace Valdevel.Print;
// Visual template geometry. Empty frame padding participates only through
// resolved print bounds; only rendered ink can be reported as a visual hit.
static class TemplateInk
{
    /// <summary>
    /// A pixel counts as ink when any of its blue, green or red bytes is below 192; alpha is
    /// ignored, and white or light grey is not ink.
    /// </summary>
    const int InkThreshold = 192;
    internal static RectangleF[] Bounds(Template template)
    {
        var pixelsPerMillimeter = 300f / 25.4f;
        // Millimetres times 300 / 25.4 pixels, rounded up and at least 1: a 58 mm width gives
        // ceil(685.04) = 686 pixels.
        int width = Math.Max(1, (int)Math.Ceiling(template.Width * pixelsPerMillimeter));
        int height = Math.Max(1, (int)Math.Ceiling(template.Height * pixelsPerMillimeter));
        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        bitmap.SetResolution(300f, 300f);
        using var graph = Graphics.FromImage(bitmap);
        graph.PageUnit = GraphicsUnit.Millimeter;
        var result = new RectangleF[template.Elements.Count];
        for (int index = 0; index < result.Length; index++)
        {
            graph.Clear(Color.White);
            // Each pass renders with the Preview sample values for the current index; Flush
            // completes the drawing before the pixels are locked and read.
            Printer.Draw(graph, template, TemplateLayout.Preview, false, -1, index);
            graph.Flush();
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            int left = width, top = height, right = -1, bottom = -1;
            try
            {
                // Rows are copied one at a time because Stride can exceed width × 4; only the
                // first width × 4 bytes of each row are scanned.
                var pixels = new byte[width * 4];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), pixels, 0, pixels.Length);
                    for (int x = 0; x < width; x++)
                        if (pixels[x * 4] < InkThreshold || pixels[x * 4 + 1] < InkThreshold
                            || pixels[x * 4 + 2] < InkThreshold)
                        {
                            left = Math.Min(left, x); right = Math.Max(right, x);
                            top = Math.Min(top, y); bottom = Math.Max(bottom, y);
                        }
                }
            }
            finally { bitmap.UnlockBits(data); }
            // right stays −1 when no ink was found, leaving an empty rectangle; otherwise pixel
            // edges convert back to millimetres, with +1 so the box covers the last inked pixel.
            if (right >= left)
                result[index] = RectangleF.FromLTRB(
                    left / pixelsPerMillimeter, top / pixelsPerMillimeter,
                    (right + 1) / pixelsPerMillimeter, (bottom + 1) / pixelsPerMillimeter);
        }
        return result;
    }

    internal static HashSet<int> Conflicts(Template template)
    {
        var bounds = Bounds(template);
        var result = new HashSet<int>();
        // Each pair is tested once and empty boxes are skipped; both members of an overlapping
        // pair are added, and the set keeps each index once.
        for (int first = 0; first < bounds.Length; first++)
            for (int second = first + 1; second < bounds.Length; second++)
                if (!bounds[first].IsEmpty && !bounds[second].IsEmpty
                    && TemplateLayout.Overlaps(bounds[first], bounds[second]))
                { result.Add(first); result.Add(second); }
        return result;
    }
}

static class TemplateInkVerification
{
    internal static void Run()
    {
        // Three elements share one 50 × 20 frame: short left text and right-aligned text leave no
        // shared ink, and the logo without an image is expected to draw nothing.
        var template = new Template { Width = 58, Height = 40, CustomText1 = "10", CustomText2 = "за шт",
            Elements = [
                new Element { Field="customText1", X=2, Y=2, Width=50, Height=20, FontSize=14 },
                new Element { Field="customText2", X=2, Y=2, Width=50, Height=20, FontSize=14,
                    Alignment="right" },
                new Element { Field="logo", X=2, Y=2, Width=50, Height=20 } ] };
        if (TemplateInk.Conflicts(template).Count != 0)
            throw new Exception("Empty frame padding or missing logo treated as collision");
        template.Elements[1].Alignment = "left";
        if (!TemplateInk.Conflicts(template).SetEquals([0, 1]))
            throw new Exception("Both visible conflicting objects must be highlighted");
        // At Y = 15 the frames still overlap, but the ink no longer does.
        template.Elements[1].Y = 15;
        if (TemplateInk.Conflicts(template).Count != 0)
            throw new Exception("Empty frame below short text treated as collision");
        // After rotation into a 20 × 30 frame, the ink box must be non-empty and lie inside the
        // element's own bounds.
        template.Elements[0].RotationDegrees = 90;
        template.Elements[0].Width = 20; template.Elements[0].Height = 30;
        var bounds = TemplateInk.Bounds(template)[0];
        if (bounds.IsEmpty || !template.Elements[0].Bounds(template).Contains(bounds))
            throw new Exception("Rotated print bounds mismatch");
    }
}
