/*
 * Renders sample receipts for every combination of paper width (58 and 80 mm), receipt kind and
 * resolution (203 and 300 dpi), twelve in all, and throws on the first failed check. Sample builds
 * the source line array, ReceiptPrinter.Prepare turns it into rows, and DrawPage consumes those
 * rows page by page through a shared ref position. Each combination checks that short plain lines
 * come out unchanged, that the source is not mutated, that a tall page needs no break, that short
 * pages advance, that a duplicate gains one heading row and that the content area stays within the
 * paper. One cropped PNG per combination and a summary text file are written to the folder.
 */
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
namespace Valdevel.Print;
static class ReceiptPrinterVerification
{
    /// <summary>
    /// Trade samples are built by Kkm.TradeLines from a receipt object; other kinds are assembled
    /// here as Order/Type/Value/Style nodes.
    /// </summary>
    static JsonArray Sample(int width, string kind)
    {
        if (kind == "trade")
        {
            var receipt = new FiscalReceipt
            {
                Kind = "TRADE",
                Id = "demo-trade",
                Result = new JsonObject
                {
                    ["CheckNumber"] = "Т-DEMO",
                    ["DateTime"] = "02.10.2026 12:00:00"
                },
                Payload = JsonNode.Parse(
                    "{\"Seller\":\"VALDEVEL DEMO\",\"OperationType\":2,\"Positions\":[{\"PositionName\":\"Кофе в зёрнах, 250 г\",\"Count\":2,\"Price\":2490},{\"PositionName\":\"Очень длинное название товара для проверки переноса без потери данных и обрезки\",\"Count\":1,\"Price\":1260}],\"Payments\":[{\"PaymentType\":1,\"Sum\":6240}]}")!
                    .AsObject()
            };
            return Kkm.TradeLines(receipt, width);
        }
        var lines = new JsonArray();
        // 32 character columns for 58 mm paper and 48 otherwise; total lines pad their label to
        // columns − 7, so the seven-character amount such as "4980,00" ends exactly at the right
        // edge.
        int columns = width == 58 ? 32 : 48;
        add(center("VALDEVEL DEMO"), true);
        add(center("Демонстрационный пример"));
        add(new string('-', columns));
        add(kind == "return" ? "САТУДЫ ҚАЙТАРУ / ВОЗВРАТ"
          : kind == "trade" ? "ТАУАРЛЫҚ ЧЕК / ТОВАРНЫЙ ЧЕК"
          : "САТУ / ПРОДАЖА", true);
        add(kind == "trade" ? "Нефискальный чек" : "Образец — не фискальный чек");
        add("1. Кофе в зёрнах, 250 г");
        add("2 шт × 2490,00");
        add($"{"Стоимость".PadRight(columns - 7)}4980,00");
        add("2. Очень длинное название товара для проверки переноса без потери данных и обрезки");
        add("1 шт × 1260,00");
        add(new string('-', columns));
        add($"{"БАРЛЫҒЫ / ИТОГО:".PadRight(columns - 7)}6240,00", true);
        add("Картой");
        if (kind != "trade") add("https://tsd.example/", false, 2);
        return lines;

        // Order is taken from the current count, so it always equals the node's index; Style 1
        // marks bold, and Type defaults to 0, the kind later checked as preformatted.
        void add(string text, bool bold = false, int type = 0)
            => lines.Add(new JsonObject
            {
                ["Order"] = lines.Count,
                ["Type"] = type,
                ["Value"] = text,
                ["Style"] = bold ? 1 : 0
            });
        // Left-pads to centre within the columns: 13 characters on 32 columns pad to (32 + 13) / 2
        // = 22, giving nine leading spaces; integer division leaves any odd extra space on the
        // right.
        string center(string s) => s.PadLeft((columns + s.Length) / 2);
    }

    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        foreach (int width in new[] { 58, 80 })
            foreach (string kind in new[] { "sale", "return", "trade" })
                foreach (int dpi in new[] { 203, 300 })
                {
                    // Bitmap width is the paper width at the given dpi and its height is 297 mm:
                    // 58 mm at 203 dpi gives ceil(58 / 25.4 × 203) = ceil(463.5) = 464 pixels.
                    using var bitmap = new Bitmap((int)Math.Ceiling(width / 25.4 * dpi),
                        (int)Math.Ceiling(297.0 / 25.4 * dpi));
                    bitmap.SetResolution(dpi, dpi);
                    using var graph = Graphics.FromImage(bitmap);
                    graph.Clear(Color.White);
                    graph.PageUnit = GraphicsUnit.Point;
                    var sample = Sample(width, kind);
                    string originalSource = sample.ToJsonString();
                    // Page unit is points, so the 2 mm margin is 2 × 72 / 25.4 ≈ 5.67 points.
                    const float margin = 2 * 72 / 25.4f;
                    // Layout width is the paper width in points minus both margins: 58 mm gives
                    // 164.4 − 11.3 ≈ 153.1 points. The fifth argument is false here and true in
                    // the duplicate check below.
                    using var prepared = ReceiptPrinter.Prepare(graph, sample, width,
                        width * 72 / 25.4f - 2 * margin, false, "", "", true);
                    // Type 0 lines no longer than the column count fit one printed line, so each
                    // must reappear as an identical row after DisplayText.
                    foreach (var preformatted in sample.Where(node =>
                        node["Type"]!.GetValue<int>() == 0
                        && node["Value"]!.ToString().Length <= (width == 58 ? 32 : 48)))
                    {
                        string text = preformatted["Value"]!.ToString();
                        if (!prepared.Rows.Any(r => r.Text == ReceiptPrinter.DisplayText(text)))
                            throw new Exception("Preformatted row changed: " + text);
                    }
                    // Comparing serialised JSON before and after Prepare shows the source nodes
                    // were not changed.
                    if (sample.ToJsonString() != originalSource)
                        throw new Exception("Fiscal source mutated");
                    int start = 0;
                    // A rectangle 0.1 point taller than the prepared height should hold every row,
                    // so DrawPage must return false and advance start to the row count.
                    if (ReceiptPrinter.DrawPage(graph, prepared,
                            new RectangleF(margin, margin, prepared.Width, prepared.Height + 0.1f),
                            ref start) || start != prepared.Rows.Count)
                        throw new Exception("Unexpected page break");
                    // Crops to the content height plus both margins, converted from points to
                    // pixels by dpi / 72.
                    var content = new Rectangle(0, 0, bitmap.Width,
                        (int)Math.Ceiling((prepared.Height + 2 * margin) * dpi / 72f));
                    using var output = bitmap.Clone(content, bitmap.PixelFormat);
                    output.Save(Path.Combine(folder, $"{kind}-{width}-{dpi}.png"));
                    int sourcePosition = 0;
                    int pages = 0;
                    // With 100-point pages, each call must advance the position, its result must
                    // be true exactly while rows remain, and more than 100 pages counts as a
                    // stall.
                    while (sourcePosition < prepared.Rows.Count)
                    {
                        int beforeSource = sourcePosition;
                        bool incomplete = ReceiptPrinter.DrawPage(graph, prepared,
                            new RectangleF(margin, margin, prepared.Width, 100), ref sourcePosition);
                        if (sourcePosition <= beforeSource || ++pages > 100 ||
                            incomplete != (sourcePosition < prepared.Rows.Count))
                            throw new Exception("Receipt pagination stalled");
                    }
                    using var duplicate = ReceiptPrinter.Prepare(graph, sample, width,
                        prepared.Width, true, "", "", true);
                    // The duplicate must add exactly one row, the duplicate heading, in front of
                    // the normal rows.
                    if (duplicate.Rows[0].Text != "КӨШІРМЕ / ДУБЛИКАТ" ||
                        duplicate.Rows.Count != prepared.Rows.Count + 1)
                        throw new Exception("Duplicate heading missing");
                    var area = ReceiptPrinter.ContentArea(width, new Rectangle(0, 0, 827, 1169),
                        new RectangleF(16f, 12f, 795f, 1145f));
                    // The check treats 16 as hundredths of an inch (11.52 points); the right edge
                    // must stay within the paper width in points.
                    if (area.Left < 16 / 100f * 72 ||
                        area.Right > width * 72 / 25.4f)
                        throw new Exception("Hard margin overflow");
                }
        // Reached only when every combination passed, since any failure throws first.
        File.WriteAllText(Path.Combine(folder, "verified.txt"),
            "12 sale/return/trade layouts, 58/80 mm, 203/300 dpi; source preservation, duplicates, pagination, printable margins.");

    }
}
