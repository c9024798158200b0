/*
 * Runs the shop's desktop print station: a Windows Forms window with a home dashboard, a print
 * queue, a cash-register page, settings and help, plus a tray icon that keeps the app alive when
 * the window is closed. A 4-second timer drives Poll, which reconnects if needed, uploads stored
 * print results, claims one job from the server, prints it locally and refreshes the queue and
 * statistics. Print outcomes are written to pending-results.json before and after each print, so a
 * crash never loses track of a job. Most actions end in RefreshHome, which redraws the dashboard
 * from the shared fields: connection state, error texts, print counts and the Kkm summary.
 */
using System.Drawing.Printing;
using Microsoft.Win32;
namespace Valdevel.Print;
public sealed class MainForm : Form {
 /// <summary>
 /// busy stops overlapping Poll runs and blocks manual retries during one, exiting lets the tray
 /// menu really close the form, and connected decides whether Poll first reopens the workspace.
 /// </summary>
 private bool versionBusy, busy, exiting, connected;
 /// <summary>
 /// Counts in the order label, price tag, promo tag; null means unknown, and the dashboard then
 /// shows a dash.
 /// </summary>
 private int[]? printCounts;
 /// <summary>
 /// statisticsGeneration is bumped by every statistics request so that an older, slower response
 /// can be recognised and dropped.
 /// </summary>
 private int printPending, printAttention, statisticsGeneration;
 private Kkm? kkm;
 private readonly Label homeStatus = new(){AutoSize=true}, homeErrors = new(){AutoSize=true}, homeVersion = new(){AutoSize=true}, homeTitle = new(){AutoSize=true,Font=new("Segoe UI",23,FontStyle.Bold)};
 /// <summary>
 /// Slots 0–2 hold receipt metrics (sales, sales amount, returns) and slots 3–5 hold print counts;
 /// MetricGrid places them by this offset.
 /// </summary>
 private readonly Label[] metrics = Enumerable.Range(0, 6).Select(_ => new Label{Text="—",AutoSize=true,Font=new("Segoe UI",24,FontStyle.Bold)}).ToArray();
 private readonly ComboBox homePeriod = new(){DropDownStyle=ComboBoxStyle.DropDownList}, homeKind = new(){DropDownStyle=ComboBoxStyle.DropDownList};
 private readonly Button closeShift = new(){Text="Закрыть смену"}, printZ = new(){Text="Печать Z-отчёта"}, checkVersion = new(){Text="Проверить обновления"};
 private readonly LinkLabel downloadUpdate = new(){Text="Скачать обновление",AutoSize=true};
 private string exchangeError = "", statisticsError = "", versionMessage = "";
 private DateTime lastVersionCheck = DateTime.MinValue;
 /// <summary>
 /// Maps the period list to a day count: index 1 gives 7, index 2 gives 30, and anything else,
 /// including no selection, gives 1.
 /// </summary>
 private int Days => homePeriod.SelectedIndex == 1 ? 7 : homePeriod.SelectedIndex == 2 ? 30 : 1;
 public static string CurrentVersion { get { var v = typeof(MainForm).Assembly.GetName().Version!; return $"{v.Major}.{v.Minor}.{v.Build}"; } }
 /// <summary>
 /// Returns false if either string does not parse. A missing build part (-1) is treated as 0 and
 /// the revision is ignored, so "1.4" against "1.4.0" gives false, while "1.5.2" against "1.4.9"
 /// gives true.
 /// </summary>
 public static bool IsNewer(string available, string current) { if (!Version.TryParse(available, out var a) || !Version.TryParse(current, out var c)) return false; return new Version(a.Major, a.Minor, Math.Max(0, a.Build)) > new Version(c.Major, c.Minor, Math.Max(0, c.Build)); }
 /// <summary>
 /// Appends the path to a fixed site address and opens it in the default browser through shell
 /// execution.
 /// </summary>
 private static void Website(string path) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://portal.example" + path){UseShellExecute = true});
 private static LinkLabel Link(string text, Action action) { var l = new LinkLabel{Text=text,AutoSize=true,LinkColor=Theme.Blue,ActiveLinkColor=Theme.Accent,Margin=new Padding(0,6,20,6)}; l.LinkClicked += (_, _) => action(); return l; }
 private void BuildHome() {
  var page = new TabPage("Главная"){Padding=new Padding(24)};
  var viewport = new Panel{Dock=DockStyle.Fill}; viewport.AutoScroll = true;
  var body = new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=new Padding(12,12,12,24)};
  void Add(Control c){c.Margin=new Padding(0,0,0,12);body.Controls.Add(c);} homeTitle.Text = config.StationName; Add(homeTitle);
  // Builds a three-column row of cards that reuse the shared metrics labels from the given offset.
  // The caption is added after the value, so with both docked to the top it ends up above the
  // value.
  TableLayoutPanel MetricGrid(string[] names,int offset){var grid=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=3};for(var i=0;i<3;i++){grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333f));var card=new Panel{Dock=DockStyle.Fill,Height=100,Margin=new Padding(0,0,12,0),Padding=new Padding(16),BackColor=Theme.Background};var caption=new Label{Text=names[i],Dock=DockStyle.Top,Height=26};var value=metrics[offset+i];value.Dock=DockStyle.Top;value.AutoSize=false;value.Height=44;value.AutoEllipsis=true;card.Controls.Add(value);card.Controls.Add(caption);grid.Controls.Add(card,i,0);}return grid;}
  homeErrors.MaximumSize = new Size(800,0); homeErrors.ForeColor = Color.FromArgb(167, 45, 40); Add(homeErrors);
  // The receipt-kind filter starts on the second entry only when the configured receipt mode is
  // TRADE, matching the kind RefreshHome passes to Summary.
  var filters = new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,WrapContents=true,Margin=Padding.Empty}; homePeriod.Items.Clear(); homePeriod.Items.AddRange(new object[]{"Сегодня","7 дней","30 дней"}); homePeriod.SelectedIndex = 0; homeKind.Items.Clear(); homeKind.Items.AddRange(new object[]{"Чеки Webkassa","Товарные чеки"}); homeKind.SelectedIndex = config.ReceiptMode == "TRADE" ? 1 : 0; filters.Controls.Add(Theme.Input(homePeriod,150)); filters.Controls.Add(Theme.Input(homeKind,220)); Add(filters); Add(MetricGrid(new[]{"Чеки продаж","Сумма продаж, ₸","Возвраты · сумма, ₸"},0));
  Add(new Label{Text="Передано принтеру",AutoSize=true,Font=new("Segoe UI",12,FontStyle.Bold)}); Add(MetricGrid(new[]{"Этикетки","Ценники","Акционные ценники"},3));
  var shiftCard = new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1,Padding=new Padding(16),BackColor=Theme.Background}; shiftCard.Controls.Add(new Label{Text="Обмен и касса",AutoSize=true,Font=new("Segoe UI",12,FontStyle.Bold),Margin=new Padding(0,0,0,12)}); homeStatus.MaximumSize=new Size(760,0); homeStatus.Margin=new Padding(0,0,0,12); shiftCard.Controls.Add(homeStatus); var buttons = new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,WrapContents=true,Margin=Padding.Empty}; buttons.Controls.Add(closeShift); buttons.Controls.Add(printZ); buttons.Controls.Add(Button("Открыть очередь",(_,_)=>tabs.SelectedIndex=1)); shiftCard.Controls.Add(buttons); Add(shiftCard);
  var updateRow = new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top}; homeVersion.Margin=new Padding(0,18,20,0); updateRow.Controls.Add(homeVersion); updateRow.Controls.Add(checkVersion); downloadUpdate.Margin=new Padding(12,18,0,0); updateRow.Controls.Add(downloadUpdate); Add(updateRow);
  var links = new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top}; links.Controls.Add(Link("Как начать работу",()=>tabs.SelectedIndex=4)); links.Controls.Add(Link("Настройки",()=>tabs.SelectedIndex=3)); links.Controls.Add(Link("Сайт VALDEVEL",()=>Website("/products/printing"))); links.Controls.Add(Link("Личный кабинет",()=>Website("/login"))); Add(links);
  // The returns card shows both a count and an amount, so it gets a smaller font to fit. The
  // download link stays hidden until CheckVersion finds a newer version.
  metrics[2].Font = new(metrics[2].Font.FontFamily, 18, FontStyle.Bold); downloadUpdate.Visible=false;
  // Keeps the wrapping status and error labels inside the body width, with a minimum of 280
  // pixels.
  body.Resize += (_, _) => { var width = Math.Max(280, body.ClientSize.Width - 32); homeStatus.MaximumSize=new(width,0);homeErrors.MaximumSize=new(width,0); };
  viewport.Controls.Add(body); page.Controls.Add(viewport); tabs.TabPages.Add(page); Theme.Apply(page);
  // These colours are set again after Theme.Apply(page), so they are the ones that remain on the
  // card, the error label and the metric cards.
  shiftCard.BackColor=Theme.Background;
  homeErrors.ForeColor = Color.FromArgb(167, 45, 40);
  foreach (var panel in body.Controls.OfType<TableLayoutPanel>()) foreach (Control c in panel.Controls) c.BackColor = Theme.Background;
  // Changing the period clears printCounts so dashes appear until statistics for the new range
  // arrive. Changing the kind only affects the locally computed receipt summary.
  homePeriod.SelectedIndexChanged += async (_, _) => { printCounts = null; RefreshHome(); await RefreshPrintStatistics(); }; homeKind.SelectedIndexChanged += (_, _) => RefreshHome();
  checkVersion.Click += async (_, _) => await CheckVersion();
  downloadUpdate.LinkClicked += (_, _) => Website("/downloads/valdevel-print");
  // Prints only when the register allows it. If a repeat needs confirmation, the dialog defaults
  // to No. Errors go to the status bar, and the dashboard is refreshed either way.
  printZ.Click += async (_, _) => { if (kkm?.CanPrintZReport == true && (!kkm.ZReportNeedsConfirmation || MessageBox.Show(this, "Убедитесь, что отчёт не был напечатан. Напечатать повторно?", "Z-отчёт", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)==DialogResult.Yes)) { try { await kkm.PrintLastZReport(); } catch(Exception e){status.Text=e.Message;} RefreshHome(); } };
  // The confirmation text depends on the receipt mode. A failure is shown in the status bar
  // instead of being thrown, and the dashboard is refreshed afterwards.
  closeShift.Click += async (_, _) => { if (kkm?.CanCloseShift == true && MessageBox.Show(this, $"Закрыть смену кассы {kkm.CashboxNumber}? {(config.ReceiptMode=="TRADE"?"Будет распечатан сводный отчёт торговли без ОФД.":"Чек закрытия и Z-отчёт будут добавлены в очередь.")}", "Закрытие смены", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes) { try { await kkm.CloseShiftManually(); } catch(Exception e){status.Text=e.Message;} RefreshHome(); } };
 }
 /// <summary>
 /// Rebuilds every dashboard text from the current fields. It reads no server data itself, so
 /// callers update the state first and then call it.
 /// </summary>
 private void RefreshHome() {
  static string Money(decimal v) => MoneyText.Format(v);
  // Does nothing after disposal or before BuildHome has filled the period list.
  if (IsDisposed || homePeriod.SelectedIndex < 0) return;
  homeTitle.Text = config.StationName;
  // Receipt metrics come from Kkm only when it has an account; otherwise they and the queue line
  // stay empty.
  var local = kkm?.HasAccount == true ? kkm.Summary(Days, homeKind.SelectedIndex == 1 ? "TRADE" : "WEBKASSA") : null;
  metrics[0].Text = local?.Sales.ToString() ?? "—"; metrics[1].Text = local is null ? "—" : Money(local.SalesAmount); metrics[2].Text = local is null ? "—" : $"{local.Returns} · {Money(local.ReturnAmount)}";
  for(var i=0;i<3;i++) metrics[i+3].Text = printCounts?[i].ToString() ?? "—";
  // Three lines: exchange state (an exchange error wins over connected), register or trade-receipt
  // state, and, only when a summary exists, the pending receipt and print job counts.
  homeStatus.Text = (exchangeError.Length>0?"Обмен требует внимания":connected?"Обмен с VALDEVEL работает":"Подключение к VALDEVEL…")+"\n"+(config.ReceiptMode=="TRADE"?"Товарные чеки":kkm?.CashboxNumber.Length>0?$"Касса {kkm.CashboxNumber} · {kkm.ShiftState}":"Касса не подключена")+(local is null?"":"\nВ очереди: "+local.Pending+" чеков · "+(printCounts is null?"—":printPending.ToString())+" заданий печати");
  // Messages are gathered in priority order, and Distinct drops exact repeats. The label hides
  // when nothing is left.
  var errors = new List<string>(); if (kkm?.ZReportAttention.Length>0) errors.Add(kkm.ZReportAttention); if(exchangeError.Length>0)errors.Add("Обмен: "+exchangeError); if(kkm?.LastError.Length>0)errors.Add("ККМ: "+kkm.LastError); if(kkm?.ReceiptAttention.Length>0)errors.Add(kkm.ReceiptAttention); if(statisticsError.Length>0)errors.Add("Статистика печати: "+statisticsError); if(printAttention>0)errors.Add("Проверьте печать заданий: "+printAttention); homeErrors.Text=string.Join("\n",errors.Distinct()); homeErrors.Visible=errors.Count>0;
  // Z-report and shift buttons appear only for the single cash-register mode checked here and are
  // enabled from Kkm's current capabilities.
  printZ.Visible = config.ReceiptMode=="WEBKASSA";printZ.Enabled = kkm?.CanPrintZReport == true;
  closeShift.Enabled = kkm?.CanCloseShift == true;closeShift.Visible = config.ReceiptMode=="WEBKASSA";
  homeVersion.Text="Версия "+CurrentVersion+(versionMessage.Length>0?" · "+versionMessage:"");
 }
 /// <summary>
 /// Skips the request when not logged in. Otherwise it stores server counts, defaulting missing
 /// keys to 0, and redraws the dashboard.
 /// </summary>
 private async Task RefreshPrintStatistics() {
  if(api.Token.Length==0)return;
  // Example: switching to 7 days starts generation 5, and switching to 30 days starts generation
  // 6. If generation 5 answers last, its data and any error are ignored.
  var generation=++statisticsGeneration;
  try{var data=await api.Call("print/statistics?days="+Days);if(generation!=statisticsGeneration)return;var counts=data["counts"];printCounts=new[]{"LABEL","PRICE_TAG","PROMO_TAG"}.Select(k=>counts?[k]?.GetValue<int>()??0).ToArray();printPending=data["pending"]?.GetValue<int>()??0;printAttention=data["attention"]?.GetValue<int>()??0;statisticsError="";}
  catch(Exception e){if(generation==statisticsGeneration){statisticsError=e.Message;printCounts=null;}}
  RefreshHome();
 }
 /// <summary>
 /// versionBusy and the disabled button stop overlapping checks. The "checking" text is shown right
 /// away.
 /// </summary>
 private async Task CheckVersion() {
  if(versionBusy)return;versionBusy=true;checkVersion.Enabled=false;versionMessage="Проверка…";RefreshHome();
  // A newer version shows its number and the download link; otherwise the server's available flag
  // decides between the up-to-date and nothing-published messages.
  try{var response=await api.Call("print/app-version");var available=response["version"]?.ToString()??"";var newer=IsNewer(available,CurrentVersion);versionMessage=newer?"Доступна "+available:(response["available"]?.GetValue<bool>()??false?"Актуальная версия":"Нет опубликованной версии");downloadUpdate.Visible=newer;lastVersionCheck=DateTime.UtcNow;}
  catch{versionMessage="Не удалось проверить обновление";downloadUpdate.Visible=false;}
  finally{lastVersionCheck=DateTime.UtcNow;versionBusy=false;checkVersion.Enabled=true;RefreshHome();}
 }
 /// <summary>
 /// Builds the static help tab from titled text sections and two website links.
 /// </summary>
 private void BuildHelp() {
  var page = new TabPage("Помощь");
  var body = new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(20)};
  void Section(string title, string text) { body.Controls.Add(new Label{Text=title,AutoSize=true,Font=new Font("Segoe UI",15,FontStyle.Bold),Margin=new Padding(0,12,0,10)}); body.Controls.Add(new Label{Text=text,AutoSize=true,MaximumSize=new Size(680,0),Margin=new Padding(0,0,0,18)}); }
  Section("Начало работы","1. В настройках укажите название рабочего места и выберите ТСД.\n2. Выберите принтеры и сохраните настройки.\n3. Откройте товар на ТСД и отправьте одну этикетку или ценник для проверки.");
  Section("Этикетки и ценники","Для этикеток, обычных и акционных ценников есть отдельные шаблоны. Включайте реквизиты справа, оформляйте текст снизу. Размер объекта меняется за углы рамки. Размер бумаги задаётся в драйвере принтера. Для весового товара доступны ценники.");
  Section("Чеки и смена","Выберите Webkassa или товарный чек, принтер и ширину бумаги. Для Webkassa подключите доступную кассу. На ТСД завершите реализацию с пробитием чека и выберите наличные или карту. Чек поступит в очередь автоматически. Возврат и дубликат доступны в разделе «Чеки ККМ». После закрытия смены печатается Z-отчёт. Повторная печать — на главной.");
  Section("Если задание не напечаталось","Проверьте питание, бумагу и выбранный принтер. Если статус просит проверить печать, убедитесь, что чек или ценник не вышел, прежде чем повторять. При потере связи очередь сохраняется, обмен повторяется автоматически.");
  Section("Как читать статистику","Продажи и возвраты считаются отдельно. Выберите Webkassa или товарные чеки. Дубликат не считается новой продажей. Счётчики этикеток и ценников показывают задания, переданные Windows принтеру. История чеков хранится на этом компьютере; резервная копия доступна в разделе «Чеки ККМ».");
  body.Controls.Add(Link("Сайт VALDEVEL",()=>Website("/")));body.Controls.Add(Link("Личный кабинет и поддержка",()=>Website("/login")));
  // Only body texts have a nonzero MaximumSize width, so just those rewrap on resize; titles and
  // links keep their natural width.
  body.Resize += (_,_)=>{foreach(var l in body.Controls.OfType<Label>())if(l.MaximumSize.Width>0)l.MaximumSize=new Size(Math.Max(280,body.ClientSize.Width-60),0);};
  page.Controls.Add(body);tabs.TabPages.Add(page);Theme.Apply(page);
 }
 /// <summary>
 /// Fills the dashboard with sample values and no server call, for previews. Passing error=true
 /// adds an exchange error message.
 /// </summary>
 internal void PreviewHome(bool error=false)
 {
  config.StationName="Магазин · Астана";BuildWorkspace();status.Text="Готово к работе";connected=true;
  kkm!.PreviewDashboard(false);printCounts=new[]{124,86,24};if(error)exchangeError="Сервер недоступен. Задания сохранены и ожидают связи.";
  versionMessage="Актуальная версия";downloadUpdate.Visible=false;RefreshHome();tabs.SelectedIndex=0;
 }
 /// <summary>
 /// Settings and unsent print results are loaded from local JSON files, with empty defaults when
 /// the files are absent.
 /// </summary>
 private readonly Config config = Store.Load<Config>("settings.json", new());private readonly Api api=new();private readonly List<LocalResult> results=Store.Load<List<LocalResult>>("pending-results.json", []);
 /// <summary>
 /// The timer fires Poll every 4 seconds once started in the Shown handler.
 /// </summary>
 private readonly System.Windows.Forms.Timer timer=new(){Interval=4000};private readonly NotifyIcon tray=new(){Icon=Theme.Logo,Text="VALDEVEL Печать",Visible=true};private readonly Label status=new(){Dock=DockStyle.Top,Height=42,Padding=new(16,10,8,0),Text="Подключение…"};
 /// <summary>
 /// StatusColumn points at the fourth column, the job state.
 /// </summary>
 private readonly WorkspaceTabs tabs=new(190,true){Dock=DockStyle.Fill};private readonly ModernTable queue=new(){Dock=DockStyle.Fill,StatusColumn=3,EmptyText="Очередь печати пуста",Margin=new Padding(20)};
 private readonly DevicePicker devices=new();private readonly ComboBox labelPrinter=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=320},tagPrinter=new(){DropDownStyle=ComboBoxStyle.DropDownList,Width=320};
 private readonly TextBox stationName=new(){Width=320};
 /// <summary>
 /// Clears and rebuilds every workspace tab in a fixed order: home 0, queue 1, register 2, settings
 /// 3, help 4. Links and previews select tabs by these indexes.
 /// </summary>
 private void BuildWorkspace()
 {
  // Deselecting first keeps Mono from selecting a removed page when the focus was on it.
  tabs.SelectedIndex=-1; tabs.TabPages.Clear(); BuildHome(); var queuePage = new TabPage("Очередь печати"){Padding=new Padding(20),UseVisualStyleBackColor=false,BackColor=Color.White};
  queue.Columns.Clear();queue.Columns.Add("№",70);queue.Columns.Add("Товар",310);queue.Columns.Add("Шаблон",155);queue.Columns.Add("Состояние",220);
  // Column widths scale with DeviceDpi/96, and the product column takes the remaining width, at
  // least 210 at 96 dpi. Example at 96 dpi with a client width of 900: usable 898, product
  // max(210, 898−442)=456, giving 76+456+170+196=898.
  queue.Resize+=(_,_)=>{var dpi=queue.DeviceDpi;var width=queue.ClientSize.Width-2;var widths=new[]{76*dpi/96,Math.Max(210*dpi/96,width-442*dpi/96),170*dpi/96,196*dpi/96};for(var i=0;i<4;i++)queue.Columns[i].Width=widths[i];};
  queuePage.Controls.Add(queue);
  // Retry works on exactly one selected row, taking the id from its first column. It refuses while
  // a local result for that job is still waiting to be uploaded, then asks for confirmation before
  // asking the server to requeue.
  tabs.TabPages.Add(queuePage);var q=new FlowLayoutPanel{Dock=DockStyle.Top,Height=58};q.Controls.Add(Button("Обновить",async(_,_)=>{try{await RefreshQueue();}catch(Exception e){status.Text=e.Message;}}));q.Controls.Add(Button("Повторить прерванную печать",async(_,_)=>{if(busy||queue.SelectedItems.Count!=1)return;var id=long.Parse(queue.SelectedItems[0].Text);if(results.Any(r=>r.Id==id)){status.Text="Дождитесь передачи результата серверу";return;}if(MessageBox.Show(this,"Проверьте, что ценник или этикетка не были напечатаны. Отправить задание повторно?","Повторная печать",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;try{await api.Call($"print/jobs/{id}/retry",new(),"POST");await RefreshQueue();}catch(Exception e){status.Text=e.Message;}}));queuePage.Controls.Add(Theme.CenterRow(q,60));
  var settings=new TabPage("Настройки");var sections=new WorkspaceTabs(220,false){Dock=DockStyle.Fill};
  // Each section is a scrollable tab page holding a top-down panel that grows with its content.
  FlowLayoutPanel Section(string title,int col,int row,bool wide=false){var p=new TabPage(title);var viewport=new Panel{Dock=DockStyle.Fill};viewport.AutoScroll=true;var panel=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(20,12,20,12)};viewport.Controls.Add(panel);p.Controls.Add(viewport);sections.TabPages.Add(p);return panel;}
  static void Field(FlowLayoutPanel card,string label,Control input){card.Controls.Add(new Label{Text=label,AutoSize=true,Margin=new Padding(4,6,4,4)});card.Controls.Add(Theme.Input(input,350));}
  var general=Section("Рабочее место и ТСД",0,0,true);
  stationName.Text=config.StationName;Field(general,"Название",stationName);
  // The checkbox reflects whether the current user's Run key has the app's value. Checking it
  // writes the quoted executable path with --background; unchecking it deletes the value and
  // tolerates its absence.
  using(var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")){
  var startup = new CheckBox{Text="Запускать при входе в Windows",AutoSize=true,Checked=run?.GetValue("VALDEVEL.Print")!=null,Margin=new Padding(4,8,4,4)};
  startup.CheckedChanged += (_,_)=>{try{using var key=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");if(startup.Checked)key.SetValue("VALDEVEL.Print","\""+Environment.ProcessPath+"\" --background");else key.DeleteValue("VALDEVEL.Print",false);}catch(Exception ex){status.Text=ex.Message;}};
  general.Controls.Add(startup);}
  // Both lists show the installed Windows printers, and the saved printer names are then selected
  // by value.
  var printers=Section("Принтеры и шаблоны",0,1);foreach(var c in new[]{labelPrinter,tagPrinter}){c.Items.Clear();foreach(var p in PrinterSettings.InstalledPrinters)c.Items.Add(p);}labelPrinter.SelectedItem=config.LabelPrinter;tagPrinter.SelectedItem=config.TagPrinter;
  Field(printers,"Принтер этикеток",labelPrinter);
  Field(printers,"Принтер ценников",tagPrinter);
  // Each button opens the editor on that kind's template from config; settings.json is written
  // only when the dialog returns OK.
  foreach(var item in new[]{("LABEL","Шаблон этикетки"),("PRICE_TAG","Шаблон ценника"),("PROMO_TAG","Шаблон акционного ценника")}){var button=Button(item.Item2,(_,_)=>{using var editor=new Editor(config.Templates[item.Item1],item.Item1);if(editor.ShowDialog(this)==DialogResult.OK)Store.Save("settings.json",config);});button.Width=350;printers.Controls.Add(button);}
  // Kkm is created once and survives rebuilds. Its callback shows a text in the status bar and
  // redraws the dashboard.
  var receipts=Section("Чеки",1,1);kkm ??= new(api,config,text=>{status.Text=text;RefreshHome();});
  kkm.AddSettings(receipts);general.Controls.Add(new Label{Text="ТСД для печати",AutoSize=true,Font=new Font("Segoe UI",11,FontStyle.Bold),Margin=new Padding(4,20,4,10)});devices.Dock=DockStyle.None;devices.Height=180;devices.Width=440;general.Controls.Add(devices);sections.SelectedIndex=1;
  var save=new FlowLayoutPanel();var saveButton=Button("Сохранить",async(_,_)=>await SaveSettings());saveButton.Width=160;save.Controls.Add(saveButton);var saveRow=Theme.CenterRow(save,64,DockStyle.Bottom);settings.Controls.Add(sections);settings.Controls.Add(sections.Navigation); settings.Controls.Add(saveRow);
  // Changed is removed before being added so repeated BuildWorkspace calls attach RefreshHome only
  // once.
  tabs.TabPages.Add(kkm.Page());tabs.TabPages.Add(settings);BuildHelp();Theme.Apply(queuePage);Theme.Apply(settings);kkm.Changed-=RefreshHome;kkm.Changed+=RefreshHome;RefreshHome();
 }
 public MainForm(bool background,bool previewOnly=false){
  if(previewOnly)tray.Visible=false;
  // Ensures all three template kinds exist, swaps unchanged legacy templates for the examples, and
  // strips elements bound to productGuid or priceType.
  foreach(var type in new[]{"LABEL","PRICE_TAG","PROMO_TAG"}){if(!config.Templates.ContainsKey(type)||Template.IsUnchangedLegacy(config.Templates[type],type))config.Templates[type]=Template.Example(type);config.Templates[type].Elements.RemoveAll(e=>e.Field=="productGuid"||e.Field=="priceType");}
  Text="VALDEVEL Печать";Width=1220;Height=850;MinimumSize=new Size(1000,700);Font=new Font("Segoe UI",10);StartPosition=FormStartPosition.CenterScreen;
  api.Token=Store.Unprotect(config.Token);
  // A result still marked SUBMITTING means the app stopped mid-print, so whether it printed is
  // unknown. It becomes UNCERTAIN with a warning and is saved back before being uploaded.
  for(var i=0;i<results.Count;i++)if(results[i].Status=="SUBMITTING")results[i]=results[i] with{Status="UNCERTAIN",Message="Печать прервалась. Проверьте принтер перед повторной отправкой."};Store.Save("pending-results.json", results);
  Controls.Add(tabs);Controls.Add(tabs.Navigation);Controls.Add(status);Theme.Apply(this);status.BackColor=Theme.Background;
  var menu=new ContextMenuStrip();menu.Items.Add("Открыть",null,(_,_)=>ShowWindow());menu.Items.Add("Завершить",null,(_,_)=>{exiting=true;Close();});tray.ContextMenuStrip=menu;tray.DoubleClick+=(_,_)=>ShowWindow();
  // Closing by the user only hides the window to the tray; only the tray's exit item sets exiting.
  // On real close the timer stops and Kkm, the tray icon and the API client are disposed.
  FormClosing+=(_,e)=>{if(!exiting&&e.CloseReason==CloseReason.UserClosing){e.Cancel=true;Hide();}};FormClosed += (_, _) => { timer.Stop(); kkm?.Dispose(); tray.Dispose(); api.Dispose(); }; timer.Tick+=async(_,_)=>await Poll();
  // A background start with a saved token stays hidden. Without a token the login page is shown;
  // otherwise the workspace opens. Polling and the first version check start only after that.
  if(!previewOnly)Shown+=async(_,_)=>{if(background&&api.Token.Length>0)Hide();if(api.Token.Length==0)ShowLogin();else await OpenWorkspace();timer.Start();await CheckVersion();};
 }
 private void ShowWindow(){Show();WindowState=FormWindowState.Normal;Activate();}
 internal void PreviewKkm(){BuildWorkspace();kkm!.PreviewDashboard(true);status.Text="Готово к работе";tabs.SelectedIndex=2;}
 internal void PreviewQueue(){BuildWorkspace();tabs.SelectedIndex=1;status.Text="Готово к работе";var names=new[]{"Кофе зерновой, 250 г","Чай чёрный листовой, 100 г","Шоколад молочный с миндалём, 90 г","Минеральная вода, 1 л"};var state=new[]{"Ожидает печати","Получено","Передано принтеру","Проверьте печать","Отменено"};for(var i=0;i<24;i++)queue.Items.Add(new ListViewItem(new[]{(1048-i).ToString(),names[i%names.Length],i%3==0?"Акционный ценник":i%3==1?"Этикетка":"Ценник",state[i%state.Length]}){ToolTipText=names[i%names.Length],Selected=i==2});}
 /// <summary>
 /// Opens the settings tab and selects the given section inside it.
 /// </summary>
 internal void PreviewSettings(int section){Preview(true);tabs.TabPages[3].Controls.OfType<TabControl>().First().SelectedIndex=section;}
 internal void Preview(bool workspace)
 {
  if(workspace){BuildWorkspace();tabs.SelectedIndex=3;devices.SetDevices(new[]{new DeviceChoice(1,"ТСД · Приёмка",true,true),new DeviceChoice(2,"ТСД · Торговый зал",false,false,"Касса № 2"),new DeviceChoice(3,"ТСД · Склад",false)});}else ShowLogin();
 }
 private static Button Button(string text, EventHandler action){var b=new Button{Text=text,AutoSize=true,Height=36,Padding=new Padding(9,4,9,4),Margin=new Padding(4)};b.Click+=action;return b;}
 private void ShowLogin()
 {
  // The login panel is re-centred on each resize, keeping at least 16 pixels from the left and 20
  // from the top.
  tabs.SelectedIndex=-1; tabs.TabPages.Clear(); var page=new TabPage("Вход"); var panel=new FlowLayoutPanel{Width=420,Height=300,FlowDirection=FlowDirection.TopDown,Padding=new Padding(36),WrapContents=false}; page.Resize+=(_,_)=>panel.Location=new Point(Math.Max(16,(page.ClientSize.Width-panel.Width)/2),Math.Max(20,(page.ClientSize.Height-panel.Height)/2-30));
  var login=new TextBox{Width=300}; var password=new TextBox{Width=300,UseSystemPasswordChar=true};
  panel.Controls.Add(new Label{Text="Логин",AutoSize=true});
  panel.Controls.Add(Theme.Input(login,300));
  panel.Controls.Add(new Label{Text="Пароль",AutoSize=true});
  panel.Controls.Add(Theme.Input(password,300));
  // Sends the station name with the credentials. The returned token is stored protected in
  // settings.json, and the password box is cleared before the workspace opens. The button is
  // disabled during the request.
  var enter=Button("Войти",async(sender,_)=>{var button=(Button)sender!;button.Enabled=false;try{var response=await api.Call("print/login",new{name=config.StationName},"POST",login.Text.Trim(),password.Text);api.Token=response["token"]!.GetValue<string>();config.Token=Store.Protect(api.Token);Store.Save("settings.json",config);password.Clear();await OpenWorkspace();}catch(Exception e){status.Text=e.Message;}finally{button.Enabled=true;}}); enter.AutoSize=false;enter.Width=300;enter.Height=42;enter.Margin=new Padding(3,20,3,3);panel.Controls.Add(enter);page.Controls.Add(panel);tabs.TabPages.Add(page);Theme.Apply(page);status.Text="Войдите под учётной записью клиента";
 }
 /// <summary>
 /// Builds the workspace only when fewer than four tabs exist, which is the case after login. Any
 /// failure clears connected so the next Poll tries this again.
 /// </summary>
 private async Task OpenWorkspace(){if(tabs.TabPages.Count<4)BuildWorkspace();
  try{await RefreshDevices();connected=true;status.Text="Готово к печати";await RefreshQueue();kkm?.Start();exchangeError="";}catch(Exception e){status.Text=e.Message;exchangeError=e.Message;connected=false;}finally{RefreshHome();}}
 /// <summary>
 /// Missing "available" counts as true and missing "usedBy" as empty. preserve is passed through to
 /// SetDevices.
 /// </summary>
 private async Task RefreshDevices(bool preserve = false){var data=await api.Call("print/settings");devices.SetDevices(data["devices"]!.AsArray().Select(n=>new DeviceChoice(n!["id"]!.GetValue<int>(),n["name"]!.ToString(),n["selected"]!.GetValue<bool>(),n["available"]?.GetValue<bool>()??true,n["usedBy"]?.ToString()??"")),preserve);}
 /// <summary>
 /// Register settings are saved first, then the station name and devices on the server. Local
 /// config changes only after both succeed; on failure the device list is reloaded with preserve
 /// set, and errors from that reload are ignored.
 /// </summary>
 private async Task SaveSettings(){try{if(kkm!=null)await kkm.SaveRemoteSettings();await api.Call("print/settings",new{name=stationName.Text.Trim(),devices=devices.SelectedIds},"PUT");config.StationName=stationName.Text.Trim();config.LabelPrinter=labelPrinter.SelectedItem?.ToString()??"";config.TagPrinter=tagPrinter.SelectedItem?.ToString()??"";Store.Save("settings.json",config);connected=true;status.Text="Настройки сохранены";}catch(Exception e){status.Text=e.Message;try{await RefreshDevices(true);}catch{}}}
 /// <summary>
 /// busy keeps timer ticks from overlapping while awaits are pending. Each run reconnects if
 /// needed, uploads stored results, claims at most one job, prints it and then refreshes.
 /// </summary>
 private async Task Poll(){if(busy||api.Token.Length==0)return;busy=true;try{
  if(!connected){await OpenWorkspace();return;}
  // Results are uploaded oldest first. A 404 or 409 also drops the result. Any other error leaves
  // this and later results for the next tick, and the file is saved after each removal.
  foreach(var result in results.ToArray()){try{await api.Call($"print/jobs/{result.Id}/result",new{status=result.Status,message=result.Message,completedAt=result.CompletedAtUtc},"POST");}catch(ApiFailure e) when(e.Status is 404 or 409){}results.Remove(result);Store.Save("pending-results.json",results);}
  var claimed=await api.Call("print/claim",new{},"POST");var job=claimed["job"];
  if(job!=null){
   var id=job["id"]!.GetValue<long>();var kind=job["kind"]!.GetValue<string>();var values=job["payload"]!.AsObject().ToDictionary(p=>p.Key,p=>p.Value?.ToString()??"");
   // The job is recorded as SUBMITTING before printing, so a crash during Printer.Send leaves a
   // trace that the constructor turns into UNCERTAIN.
   var result=new LocalResult(id,"SUBMITTING","");results.Add(result);Store.Save("pending-results.json",results);
   // LABEL jobs go to the label printer and every other kind to the tag printer, using the
   // template for that kind.
   try{Printer.Send(kind=="LABEL"?config.LabelPrinter:config.TagPrinter,config.Templates[kind],values,id);result=result with{Status="SPOOLED",Message="Передано принтеру",CompletedAtUtc=DateTime.UtcNow};}
   catch(Exception printError){result=result with{Status="UNCERTAIN",Message=printError.Message};}
   // This job's result is the last list entry, so it is replaced in place; it is uploaded by the
   // loop on a later tick.
   results[^1]=result;Store.Save("pending-results.json",results);status.Text=result.Message;
  }
  // The queue reloads after a claimed job or when more than 12 seconds have passed. Devices reload
  // only while settings are open, keeping the user's choices.
  if((DateTime.UtcNow-lastQueue).TotalSeconds>12||job!=null){await RefreshQueue();if(tabs.SelectedIndex==3)await RefreshDevices(true);}
  // Reaching this point means the exchange worked, so the error is cleared. A version check starts
  // without awaiting once 24 hours have passed since the last one.
  exchangeError="";if((DateTime.UtcNow-lastVersionCheck).TotalHours>=24 && !versionBusy)_=CheckVersion();
 }catch(Exception e){status.Text="Обмен: "+e.Message;exchangeError=e.Message;}finally{busy=false;RefreshHome();}
 }
 private DateTime lastQueue=DateTime.MinValue;
 /// <summary>
 /// Replaces all rows inside BeginUpdate/EndUpdate. Unknown server states show the job's message,
 /// or the raw state when there is none.
 /// </summary>
 private async Task RefreshQueue(){var data=await api.Call("print/jobs");
  queue.BeginUpdate();
  try{
   queue.Items.Clear();
   foreach(var item in data["items"]!.AsArray()){var kind=item!["kind"]!.ToString();var state=item["status"]!.ToString();queue.Items.Add(new ListViewItem(new[]{item["id"]!.ToString(),item["payload"]?["name"]?.ToString()??"",kind=="LABEL"?"Этикетка":kind=="PROMO_TAG"?"Акционный ценник":"Ценник",state switch{"QUEUED"=>"Ожидает печати","CLAIMED"=>"Получено","SPOOLED"=>"Передано принтеру","CANCELLED"=>"Отменено",_=>item["message"]?.ToString()??state}}));}
  }
  finally{queue.EndUpdate();}
  // The time stamp drives Poll's 12-second reload interval, and print statistics are refreshed
  // with every queue load.
  lastQueue=DateTime.UtcNow; await RefreshPrintStatistics();
 }
}
