/*
 * Runs self-checks and throws an exception naming the first check that fails. It covers the three
 * default stock templates, money and price text, legacy settings, logo conversion, settings
 * round-trip and a branded receipt. Sample PNGs and a rendered receipt image are written into the
 * given folder, which is created if needed.
 */
using System.Drawing;
using System.Text.Json;

namespace Valdevel.Print;

/// <summary>Executable checks for default stock templates, receipt text, and monochrome logos.</summary>
internal static class TemplateVerification
{
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (var documentType in new[] { "LABEL", "PRICE_TAG", "PROMO_TAG" })
        {
            var template = Template.Example(documentType);
            template.Validate();
            // Every element index is checked. On failure the message also lists the fields of
            // elements that do not fit.
            var layoutIssue = TemplateLayout.Check(template, Enumerable.Range(0, template.Elements.Count), true, true);
            if (layoutIssue is not null)
                throw new($"{documentType}: {layoutIssue} / {string.Join(",", template.Elements.Where(e => !TemplateLayout.Fits(e, template)).Select(e => e.Field))}");
            // LABEL stock must be 58 by 40 and both tag types 85 by 40, in the template's own
            // units.
            if (template.Width != (documentType == "LABEL" ? 58 : 85) || template.Height != 40)
                throw new("Default stock size");
            // SetEquals requires exactly the Template.Fields keys other than the customText fields
            // and currency, with nothing extra. Duplicate fields collapse in the set.
            if (!template.Elements.Select(e => e.Field).ToHashSet().SetEquals(
                Template.Fields.Keys.Where(f => !f.StartsWith("customText") && f != "currency")))
                throw new("Default fields missing");
            // On tag stock each element's bounds must lie wholly inside a single white area, not
            // spread across two.
            if (documentType != "LABEL" && template.Elements.Any(e =>
                !StockLayout.WhiteAreas.Any(area => area.Contains(e.Bounds(template)))))
                throw new("Default content overlaps preprinted stock");
            // An untouched legacy default must be recognised, while moving one element by 0.5 must
            // make it count as customised so it is left alone.
            if (!Template.IsUnchangedLegacy(Template.LegacyExample(documentType), documentType))
                throw new("Legacy default detection failed");
            var changed = Template.LegacyExample(documentType);
            changed.Elements[0].X += 0.5f;
            if (Template.IsUnchangedLegacy(changed, documentType)) throw new("Custom template would be overwritten");
        }
        // 12500 rounds to 12500, formats as "12,500" and becomes "12 500". A displayed total must
        // lose its ".00", but a non-round amount such as 21.37 must keep its decimals.
        if (MoneyText.Format(12500) != "12 500" || ReceiptPrinter.DisplayText("ИТОГО: 12500.00").TrimEnd().EndsWith(".00") ||
            !ReceiptPrinter.DisplayText("НДС: 21.37").Contains("21.37")) throw new("Money display");
        // Fractions are dropped, not rounded, and a comma decimal separator is also accepted: "12
        // 500.99" must give "12 500" and "2490,50" must give "2 490".
        if (Printer.FormatPrice("12 500.99") != "12 500" || Printer.FormatPrice("2490,50") != "2 490" ||
            Printer.FormatPrice("0.00") != "0") throw new("Price display format");
        // JSON holding only the old Kaz flag must still resolve to the combined ru-kk language.
        if (JsonSerializer.Deserialize<Template>("{\"Kaz\":true}")!.EffectiveLanguage != "ru-kk")
            throw new("Legacy language lost");
        // A blue ellipse on a transparent background exercises both colour and alpha in the logo
        // conversion.
        var source = Path.Combine(folder, "sample.png");
        using (var image = new Bitmap(140, 100))
        using (var graphics = Graphics.FromImage(image))
        {
            graphics.Clear(Color.Transparent);
            graphics.FillEllipse(Brushes.Blue, 20, 10, 100, 80);
            image.Save(source, System.Drawing.Imaging.ImageFormat.Png);
        }
        // The loaded logo comes back as Base64 PNG text, and every decoded pixel must be pure
        // black or pure white.
        var logo = PrintLogo.Load(source);
        using (var bytes = new MemoryStream(Convert.FromBase64String(logo)))
        using (var processed = new Bitmap(bytes))
            for (var y = 0; y < processed.Height; y++)
                for (var x = 0; x < processed.Width; x++)
                {
                    var pixel = processed.GetPixel(x, y);
                    if (pixel.ToArgb() != Color.Black.ToArgb() && pixel.ToArgb() != Color.White.ToArgb())
                        throw new("Logo is not monochrome");
                }
        // A text file with a .png name must make PrintLogo.Load throw.
        var invalidImage = Path.Combine(folder, "invalid.png");
        File.WriteAllText(invalidImage, "not a PNG");
        var rejected = false;
        try { PrintLogo.Load(invalidImage); } catch { rejected = true; }
        if (!rejected) throw new("Non-PNG accepted");

