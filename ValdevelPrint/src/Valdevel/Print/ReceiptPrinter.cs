/*
 * Turns an ordered JSON array of receipt rows into measured rows and prints them as one Windows
 * print job on a 58 or 80 mm roll. Send first builds the layout against printer measurement
 * graphics to learn its total height, then sets a custom paper size that tall. It builds the
 * layout again with the page's real Graphics and hands it to DrawPage, which draws rows through
 * DrawRow and carries the row index across pages. Prepare picks a monospaced font size from the
 * widest text line, wraps text and gives every row its height. All layout is in points, while
 * printer bounds arrive in hundredths of an inch and are scaled by 0.72.
 */
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ZXing;

namespace Valdevel.Print;

public static class ReceiptPrinter
{
    /// <summary>
    /// Points per millimetre, so 2 * Mm is a 2 mm margin in points.
    /// </summary>
    const float Mm = 72 / 25.4f;
    public const string Footer = "Чек сформирован в мобильном приложении";
    public const string Website = "tsd.example";
    /// <summary>
    /// Owns both fonts, so whoever gets a Layout from Prepare must dispose it. Height is the sum of
    /// all row heights, padding included.
    /// </summary>
    internal sealed class Layout : IDisposable { public Font Normal, Bold; public float Width; public List<Row> Rows = []; public float Height => Rows.Sum(r => r.Height); public Layout(Font normal, Font bold, float width) { Normal = normal; Bold = bold; Width = width; } public void Dispose() { Normal.Dispose(); Bold.Dispose(); } }
    /// <summary>
    /// Type 0 is a text line, 1 an image held in Image, 2 a QR code whose content is Text, and any
    /// other type draws the branding footer. Height is in points.
    /// </summary>
    internal record Row(string Text, int Type, bool Bold, float Height, byte[]? Image = null);
    /// <summary>
    /// Drops a ".00" or ",00" ending from a standalone number but left-pads to the old length, so
    /// columns stay aligned. For example "1500.00" becomes "   1500". A number glued to a letter,
    /// dot or comma, or followed by more digits, is left alone.
    /// </summary>
    internal static string DisplayText(string text) => Regex.Replace(text, @"(?<![\w.,])(-?\d+[.,]00)(?![\d.,])", m => m.Value[..^3].PadLeft(m.Length));
    /// <summary>
    /// A typographic format with no wrapping or trimming that counts trailing spaces, so measured
    /// and drawn widths of padded lines agree.
    /// </summary>
    static StringFormat Format()
    {
        var format = (StringFormat)StringFormat.GenericTypographic.Clone();
        format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        format.Trimming = StringTrimming.None;
        return format;
    }
    /// <summary>
    /// An empty string is measured as one space so blank lines still get a width.
    /// </summary>
    static float Measure(Graphics g, string text, Font font) { using var format = Format(); return PageText.Measure(g, text.Length == 0 ? " " : text, font, SizeF.Empty, format).Width; }
    internal static Layout Prepare(Graphics g, JsonArray source, int paperWidth, float width, bool duplicate, string logoPng = "", string advertising = "", bool branding = true)
    {
        // Rows without Order sort as 0. A missing Type or Value falls back to 0 and "", and a null
        // array element makes AsObject throw.
        var rows = source.Select(n => n!.AsObject()).OrderBy(n => n["Order"]?.GetValue<int>() ?? 0).ToList();
        var names = rows.Where(n => (n["Type"]?.GetValue<int>() ?? 0) == 0).SelectMany(n => (n["Value"]?.ToString() ?? "").Replace("\r", "").Split('\n')).ToArray();
        // The column count is at least 28 on 58 mm paper or 40 on 80 mm paper. A longer text line
        // raises it, but lines over 64 characters are ignored and will wrap instead.
        var columns = Math.Max(paperWidth == 58 ? 28 : 40, names.Where(t => t.Length <= 64).Select(t => t.Length).DefaultIfEmpty().Max());
        using var normal = new Font("Consolas", paperWidth == 58 ? 7f : 9, FontStyle.Regular, GraphicsUnit.Point);
        using var bold = new Font("Consolas", normal.Size, FontStyle.Bold, GraphicsUnit.Point);
        var natural = Math.Max(Measure(g, new('0', columns), normal), Measure(g, new('0', columns), bold));
        // Scales the font so that `columns` zeros fit the width less 0.6 pt, capped at 10 pt. For
        // example, if 40 zeros measure 198 pt at 9 pt and the width is 180 pt, the size is 9 *
        // 179.4 / 198 ≈ 8.15 pt.
        var size = Math.Min(10f, normal.Size * (width - .6f) / natural);
        var layout = new Layout(new("Consolas", size, FontStyle.Regular, GraphicsUnit.Point), new("Consolas", size, FontStyle.Bold, GraphicsUnit.Point), width);
        // Every text row gets the taller of the two font heights plus 1.2 pt, so regular and bold
        // rows line up on the same grid.
        var rowHeight = Math.Max(layout.Normal.GetHeight(g), layout.Bold.GetHeight(g)) + 1.2f;

        // Splits on newlines and expands tabs to four spaces. It then cuts each line into rows
        // that fit `width`, and a blank line still adds one empty row.
        void Text(string text, bool bold)
        {
            var font = bold ? layout.Bold : layout.Normal;
            foreach (var part in text.Replace("\r", "").Split('\n'))
            {
                var line = part.Replace("\t", "    ");
                if (line.Length == 0) { layout.Rows.Add(new("", 0, bold, rowHeight)); continue; }
                while (line.Length > 0)
                {
                    // Shrinks the prefix one character at a time until it fits. At least one
                    // character is always taken, so a single over-wide glyph cannot stall the
                    // loop.
                    var count = line.Length;
                    while (count > 1 && Measure(g, line[..count], font) > width) count--;
                    // Keeps a surrogate pair together: it steps back one character, or takes both
                    // halves when the pair is the only thing left.
                    if (count < line.Length && char.IsHighSurrogate(line[count - 1])) count = count == 1 ? 2 : count - 1;
                    if (count < line.Length)
                    {
                        // Looks back from the break point for a space, including the character
                        // just past the prefix. It breaks after that space only if it lies past
                        // the middle. For example, with count 20 a space at 14 gives 15, but a
                        // space at 8 keeps the hard break at 20.
                        var space = line.LastIndexOf(' ', Math.Min(count, line.Length - 1));
                        if (space > count / 2) count = space + 1;
                    }
                    layout.Rows.Add(new(line[..count], 0, bold, rowHeight));
                    line = line[count..];
                }
            }
        }

        // The copy banner comes before the logo and every other row.
        if (duplicate) Text("КӨШІРМЕ / ДУБЛИКАТ", true);
        try
        {
            if (!string.IsNullOrEmpty(logoPng))
            {
                var png = Convert.FromBase64String(logoPng);
                using var mem = new MemoryStream(png);
                using var image = Image.FromStream(mem);
                // The logo is at most 30 mm wide and 25 mm tall; DrawRow later derives its width
                // from the capped height.
                var logoW = Math.Min(width, 30 * Mm);
                var logoH = Math.Min(25 * Mm, logoW * image.Height / image.Width);
                layout.Rows.Add(new("", 1, false, logoH + 5, png));
            }
            foreach (var row in rows)
            {
                var type = row["Type"]?.GetValue<int>() ?? 0;
                var value = row["Value"]?.ToString() ?? "";
                var isBold = row["Style"]?.GetValue<int>() == 1;
                if (type == 0) Text(DisplayText(value), isBold);
                else if (type == 2) layout.Rows.Add(new(value, 2, false, Math.Min(width, 30 * Mm) + 5));
                else if (type == 1)
                {
                    var bytes = Convert.FromBase64String(value);
                    using var mem = new MemoryStream(bytes); using var image = Image.FromStream(mem);
                    var logoW = Math.Min(width, 30 * Mm);
                    layout.Rows.Add(new("", 1, false, logoW * image.Height / image.Width + 5, bytes));
                }
                else throw new("Неизвестный формат строки чека Webkassa");
            }
            if (!string.IsNullOrWhiteSpace(advertising)) { Text("", false); Text(advertising, false); }
            // A fixed 57 pt row for the footer, which DrawRow fills down to y + 55.
            if (branding) layout.Rows.Add(new("", 3, false, 57));
            return layout;
        }
        catch
        {
            // Disposes the fonts when decoding or an unknown row type throws, since the caller
            // never receives the layout.
            layout.Dispose();
            throw;
        }
    }

