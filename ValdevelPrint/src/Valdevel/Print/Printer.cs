/*
 * Draws a Template onto a Graphics whose world unit is the millimetre and prints it as one label.
 * Each element is drawn inside its own bounds, turned by its rotation around the frame's centre:
 * text with its font, alignment, bold and a diagonal strike, the barcode as EAN-13 bars and the
 * logo from the template's stored PNG. design adds the editor's thin element frames; selected
 * marks one element and only draws a single element, as TemplateInk needs.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using ZXing;
using ZXing.Common;
using ZXing.OneD;

namespace Valdevel.Print;

public static class Printer
{
    /// <summary>
    /// values maps field keys to the texts shown; only restricts drawing to that one index, and
    /// selected also draws its frame when design is off.
    /// </summary>
    public static void Draw(Graphics g, Template t, Dictionary<string, string> values, bool design, int selected = -1, int only = -1)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        for (var index = 0; index < t.Elements.Count; index++)
        {
            if (only >= 0 && index != only) continue;
            var e = t.Elements[index];
            var b = e.Bounds(t);
            var rotation = e.EffectiveRotation;
            var state = g.Save();
            // Moves the origin to the frame's centre, so the rotation turns the element about its
            // middle.
            g.TranslateTransform(b.X + b.Width / 2, b.Y + b.Height / 2);
            g.RotateTransform(rotation);
            // At 90° the box is laid out with the sides swapped, so after the turn it covers the
            // frame: a 4×20 frame gets a 20×4 box. At 0° and 180° it keeps the frame's sides.
            var box = rotation == 90 ? new RectangleF(-b.Height / 2, -b.Width / 2, b.Height, b.Width) : new RectangleF(-b.Width / 2, -b.Height / 2, b.Width, b.Height);
            if (e.Field == "barcode") Barcode(g, values.GetValueOrDefault("barcode") ?? "", box);
            else if (e.Field == "logo") Logo(g, t.LogoPng, box);
            else Text(g, e, Text(t, e, values), box);
            // Restored before the frame is drawn, so the frame stays unrotated along the element's
            // bounds.
            g.Restore(state);
            if (design || index == selected)
            {
                // The selected element gets a solid 0.5 frame in the accent colour; with design
                // on, the others get a thin grey dashed one.
                using var pen = new Pen(index == selected ? Theme.Accent : Color.FromArgb(190, 200, 210), index == selected ? .5f : .2f) { DashStyle = index == selected ? DashStyle.Solid : DashStyle.Dash };
                g.DrawRectangle(pen, b.X, b.Y, b.Width, b.Height);
            }
        }
    }

    private static void Text(Graphics g, Element e, string text, RectangleF box)
    {
        if (text.Length == 0) return;
        // Points become millimetres (pt × 25.4 / 72; 8 pt ≈ 2.82) in World units, so the text
        // scales with the transform.
        using var font = new Font(e.FontFamily, e.FontSize * 25.4f / 72, e.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.World);
        var alignment = e.Alignment == "center" ? StringAlignment.Center : e.Alignment == "right" ? StringAlignment.Far : StringAlignment.Near;
        // Prices never wrap; LineLimit drops lines that don't fully fit the box.
        using var format = new StringFormat(StringFormatFlags.LineLimit | (e.Field is "price" or "oldPrice" ? StringFormatFlags.NoWrap : 0)) { Alignment = alignment };
        PageText.Draw(g, text, font, Brushes.Black, box, format);
        if (!e.Strike) return;
        var size = PageText.Measure(g, text, font, box.Size, format);
        // The measured text's left edge follows the alignment, so the strike covers the text and
        // not the empty part of the box.
        var left = alignment == StringAlignment.Near ? box.Left : alignment == StringAlignment.Center ? box.Left + (box.Width - size.Width) / 2 : box.Right - size.Width;
        // The pen is a twelfth of the font height but never under 0.25: 8 pt gives 0.235, raised
        // to 0.25.
        using var pen = new Pen(Color.Black, Math.Max(.25f, font.Size / 12));
        // The strike runs from 85% of the text height at the left up to 15% at the right, clipped
        // to the box.
        g.DrawLine(pen, left, box.Top + Math.Min(size.Height, box.Height) * .85f, left + Math.Min(size.Width, box.Width), box.Top + Math.Min(size.Height, box.Height) * .15f);
    }

    private static void Barcode(Graphics g, string digits, RectangleF box)
    {
        BitMatrix matrix;
        // Zero width and height with no margin give one column per module; contents the writer
        // rejects raise ArgumentException, and then nothing is drawn.
        try { matrix = new EAN13Writer().encode(digits, BarcodeFormat.EAN_13, 0, 0, new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 }); }
        catch (ArgumentException) { return; }
        // Modules are stretched so the code fills the box's width, each bar spanning the full
        // height.
        var module = box.Width / matrix.Width;
        for (var x = 0; x < matrix.Width; x++)
            if (matrix[x, 0]) g.FillRectangle(Brushes.Black, box.Left + x * module, box.Top, module, box.Height);
    }

    private static void Logo(Graphics g, string png, RectangleF box)
    {
        if (string.IsNullOrEmpty(png)) return;
        using var stream = new MemoryStream(Convert.FromBase64String(png));
        using var image = Image.FromStream(stream);
        // Fits the image to the box while keeping its aspect ratio, then centres it.
        var scale = Math.Min(box.Width / image.Width, box.Height / image.Height);
        float w = image.Width * scale, h = image.Height * scale;
        g.DrawImage(image, box.Left + (box.Width - w) / 2, box.Top + (box.Height - h) / 2, w, h);
    }

    /// <summary>The text an element shows for the given values.</summary>
    public static string Text(Template t, Element e, Dictionary<string, string> values)
    {
        string Value(string key) => values.GetValueOrDefault(key) ?? "";
        switch (e.Field)
        {
            case "priceLabel" or "newPriceLabel" or "articleLabel": return t.Caption(e.Field);
            case "customText1": return t.CustomText1;
            case "customText2": return t.CustomText2;
            case "barcodeText": return Value("barcode");
            case "price" or "oldPrice":
                var price = Value(e.Field);
                if (price.Length == 0) return "";
                // A non-breaking space keeps the currency on the same line as the number: price
                // "12500.75" becomes "12 500", followed by the currency when PriceCurrency is true
                // and a currency value is given.
                return FormatPrice(price) + (e.PriceCurrency == true && Value("currency").Length > 0 ? "\u00A0" + Value("currency") : "");
            default: return Value(e.Field);
        }
    }

    /// <summary>Whole units with spaces between thousands; the fraction is dropped, not rounded.</summary>
    public static string FormatPrice(string value)
    {
        // Comma and dot both end the whole part and whitespace is removed, so "1 234,99" becomes
        // 1234 and prints "1 234"; text that doesn't parse comes back trimmed.
        var whole = new string(value.Replace(',', '.').Split('.')[0].Where(c => !char.IsWhiteSpace(c)).ToArray());
        return long.TryParse(whole, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var number)
            ? number.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ") : value.Trim();
    }

    /// <summary>Prints one label on the named printer, the page sized as the template.</summary>
    public static void Send(string printer, Template t, Dictionary<string, string> values, long id)
    {
        if (string.IsNullOrWhiteSpace(printer)) throw new Exception("Выберите принтер в настройках");
        // StandardPrintController prints without the progress dialog.
        using var document = new PrintDocument { DocumentName = "VALDEVEL · " + id, PrintController = new StandardPrintController(), OriginAtMargins = false };
        document.PrinterSettings.PrinterName = printer;
        if (!document.PrinterSettings.IsValid) throw new Exception("Принтер недоступен: " + printer);
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.DefaultPageSettings.Landscape = false;
        // PaperSize takes hundredths of an inch: a 58 mm width becomes 58 / 25.4 × 100 ≈ 228.
        document.DefaultPageSettings.PaperSize = new PaperSize("VALDEVEL " + t.Width + "x" + t.Height, (int)Math.Round(t.Width / 25.4 * 100), (int)Math.Round(t.Height / 25.4 * 100));
        document.PrintPage += (_, e) =>
        {
            // The label is drawn in millimetres on a 300 dpi bitmap and placed on the page as one
            // image.
            PageText.OnBitmap(e.Graphics!, GraphicsUnit.Millimeter, new(t.Width, t.Height), g =>
            {
                // HardMargin values are in hundredths of an inch, and × 0.254 turns them into the
                // millimetres the drawing uses.
                g.TranslateTransform(-e.PageSettings.HardMarginX * .254f, -e.PageSettings.HardMarginY * .254f);
                Draw(g, t, values, false);
            });
            // Each Send prints exactly one page.
            e.HasMorePages = false;
        };
        document.Print();
    }
}