        var configured = Template.Example("PRICE_TAG");
        configured.Language = "kk";
        configured.LogoPng = logo;
        configured.CustomText1 = "VALDEVEL Market";
        configured.CustomText2 = "Рақмет!";
        configured.Elements[0].Alignment = "center";
        // Options set above must survive a System.Text.Json serialize and deserialize, including
        // the caption derived from Language.
        var reloaded = JsonSerializer.Deserialize<Template>(JsonSerializer.Serialize(configured))!;
        if (reloaded.Caption("priceLabel") != "Бағасы:" || reloaded.CustomText1 != "VALDEVEL Market" ||
            reloaded.CustomText2 != "Рақмет!" || reloaded.LogoPng != logo ||
            reloaded.Elements[0].Alignment != "center")
            throw new("Template roundtrip lost options");
        // Drawing happens on a 203 dpi bitmap with point page units, the unit of the layout width
        // and the crop below.
        using var receiptImage = new Bitmap(640, 1800);
        receiptImage.SetResolution(203, 203);
        using var receiptGraphics = Graphics.FromImage(receiptImage);
        receiptGraphics.Clear(Color.White);
        receiptGraphics.PageUnit = GraphicsUnit.Point;
        var receiptData = new System.Text.Json.Nodes.JsonArray
        {
            new System.Text.Json.Nodes.JsonObject { ["Order"] = 0, ["Type"] = 0, ["Value"] = "ИТОГО: 2490.50" }
        };
        // The serialized snapshot is used to prove that Prepare does not modify the financial JSON
        // it reads.
        var originalData = receiptData.ToJsonString();
        using var layout = ReceiptPrinter.Prepare(receiptGraphics, receiptData, 80, 215.43307f, false,
            logo, "Спасибо за покупку!\nVALDEVEL Market", true);
        // The first prepared row must have Type 1, unlike the data row's Type 0. Each closing-text
        // line becomes a row of its own.
        if (layout.Rows[0].Type != 1 || !layout.Rows.Any(r => r.Text == "Спасибо за покупку!") ||
            receiptData.ToJsonString() != originalData)
            throw new("Receipt branding changed financial source");
        var endOfPaper = 0;
        ReceiptPrinter.DrawPage(receiptGraphics, layout, new RectangleF(6f, 6f,
            layout.Width, layout.Height + 1f), ref endOfPaper);
        // The crop height is (layout height + 12) × 203 / 72, rounded up. For example, a height of
        // 100 gives 315.8, which becomes 316 pixel rows.
        var receiptCrop = new Rectangle(0, 0, 640,
            (int)Math.Ceiling((layout.Height + 12f) * 203f / 72f));
        using var receiptArtifact = receiptImage.Clone(receiptCrop, receiptImage.PixelFormat);
        receiptArtifact.Save(Path.Combine(folder, "branded-receipt.png"));
    }
}