    internal static void DrawRow(Graphics g, Layout layout, Row row, float x, float y)
    {
        if (row.Type == 0)
        {
            using var format = Format();
            PageText.Draw(g, row.Text, row.Bold ? layout.Bold : layout.Normal, Brushes.Black, new RectangleF(x, y, 0, 0), format);
        }
        else if (row.Type == 2)
        {
            // The QR is drawn cell by cell, scaled to the row height less its 5 pt padding and
            // centred across the layout width.
            var matrix = new MultiFormatWriter().encode(row.Text, BarcodeFormat.QR_CODE, 180, 180);
            var size = row.Height - 5; var cell = size / matrix.Width;
            // Each cell is drawn 0.01 pt oversize so that neighbouring cells overlap instead of
            // leaving hairline gaps.
            for (var py = 0; py < matrix.Height; py++) for (var px = 0; px < matrix.Width; px++) if (matrix[px, py]) g.FillRectangle(Brushes.Black, x + (layout.Width - size) / 2 + px * cell, y + py * cell, cell + .01f, cell + .01f);
        }
        else if (row.Type == 1)
        {
            using var mem = new MemoryStream(row.Image!); using var image = Image.FromStream(mem);
            var imageH = row.Height - 5; var imageW = imageH * image.Width / image.Height;
            g.DrawImage(image, x + (layout.Width - imageW) / 2, y, imageW, imageH);
        }
        else
        {
            using var pen = new Pen(Color.Black, .4f);
            g.DrawLine(pen, x, y + 4, x + layout.Width, y + 4);
            using var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            using var small = new Font("Arial", 6.5f, FontStyle.Regular, GraphicsUnit.Point);
            using var strong = new Font("Arial", 9, FontStyle.Bold, GraphicsUnit.Point);
            using var icon = Theme.Logo;
            using var logo = icon.ToBitmap();
            using var attributes = new ImageAttributes();
            // Converts the icon to grey with luminance weights 0.299, 0.587 and 0.114, then
            // thresholds it to pure black and white for thermal paper.
            attributes.SetColorMatrix(new([[.299f, .299f, .299f, 0, 0], [.587f, .587f, .587f, 0, 0], [.114f, .114f, .114f, 0, 0], [0, 0, 0, 1, 0], [0, 0, 0, 0, 1]]));
            attributes.SetThreshold(.55f);
            var textW = Measure(g, "VALDEVEL Склад", strong);
            // Centres the icon and the brand text as one block: 17 pt of icon plus a 6 pt gap
            // before the text.
            var left = x + (layout.Width - textW - 23) / 2;
            g.DrawImage(logo, new Rectangle((int)left, (int)(y + 10), 17, 17), 0, 0, logo.Width, logo.Height, GraphicsUnit.Pixel, attributes);
            using var brandFormat = Format();
            PageText.Draw(g, "VALDEVEL Склад", strong, Brushes.Black, new RectangleF(left + 23, y + 12, 0, 0), brandFormat);
            PageText.Draw(g, Footer, small, Brushes.Black, new RectangleF(x, y + 29, layout.Width, 15), center);
            PageText.Draw(g, Website, small, Brushes.Black, new RectangleF(x, y + 44, layout.Width, 11), center);
        }
    }

