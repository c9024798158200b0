/*
 * Parses a fixed sample end-of-shift report from JSON, turns it into lines with Kkm.ZLines, and
 * throws if the parsed object changed or the lines lack the "67 500" total or the "Z-ОТЧЁТ" title.
 * For each paper width it then lays out and draws the lines on a tall 203 dpi bitmap, throws if
 * any row was not drawn, and saves a cropped PNG.
 */
using System.Text.Json.Nodes;

namespace Valdevel.Print;

internal static class ZReportVerification
{
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        const string bodyJson = """
        {"TaxPayerName":"VALDEVEL DEMO","TaxPayerIN":"000000000000","ReportNumber":12,
        "CashboxSN":"DEMO","CashboxRN":"000000000000","ShiftNumber":9,
        "StartOn":"03.10.2026 09:00:00","CloseOn":"03.10.2026 18:00:00",
        "CashierName":"Кассир","DocumentCount":18,"PutMoneySum":10000,
        "TakeMoneySum":0,"SumInCashbox":77500,"ControlSum":123456,
        "Sell":{"Count":18,"PaymentsByTypesApiModel":[{"Type":0,"Sum":67500}],
        "Discount":0,"Markup":0,"Taken":67500,"Change":0,"VAT":0},
        "ReturnSell":{"Count":0,"PaymentsByTypesApiModel":[],"Discount":0,
        "Markup":0,"Taken":0,"Change":0,"VAT":0}}
        """;
        var body = JsonNode.Parse(bodyJson)!.AsObject();
        // The serialized snapshot lets any change ZLines makes to body show up as a string
        // mismatch.
        var before = body.ToJsonString();
        var lines = Kkm.ZLines(body);
        if (body.ToJsonString() != before ||
            !lines.Any(n => n["Value"]!.ToString().Contains("67 500")) ||
            !lines.Any(n => n["Value"]!.ToString().Contains("Z-ОТЧЁТ")))
        {
            throw new Exception("Z report source or totals");
        }

        foreach (var mm in new[] { 58, 80 })
        {
            // The width is the paper width in pixels at 203 dpi: 58 mm gives ceil(463.5) = 464 px,
            // and 80 mm gives 640 px.
            using var tall = new Bitmap((int)Math.Ceiling(mm * 203 / 25.4), 3000);
            tall.SetResolution(203, 203);
            using var g = Graphics.FromImage(tall);
            g.Clear(Color.White);
            g.PageUnit = GraphicsUnit.Point;
            // The content width is the paper less 4 mm, in points: 58 mm gives 54 * 72 / 25.4 ≈
            // 153.1 pt.
            using var layout = ReceiptPrinter.Prepare(g, lines, mm, (mm - 4) * 72 / 25.4f, false, "", "", false);
            var idx = 0;
            // DrawPage advances idx by ref, and the 1 pt of spare height lets the whole layout fit
            // on one page.
            ReceiptPrinter.DrawPage(g, layout, new RectangleF(6, 6, layout.Width, layout.Height + 1), ref idx);
            if (idx != layout.Rows.Count) throw new Exception("Z report clipped");
            using var crop = tall.Clone(
                new Rectangle(0, 0, tall.Width, (int)Math.Ceiling((layout.Height + 12) * 203 / 72)),
                tall.PixelFormat);
            crop.Save(Path.Combine(folder, $"z-report-{mm}.png"));
        }
    }
}
