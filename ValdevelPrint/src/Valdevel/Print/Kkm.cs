/*
 * Keeps a local queue of receipts and Z-reports in step with the server and with a fiscal cashbox
 * service. On each timer tick, Poll refreshes the cashbox binding and copies new trade and
 * WEBKASSA jobs into one JSON file per receipt under the account folder. It then moves the oldest
 * eligible receipt one pass through Process: number or fiscalize it, fetch its print lines,
 * acknowledge it to the server, and print it. Each stage is saved to disk before the next remote
 * or printer action, so after a crash or a lost response the work resumes from the file instead of
 * being repeated. Shift handling closes a shift left open from an earlier day or at 23:59, and
 * keeps one Z-report file per cashbox and shift until that report is fetched and printed. The same
 * instance also builds the settings panel and the history tab, while the busy flag keeps polling,
 * manual close and returns from overlapping.
 */
using System.Text.Json.Nodes;
using System.Drawing.Printing;

namespace Valdevel.Print;

public sealed partial class Kkm : IDisposable
{
    /// <summary>
    /// Cashbox entry for the boxes combo box: Selected marks the cashbox the server reports as
    /// bound to this application, and Available says whether it may be bound.
    /// </summary>
    private record Choice(int Id, string Number, bool Available, string UsedBy, bool Selected)
    {
        /// <summary>
        /// The combo box shows items through ToString, so a free cashbox shows only its number,
        /// while an occupied one also shows the text naming who uses it.
        /// </summary>
        public override string ToString() => Number + (Available ? "" : " · занята: " + UsedBy);
    }

    private readonly Api api;
    private readonly Config config;
    private readonly Action<string> status;
    /// <summary>
    /// Calls Poll every 4 seconds once Start has run; because ticks are async void, Poll's busy
    /// check is what stops a tick from starting while an earlier poll is still awaiting.
    /// </summary>
    private readonly System.Windows.Forms.Timer timer;
    private readonly System.Windows.Forms.ComboBox mode = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
    /// <summary>
    /// Set after the first Refresh copies the server's receipt mode into the combo box, so later
    /// refreshes don't overwrite a mode the user picked but has not saved yet.
    /// </summary>
    private bool modeLoaded;
    /// <summary>
    /// Holds the labels, combo box and buttons that only matter in WEBKASSA mode; ToggleCash shows
    /// them only while the first mode item is chosen.
    /// </summary>
    private readonly List<System.Windows.Forms.Control> cashControls = [];
    private readonly System.Windows.Forms.ComboBox boxes = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
    private readonly System.Windows.Forms.ComboBox printer = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
    private readonly System.Windows.Forms.ComboBox width = new() { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList };
    private readonly ModernTable history = new() { Dock = System.Windows.Forms.DockStyle.Fill, StatusColumn = 5, EmptyText = "Чеков за выбранный период нет" };
    private readonly System.Windows.Forms.DateTimePicker from = new() { Format = System.Windows.Forms.DateTimePickerFormat.Short };
    private readonly System.Windows.Forms.DateTimePicker to = new() { Format = System.Windows.Forms.DateTimePickerFormat.Short };
    private readonly System.Windows.Forms.TextBox amount = new();
    /// <summary>
    /// busy keeps Poll, CloseShiftManually, Return and the bind buttons from running at once;
    /// disposed makes Poll and ShowHistory return without doing anything after Dispose.
    /// </summary>
    private bool busy, disposed;
    /// <summary>
    /// account is the server's account id that names the storage folder; selected is the id of the
    /// cashbox bound to this application, where 0 means none.
    /// </summary>
    private int account, selected;
    /// <summary>
    /// Each account gets its own folder, so a change of account shows and processes a different set
    /// of receipt files; the Z-report folder sits inside it.
    /// </summary>
    private string Folder => Path.Combine(Store.Folder, "kkm", account.ToString(System.Globalization.CultureInfo.InvariantCulture));
    /// <summary>
    /// Time of the last Refresh: Poll refreshes once 15 seconds have passed, and setting this to
    /// MinValue forces a refresh on the next poll.
    /// </summary>
    private DateTime lastSettings;
    /// <summary>
    /// When true, CloseOverdue skips its throttle and reads the shift at once; it is set after
    /// binding, after a cashbox change and after a failed close, and cleared after a completed
    /// check.
    /// </summary>
    private bool startup;
    /// <summary>
    /// Local time of the next scheduled shift check, always 23:59 of today or tomorrow; once the
    /// clock reaches it, CloseOverdue runs even inside its 60 second throttle.
    /// </summary>
    private DateTime nextShiftCheck;
    private DateTime lastShiftPoll;
    /// <summary>
    /// Base64 PNG chosen in the settings panel; it reaches config only when SaveSettings runs, so
    /// the preview can change without saving anything.
    /// </summary>
    private string receiptLogoDraft = "";
    private readonly System.Windows.Forms.TextBox receiptAdvertising = new() { Multiline = true };
    /// <summary>
    /// Short-lived copy of every stored receipt for the dashboard properties; Save sets it to null
    /// so the next read picks up the change.
    /// </summary>
    private List<FiscalReceipt>? dashboardCache;
    private DateTime dashboardCacheAt;
    /// <summary>
    /// When set, Z-reports go to this delegate instead of the receipt printer; VerifyManualClose
    /// uses it to count prints or to make them fail.
    /// </summary>
    private Action<JsonArray, bool>? reportPrinter;
    /// <summary>
    /// Local clock used for shift and receipt dates; VerifyRecovery swaps in a fixed moment so the
    /// date checks are repeatable.
    /// </summary>
    private Func<DateTime> now = KazakhstanNow;

    /// <summary>
    /// Raised after errors and whenever busy changes, so the UI can re-read LastError, ShiftState
    /// and the Can* properties.
    /// </summary>
    public event Action? Changed;

    /// <summary>
    /// Takes the saved account and cashbox ids from config, so Folder and the Z-report lookups work
    /// before the first Refresh; nothing polls until Start is called.
    /// </summary>
    public Kkm(Api api, Config config, Action<string> status)
    {
        this.api = api;
        this.config = config;
        this.status = status;
        timer = new() { Interval = 4000 };
        timer.Tick += Tick;
        account = config.AccountId;
        selected = config.CashboxId;
        LastError = "";
    }

    public string? LastError { get; private set; }
    /// <summary>
    /// Last known shift state as display text; CanCloseShift compares it with the open-shift text,
    /// so any other value, including the checking texts, disables manual close.
    /// </summary>
    public string? ShiftState { get; private set; }

    /// <summary>
    /// Manual close needs no poll in progress, a bound cashbox, WEBKASSA mode and a shift last seen
    /// open.
    /// </summary>
    public bool CanCloseShift => !busy && selected != 0 && config.ReceiptMode == "WEBKASSA" && ShiftState == "Смена открыта";

    /// <summary>
    /// Finds the bound cashbox among the loaded choices; it is empty before the first Refresh fills
    /// the combo box, or when no cashbox is bound.
    /// </summary>
    public string CashboxNumber => boxes.Items.Cast<Choice>().FirstOrDefault(x => x.Id == selected)?.Number ?? "";

    public bool HasAccount => account > 0;

    /// <summary>
    /// Stores the message for the UI, passes it to the status callback and then notifies listeners,
    /// so handlers of Changed already see the new LastError.
    /// </summary>
    private void ReportError(string text)
    {
        LastError = text;
        status(text);
        Changed?.Invoke();
    }

    /// <summary>
    /// Rereads the receipt folder at most once every 10 seconds, so several summaries drawn in one
    /// dashboard refresh share a single pass over the files.
    /// </summary>
    private List<FiscalReceipt> DashboardReceipts()
    {
        if (dashboardCache == null || (DateTime.UtcNow - dashboardCacheAt).TotalSeconds > 10)
        {
            dashboardCache = Receipts().ToList();
            dashboardCacheAt = DateTime.UtcNow;
        }
        return dashboardCache;
    }

    /// <summary>
    /// Dashboard entry point: it uses the cached receipts and the injectable local clock, so tests
    /// and previews can fix the date.
    /// </summary>
    public ReceiptSummary Summary(int days, string kind) => Summarize(
        DashboardReceipts(),
        now(),
        days,
        kind);

    /// <summary>
    /// Counts receipts by the calendar day of their fiscal date in local time. Example: days 7 at
    /// 2026-10-02 12:00 covers 2026-09-26 00:00 up to but not including 2026-10-03, which is seven
    /// calendar days including today.
    /// </summary>
    public static ReceiptSummary Summarize(
        IEnumerable<FiscalReceipt> source,
        DateTime localNow,
        int days,
        string kind)
    {
        // Keeps only the first receipt for each Id of the chosen kind, so a duplicated entry in
        // the source is counted once.
        var receipts = source.Where(r => r.Kind == kind)
            .GroupBy(r => r.Id)
            .Select(g => g.First())
            .ToArray();
        // days 1 gives today's midnight; days 0 would start tomorrow and count nothing completed.
        var start = localNow.Date.AddDays(1 - days);
        // A receipt counts as completed only if it has a fiscal result with a check number or a
        // number, and its fiscal date falls inside the window.
        var completed = receipts.Where(r => r.Result != null
            && (Text(r.Result, "CheckNumber").Length > 0 || Text(r.Result, "Number").Length > 0)
            && ReceiptDate(r) >= start && ReceiptDate(r) < localNow.Date.AddDays(1)).ToArray();
        // OperationType 2 is a sale and 3 a return, the same split ShowHistory labels; any other
        // or missing type falls into neither total.
        var sales = completed.Where(r => r.Payload["OperationType"]?.GetValue<int>() == 2).ToArray();
        var returns = completed.Where(r => r.Payload["OperationType"]?.GetValue<int>() == 3).ToArray();
        // The queued and problem counts ignore the date window, so a receipt stuck for days still
        // shows on the dashboard.
        return new(
            sales.Length,
            sales.Sum(Total),
            returns.Length,
            returns.Sum(Total),
            receipts.Count(r => r.Result == null && r.State == "QUEUED"),
            receipts.Count(r => r.State is "ERROR" or "PRINT_UNCERTAIN"));
    }