    // Mono reports no printable area; the whole page counts then.
    static RectangleF Printable(Rectangle bounds, RectangleF printable) => printable.IsEmpty ? bounds : printable;
    /// <summary>
    /// Converts the printable area from hundredths of an inch to points. It keeps at least 2 mm on
    /// every side, with the right edge limited by the paper width in millimetres. The area never
    /// shrinks below 1 pt either way.
    /// </summary>
    internal static RectangleF ContentArea(int width, Rectangle bounds, RectangleF printable)
    {
        const float twoMm = 2 * Mm;
        printable = Printable(bounds, printable);
        var left = Math.Max(twoMm, printable.Left * .72f);
        var right = Math.Min(width * Mm - twoMm, printable.Right * .72f);
        var top = Math.Max(twoMm, printable.Top * .72f);
        var bottom = Math.Min(bounds.Height * .72f - twoMm, printable.Bottom * .72f);
        return RectangleF.FromLTRB(left, top, Math.Max(left + 1, right), Math.Max(top + 1, bottom));
    }
    /// <summary>
    /// Draws rows from `index` until the next one would pass the bottom, and returns true if rows
    /// remain. The first row on a page is always drawn, even when it is too tall, so paging cannot
    /// loop forever.
    /// </summary>
    internal static bool DrawPage(Graphics g, Layout layout, RectangleF area, ref int index)
    {
        var y = area.Top;
        while (index < layout.Rows.Count)
        {
            var row = layout.Rows[index];
            if (y + row.Height > area.Bottom && y > area.Top) return true;
            DrawRow(g, layout, row, area.Left, y);
            y += row.Height; index++;
        }
        return false;
    }

