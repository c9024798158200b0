/*
 * Describes printable tag layouts as lists of elements positioned in millimetres, provides
 * built-in and legacy sample layouts, validates them, and holds workstation settings with JSON
 * file storage. Each Element works out its own box against the Template that owns it. Example
 * builds a layout, then AttachCurrencies turns separate currency elements into flags on the price
 * elements. Validate checks every element against the template size. Config starts with three
 * Example templates, and Store writes settings atomically and offers per-user DPAPI encryption
 * helpers.
 */
using System.ComponentModel;
using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Valdevel.Print;
public class Element {
  [DisplayName("Ширина, мм")] public float Width { get; set; }
  [DisplayName("Высота, мм")] public float Height { get; set; }
  public bool? PriceCurrency { get; set; }
  public bool Bold { get; set; }
  [Browsable(false)] public bool Rotate { get; set; }
  public int? RotationDegrees { get; set; }
  /// <summary>
  /// An explicit RotationDegrees always wins; otherwise the older Rotate flag gives 180 or 0. This
  /// property is not written to JSON.
  /// </summary>
  [JsonIgnore] public int EffectiveRotation => RotationDegrees ?? (Rotate ? 180 : 0);
  [DisplayName("Диагональное зачёркивание")] public bool Strike { get; set; }
  /// <summary>
  /// A zero Width stretches the box to 2 mm before the template's right edge, with a minimum of 1
  /// mm. A zero Height gives 10 mm for a barcode; otherwise it is the point size converted to mm
  /// (0.3528) times 2.8, capped by the space left below Y. For example, FontSize 10 at Y 2 on a
  /// 58×40 template gives a height of 9.88 and a width of 54.
  /// </summary>
  public RectangleF Bounds(Template t) => new(X, Y, Width > 0 ? Width : Math.Max(1, t.Width - X - 2), Height > 0 ? Height : Math.Min(t.Height - Y, Field == "barcode" ? 10 : FontSize * .3528f * 2.8f));
  [Browsable(false)] public string Field { get; set; } = "name";
  [DisplayName("X, мм")] public float X { get; set; } = 2;
  [DisplayName("Y, мм")] public float Y { get; set; } = 2;
  public string FontFamily { get; set; } = "Arial";
  public string Alignment { get; set; } = "left";
  [DisplayName("Шрифт, пт")] public float FontSize { get; set; } = 12;
  /// <summary>
  /// Shows the Russian name of the field, or the raw key if the field is not in Fields.
  /// </summary>
  public override string ToString() => Template.Fields.GetValueOrDefault(Field, Field);
}