    /// <summary>
    /// Takes the first receipt in ERROR or PRINT_UNCERTAIN state and returns its stored error, or a
    /// request to check the printout when it has none; empty when there is no such receipt.
    /// </summary>
    public string ReceiptAttention
    {
        get
        {
            var receipt = DashboardReceipts().FirstOrDefault(r => r.State is "ERROR" or "PRINT_UNCERTAIN");
            return receipt == null ? "" : receipt.Error.Length > 0 ? receipt.Error : "Проверьте печать чека перед повторной отправкой";
        }
    }

    /// <summary>
    /// Fills the dashboard with sample data for a preview: a made-up account, a bound cashbox, an
    /// open shift and 18 printed sales of 3750 each, held only in the cache.
    /// </summary>
    internal void PreviewDashboard(bool historyPreview = false)
    {
        account = 999998;
        selected = 1;
        boxes.Items.Add(new Choice(1, "SWK00000001", true, "", true));
        ShiftState = "Смена открыта";
        dashboardCache = new();
        dashboardCacheAt = DateTime.UtcNow;
        for (var index = 0; index < 18; index++) dashboardCache.Add(new FiscalReceipt
        {
            Id = "preview-" + index,
            Number = "SWK00000001",
            Kind = "WEBKASSA",
            Result = new JsonObject { ["CheckNumber"] = "TEST-" + index, ["DateTime"] = now().ToString("dd.MM.yyyy HH:mm:ss") },
            Payload = new JsonObject
            {
                ["OperationType"] = 2,
                ["Payments"] = new JsonArray(new JsonObject { ["Sum"] = 3750m })
            },
            State = "PRINTED"
        });
        // For the history view the samples are also written to disk, because ShowHistory reads
        // files and not the cache.
        if (historyPreview)
        {
            var index = 0;
            foreach (var receipt in dashboardCache)
            {
                // Save parses ids as GUIDs, so the preview ids are rewritten in GUID form; sample
                // 5 ends in 000000000005, is 35 minutes older than sample 0 and has check number
                // 1377.
                receipt.Id = "00000000-0000-0000-0000-" + index.ToString("D12");
                receipt.Created = DateTime.UtcNow.AddMinutes(-index * 7);
                receipt.Result!["CheckNumber"] = (1382 - index).ToString();
                receipt.Result["DateTime"] = now().AddMinutes(-index * 7).ToString("dd.MM.yyyy HH:mm:ss");
                // Samples 1 to 3 give the history one return, one trade receipt with an uncertain
                // print and one queued receipt with no result.
                if (index == 1) receipt.Payload["OperationType"] = 3;
                if (index == 2)
                {
                    receipt.Kind = "TRADE";
                    receipt.State = "PRINT_UNCERTAIN";
                }
                if (index == 3)
                {
                    receipt.State = "QUEUED";
                    receipt.Result = null;
                }
                // Save sets dashboardCache to null; the loop carries on over the list it already
                // holds, and later dashboard reads come from the saved files.
                Save(receipt);
                index++;
            }
            ShowHistory();
        }
    }

