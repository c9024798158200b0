/*
 * Holds the geometric rules for price-tag templates: elements stay inside the template, text fits
 * its frame, and ink does not overlap. Fits measures text with GDI+ in millimetres. Check combines
 * bounds, fit and TemplateInk conflicts for the changed elements and returns a user-facing message
 * or null. Align moves a selection and restores it when Check fails, and Place scans for the first
 * free spot. Preview supplies the sample values used both for measuring and for ink rendering.
 */
using System.Drawing;
namespace Valdevel.Print;
// Pure template rules shared by the designer and its regression verifiers.
static class TemplateLayout
{
    internal static void SetBounds(Element e, RectangleF b)
        { e.X = b.X; e.Y = b.Y; e.Width = b.Width; e.Height = b.Height; }
    /// <summary>
    /// Overlap needs more than 0.01 of shared extent on both axes, so frames that only touch, one
    /// ending at X = 20 and the next starting there, do not count.
    /// </summary>
    internal static bool Overlaps(RectangleF a, RectangleF b)
        => Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left) > .01f
        && Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top) > .01f;

    internal static bool Fits(Element e, Template t)
    {
        var r = e.Bounds(t);
        float w = r.Width, h = r.Height;
        // A 90-degree rotation swaps the sides, so text is measured along its own direction.
        if (e.EffectiveRotation == 90) (w, h) = (h, w);
        // Logos need at least 2 × 2 and barcodes 15 × 3; neither is measured as text.
        if (e.Field == "logo") return w >= 2 && h >= 2;
        if (e.Field == "barcode") return w >= 15 && h >= 3;
        string text = Printer.Text(t, e, Preview);
        if (text.Length == 0) return true;
        using var bmp = new Bitmap(1, 1);
        using var g = Graphics.FromImage(bmp);
        // Measured in hundredths of a millimetre with the first line always laid out, as GDI+ does:
        // libgdiplus rounds text sizes to whole page units and drops a first line taller than the frame.
        using var f = new Font(e.FontFamily, e.FontSize * 2540 / 72, e.Bold ? FontStyle.Bold : FontStyle.Regular,
            GraphicsUnit.World);
        // Price values are measured without wrapping, so a price that would need a second line
        // fails; LineLimit keeps a partly visible last line out of the character count.
        bool priceValue = e.Field is "price" or "oldPrice";
        using var sf = new StringFormat(StringFormatFlags.LineLimit
            | (priceValue ? StringFormatFlags.NoWrap : 0));
        g.MeasureString(text, f, new SizeF(w * 100, LayoutHeight(f, h * 100)), sf, out int chars, out _);
        // Text fits only when every character was laid out inside the frame.
        return chars == text.Length;
    }

    // A frame lower than two lines holds one line whatever its height, as GDI+ lays it out.
    internal static float LayoutHeight(Font f, float height)
        => Math.Max(height, 2 * f.Size * f.FontFamily.GetLineSpacing(f.Style) / f.FontFamily.GetEmHeight(f.Style) - 1);

    /// <summary>
    /// Only the distinct changed indices are checked for bounds and fit, with 0.01 slack at the
    /// right and bottom, and the first failing element's message is returned; an overlap counts
    /// only when a conflicting pair includes a changed element.
    /// </summary>
    internal static string? Check(Template t, IEnumerable<int> changed, bool text = true, bool overlaps = true)
    {
        var indices = changed.Distinct().ToArray();
        foreach (int i in indices)
        {
            var e = t.Elements[i]; var r = e.Bounds(t);
            if (r.Left < 0 || r.Top < 0 || r.Right > t.Width + .01f || r.Bottom > t.Height + .01f)
                return "Объект выходит за границы шаблона";
            if (text && !Fits(e, t)) return "Увеличьте рамку или уменьшите шрифт";
        }
        if (overlaps && TemplateInk.Conflicts(t).Any(indices.Contains))
            return "Пересекаются объекты, выделенные красным";
        return null;
    }

    internal static bool Place(Template t, Element e)
    {
        // Scans from the top in 0.5 steps, left to right, keeping the element's size, and stops at
        // the first position where its frame overlaps no element's frame and its content fits; on
        // failure it returns false without restoring X and Y.
        for (float y = 0; y + e.Height <= t.Height + .01f; y += .5f)
            for (float x = 0; x + e.Width <= t.Width + .01f; x += .5f)
            {
                e.X = x; e.Y = y;
                if (t.Elements.All(o => !Overlaps(e.Bounds(t), o.Bounds(t))) && Fits(e, t)) return true;
            }
        return false;
    }

    // Alignment overlap is allowed while editing; Save still rejects it.
    internal static string? Align(Template t, IReadOnlyCollection<int> selected, string mode)
    {
        if (selected.Count < 2) return null;
        // Original frames are captured so they can be restored. Targets are the lowest bottom
        // edge, the midpoint of the outer top and bottom, or otherwise the horizontal centre: tops
        // 2 and 10 with bottoms 8 and 20 give a middle of 11.
        var frames = selected.ToDictionary(i => i, i => t.Elements[i].Bounds(t));
        float bottom = frames.Values.Max(b => b.Bottom);
        float middle = (frames.Values.Min(b => b.Top) + bottom) / 2;
        float center = (frames.Values.Min(b => b.Left) + frames.Values.Max(b => b.Right)) / 2;
        foreach (var item in frames)
        {
            var b = item.Value;
            if (mode == "bottom") b.Y = bottom - b.Height;
            else if (mode == "middle") b.Y = middle - b.Height / 2;
            else b.X = center - b.Width / 2;
            SetBounds(t.Elements[item.Key], b);
        }
        // Only bounds are checked here; one frame pushed outside the template rolls every selected
        // element back.
        string? error = Check(t, selected, false, false);
        if (error != null) foreach (var item in frames) SetBounds(t.Elements[item.Key], item.Value);
        return error;
    }
    internal static readonly Dictionary<string, string?> Preview = new()
        { ["name"] = "Кофе зерновой, 250 г", ["price"] = "2490", ["oldPrice"] = "2990",
          ["barcode"] = "4601234567893", ["article"] = "A-102", ["unit"] = "шт", ["store"] = "Магазин",
          ["currency"] = "₸" };
}