public class Template {
  /// <summary>
  /// Maps each field key to a Russian display name; Validate also rejects any element whose Field
  /// is not a key here.
  /// </summary>
  public static readonly Dictionary<string, string> Fields = new() {
    ["name"] = "Наименование", ["price"] = "Цена", ["oldPrice"] = "Старая цена",
    ["barcode"] = "Штрихкод", ["barcodeText"] = "Цифры штрихкода", ["article"] = "Артикул", ["unit"] = "Единица",
    ["store"] = "Магазин", ["currency"] = "Валюта", ["priceLabel"] = "Цена:", ["newPriceLabel"] = "Новая цена:", ["articleLabel"] = "Артикул:", ["customText1"] = "Свой текст 1", ["customText2"] = "Свой текст 2", ["logo"] = "Логотип"
  };
  public bool BuiltinLayout { get; set; }
  public bool Kaz { get; set; }
  /// <summary>
  /// A non-empty Language wins; an empty one falls back to the Kaz flag, giving "ru-kk" or "ru".
  /// </summary>
  public string EffectiveLanguage => Language.Length > 0 ? Language : Kaz ? "ru-kk" : "ru";
  /// <summary>
  /// "kk" gives Kazakh-only captions, "ru-kk" gives bilingual ones, and any other value, such as
  /// "en", gives Russian. Fields that are not labels get an empty string.
  /// </summary>
  public string Caption(string field) => EffectiveLanguage == "kk" ? field switch { "priceLabel" => "Бағасы:", "newPriceLabel" => "Жаңа баға:", "articleLabel" => "Артикулы:", _ => "" } : Caption(field, EffectiveLanguage == "ru-kk");
  public static string Caption(string field, bool kaz) => field switch {
    "priceLabel" => kaz ? "Бағасы/Цена:" : "Цена:",
    "newPriceLabel" => kaz ? "Жаңа баға/Новая цена:" : "Новая цена:",
    "articleLabel" => kaz ? "Артикулы/Артикул:" : "Артикул:",
    _ => ""
  };
  public float Width { get; set; } = 58; public float Height { get; set; } = 40; public string Language { get; set; } = "";
  public string CustomText1 { get; set; } = "";
  public string CustomText2 { get; set; } = "";
  public string LogoPng { get; set; } = "";
  /// <summary>
  /// The default elements have zero Width and Height, so Bounds sizes them automatically.
  /// </summary>
  public List<Element> Elements { get; set; } = new() { new() { Field = "name", Y = 2, FontSize = 10 }, new() { Field = "price", Y = 12, FontSize = 20 }, new() { Field = "barcode", Y = 25, FontSize = 10 } };
  /// <summary>
  /// Builds a fixed 58×40 layout that keeps separate currency elements and leaves BuiltinLayout
  /// false. IsUnchangedLegacy compares stored templates against this output, so any change here
  /// changes which templates count as unchanged.
  /// </summary>
  public static Template LegacyExample(string kind) {
    var t = new Template { Width = 58, Height = 40, Elements = [] };
    void add(string f, float x, float y, float w, float h, float size, bool bold = false, bool strike = false) => t.Elements.Add(new() { Field = f, X = x, Y = y, Width = w, Height = h, FontSize = size, Bold = bold, Strike = strike });
    add("name", 2, 2, 54, 10, 10, true);
    if (kind == "LABEL") { add("articleLabel", 2, 13, 25, 5, 8); add("article", 29, 13, 27, 5, 8); add("barcode", 2, 21, 54, 10, 10); add("barcodeText", 12, 33, 44, 5, 8); }
    else if (kind == "PROMO_TAG") { add("priceLabel", 2, 13, 24, 5, 8); add("oldPrice", 28, 12, 28, 7, 12, strike: true); add("newPriceLabel", 2, 21, 54, 5, 8); add("price", 2, 27, 45, 11, 22, true); add("currency", 48, 29, 8, 8, 16); }
    else { add("priceLabel", 2, 14, 54, 5, 8); add("price", 2, 20, 45, 12, 22, true); add("currency", 48, 22, 8, 8, 16); add("articleLabel", 2, 33, 25, 5, 8); add("article", 29, 33, 27, 5, 8); }
    return t;
  }
  public static Template Example(string kind) {
    // The label is 58 mm wide and the other kinds are 85 mm; every kind is 40 mm high.
    var t = new Template { Width = kind == "LABEL" ? 58 : 85, Height = 40, BuiltinLayout = true, Elements = [] };
    void add(string f, float x, float y, float w, float h, float size, bool bold = false, bool strike = false, string align = "left") => t.Elements.Add(new() { Field = f, X = x, Y = y, Width = w, Height = h, FontSize = size, Bold = bold, Strike = strike, Alignment = align });
    if (kind == "LABEL") {
      add("logo", 2, 2, 7, 7, 8); add("name", 10, 2, 46, 8, 10, true); add("store", 2, 11, 34, 3, 7);
      add("unit", 47, 19, 9, 3, 7);
      add("articleLabel", 2, 15, 14, 3, 7); add("article", 17, 15, 20, 3, 7); add("oldPrice", 39, 15, 17, 3, 8, strike: true); add("priceLabel", 39, 11, 17, 3, 7);
      add("newPriceLabel", 2, 19, 40, 3, 7);
      add("price", 2, 23, 45, 5, 13, true); add("currency", 49, 23, 7, 5, 10);
      add("barcode", 2, 29, 54, 6, 8); add("barcodeText", 2, 36, 54, 3, 8, align: "center");
    } else {
      add("logo", 2.5f, 4.5f, 9, 9, 8);
      add("name", 14, 4.5f, 68, 9.5f, 12, true);
      add("store", 2.5f, 18.2f, 30.5f, 3.5f, 7);
      add("articleLabel", 2.5f, 23.8f, 12, 2.7f, 6); add("article", 15, 23.8f, 18, 2.7f, 6);
      add("barcode", 2.5f, 27, 30.5f, 6, 8); add("barcodeText", 2.5f, 34, 30.5f, 3.5f, 7, align: "center");
      add("priceLabel", 36, 18, 16, 3.5f, 8); add("oldPrice", 54, 18, 20, 4, 10, strike: true);
      add("newPriceLabel", 36, 23, 40, 4, 8); add("price", 36, 28, 37, 9, 24, true); add("currency", 75, 28, 7, 6, 14);
      add("unit", 76, 34, 6, 3, 7);
    }
    // Must run after all elements are added: it removes the currency element and sets
    // PriceCurrency to true on price and oldPrice.
    t.AttachCurrencies();
    // Widens price into the space the currency element used: 2 + 54 = 56 fits the 58 mm label, and
    // 36 + 46 = 82 fits the 85 mm tag.
    t.Elements.First(e => e.Field == "price").Width = kind == "LABEL" ? 54 : 46;
    // On tags this replaces the unit box added earlier, so its final box is 75–82 mm across and
    // 18–22 mm down.
    if (kind != "LABEL") { var unit = t.Elements.First(e => e.Field == "unit"); unit.X = 75; unit.Y = 18; unit.Width = 7; unit.Height = 4; } return t;
  }
  /// <summary>
  /// If any currency element exists, price and oldPrice elements with no flag yet get true,
  /// otherwise false. Flags that are already set are kept, and then every currency element is
  /// removed.
  /// </summary>
  public void AttachCurrencies() {
    var defaultFlag = Elements.Any(e => e.Field == "currency");
    foreach (var e in Elements.Where(e => e.Field is "price" or "oldPrice")) e.PriceCurrency ??= defaultFlag;
    Elements.RemoveAll(e => e.Field == "currency");
  }
  /// <summary>
  /// Compares the full JSON with default serializer options, so any difference (language, custom
  /// text, logo, flags, even element order) means the template has changed.
  /// </summary>
  public static bool IsUnchangedLegacy(Template t, string kind) => JsonSerializer.Serialize(t) == JsonSerializer.Serialize(LegacyExample(kind));
  /// <summary>
  /// The template must be finite and between 1×1 and 100×150 mm. Each element needs finite numbers,
  /// an explicit size of 0 or at least 1, an origin inside the template, a box ending within 0.01
  /// mm of the edges, a font of 4–96 pt, a rotation of 0, 90 or 180 (270 fails) and a known field.
  /// The first failure throws with a Russian message.
  /// </summary>
  public void Validate() { if (!float.IsFinite(Width) || !float.IsFinite(Height) || Width < 1 || Width > 100 || Height < 1 || Height > 150) throw new("Размер шаблона: от 1×1 до 100×150 мм"); foreach (var e in Elements) { bool outside = !float.IsFinite(e.X) || !float.IsFinite(e.Y) || !float.IsFinite(e.FontSize) || !float.IsFinite(e.Width) || !float.IsFinite(e.Height) || e.Width != 0 && e.Width < 1 || e.Height != 0 && e.Height < 1 || e.X + e.Bounds(this).Width > Width + .01f || e.Y + e.Bounds(this).Height > Height + .01f || e.X < 0 || e.X >= Width || e.Y < 0 || e.Y >= Height || e.FontSize < 4 || e.FontSize > 96 || e.EffectiveRotation is not (0 or 90 or 180); if (outside || !Template.Fields.ContainsKey(e.Field)) throw new("Проверьте позиции и размеры реквизитов"); } }
}
public class Config {
  public string Token { get; set; } = ""; public int AccountId { get; set; } public int CashboxId { get; set; }
  public string StationName { get; set; } = Environment.MachineName; public string LabelPrinter { get; set; } = ""; public string TagPrinter { get; set; } = ""; public string ReceiptLogoPng { get; set; } = ""; public string ReceiptAdvertising { get; set; } = "";
  public string ReceiptPrinter { get; set; } = ""; public int ReceiptWidth { get; set; } = 80; public string ReceiptMode { get; set; } = "WEBKASSA";
  /// <summary>
  /// Templates are keyed by kind: LABEL, PRICE_TAG and PROMO_TAG.
  /// </summary>
  public Dictionary<string, Template> Templates { get; set; } = new() { ["LABEL"] = Template.Example("LABEL"), ["PRICE_TAG"] = Template.Example("PRICE_TAG"), ["PROMO_TAG"] = Template.Example("PROMO_TAG") };
}
public record LocalResult(long Id, string Status, string Message) {
  public DateTime? CompletedAtUtc { get; init; }
}
public static class Store {
  /// <summary>
  /// This is a per-user folder under local application data.
  /// </summary>
  public static string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALDEVEL", "Print");
  public static JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
  /// <summary>
  /// Writes to a .tmp file first and then moves it over the target, so an interrupted write leaves
  /// the old file in place instead of partial JSON.
  /// </summary>
  public static void Save<T>(string name, T value) { Directory.CreateDirectory(Folder); var p = Path.Combine(Folder, name); File.WriteAllText(p + ".tmp", JsonSerializer.Serialize(value, Json)); File.Move(p + ".tmp", p, true); }
  /// <summary>
  /// A missing file, or a file holding the JSON null, returns fallback. Malformed JSON throws
  /// instead.
  /// </summary>
  public static T Load<T>(string name, T fallback) { var p = Path.Combine(Folder, name); return File.Exists(p) ? JsonSerializer.Deserialize<T>(File.ReadAllText(p), Json) ?? fallback : fallback; }
  /// <summary>
  /// Encrypts with Windows DPAPI in CurrentUser scope and returns Base64; only the same Windows
  /// user can decrypt it.
  /// </summary>
  public static string Protect(string text) => Convert.ToBase64String(System.Security.Cryptography.ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(text), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
  /// <summary>
  /// An empty input returns "" without decrypting. Input that is not valid Base64 throws
  /// FormatException.
  /// </summary>
  public static string Unprotect(string text) => text.Length == 0 ? "" : System.Text.Encoding.UTF8.GetString(System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(text), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
}