    /// <summary>
    /// Closes the open shift on operator request, but only after checking that nothing for this
    /// cashbox still waits for fiscalization; every failure is reported and then rethrown to the
    /// caller.
    /// </summary>
    public async Task CloseShiftManually()
    {
        if (!CanCloseShift) throw new Exception("Дождитесь обмена и выберите кассу Webkassa");
        // Raising busy first keeps Poll from fiscalizing a receipt between these checks and the
        // close.
        busy = true;
        Changed?.Invoke();
        var cashbox = selected;
        try
        {
            // A refresh can change the binding, so the close is refused when the bound cashbox
            // differs from the one the operator saw.
            await Refresh();
            if (selected != cashbox) throw new Exception("Привязка кассы изменилась. Проверьте настройки");
            // Any local WEBKASSA receipt for this cashbox without a fiscal result blocks the
            // close.
            if (Receipts().Any(r => r.Kind == "WEBKASSA" && r.CashboxId == selected && r.Result == null)) throw new Exception("Сначала отправьте ожидающие чеки и устраните ошибки пробития");
            var queue = await api.Call("print/webkassa/jobs", null, "GET");
            // A server job for this cashbox also blocks when it has no local file yet or no
            // result, since Load returns null for jobs Poll has not copied.
            if (queue["items"]!.AsArray().Any(n => n?["cashboxId"]?.GetValue<int>() == selected && Load(n!["id"]!.ToString())?.Result == null)) throw new Exception("Есть чеки, ожидающие обработки. Дождитесь завершения обмена");
            // The first page only gives the total; with more than one shift the last one is
            // fetched by skipping total minus one, e.g. Total 5 gives Skip 4.
            var list = await Call("shifts", new { Skip = 0, Take = 1 });
            var total = list?["Total"]?.GetValue<int>() ?? 0;
            if (total > 1) list = await Call("shifts", new { Skip = total - 1, Take = 1 });
            var shift = list?["Shifts"]?.AsArray().LastOrDefault();
            // No shift, or one that already has a close date, is reported as already closed
            // without calling close.
            if (shift == null || !string.IsNullOrWhiteSpace(Text(shift, "CloseDate")))
            {
                ShiftState = "Смена закрыта";
                LastError = "";
                status("Смена уже закрыта");
                return;
            }
            try
            {
                await CloseAndPrintZ(shift, true);
                LastError = "";
                status("Смена закрыта");
            }
            catch
            {
                // After an unclear close, the next CloseOverdue reads the shift at once, and this
                // ShiftState keeps CanCloseShift false until then.
                startup = true;
                ShiftState = "Проверьте состояние смены";
                throw;
            }
        }
        catch (Exception ex)
        {
            ReportError(ex.Message);
            throw;
        }
        finally
        {
            // Cleared in every outcome, so a failed close never leaves polling blocked.
            busy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Polls once right away instead of waiting 4 seconds for the first tick; Poll catches its own
    /// errors, so the discarded task is not awaited.
    /// </summary>
    public void Start()
    {
        timer.Start();
        _ = Poll();
    }

    /// <summary>
    /// Marks the instance disposed before stopping the timer, so a poll that is still awaiting ends
    /// without touching the history list again.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        timer.Stop();
        timer.Dispose();
    }

    /// <summary>
    /// Writes to a .tmp file, flushes it to disk and then replaces the target, so a crash leaves
    /// either the old or the new complete file; the name is the id parsed as a GUID, and an id that
    /// is not a GUID throws here.
    /// </summary>
    private void Save(FiscalReceipt receipt)
    {
        dashboardCache = null;
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, Guid.Parse(receipt.Id) + ".json");
        var bytes = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(receipt, Store.Json);
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); }
        File.Move(path + ".tmp", path, true);
    }

    /// <summary>
    /// Uses the same GUID naming as Save, so any spelling of one GUID maps to the same file;
    /// returns null when the receipt has not been stored yet.
    /// </summary>
    private FiscalReceipt? Load(string id)
    {
        var path = Path.Combine(Folder, Guid.Parse(id) + ".json");
        return File.Exists(path) ? System.Text.Json.JsonSerializer.Deserialize<FiscalReceipt>(File.ReadAllText(path), Store.Json) : null;
    }

    /// <summary>
    /// Reads the folder lazily on every enumeration and skips files that fail to read or parse;
    /// only top-level *.json files are read, so the z-reports subfolder stays out.
    /// </summary>
    private IEnumerable<FiscalReceipt> Receipts()
    {
        if (!Directory.Exists(Folder)) yield break;
        foreach (var file in Directory.EnumerateFiles(Folder, "*.json"))
        {
            FiscalReceipt? receipt;
            try { receipt = System.Text.Json.JsonSerializer.Deserialize<FiscalReceipt>(File.ReadAllText(file), Store.Json); }
            catch { continue; }
            if (receipt != null) yield return receipt;
        }
    }

    /// <summary>
    /// Shared look for every button in the panels: auto-sized, 38 px high, with the click handler
    /// attached.
    /// </summary>
    private static System.Windows.Forms.Button Button(string text, EventHandler click)
    {
        var button = new System.Windows.Forms.Button { Text = text, AutoSize = true, Height = 38, Margin = new System.Windows.Forms.Padding(4) };
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Builds the settings panel as two columns, cashbox connection and receipt branding, filled
    /// from config; edits reach config only through SaveSettings or SaveRemoteSettings.
    /// </summary>
    public void AddSettings(System.Windows.Forms.FlowLayoutPanel parent)
    {
        parent.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
        parent.WrapContents = true;
        parent.Padding = new(20, 8, 20, 0);
        var connection = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, Margin = new(0, 0, 40, 0) };
        var branding = new System.Windows.Forms.FlowLayoutPanel { AutoSize = true, AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink, FlowDirection = System.Windows.Forms.FlowDirection.TopDown, WrapContents = false, Margin = System.Windows.Forms.Padding.Empty };
        parent.Controls.Add(connection);
        parent.Controls.Add(branding);
        mode.Items.Clear();
        mode.Items.AddRange(["Webkassa", "Товарный чек"]);
        mode.SelectedIndex = config.ReceiptMode == "TRADE" ? 1 : 0;

        // Each field becomes a label plus a themed 350 px input; cash marks the pairs that are
        // hidden in trade receipt mode.
        void Add(string label, System.Windows.Forms.Control c, bool cash = false)
        {
            var l = new System.Windows.Forms.Label { Text = label, AutoSize = true, Margin = new System.Windows.Forms.Padding(4, 6, 4, 4) };
            var control = Theme.Input(c, 350);
            connection.Controls.Add(l);
            connection.Controls.Add(control);
            if (cash)
            {
                cashControls.Add(l);
                cashControls.Add(control);
            }
        }

        Add("", mode);
        printer.Items.Clear();
        foreach (string item in PrinterSettings.InstalledPrinters) printer.Items.Add(item);
        printer.SelectedItem = config.ReceiptPrinter;
        Add("", printer);
        width.Items.Clear();
        width.Items.AddRange(["58 мм", "80 мм"]);
        // Any saved width other than 58 shows as 80 mm.
        width.SelectedIndex = config.ReceiptWidth == 58 ? 0 : 1;
        Add("", width);

        // Starts the list fresh, so controls from an earlier call of AddSettings are not toggled
        // along with the new ones.
        cashControls.Clear();
        Add("", boxes, true);
        // Binding needs a free cashbox and a chosen printer; settings are saved first so the
        // printer check reads the current choice, and startup makes the next shift check run at
        // once.
        var bind = Button("Подключить кассу", async (_, _) =>
        {
            if (busy) return;
            try
            {
                if (boxes.SelectedItem is not Choice c || !c.Available) throw new Exception("Выберите свободную кассу");
                SaveSettings();
                if (config.ReceiptPrinter.Length == 0) throw new Exception("Выберите принтер чеков");
                await api.Call("print/webkassa/bind", new { cashboxId = c.Id }, "POST");
                startup = true;
                await Refresh();
                status("Касса подключена");
            }
            catch (Exception ex) { ReportError(ex.Message); }
        });
        var unbind = Button("Отвязать кассу", async (_, _) =>
        {
            // Ignored while busy or when nothing is bound; it asks the operator first, and the
            // message says the queue is kept.
            if (busy || selected == 0 || System.Windows.Forms.MessageBox.Show("Отвязать кассу от этого приложения? Очередь сохранится.", "Webkassa", System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question) != System.Windows.Forms.DialogResult.Yes) return;
            // After unbinding, the local cashbox, printer and width are cleared before Refresh
            // reloads the list from the server.
            try { await api.Call("print/webkassa/unbind", new { cashboxId = selected }, "POST"); ClearSelection(); await Refresh(); status("Касса отвязана"); }
            catch (Exception ex) { ReportError(ex.Message); }
        });
        foreach (var button in new[] { bind, unbind })
        {
            button.Width = 350;
            connection.Controls.Add(button);
            cashControls.Add(button);
        }

        mode.SelectedIndexChanged += (_, _) => ToggleCash();
        void ToggleCash()
        {
            // Index 0 is the WEBKASSA mode, the same mapping SaveRemoteSettings uses.
            foreach (var control in cashControls) control.Visible = mode.SelectedIndex == 0;
        }
        ToggleCash();

        receiptLogoDraft = config.ReceiptLogoPng;
        receiptAdvertising.Text = config.ReceiptAdvertising;
        branding.Controls.Add(new System.Windows.Forms.Label { Text = "Логотип на чеке", AutoSize = true, Margin = new(4, 6, 4, 4) });
        var logoPreview = new System.Windows.Forms.PictureBox { Width = 400, Height = 110, SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom, BackColor = System.Drawing.Color.White };
        branding.Controls.Add(logoPreview);
        // Disposes the previous image before loading the draft; the picture is copied into a new
        // Bitmap because an Image from FromStream needs its stream kept open, and this stream is
        // closed at the end of the block.
        void ShowLogo()
        {
            var old = logoPreview.Image;
            logoPreview.Image = null;
            old?.Dispose();
            if (receiptLogoDraft.Length > 0)
            {
                using var stream = new MemoryStream(Convert.FromBase64String(receiptLogoDraft));
                using var image = System.Drawing.Image.FromStream(stream);
                logoPreview.Image = new System.Drawing.Bitmap(image);
            }
        }
        ShowLogo();
        // The current preview image is disposed together with the picture box.
        logoPreview.Disposed += (_, _) => logoPreview.Image?.Dispose();
        var logoActions = new System.Windows.Forms.FlowLayoutPanel { Width = 408, Height = 54, WrapContents = false, Margin = System.Windows.Forms.Padding.Empty };
        branding.Controls.Add(logoActions);
        var loadLogo = Button("Загрузить PNG", (_, _) =>
        {
            try
            {
                // A null result means nothing was chosen, and the draft stays as it was; errors
                // appear in a dialog rather than in the status line.
                var logo = PrintLogo.Choose(parent.FindForm());
                if (logo != null)
                {
                    receiptLogoDraft = logo;
                    ShowLogo();
                }
            }
            catch (Exception ex) { System.Windows.Forms.MessageBox.Show(parent.FindForm(), ex.Message, "Логотип"); }
        });
        loadLogo.Width = 196;
        logoActions.Controls.Add(loadLogo);
        var removeLogo = Button("Удалить логотип", (_, _) => { receiptLogoDraft = ""; ShowLogo(); });
        removeLogo.Width = 196;
        logoActions.Controls.Add(removeLogo);
        branding.Controls.Add(new System.Windows.Forms.Label { Text = "Рекламный текст внизу чека", AutoSize = true, Margin = new(4, 12, 4, 4) });
        var advertisingBox = Theme.Input(receiptAdvertising, 400);
        advertisingBox.Height = 130;
        branding.Controls.Add(advertisingBox);

        // Fits two columns when there is room. Example: a 1000 px viewport leaves 1000 - 40 - 24 =
        // 936, so each column is (936 - 24) / 2 = 456 and the logo buttons (456 - 24) / 2 = 216; a
        // 500 px viewport leaves 436, below 600, so one column of 436.
        void Resize()
        {
            const int gap = 24;
            var viewportWidth = parent.Parent == null ? 850 : parent.Parent.ClientSize.Width;
            var available = Math.Max(280, viewportWidth - parent.Padding.Horizontal - gap);
            var each = available >= 600 ? (available - 2 * (gap / 2)) / 2 : available;
            connection.Margin = new(0, 0, gap, 12);
            branding.Margin = System.Windows.Forms.Padding.Empty;
            foreach (System.Windows.Forms.Control control in connection.Controls)
                if (control is not System.Windows.Forms.Label) control.Width = each;
            logoPreview.Width = each;
            logoActions.Width = each;
            advertisingBox.Width = each;
            loadLogo.Width = removeLogo.Width = (each - gap) / 2;
        }
        // The panel's width follows its container, so layout is recomputed when the container
        // resizes and again once the handle exists.
        if (parent.Parent != null) parent.Parent.Resize += (_, _) => Resize();
        parent.HandleCreated += (_, _) => Resize();
        Resize();
    }

    /// <summary>
    /// The mode goes to the server first; config changes only if that call succeeds, and then the
    /// local settings are saved with it.
    /// </summary>
    public async Task SaveRemoteSettings()
    {
        var value = mode.SelectedIndex == 1 ? "TRADE" : "WEBKASSA";
        await api.Call("print/receipt-mode", new { mode = value }, "POST");
        config.ReceiptMode = value;
        SaveSettings();
    }

    /// <summary>
    /// Also stores the logo draft and advertising text; a width index of 1 or -1 both store 80 mm.
    /// </summary>
    public void SaveSettings()
    {
        config.ReceiptLogoPng = receiptLogoDraft;
        config.ReceiptAdvertising = receiptAdvertising.Text;
        config.ReceiptPrinter = printer.SelectedItem?.ToString() ?? "";
        config.ReceiptWidth = width.SelectedIndex == 0 ? 58 : 80;
        Store.Save("settings.json", config);
    }

    /// <summary>
    /// Forgets the bound cashbox together with the printer and width, resets the width to 80 mm and
    /// saves at once.
    /// </summary>
    private void ClearSelection()
    {
        selected = 0;
        config.CashboxId = 0;
        boxes.SelectedIndex = -1;
        printer.SelectedIndex = -1;
        width.SelectedIndex = 1;
        config.ReceiptPrinter = "";
        config.ReceiptWidth = 80;
        Store.Save("settings.json", config);
    }

    /// <summary>
    /// Builds the receipts tab: a history list under a filter row, with an action row for
    /// duplicate, return, retry and backup.
    /// </summary>
    public System.Windows.Forms.TabPage Page()
    {
        var page = new System.Windows.Forms.TabPage("Чеки ККМ") { Padding = new(20), UseVisualStyleBackColor = false, BackColor = System.Drawing.Color.White };
        history.Columns.Clear();
        history.Columns.Add("Дата", 155);
        history.Columns.Add("Вид / касса", 145);
        history.Columns.Add("Чек", 145);
        history.Columns.Add("Сумма", 110);
        history.Columns.Add("Операция", 110);
        history.Columns.Add("Состояние", 250);
        // Scales the designed widths from 96 DPI to the current DPI; the first five add up to 500
        // at 96 DPI, so the state column takes the rest, with a floor of 174, e.g. a 900 px list
        // gives 898 - 500 = 398.
        history.Resize += (_, _) =>
        {
            var dpi = history.DeviceDpi;
            var reserved = history.ClientSize.Width - 2;
            int[] fixedWidths = [118 * dpi / 96, 126 * dpi / 96, 70 * dpi / 96, 90 * dpi / 96, 96 * dpi / 96, Math.Max(174 * dpi / 96, reserved - 500 * dpi / 96)];
            for (var i = 0; i < fixedWidths.Length; i++) history.Columns[i].Width = fixedWidths[i];
        };
        // Filter captions are narrow, 28 px, except the wider amount caption.
        System.Windows.Forms.Label Caption(string text) => new()
        {
            Text = text,
            AutoSize = false,
            Width = text == "Сумма" ? 60 : 28,
            Height = 42,
            TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
            Margin = new(4, 6, 0, 6)
        };
        // The Fill-docked list is added before the top panel; WinForms docks later-added controls
        // first, so the list takes the space under the filter and action rows.
        page.Controls.Add(history);
        var bottom = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 128 };
        var filter = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 60, WrapContents = false };
        filter.Controls.AddRange([
            Caption("С"), FilterInput(from, 144), Caption("По"), FilterInput(to, 144), Caption("Сумма"), FilterInput(amount, 132),
            Button("Найти", (_, _) => ShowHistory())
        ]);
        var actions = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 60, WrapContents = false };
        actions.Controls.Add(Button("Дубликат", (_, _) =>
        {
            try
            {
                // Reprints the stored print lines flagged as a duplicate; Lines exist only after
                // fiscalization or trade numbering, so a queued receipt is refused.
                var receipt = Current();
                if (receipt?.Lines == null) throw new Exception("Печатная форма ещё не получена");
                ReceiptPrinter.Send(config.ReceiptPrinter, config.ReceiptWidth, receipt.Lines, true, config.ReceiptLogoPng, config.ReceiptAdvertising, true);
                status("Дубликат передан принтеру");
            }
            catch (Exception ex) { ReportError(ex.Message); }
        }));
        actions.Controls.Add(Button("Возврат", async (_, _) => await Return()));
        actions.Controls.Add(Button("Повторить отправку", (_, _) =>
        {
            // Only receipts without a fiscal result can be queued again, which lets Poll pick an
            // ERROR receipt once more, while a fiscalized receipt is never sent twice.
            var receipt = Current();
            if (receipt == null || receipt.Result != null) return;
            receipt.State = "QUEUED";
            receipt.Error = "";
            Save(receipt);
            ShowHistory();
        }));
        actions.Controls.Add(Button("Резервная копия", (_, _) =>
        {
            try
            {
                // Zips the whole account folder, z-reports included, to a temporary name and moves
                // it, so a failed zip leaves no partial file under the chosen name.
                if (!Directory.Exists(Folder)) return;
                using var dialog = new System.Windows.Forms.SaveFileDialog { Filter = "ZIP|*.zip", FileName = "VALDEVEL-ККМ-" + DateTime.Now.ToString("yyyyMMdd-HHmm") + ".zip" };
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                var target = dialog.FileName + ".tmp";
                System.IO.Compression.ZipFile.CreateFromDirectory(Folder, target);
                File.Move(target, dialog.FileName, true);
                status("Резервная копия сохранена");
            }
            catch (Exception ex) { ReportError(ex.Message); }
        }));
        bottom.Controls.Add(Theme.CenterRow(actions, 60, System.Windows.Forms.DockStyle.Bottom));
        bottom.Controls.Add(Theme.CenterRow(filter, 60, System.Windows.Forms.DockStyle.Top));
        page.Controls.Add(bottom);
        Theme.Apply(page);
        ShowHistory();
        return page;
    }

    /// <summary>
    /// Null unless exactly one row is selected.
    /// </summary>
    private FiscalReceipt? Current() => history.SelectedItems.Count == 1 ? history.SelectedItems[0].Tag as FiscalReceipt : null;
    /// <summary>
    /// A missing node or key gives an empty string, so callers test Length instead of null.
    /// </summary>
    private static string Text(JsonNode? node, string key) => node?[key]?.ToString() ?? "";
    /// <summary>
    /// Adds up Payments[].Sum; missing payments or sums count as 0.
    /// </summary>
    private static decimal Total(FiscalReceipt r) => r.Payload["Payments"]?.AsArray().Sum(n => n?["Sum"]?.GetValue<decimal>() ?? 0) ?? 0;

    /// <summary>
    /// Wraps a filter control in the themed input with filter-row margins; it is internal, so other
    /// panels can reuse the same look.
    /// </summary>
    internal static System.Windows.Forms.Control FilterInput(System.Windows.Forms.Control control, int inputWidth)
    {
        var wrapped = Theme.Input(control, inputWidth);
        wrapped.Margin = new(4, 6, 4, 6);
        return wrapped;
    }

    /// <summary>
    /// Rebuilds the list from disk, newest first by Created, and reselects the row that had the
    /// same id before the rebuild.
    /// </summary>
    private void ShowHistory()
    {
        if (disposed) return;
        var id = Current()?.Id ?? "";
        history.BeginUpdate();
        try
        {
            history.Items.Clear();
            // A comma is read as a decimal point, so "3750,5" filters on 3750.5, and text that
            // won't parse means no amount filter; decimal equality ignores trailing zeros, so 3750
            // matches 3750.00.
            decimal? exact = decimal.TryParse(amount.Text.Replace(',', '.'), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
            foreach (var r in Receipts().OrderByDescending(r => r.Created))
            {
                var d = ReceiptDate(r);
                // Both picker dates are inclusive and compared with the calendar day of the fiscal
                // date from ReceiptDate.
                if (d.Date < from.Value.Date || d.Date > to.Value.Date) continue;
                if (exact.HasValue && Total(r) != exact.Value) continue;
                // Queued and fiscalized texts depend on the kind; any other state, ERROR included,
                // shows the stored error text.
                var state = r.State switch
                {
                    "QUEUED" when r.Kind != "TRADE" => "Ожидает Webkassa",
                    "QUEUED" => "Ожидает печати",
                    "FISCALIZED" when r.Kind != "TRADE" => "Чек пробит",
                    "FISCALIZED" => "Готов к печати",
                    "PRINTED" => "Передано принтеру",
                    "PRINT_UNCERTAIN" => "Проверьте печать",
                    _ => r.Error
                };
                history.Items.Add(new System.Windows.Forms.ListViewItem(
                [
                    d.ToString("dd.MM.yyyy HH:mm"),
                    r.Kind == "TRADE" ? "Товарный чек" : r.Number,
                    Text(r.Result, "CheckNumber").Length > 0 ? Text(r.Result, "CheckNumber") : Text(r.Result, "Number"),
                    MoneyText.Format(Total(r)),
                    r.Payload["OperationType"]?.GetValue<int>() == 3 ? "Возврат" : "Продажа",
                    state
                ])
                {
                    Tag = r,
                    ToolTipText = state,
                    Selected = r.Id == id
                });
            }
        }
        finally { history.EndUpdate(); }
    }

    /// <summary>
    /// Reloads the account, mode and cashbox list from the server; Poll calls it every 15 seconds,
    /// and binding, unbinding and manual close call it directly.
    /// </summary>
    private async Task Refresh()
    {
        var data = await api.Call("print/webkassa", null, "GET");
        account = data["accountId"]!.GetValue<int>();
        config.AccountId = account;
        if (!modeLoaded)
        {
            // Any mode value other than TRADE is taken as WEBKASSA.
            config.ReceiptMode = Text(data, "receiptMode") == "TRADE" ? "TRADE" : "WEBKASSA";
            mode.SelectedIndex = config.ReceiptMode == "TRADE" ? 1 : 0;
            modeLoaded = true;
        }
        var items = data["items"]!.AsArray().Select(n => new Choice(
            n!["id"]!.GetValue<int>(), n["number"]!.ToString(), n["available"]!.GetValue<bool>(),
            Text(n, "usedBy"), n["selected"]!.GetValue<bool>())).ToArray();
        var previousConnection = config.CashboxId;
        // The bound cashbox is the one the server flags as selected; if config had one and the
        // server now flags none, the local cashbox, printer and width are cleared.
        selected = items.FirstOrDefault(i => i.Selected)?.Id ?? 0;
        if (previousConnection != 0 && selected == 0) ClearSelection();
        // Any change of binding drops what was known about the shift and makes the next
        // CloseOverdue read it at once.
        if (previousConnection != selected)
        {
            startup = true;
            nextShiftCheck = DateTime.MinValue;
            ShiftState = "Состояние смены ещё не получено";
        }
        config.CashboxId = selected;
        Store.Save("settings.json", config);
        // Keeps the user's current choice in the combo box if it is still listed, otherwise shows
        // the bound cashbox.
        var choice = (boxes.SelectedItem as Choice)?.Id ?? selected;
        boxes.Items.Clear();
        boxes.Items.AddRange(items.Cast<object>().ToArray());
        boxes.SelectedItem = items.FirstOrDefault(i => i.Id == choice);
        lastSettings = DateTime.UtcNow;
    }

    /// <summary>
    /// Every cashbox operation goes through the server route of the bound cashbox, with the paper
    /// width sent along; jobId, attemptShift and manual are passed only by the check and close
    /// callers.
    /// </summary>
    private async Task<JsonNode?> Call(string action, object? args, string? jobId = null, int? attemptShift = null, bool manual = false)
    {
        var data = await api.Call($"print/webkassa/{selected}/call",
            new { action, args, jobId, attemptShift, manual, paperWidth = config.ReceiptWidth }, "POST");
        var errors = data?["Errors"] as JsonArray;
        // Only the first error is raised; a missing code becomes -1, which Poll treats as worth
        // retrying.
        if (errors is { Count: > 0 } && errors[0] is { } first)
            throw new KkmException(first["Code"]?.GetValue<int>() ?? -1, Text(first, "Text"));
        // The data is cloned so callers can store it inside a receipt or another JSON tree, since
        // a JsonNode can have only one parent.
        return data?["Data"]?.DeepClone();
    }

    /// <summary>
    /// Finds the bound cashbox in the service's list by matching UniqueNumber to the number of the
    /// bound choice; a missing Shift gives 0.
    /// </summary>
    private async Task<int> Shift()
    {
        var cashbox = (await Call("cashboxes", new { }))?["List"]?.AsArray().FirstOrDefault(n => Text(n, "UniqueNumber") == boxes.Items.Cast<Choice>().FirstOrDefault(i => i.Id == selected)?.Number);
        if (cashbox == null) throw new Exception("Касса недоступна в Webkassa");
        return cashbox["Shift"]?.GetValue<int>() ?? 0;
    }

    /// <summary>
    /// Fixed UTC+5 offset with no daylight saving; the result has no time zone attached.
    /// </summary>
    public static DateTime KazakhstanNow() => DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(5)).DateTime;

    /// <summary>
    /// Reads the latest shift of the bound cashbox, updates ShiftState and closes the shift when it
    /// is overdue.
    /// </summary>
    private async Task CloseOverdue()
    {
        var local = now();
        // Skips only when all three hold: checked less than 60 seconds ago, before the scheduled
        // 23:59 check, and not flagged by startup.
        if (DateTime.UtcNow - lastShiftPoll < TimeSpan.FromSeconds(60) && local < nextShiftCheck && !startup) return;
        var data = await Call("shifts", new { Skip = 0, Take = 1 });
        var total = data?["Total"]?.GetValue<int>() ?? 0;
        if (total > 1) data = await Call("shifts", new { Skip = total - 1, Take = 1 });
        var shift = data?["Shifts"]?.AsArray().LastOrDefault();
        ShiftState = shift != null && string.IsNullOrWhiteSpace(Text(shift, "CloseDate")) ? "Смена открыта" : "Смена закрыта";
        if (shift != null && string.IsNullOrWhiteSpace(Text(shift, "CloseDate")))
        {
            // An open date that won't parse throws before lastShiftPoll and startup are updated,
            // so the next call tries again.
            if (!DateTime.TryParseExact(Text(shift, "OpenDate"), "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var openedOn)) throw new Exception("Webkassa вернула неизвестную дату смены");
            // Closes a shift opened on an earlier day, e.g. opened 01.10 09:00 and now 02.10
            // 08:00, and any open shift during the 23:59 minute.
            if (openedOn.Date < local.Date || local is { Hour: 23, Minute: 59 })
            {
                // Errors 12 and 13 from the close are ignored, and the check still counts as done.
                try { await CloseAndPrintZ(shift, false); }
                catch (KkmException ex) when (ex.Code is 12 or 13) { }
            }
        }
        lastShiftPoll = DateTime.UtcNow;
        startup = false;
        // Example: at 10:00 the next check is today 23:59; at 23:59:30 today's 23:59 has passed,
        // so it moves to tomorrow 23:59.
        nextShiftCheck = local.Date.AddHours(23).AddMinutes(59);
        if (nextShiftCheck <= local) nextShiftCheck = nextShiftCheck.AddDays(1);
    }

    /// <summary>
    /// Looks up an earlier check attempt by the receipt id; with no recorded attempt shift, nothing
    /// can have been sent, so it returns null without a call.
    /// </summary>
    private async Task<JsonObject?> Recover(FiscalReceipt r)
    {
        if (r.AttemptShift is not { } first) return null;
        // Tries every recorded shift and the one after it, without repeats; e.g. AttemptShifts [4]
        // with AttemptShift 4 gives shifts 4 and 5.
        var shifts = r.AttemptShifts.Append(first).SelectMany(n => new[] { n, n + 1 }).Distinct();
        foreach (var shift in shifts)
        {
            if (shift < 1) continue;
            // Errors 15 and 16 move on to the next shift, and other errors propagate; the first
            // answer without error is returned even when its data is null.
            try { return (await Call("lookup", new { ExternalCheckNumber = r.Id, ShiftNumber = shift }))?.AsObject(); }
            catch (KkmException ex) when (ex.Code is 15 or 16) { }
        }
        return null;
    }

    /// <summary>
    /// Moves one receipt through its remaining stages; each stage checks its own field and saves at
    /// once, so a call that fails part way resumes at the same stage next time.
    /// </summary>
    private async Task Process(FiscalReceipt r)
    {
        if (r.Kind == "TRADE")
        {
            if (r.Result == null)
            {
                // Trade receipts are numbered locally from the id, e.g. an id starting 3f2a9c1e
                // gives Т-3F2A9C1E, with no cashbox service call.
                r.Result = new JsonObject { ["CheckNumber"] = "Т-" + r.Id[..8].ToUpperInvariant(), ["DateTime"] = now().ToString("dd.MM.yyyy HH:mm:ss") };
                r.State = "FISCALIZED";
                r.Error = "";
                Save(r);
            }
            if (r.Lines == null)
            {
                r.Lines = TradeLines(r, config.ReceiptWidth);
                Save(r);
            }
        }
        else
        {
            if (r.Result == null)
            {
                // Before sending a new check, a check from an earlier attempt that may already be
                // registered is looked for first.
                r.Result = await Recover(r);
                if (r.Result == null)
                {
                    // No check is sent during the 23:59 minute, when CloseOverdue closes the
                    // shift; the receipt stays as it is for a later poll.
                    await CloseOverdue();
                    var currentMoment = now();
                    if (currentMoment.Hour == 23 && currentMoment.Minute == 59) return;
                    var number = await Shift();
                    // The server records the attempt shift, and it is saved locally before the
                    // check is sent, so if the check response is lost, Recover knows which shifts
                    // to search on the next pass; VerifyRecovery exercises this case.
                    var attempt = await api.Call("print/webkassa/jobs/" + r.Id + "/attempt", new { shift = number }, "POST");
                    r.AttemptShift = attempt!["shift"]!.GetValue<int>();
                    r.AttemptShifts = attempt["shifts"]!.AsArray().Select(n => n!.GetValue<int>()).ToList();
                    Save(r);
                    // Error 14 leads to another lookup; if nothing is found, error 14 is raised
                    // again, and Poll then keeps the receipt queued instead of marking it ERROR.
                    try { r.Result = (await Call("check", new { }, r.Id, r.AttemptShift))?.AsObject(); }
                    catch (KkmException ex) when (ex.Code == 14)
                    {
                        r.Result = await Recover(r);
                        if (r.Result == null) throw new KkmException(14, "Webkassa уже приняла операцию, но чек пока не найден. Повторное пробитие заблокировано.");
                    }
                }
                // Neither the lookup nor the check gave data; this plain exception skips Poll's
                // KkmException handling, so the receipt state is left as it was.
                if (r.Result == null) throw new Exception("Webkassa не вернула чек");
                ShiftState = "Смена открыта";
                r.State = "FISCALIZED";
                r.Error = "";
                Save(r);
            }
            if (r.Lines == null)
            {
                // A 58 mm width asks for PaperKind 3 and any other width for 0; empty lines throw,
                // and the fiscalized receipt fetches them again on a later poll.
                var data = await Call("format", new { ExternalCheckNumber = r.Id, PaperKind = config.ReceiptWidth == 58 ? 3 : 0 });
                r.Lines = data?["Lines"]?.DeepClone().AsArray();
                if (r.Lines == null || r.Lines.Count == 0) throw new Exception("Печатная форма ещё не получена");
                Save(r);
            }
        }
        // The server is told once that the result is stored, on the route for the receipt's kind;
        // ServerSaved stops a repeat.
        if (!r.ServerSaved)
        {
            await api.Call($"print/{(r.Kind == "TRADE" ? "trade-receipts" : "webkassa")}/jobs/{r.Id}/saved", new { }, "POST");
            r.ServerSaved = true;
            Save(r);
        }
        if (r.State == "FISCALIZED")
        {
            // With no printer chosen, the receipt stays FISCALIZED and is picked again on each
            // poll until a printer is set.
            if (string.IsNullOrWhiteSpace(config.ReceiptPrinter))
            {
                status(r.Kind == "TRADE" ? "Выберите принтер чеков" : "Чек пробит. Выберите принтер чеков");
                return;
            }
            // Marked uncertain and saved before sending, so a crash during printing never leads to
            // an automatic reprint; only a completed send sets PRINTED, and a print error keeps it
            // uncertain with the message, leaving reprints to the Duplicate button.
            r.State = "PRINT_UNCERTAIN";
            Save(r);
            try
            {
                ReceiptPrinter.Send(config.ReceiptPrinter, config.ReceiptWidth, r.Lines, false, config.ReceiptLogoPng,
                    config.ReceiptAdvertising, true);
                r.State = "PRINTED";
                r.Error = "";
            }
            catch (Exception printError) { r.Error = printError.Message; }
            Save(r);
        }
    }

    /// <summary>
    /// One background pass: refresh settings when due, finish pending Z-reports, import new jobs,
    /// then either process one receipt or, when idle, check the shift; every error ends up in
    /// ReportError.
    /// </summary>
    private async Task Poll()
    {
        if (busy || api.Token.Length == 0 || disposed) return;
        busy = true;
        LastError = "";
        try
        {
            // A forced refresh after a 403 gives a large difference here, because lastSettings is
            // then MinValue.
            if ((DateTime.UtcNow - lastSettings).TotalSeconds >= 15) await Refresh();

            // Unfinished Z-reports are fetched and printed before any new receipt is handled.
            if (selected != 0) await RecoverZReports();

            // Jobs already on disk are never overwritten, so local progress such as a result or
            // print state wins over the server copy.
            var tradeQueue = await api.Call("print/trade-receipts/jobs", null, "GET");
            foreach (var n in tradeQueue!["items"]!.AsArray())
            {
                var id = n!["id"]!.ToString();
                if (Load(id) == null) Save(new FiscalReceipt { Id = id, Kind = "TRADE", Payload = n["payload"]!.DeepClone().AsObject() });
            }
            // WEBKASSA jobs bring the attempt shifts the server recorded, so Recover still knows
            // where to search when the receipt is new to this folder.
            var queue = await api.Call("print/webkassa/jobs", null, "GET");
            foreach (var n in queue!["items"]!.AsArray())
            {
                var id = n!["id"]!.ToString();
                if (Load(id) == null)
                    Save(new FiscalReceipt { Id = id, CashboxId = n["cashboxId"]!.GetValue<int>(), Number = Text(n, "number"),
                        Payload = n["payload"]!.DeepClone().AsObject(), AttemptShift = n["attemptShift"]?.GetValue<int>(),
                        AttemptShifts = n["attemptShifts"]?.AsArray().Select(x => x!.GetValue<int>()).ToList() ?? []
                    });
            }
            // Trade receipts are always eligible, and WEBKASSA ones only for the bound cashbox;
            // eligible states are QUEUED and FISCALIZED, plus any receipt with a result the server
            // has not acknowledged.
            var r = Receipts()
                .Where(r => (r.Kind == "TRADE" || selected != 0 && r.CashboxId == selected)
                    && (r.State is "QUEUED" or "FISCALIZED" || r.Result != null && !r.ServerSaved))
                .OrderBy(r => r.Kind == config.ReceiptMode ? 0 : 1).ThenBy(r => r.Created).FirstOrDefault();
            // Receipts of the current mode come first, then the oldest by Created; only one
            // receipt is processed per poll.
            if (r != null)
            {
                try { await Process(r); }
                catch (KkmException ex)
                {
                    r.Error = ex.Message;
                    // A cashbox error marks the receipt ERROR only before fiscalization and only
                    // for codes other than -1, 14, 18 and 505; with those codes it stays in its
                    // state and is retried on later polls.
                    if (r.Result == null && ex.Code is not (-1 or 14 or 18 or 505)) r.State = "ERROR";
                    Save(r);
                    ReportError(ex.Message);
                }
            }
            else if (selected != 0) await CloseOverdue();
            ShowHistory();
        }
        catch (ApiFailure ex)
        {
            ReportError(ex.Message);
            // A 403 from the server clears the local binding and printer and forces a Refresh on
            // the next poll.
            if (ex.Status == 403)
            {
                ClearSelection();
                lastSettings = DateTime.MinValue;
            }
        }
        catch (Exception ex) { ReportError(ex.Message); }
        finally { busy = false; ShowHistory(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Fiscal date from DateTime or RegistratedOn in dd.MM.yyyy HH:mm:ss; otherwise Created read as
    /// UTC plus 5 hours, e.g. 07:00 UTC gives 12:00.
    /// </summary>
    public static DateTime ReceiptDate(FiscalReceipt r)
    {
        var text = Text(r.Result, "DateTime");
        if (text.Length == 0) text = Text(r.Result, "RegistratedOn");
        return DateTime.TryParseExact(text, "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var value) ? value : DateTime.SpecifyKind(r.Created, DateTimeKind.Utc).AddHours(5);
    }

    /// <summary>
    /// Queues a full return of the selected sale after confirmation; the return itself is a new
    /// server job, and the original only records its id.
    /// </summary>
    private async Task Return()
    {
        var r = Current();
        // Ignored while busy, and for receipts without a result or that are not sales, so returns
        // of returns and queued receipts are refused.
        if (busy || r?.Result == null || r.Payload["OperationType"]?.GetValue<int>() != 2) return;
        if (r.ReturnId.Length > 0) { status("Возврат этого чека уже создан"); return; }
        // A WEBKASSA return is refused unless the cashbox that issued the sale is the one bound.
        if (r.Kind != "TRADE" && r.CashboxId != selected) { status("Подключите кассу, на которой пробит чек"); return; }
        if (System.Windows.Forms.MessageBox.Show("Оформить полный возврат на " + MoneyText.Format(Total(r)) + " ₸?", "Возврат чека",
            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question, System.Windows.Forms.MessageBoxDefaultButton.Button2) != System.Windows.Forms.DialogResult.Yes) return;
        try
        {
            if (r.Kind == "TRADE")
            {
                var tradeReturn = await api.Call($"print/trade-receipts/jobs/{r.Id}/return", new { payload = r.Payload }, "POST");
                r.ReturnId = tradeReturn!["id"]!.ToString();
                Save(r);
                status("Возврат товарного чека добавлен в очередь");
                ShowHistory();
                return;
            }
            // Builds the basis of the return from the original result, e.g. "01.10.2026 12:34:56"
            // is sent as "2026-10-01 12:34:56", with the number falling back from CheckNumber to
            // Number.
            var first = r.Result!;
            var dateText = Text(first, "DateTime");
            if (dateText.Length == 0) dateText = Text(first, "RegistratedOn");
            if (!DateTime.TryParseExact(dateText, "dd.MM.yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var issued)) throw new Exception("В чеке нет корректной даты операции");
            var date = issued.ToString("yyyy-MM-dd HH:mm:ss");
            var total = Total(r);
            var number = Text(first, "CheckNumber").Length > 0 ? Text(first, "CheckNumber") : Text(first, "Number");
            // The registration number and offline flag are each read from one of two possible
            // result shapes; a missing offline flag counts as false.
            var cashbox = Text(first["Cashbox"], "RegistrationNumber").Length > 0 ? Text(first["Cashbox"], "RegistrationNumber") : Text(first, "CashboxRegistrationNumber");
            var offline = first["OfflineMode"]?.GetValue<bool>() ?? first["IsOffline"]?.GetValue<bool>() ?? false;
            var webkassaReturn = await api.Call($"print/webkassa/jobs/{r.Id}/return",
                new { payload = r.Payload, basis = new { DateTime = date, Total = total, CheckNumber = number, RegistrationNumber = cashbox, IsOffline = offline } }, "POST");
            // Storing the new job id makes later return attempts on this receipt stop at the
            // ReturnId check.
            r.ReturnId = webkassaReturn!["id"]!.ToString();
            Save(r);
            status("Возврат добавлен в очередь");
            ShowHistory();
        }
        catch (Exception ex) { ReportError(ex.Message); }
    }

    /// <summary>
    /// Self-check of lost-response recovery: one receipt whose check answer is lost must later be
    /// found by lookup, saved and acknowledged with exactly one check sent; trade receipts must be
    /// stored and acknowledged without cashbox calls.
    /// </summary>
    public static async Task VerifyRecovery()
    {
        using var handler = new RecoveryHandler();
        using var api = new Api(handler);
        using var worker = new Kkm(api, new Config(), _ => { })
        {
            // With lastShiftPoll now, nextShiftCheck at MaxValue and startup false, CloseOverdue
            // returns at once, so the fake handler needs no shift actions.
            now = () => new DateTime(2026, 10, 2, 12, 0, 0),
            account = 999999,
            selected = 1,
            startup = false,
            nextShiftCheck = DateTime.MaxValue,
            lastShiftPoll = DateTime.UtcNow
        };
        worker.boxes.Items.Add(new Choice(1, "TEST", true, "", true));
        var receipt = new FiscalReceipt
        {
            Id = Guid.NewGuid().ToString(),
            CashboxId = 1,
            Payload = JsonNode.Parse("{\"OperationType\":2,\"Payments\":[{\"Sum\":333}]}")!.AsObject()
        };
        worker.Save(receipt);
        // The fake check counts the attempt and throws after the attempt shift is saved; the test
        // expects Api to report this as ApiFailure with status 503.
        try { await worker.Process(receipt); throw new Exception("Expected lost response"); }
        catch (ApiFailure ex) when (ex.Status == 503) { }
        var recovered = worker.Load(receipt.Id)!;
        // Reloading from disk proves attempt shift 4 was persisted before the failed check.
        if (recovered.AttemptShift != 4 || recovered.Result != null) throw new Exception("Attempt was not durable");
        // The second pass must find the check through lookup in shift 4, fetch its lines and
        // acknowledge it, while Checks stays 1.
        await worker.Process(recovered);
        if (handler.Checks != 1 || !recovered.ServerSaved || recovered.Lines == null || recovered.State != "FISCALIZED") throw new Exception("Recovery must find, save and acknowledge without fiscalizing twice");
        if (ReceiptDate(recovered) != new DateTime(2026, 10, 1, 12, 34, 56)) throw new Exception("Fiscal date lost");
        // A receipt marked PRINT_UNCERTAIN must pass through Process with no print and no new
        // check.
        recovered.State = "PRINT_UNCERTAIN";
        worker.Save(recovered);
        await worker.Process(recovered);
        if (recovered.State != "PRINT_UNCERTAIN" || handler.Checks != 1) throw new Exception("Uncertain printing repeated");

        var trade = new FiscalReceipt
        {
            Kind = "TRADE",
            Id = Guid.NewGuid().ToString(),
            Payload = JsonNode.Parse("{\"Seller\":\"Магазин\",\"OperationType\":2,\"Positions\":[{\"PositionName\":\"Кофе\",\"Count\":2,\"Price\":1250.5}],\"Payments\":[{\"PaymentType\":1,\"Sum\":2501}]}")!.AsObject()
        };
        trade.Payload["Buyer"] = "ТОО VALDEVEL Market";
        // RemoteCalls counts only cashbox actions, so an unchanged count proves the trade path
        // made none.
        var before = handler.RemoteCalls;
        await worker.Process(trade);
        if (handler.RemoteCalls != before || !trade.ServerSaved || trade.Result == null || trade.Lines == null) throw new Exception("Trade receipt must be durable without Webkassa calls");
        // Both paper widths must show the formatted total, the non-fiscal label and the buyer,
        // with no line longer than 28 or 40 characters.
        foreach (var paper in new[] { 58, 80 })
        {
            var rendered = TradeLines(trade, paper);
            if (!rendered.Any(n => Text(n, "Value").Contains("2 501")) ||
                !rendered.Any(n => Text(n, "Value").Contains("Нефискальный")) ||
                !rendered.Any(n => Text(n, "Value").Contains("Покупатель:"))) throw new Exception("Trade format missing total/type");
            if (rendered.Any(n => Text(n, "Value").Length > (paper == 58 ? 28 : 40))) throw new Exception("Trade format overflow");
        }
    }

    /// <summary>
    /// Fake server for VerifyRecovery: attempt and saved routes answer directly; every other
    /// request counts as a cashbox action and is answered by its action name.
    /// </summary>
    private sealed class RecoveryHandler : HttpMessageHandler
    {
        public int Checks, RemoteCalls;
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content == null ? new JsonObject() : JsonNode.Parse(await request.Content.ReadAsStringAsync(cancellationToken))!.AsObject();
            var path = request.RequestUri!.AbsolutePath;
            object data;
            if (path.EndsWith("/attempt")) data = new { shift = 4, shifts = new[] { 4 } };
            else if (path.EndsWith("/saved")) data = new { ok = true };
            else
            {
                RemoteCalls++;
                data = body["action"]!.ToString() switch
                {
                    "cashboxes" => new { Data = new { List = new[] { new { UniqueNumber = "TEST", Shift = 4 } } } },
                    "lookup" => new { Data = new { Number = "F-123", RegistratedOn = "01.10.2026 12:34:56", Total = 333 } },
                    "format" => new { Data = new { Lines = new[] { new { Order = 0, Type = 0, Value = "TEST", Style = 0 } } } },
                    "check" => throw Lost(),
                    var action => throw new Exception("Unexpected mock action: " + action)
                };
            }
            return new(System.Net.HttpStatusCode.OK) { Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(data)) };
        }
        /// <summary>
        /// Counts check attempts; the switch throws what this returns, imitating a check that went
        /// through while its answer was lost.
        /// </summary>
        private Exception Lost()
        {
            Checks++;
            return new HttpRequestException("Response lost after fiscalization");
        }
    }

    /// <summary>
    /// Fake server for VerifyManualClose: close fails while FailClose is set, yet shifts report a
    /// close date once any close was tried, as if the shift had closed remotely.
    /// </summary>
    private sealed class ShiftHandler : HttpMessageHandler
    {
        public int Closes;
        public int Number = 1;
        public bool FailClose = true;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var path = request.RequestUri!.AbsolutePath;
            object data;
            if (path.EndsWith("/webkassa")) data = new { accountId = 99799, receiptMode = "WEBKASSA", items = new[] { new { id = 1, number = "TEST", available = true, usedBy = "", selected = true } } };
            else if (path.EndsWith("/jobs")) data = new { items = Array.Empty<object>() };
            else switch (JsonNode.Parse(await request.Content!.ReadAsStringAsync(cancellationToken))!["action"]!.ToString())
                {
                    case "close":
                        Closes++;
                        if (FailClose) throw new HttpRequestException("Ответ потерян после закрытия");
                        data = new { Data = new { ShiftNumber = Number, ReportNumber = Number, CloseOn = "03.10.2026 10:00:00" } };
                        break;
                    case "zreport":
                        data = new { Data = new { ShiftNumber = Number, ReportNumber = Number, CloseOn = "03.10.2026 10:00:00" } };
                        break;
                    case "shifts":
                        data = new { Data = new { Total = 1, Shifts = new[] { new { ShiftNumber = Number, OpenDate = "03.10.2026 09:00:00", CloseDate = Closes > 0 ? "03.10.2026 10:00:00" : "" } } } };
                        break;
                    default:
                        throw new Exception("Unexpected shift action");
                }
            return new(System.Net.HttpStatusCode.OK) { Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(data)) };
        }
    }

    /// <summary>
    /// Self-check of shift closing: a lost close answer must be recovered into one printed
    /// Z-report, an uncertain Z print must not repeat on its own, a pending receipt must block
    /// manual close, and an automatic close must print.
    /// </summary>
    public static async Task VerifyManualClose()
    {
        using var handler = new ShiftHandler();
        using var api = new Api(handler);
        using var worker = new Kkm(api, new Config(), _ => { }) { account = 99799, selected = 1 };
        worker.config.CashboxId = 1;
        worker.ShiftState = "Смена открыта";
        worker.mode.Items.AddRange(["Webkassa", "Товарный чек"]);
        var printed = 0;
        worker.reportPrinter = (_, _) => printed++;
        try { await worker.CloseShiftManually(); throw new Exception("Expected lost close response"); }
        catch (ApiFailure ex) when (ex.Status == 503) { }
        // After the lost answer, an error must be reported and the close button disabled.
        if (handler.Closes != 1 || worker.LastError!.Length == 0 || worker.CanCloseShift) throw new Exception("Uncertain close must disable button");
        // Recovery fetches the Z-report through zreport and prints it; CloseOverdue runs because
        // the failed close set startup, and reads the shift as closed.
        await worker.RecoverZReports();
        await worker.CloseOverdue();
        if (handler.Closes != 1 || printed != 1 || worker.ShiftState != "Смена закрыта" || worker.CanCloseShift) throw new Exception("Close recovery failed");
        await worker.RecoverZReports();
        if (printed != 1) throw new Exception("Report printed twice");
        // A failing printer leaves the report PRINT_UNCERTAIN, and RecoverZReports must not retry
        // it; only an explicit reprint may print again.
        worker.reportPrinter = (_, _) => throw new IOException("Printer failure");
        await worker.PrintLastZReport();
        await worker.RecoverZReports();
        if (worker.LatestZ()?.State != "PRINT_UNCERTAIN" || handler.Closes != 1) throw new Exception("Uncertain report print repeated");
        worker.reportPrinter = (_, _) => printed++;
        await worker.PrintLastZReport();
        if (printed != 2 || worker.LatestZ()?.State != "PRINTED") throw new Exception("Explicit report reprint failed");
        worker.ShiftState = "Смена открыта";
        // A local receipt without a result for cashbox 1 must stop the manual close before close
        // is called.
        var pending = new FiscalReceipt { Id = Guid.NewGuid().ToString(), CashboxId = 1 };
        worker.Save(pending);
        bool refused = false;
        try { await worker.CloseShiftManually(); }
        catch (Exception ex) { refused = ex.Message.Contains("ожидающие чеки"); }
        if (!refused || handler.Closes != 1) throw new Exception("Pending receipt did not block close");
        File.Delete(Path.Combine(worker.Folder, pending.Id + ".json"));
        handler.FailClose = false;
        handler.Number = 2;
        // An automatic close of shift 2 must call close once more and print its report.
        await worker.CloseAndPrintZ(new JsonObject { ["ShiftNumber"] = 2 }, false);
        if (handler.Closes != 2 || printed != 3) throw new Exception("Automatic close did not print report");
    }

    /// <summary>
    /// Z-reports are kept per account in a subfolder that Receipts skips.
    /// </summary>
    private string ZFolder => Path.Combine(Folder, "z-reports");
    /// <summary>
    /// One file per cashbox and shift, e.g. cashbox 1 shift 4 is "1-4.json", so a repeated close of
    /// the same shift finds its existing record.
    /// </summary>
    private string ZFile(int box, int shift) => Path.Combine(ZFolder, $"{box}-{shift}.json");
    /// <summary>
    /// Writes with the same temp-file, flush and replace pattern as Save, so a crash leaves a
    /// complete file.
    /// </summary>
    private void SaveZ(ZReportRecord report)
    {
        Directory.CreateDirectory(ZFolder);
        var path = ZFile(report.CashboxId, report.Shift);
        using (var stream = new FileStream(path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            stream.Write(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(report, Store.Json));
            stream.Flush(true);
        }
        File.Move(path + ".tmp", path, true);
    }
    /// <summary>
    /// Yields only reports of the bound cashbox and skips unreadable files; like Receipts, it
    /// rereads the folder on every enumeration.
    /// </summary>
    private IEnumerable<ZReportRecord> Reports()
    {
        if (!Directory.Exists(ZFolder)) yield break;
        foreach (var file in Directory.EnumerateFiles(ZFolder, "*.json"))
        {
            ZReportRecord? report;
            try { report = System.Text.Json.JsonSerializer.Deserialize<ZReportRecord>(File.ReadAllText(file), Store.Json); }
            catch { continue; }
            if (report != null && report.CashboxId == selected) yield return report;
        }
    }
    /// <summary>
    /// Highest shift number among the reports whose data has been received.
    /// </summary>
    private ZReportRecord? LatestZ() => Reports().OrderByDescending(r => r.Shift).FirstOrDefault(r => r.Data != null);
    public bool CanPrintZReport => !busy && selected != 0 && LatestZ() != null;
    /// <summary>
    /// True when the latest report was already printed, or may have been, so the UI can ask before
    /// printing it again.
    /// </summary>
    public bool ZReportNeedsConfirmation => LatestZ()?.State is "PRINTED" or "PRINT_UNCERTAIN";
    /// <summary>
    /// First report not yet printed, in folder enumeration order: its error, or a waiting or
    /// pending-print text; empty when every report is printed.
    /// </summary>
    public string ZReportAttention
    {
        get
        {
            var report = Reports().FirstOrDefault(r => r.State != "PRINTED");
            return report == null ? "" : report.Error.Length > 0 ? report.Error : report.State == "WAITING" ? "Ожидается Z-отчёт" : "Z-отчёт ожидает печати";
        }
    }

    /// <summary>
    /// Closes the given shift once and prints its Z-report; a record already holding data means the
    /// shift was closed before, so only printing is tried again.
    /// </summary>
    private async Task CloseAndPrintZ(JsonNode shift, bool manual)
    {
        var number = shift["ShiftNumber"]?.GetValue<int>() ?? 0;
        if (number < 1) throw new Exception("Не получен номер смены");
        var report = Reports().FirstOrDefault(r => r.Shift == number) ?? new ZReportRecord { CashboxId = selected, Shift = number };
        if (report.Data != null)
        {
            ShiftState = "Смена закрыта";
            TryPrintZ(report);
            return;
        }
        // The record is saved without data before the close is sent, so if the answer is lost,
        // RecoverZReports later asks for that shift's report.
        SaveZ(report);
        try
        {
            var data = await Call("close", new { }, manual: manual);
            ShiftState = "Смена закрыта";
            // A reply with ReportNumber is treated as the full report and printed straight away;
            // any other reply falls back to fetching it with zreport.
            if (data is JsonObject obj && obj["ReportNumber"] != null) { report.Data = obj.DeepClone().AsObject(); report.State = "READY"; report.Error = ""; SaveZ(report); TryPrintZ(report); return; }
            await RecoverZReports();
        }
        catch
        {
            // Any failure, including one from recovery, marks the shift for checking and makes the
            // next CloseOverdue read it at once.
            ShiftState = "Проверка состояния смены";
            startup = true;
            throw;
        }
    }

    /// <summary>
    /// Prints a report with data once; with duplicate set, even a printed or uncertain report is
    /// printed again, as a duplicate.
    /// </summary>
    private void TryPrintZ(ZReportRecord report, bool duplicate = false)
    {
        if (report.Data == null || report.State is "PRINTED" or "PRINT_UNCERTAIN" && !duplicate) return;
        // Without a printer, the error is saved and the state is left as it was, so a READY report
        // is tried again by the next RecoverZReports.
        if (reportPrinter == null && string.IsNullOrWhiteSpace(config.ReceiptPrinter)) { report.Error = "Выберите принтер для Z-отчёта"; SaveZ(report); return; }
        // Marked uncertain and saved before sending, so an interrupted print is never repeated
        // automatically.
        report.State = "PRINT_UNCERTAIN";
        report.Error = "Проверьте печать Z-отчёта";
        SaveZ(report);
        try
        {
            var lines = ZLines(report.Data);
            if (reportPrinter != null) reportPrinter(lines, duplicate);
            else ReceiptPrinter.Send(config.ReceiptPrinter, config.ReceiptWidth, lines, duplicate, "", "", false);
            report.State = "PRINTED";
            report.Error = "";
        }
        catch (Exception ex) { report.Error = "Z-отчёт: " + ex.Message; }
        SaveZ(report);
    }
    /// <summary>
    /// Fetches data for every report still missing it, then prints every READY one; Poll calls this
    /// on each pass while a cashbox is bound.
    /// </summary>
    public async Task RecoverZReports()
    {
        foreach (var report in Reports().Where(r => r.Data == null).ToList())
        {
            try
            {
                // A reply that is not an object skips the report without saving, and cashbox
                // errors are stored on the report; other exceptions propagate.
                if (await Call("zreport", new { ShiftNumber = report.Shift }) is not JsonObject data) continue;
                report.Data = data;
                report.State = "READY";
                report.Error = "";
            }
            catch (KkmException ex) { report.Error = ex.Message; }
            SaveZ(report);
        }
        foreach (var report in Reports().Where(r => r.State == "READY").ToList()) TryPrintZ(report);
    }

    /// <summary>
    /// Reprints the latest report on operator request as a duplicate; it works synchronously and
    /// returns a completed task.
    /// </summary>
    public Task PrintLastZReport()
    {
        if (!CanPrintZReport) return Task.CompletedTask;
        busy = true;
        try
        {
            var report = LatestZ()!;
            TryPrintZ(report, true);
        }
        finally { busy = false; Changed?.Invoke(); }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Turns Z-report data into numbered print lines: a Style of 1 marks bold, and each Order is
    /// the line's position in the list.
    /// </summary>
    internal static JsonArray ZLines(JsonObject data)
    {
        var lines = new JsonArray();
        void Add(string text, bool bold = false) =>
            lines.Add(new JsonObject { ["Order"] = lines.Count, ["Type"] = 0, ["Value"] = text, ["Style"] = bold ? 1 : 0 });
        // Unparsable values print as a dash; whole numbers use MoneyText, and fractions use up to
        // two decimals, e.g. 12.5 gives 12.5 and 1250.567 gives 1250.57.
        string Number(JsonNode? n, string key)
        {
            if (!decimal.TryParse(Text(n, key), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var value)) return "—";
            return value == decimal.Truncate(value) ? MoneyText.Format(value) : value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Optional field: the line is left out when the field is empty.
        void Line(string caption, string key)
        {
            if (Text(data, key).Length > 0) Add(caption + ": " + Text(data, key));
        }
        Add(Text(data, "TaxPayerName"), true);
        Line("БСН/БИН", "TaxPayerIN");
        Add("Z-ЕСЕП / Z-ОТЧЁТ", true);
        Line("Есеп / Отчёт №", "ReportNumber");
        Line("Ауысым / Смена №", "ShiftNumber");
        Line("ЗНК", "CashboxSN");
        Line("РНМ", "CashboxRN");
        Line("ИНК", "CashboxIN");
        Line("Ашылды / Открыта", "StartOn");
        Line("Жабылды / Закрыта", "CloseOn");
        Line("Кассир", "CashierName");
        Line("Код кассира", "CashierCode");
        // The VAT block is printed only when TaxPayerVAT is true.
        if (data["TaxPayerVAT"]?.GetValue<bool>() == true)
        {
            Add("ҚҚС / НДС");
            Line("Серия", "TaxPayerVATSeria");
            Line("Номер", "TaxPayerVATNumber");
        }
        // Each operation section is printed only when the data holds it as an object.
        foreach (var (key, caption) in new (string key, string caption)[]
        {
            ("Sell", "САТУ / ПРОДАЖА"), ("ReturnSell", "САТУДЫ ҚАЙТАРУ / ВОЗВРАТ ПРОДАЖИ"),
            ("Buy", "САТЫП АЛУ / ПОКУПКА"), ("ReturnBuy", "ВОЗВРАТ ПОКУПКИ")
        })
        {
            if (data[key] is not JsonObject section) continue;
            Add(caption, true);
            Add("Саны / Количество: " + Text(section, "Count"));
            if (section["PaymentsByTypesApiModel"] is JsonArray payments)
                foreach (var payment in payments)
                {
                    var type = Text(payment, "Type");
                    // Payment types 0, 1 and 4 have names; any other type prints its raw code.
                    var method = type switch { "0" => "Қолма-қол / Наличные", "1" => "Карта", "4" => "Мобильный платёж", _ => "Төлем / Оплата " + type };
                    Add(method + ": " + Number(payment, "Sum"));
                }
            // These five totals are always printed, with a dash for any that are missing.
            foreach (var (field, label) in new (string field, string label)[]
            {
                ("Taken", "Алынды / Получено"), ("Change", "Қайтарым / Сдача"),
                ("Discount", "Жеңілдік / Скидка"), ("Markup", "Үстеме / Наценка"),
                ("VAT", "ҚҚС / НДС")
            }) Add(label + ": " + Number(section, field));
        }
        Add("Енгізу / Внесено: " + Number(data, "PutMoneySum"));
        Add("Алу / Изъято: " + Number(data, "TakeMoneySum"));
        Add("Кассада / В кассе: " + Number(data, "SumInCashbox"), true);
        Line("Құжаттар / Документы", "DocumentCount");
        // Non-resettable totals at the start and end of the shift, each printed only when present.
        foreach (var (key, caption) in new (string key, string caption)[]
        {
            ("StartNonNullable", "Необнуляемые суммы на начало"), ("EndNonNullable", "Необнуляемые суммы на конец")
        })
        {
            if (data[key] is not JsonObject section) continue;
            Add(caption, true);
            foreach (var (field, label) in new (string field, string label)[]
            { ("Sell", "Сату / Продажи"), ("Buy", "Покупки"), ("ReturnSell", "Возврат продаж"), ("ReturnBuy", "Возврат покупок") })
                Add(label + ": " + Number(section, field));
        }
        if (data["OfflineMode"]?.GetValue<bool>() == true) Add("Автономный режим");
        Line("Бақылау сомасы / Контрольная сумма", "ControlSum");
        // Service details are printed as three plain lines when the Ofd object is present.
        if (data["Ofd"] is JsonObject ofd) { Add(Text(ofd, "NameKz")); Add(Text(ofd, "Name")); Add(Text(ofd, "Host")); }
        return lines;
    }

    /// <summary>
    /// Lays out a non-fiscal trade receipt as print lines: 28 characters per line on 58 mm paper
    /// and 40 on any other width.
    /// </summary>
    public static JsonArray TradeLines(FiscalReceipt receipt, int paperWidth)
    {
        var lines = new JsonArray();
        var chars = paperWidth == 58 ? 28 : 40;
        // Splits text on line breaks and cuts long parts into chunks; a blank part becomes a
        // single space, e.g. a 45 character name at width 40 gives lines of 40 and 5.
        void Add(string text, bool bold = false)
        {
            foreach (var part in text.Replace("\r", "").Split('\n'))
            {
                if (part.Length == 0) { lines.Add(new JsonObject { ["Order"] = lines.Count, ["Type"] = 0, ["Value"] = " ", ["Style"] = 0 }); continue; }
                for (var i = 0; i < part.Length; i += chars)
                    lines.Add(new JsonObject { ["Order"] = lines.Count, ["Type"] = 0, ["Value"] = part.Substring(i, Math.Min(chars, part.Length - i)), ["Style"] = bold ? 1 : 0 });
            }
        }
        Add(Text(receipt.Payload, "Seller"), true);
        Add("ТАУАРЛЫҚ ЧЕК / ТОВАРНЫЙ ЧЕК", true);
        Add("Нефискальный чек");
        Add(Text(receipt.Result, "CheckNumber"));
        Add(Text(receipt.Result, "DateTime"));
        if (receipt.Payload["OperationType"]?.GetValue<int>() == 3) Add("ВОЗВРАТ", true);
        if (Text(receipt.Payload, "Buyer").Length > 0) Add("Покупатель: " + Text(receipt.Payload, "Buyer"));
        Add(new string('-', chars));
        // Positions, Count and Price must be present, or this throws; each item gets its name line
        // and an amount line.
        foreach (var item in receipt.Payload["Positions"]!.AsArray())
        {
            Add(Text(item, "PositionName"));
            var count = item!["Count"]!.GetValue<decimal>();
            var price = item["Price"]!.GetValue<decimal>();
            // Example: Count 2 and Price 1250.5 print as 2 × 1250.5 = 2501, with both amounts
            // formatted by MoneyText.
            Add($"{count:0.###} × {MoneyText.Format(price)} = {MoneyText.Format(count * price)}");
        }
        Add(new string('-', chars));
        Add("ИТОГО: " + MoneyText.Format(Total(receipt)) + " ₸", true);
        // Only the first payment decides the label: type 1 prints as card, and anything else, or
        // no payment, as cash.
        Add(receipt.Payload["Payments"]?[0]?["PaymentType"]?.GetValue<int>() == 1 ? "Картой" : "Наличными");
        return lines;
    }
    /// <summary>
    /// Timer handler; Poll catches its own errors and returns at once while busy, so overlapping
    /// ticks do no work.
    /// </summary>
    private async void Tick(object? s, EventArgs e) => await Poll();
}