static class TemplateLayoutVerification
{
    internal static void Run()
    {
        var t = new Template { Width = 85, Height = 40, CustomText1 = "Цена:", Elements =
            [
                new Element { Field="customText1", X=2, Y=2, Width=20, Height=6, FontSize=8 },
                new Element { Field="price", X=25, Y=10, Width=40, Height=10, FontSize=18, PriceCurrency=true }
            ] };
        // Aligning to the bottom must leave equal bottom edges.
        if (TemplateLayout.Align(t, new[] { 0, 1 }, "bottom") != null
            || Math.Abs(t.Elements[0].Bounds(t).Bottom - t.Elements[1].Bounds(t).Bottom) > .01)
            throw new Exception("Bottom alignment failed");
        if (TemplateLayout.Align(t, new[] { 0, 1 }, "middle") != null)
            throw new Exception("Middle alignment failed");
        var before = t.Elements.Select(e => e.Bounds(t)).ToArray();
        // Horizontal centring makes the frames overlap; Align accepts this, but Check with overlap
        // detection on must reject it.
        if (TemplateLayout.Align(t, new[] { 0, 1 }, "center") != null
            || TemplateLayout.Check(t, new[] { 0, 1 }, false) == null)
            throw new Exception("Overlap must be editable and rejected on save");
        for (int i = 0; i < before.Length; i++) TemplateLayout.SetBounds(t.Elements[i], before[i]);
        Element price = t.Elements[1];
        // A frame one unit wide cannot hold the price, so Fits must fail.
        price.Width = 1;
        if (TemplateLayout.Fits(price, t)) throw new Exception("Text clipping accepted");
        price.Width = 40; price.X = t.Elements[0].X;
        if (TemplateLayout.Check(t, new[] { 1 }, false) == null) throw new Exception("Object overlap accepted");
        price.X = 25;
        // A short and a long amount must both end with a non-breaking space followed by the
        // currency sign.
        foreach (string amount in new[] { "10", "10000" })
            if (Printer.Text(t, price, new() { ["price"] = amount, ["currency"] = "₸" })
                != Printer.FormatPrice(amount) + "\u00A0₸")
                throw new Exception("Currency not attached to price");
        // AttachCurrencies must remove separate currency elements, set PriceCurrency on every
        // price and old price, and leave the old price frame where it was.
        var promo = Template.LegacyExample("PROMO_TAG");
        var promoBounds = promo.Elements.First(e => e.Field == "oldPrice").Bounds(promo);
        promo.AttachCurrencies();
        if (promo.Elements.Any(e => e.Field == "currency")
            || promo.Elements.First(e => e.Field == "oldPrice").Bounds(promo) != promoBounds
            || promo.Elements.Where(e => e.Field is "price" or "oldPrice")
                .Any(e => !e.PriceCurrency.GetValueOrDefault()))
            throw new Exception("Legacy currency migration changed positions");
    }
}