    public static void Send(string printer, int width, JsonArray source, bool duplicate, string logoPng = "", string advertising = "", bool branding = true)
    {
        if (width != 58 && width != 80) throw new("Выберите ширину чека 58 или 80 мм");
        if (string.IsNullOrWhiteSpace(printer)) throw new("Выберите принтер чеков");
        using var document = new PrintDocument();
        document.PrinterSettings.PrinterName = printer;
        if (!document.PrinterSettings.IsValid) throw new("Принтер чеков недоступен");
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.DefaultPageSettings.Landscape = false;
        // The paper size is in hundredths of an inch: 80 mm gives 315 wide, and the height starts
        // at 12 inches until it is measured.
        document.DefaultPageSettings.PaperSize = new("VALDEVEL " + width + " мм", (int)Math.Round(width / 25.4 * 100), 1200);
        document.OriginAtMargins = false;
        // StandardPrintController prints without the progress dialog.
        document.PrintController = new StandardPrintController();
        document.DocumentName = "VALDEVEL · Чек ККМ";
        // This pass only measures; its layout is disposed here, and the page height is set so the
        // whole receipt fits. For example, 500 pt of rows plus two 5.67 pt margins and 1 pt give
        // 512.3 pt, which is 712 hundredths, clamped to 100–1200.
        // Measured at the resolution the pages are drawn at (PageText.OnBitmap).
        using var sample = new Bitmap(1, 1);
        sample.SetResolution(PageText.Dpi, PageText.Dpi);
        using (var measure = Graphics.FromImage(sample))
        {
            measure.PageUnit = GraphicsUnit.Point;
            var area = ContentArea(width, document.DefaultPageSettings.Bounds, document.DefaultPageSettings.PrintableArea);
            using var measured = Prepare(measure, source, width, area.Width, duplicate, logoPng, advertising, branding);
            var bottom = Math.Max(2f * Mm, document.DefaultPageSettings.Bounds.Height * .72f - Printable(document.DefaultPageSettings.Bounds, document.DefaultPageSettings.PrintableArea).Bottom * .72f);
            var height = (int)Math.Ceiling((measured.Height + area.Top + bottom + 1) * 100 / 72);
            document.DefaultPageSettings.PaperSize = new("VALDEVEL " + width + " мм", (int)Math.Round(width / 25.4 * 100), Math.Clamp(height, 100, 1200));
        }
        // The page handler captures index and layout, so later pages continue from where the
        // previous page stopped.
        var index = 0; Layout? layout = null;
        try
        {
            document.PrintPage += (_, e) =>
            {
                PageText.OnBitmap(e.Graphics!, GraphicsUnit.Point, new(e.PageBounds.Width * .72f, e.PageBounds.Height * .72f), g =>
                {
                // Shifts the origin back by the hard margins so that ContentArea coordinates are
                // measured from the physical paper edge.
                g.TranslateTransform(-e.PageSettings.HardMarginX * .72f, -e.PageSettings.HardMarginY * .72f);
                var area = ContentArea(width, e.PageBounds, e.PageSettings.PrintableArea);
                // Built once, on the first page, then reused on any later pages and disposed in the
                // finally block.
                layout ??= Prepare(g, source, width, area.Width, duplicate, logoPng, advertising, branding);
                e.HasMorePages = DrawPage(g, layout, area, ref index);
                });
            };
            document.Print();
        }
        finally { layout?.Dispose(); }
    }
}
