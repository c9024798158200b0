/*
 * Provides a Windows Forms installer window that lists platform versions and databases, lets the
 * user add databases, and starts the platform with an installer module for the chosen database. A
 * self-check routine tests the list parser and launch arguments, then renders the window in demo
 * mode. The form takes its platform and database entries from OneC. It keeps them as Platform and
 * InfoBase items in two lists, and Launch passes the selected pair to OneC.StartInfo. The family
 * combo box and the families array share one index, so the two must stay in the same order.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace Valdevel.Setup;
public class SetupForm:Form{
 /// <summary>
 /// The family combo box and the platform list share one style. The platform list holds only
 /// Platform items, because SelectPlatform and Launch cast them back to that type.
 /// </summary>
 readonly ComboBox family=new(){DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill},platform=new(){DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};
 readonly ListBox bases=new(){Dock=DockStyle.Fill,BorderStyle=BorderStyle.None,IntegralHeight=false,ItemHeight=34};
 readonly Label location=new(){Dock=DockStyle.Fill,AutoEllipsis=true,ForeColor=Color.DimGray,TextAlign=ContentAlignment.MiddleLeft};
 readonly Label status=new(){Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
 readonly Button install=new(){Text="Подключить к 1С",Width=200};
 readonly string[] families={"auto","retail","ut","unf","assets"};
 readonly Color blue=Color.FromArgb(16,54,83);
 /// <summary>
 /// When demo is true, the form skips discovery and shows one sample database and one sample
 /// platform, so it can render with nothing installed.
 /// </summary>
 public SetupForm(bool demo=false){
  Text="VALDEVEL Склад установщик";ClientSize=new(960,660);MinimumSize=new(840,620);StartPosition=FormStartPosition.CenterScreen;
  Font=new("Segoe UI",10F);BackColor=Color.White;ForeColor=blue;AutoScaleMode=AutoScaleMode.Dpi;
  Icon=new(typeof(SetupForm).Assembly.GetManifestResourceStream("Valdevel.Setup.Brand.ico")!);
  var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3};root.RowStyles.Add(new(SizeType.Absolute,84));root.RowStyles.Add(new(SizeType.Percent,100));root.RowStyles.Add(new(SizeType.Absolute,76));Controls.Add(root);
  var header=new Panel{Dock=DockStyle.Fill,BackColor=blue,Padding=new(26,18,26,18)};header.Controls.Add(new Label{Text="VALDEVEL Склад",Font=new("Segoe UI",23,FontStyle.Bold),ForeColor=Color.White,Dock=DockStyle.Fill,Padding=new(16,0,0,0)});header.Controls.Add(new PictureBox{Image=Icon.ToBitmap(),Width=46,Dock=DockStyle.Left,SizeMode=PictureBoxSizeMode.Zoom});root.Controls.Add(header,0,0);
  var content=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new(30,22,30,14),ColumnCount=2,RowCount=1};content.ColumnStyles.Add(new(SizeType.Percent,65));content.ColumnStyles.Add(new(SizeType.Percent,35));root.Controls.Add(content,0,1);
  // The left column has eight rows. Only row 3, which holds the database list, stretches with the
  // window, and the seven other rows keep fixed heights.
  var left=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Padding=new(0,0,24,0)};foreach(int height in new[]{30,42,36})left.RowStyles.Add(new(SizeType.Absolute,height));left.RowStyles.Add(new(SizeType.Percent,100));foreach(int height in new[]{32,46,28,42})left.RowStyles.Add(new(SizeType.Absolute,height));content.Controls.Add(left,0,0);
  left.Controls.Add(Label("Конфигурация"),0,0);left.Controls.Add(Frame(family),0,1);family.Items.AddRange(new object[]{"Определить автоматически","Розница / Аптека для Казахстана 2.3","Управление торговлей для Казахстана 3.4","УНФ для Казахстана 3.0","Бухгалтерия для Казахстана 3.0"});family.SelectedIndex=0;
  left.Controls.Add(Label("База 1С"),0,2);left.Controls.Add(new Panel{Dock=DockStyle.Fill,Padding=new(1),BackColor=Color.FromArgb(218,226,234),Controls={bases}},0,3);
  left.Controls.Add(location,0,4);
  var bottom=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};var scan=Button("Обновить список баз",205);var add=Button("Добавить базу",155);bottom.Controls.AddRange(new Control[]{scan,add});left.Controls.Add(bottom,0,5);
  left.Controls.Add(Label("Платформа 1С"),0,6);left.Controls.Add(Frame(platform),0,7);
  var right=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new(16,0,0,0)};content.Controls.Add(right,1,0);
  right.Controls.Add(new Label{Text="Подключение к 1С",Font=new("Segoe UI",16,FontStyle.Bold),AutoSize=false,Width=265,Height=44});
  right.Controls.Add(new Label{Text="Выберите базу. Войдите в 1С под пользователем с правами установки расширений.",Width=255,Height=85});
  right.Controls.Add(new Label{Text="Обработка 1.7.4\nРасширение 1.0.12",Width=255,Height=64});
  var print=Button("Открыть VALDEVEL Печать",240);right.Controls.Add(print);var site=Button("Сайт VALDEVEL",240);right.Controls.Add(site);
  right.Controls.Add(new Label{Text="1С Fresh",Font=new("Segoe UI",12,FontStyle.Bold),Width=250,Height=38,Padding=new(0,12,0,0)});right.Controls.Add(new Label{Text="Подготовка к подключению",Width=250,Height=32,ForeColor=Color.FromArgb(121,94,36)});
  var bottomPanel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,Padding=new(30,12,30,12)};bottomPanel.ColumnStyles.Add(new(SizeType.Percent,100));bottomPanel.ColumnStyles.Add(new(SizeType.Absolute,210));root.Controls.Add(bottomPanel,0,2);
  bottomPanel.Controls.Add(status,0,0);Style(install);bottomPanel.Controls.Add(install,1,0);
  // Selecting a database shows its location and then tries to match a platform to that database's
  // listed version.
  bases.SelectedIndexChanged+=(_,_)=>{location.Text=(bases.SelectedItem as InfoBase)?.Location??"";SelectPlatform();};scan.Click+=(_,_)=>LoadBases();add.Click+=(_,_)=>AddBase();install.Click+=(_,_)=>Launch();site.Click+=(_,_)=>Open("https://warehouse-portal.example/");
  print.Click+=(_,_)=>{var app=Path.Combine(AppContext.BaseDirectory,"VALDEVEL.Print.exe");if(File.Exists(app))Open(app);else status.Text="Компонент VALDEVEL Печать не установлен";};
  // In demo mode the sample base lists version 8.3.20.1674 and the sample platform is built as
  // 8,3,20,1674. The version check in Launch therefore passes for this pair.
  if(demo){bases.Items.Add(new InfoBase("VALDEVEL Market — демонстрационная база","C:\\VALDEVEL\\Demo","","","8.3.20.1674","",""));platform.Items.Add(new Platform("C:\\1C\\1cv8.exe",new(8,3,20,1674)));platform.SelectedIndex=0;bases.SelectedIndex=0;}else LoadBases();
 }
 Control Label(string text)=>new Label{Text=text,Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft};
 Control Frame(Control control){var p=new Panel{Dock=DockStyle.Fill,Padding=new(10,7,10,6),BackColor=Color.FromArgb(242,246,249)};p.Controls.Add(control);p.Margin=new(0,0,0,4);return p;}
 Button Button(string text,int width){var b=new Button{Text=text,Width=width};Style(b);return b;}
 void Style(Button b){b.Height=42;b.FlatStyle=FlatStyle.Flat;b.FlatAppearance.BorderSize=0;b.BackColor=blue;b.ForeColor=Color.White;b.Margin=new(0,2,8,6);b.Cursor=Cursors.Hand;}
 /// <summary>
 /// Both lists are cleared and filled again, and the first entry of each is selected. The status
 /// text reports a missing platform before a missing database. The install button is enabled only
 /// when at least one platform was found, and any exception ends up as the status text.
 /// </summary>
 void LoadBases(){try{bases.Items.Clear();platform.Items.Clear();platform.Items.AddRange(OneC.Platforms().Cast<object>().ToArray());if(platform.Items.Count>0)platform.SelectedIndex=0;bases.Items.AddRange(OneC.Discover().Cast<object>().ToArray());if(bases.Items.Count>0)bases.SelectedIndex=0;status.Text=platform.Items.Count==0?"Укажите установленную полную платформу 1С 8.3.16 или новее":bases.Items.Count==0?"Добавьте базу из папки или списка 1С":"";install.Enabled=platform.Items.Count>0;}catch(Exception error){status.Text=error.Message;}}
 /// <summary>
 /// The match compares Version.ToString() with the listed version as plain text. For example, a
 /// base listing "8.3.20.1674" selects a platform built as 8,3,20,1674. A base with no listed
 /// version keeps the current platform.
 /// </summary>
 void SelectPlatform(){if(bases.SelectedItem is not InfoBase info)return;var found=platform.Items.Cast<Platform>().FirstOrDefault(x=>x.Version.ToString()==info.Version);if(found!=null)platform.SelectedItem=found;}
 /// <summary>
 /// The menu opens at the mouse pointer with two choices. A folder counts as a database only if it
 /// holds a 1Cv8.1CD file, and the new entry is named after the folder and selected. An imported
 /// .v8i list is appended without changing the selection, and a parse failure goes to the status
 /// text.
 /// </summary>
 void AddBase(){var menu=new ContextMenuStrip();menu.Items.Add("Папка файловой базы",null,(_,_)=>{using(var dialog=new FolderBrowserDialog()){if(dialog.ShowDialog(this)==DialogResult.OK){if(!File.Exists(Path.Combine(dialog.SelectedPath,"1Cv8.1CD")))status.Text="В папке нет файловой базы 1С";else{bases.Items.Add(new InfoBase(Path.GetFileName(dialog.SelectedPath),dialog.SelectedPath,"","","","",""));bases.SelectedIndex=bases.Items.Count-1;}}}});menu.Items.Add("Импорт списка .v8i",null,(_,_)=>{using(var dialog=new OpenFileDialog{Filter="Базы 1С (*.v8i)|*.v8i"}){if(dialog.ShowDialog(this)==DialogResult.OK){try{bases.Items.AddRange(OneC.Parse(OneC.ReadList(dialog.FileName)).Cast<object>().ToArray());}catch(Exception error){status.Text=error.Message;}}}});menu.Show(Cursor.Position);menu.Closed+=(_,_)=>menu.Dispose();}
 /// <summary>
 /// The version check applies only when the listed version parses with all four parts.
 /// "8.3.20.1674" parses with build 20 and revision 1674, so it must equal the selected platform's
 /// version. "8.3" gives build -1 and an empty string fails to parse, so both skip the check. The
 /// installer module path is built from the application folder, and the family code comes from the
 /// shared index.
 /// </summary>
 void Launch(){try{if(bases.SelectedItem is not InfoBase info||platform.SelectedItem is not Platform selectedPlatform){status.Text="Выберите базу и платформу 1С";return;}if(Version.TryParse(info.Version,out var listed)&&listed.Build>=0&&listed.Revision>=0&&selectedPlatform.Version!=listed){status.Text="Для этой базы в списке 1С указана платформа "+listed+". Выберите её перед запуском.";return;}Process.Start(OneC.StartInfo(info,selectedPlatform,Path.Combine(AppContext.BaseDirectory,"Integration","VALDEVEL_Install.epf"),families[family.SelectedIndex]));status.Text="1С запущена. Результат установки появится в её окне.";}catch(Exception error){status.Text="Не удалось открыть 1С: "+error.Message;}}
 /// <summary>
 /// Shell execution opens both web addresses and executables, and a failure is shown in a message
 /// box rather than thrown.
 /// </summary>
 static void Open(string value){try{Process.Start(new ProcessStartInfo(value){UseShellExecute=true});}catch(Exception error){MessageBox.Show(error.Message,"VALDEVEL Склад");}}
}
/// <summary>
/// Any failed check throws an Exception, so a missing result.txt means a failed run.
/// </summary>
static class Verification{
 /// <summary>
 /// The first sample list holds file, server and web entries, and the web address is expected back
 /// with a trailing slash. In the second list, a section with only a Folder line yields no base,
 /// and the nested folder path is expected back as "Клиенты/УНФ". Empty placeholder files stand in
 /// for the executable and module. A file launch must produce exactly seven arguments, with the
 /// file path third and no credential values. A web launch must have "/WS" and the address as its
 /// second and third arguments. A family code containing spaces must raise ArgumentException. The
 /// demo form is drawn invisibly at its default and minimum sizes and saved as PNG files.
 /// </summary>
 public static void Run(string folder){Directory.CreateDirectory(folder);var list=OneC.Parse("[Магазин]\nConnect=File=\"C:\\Базы\\Магазин\";Usr=\"secret\";Pwd=\"password\";\nVersion=8.3.20.1674\n[Сервер]\nConnect=Srvr=\"srv\";Ref=\"retail\";\n[Fresh]\nConnect=ws=\"https://example.test\";\n");if(list.Count!=3||list[0].File!="C:\\Базы\\Магазин"||list[1].Reference!="retail"||list[2].Web!="https://example.test/")throw new Exception("Base list parser failed");var grouped=OneC.Parse("[Вложенная база]\nConnect=ws=\"https://example.test/base\";\nFolder=/Клиенты/УНФ/\n[Группа]\nFolder=/Клиенты/\n");if(grouped.Count!=1||grouped[0].Group!="Клиенты/УНФ"||!grouped[0].ToString().Contains("Вложенная база"))throw new Exception("Grouped web base parsing failed");var executable=Path.Combine(folder,"1cv8.exe");File.WriteAllText(executable,"");var epf=Path.Combine(folder,"test.epf");File.WriteAllText(epf,"");var file=OneC.StartInfo(list[0],new(executable,new(8,3,20,1674)),epf,"auto").ArgumentList.ToArray();var web=OneC.StartInfo(grouped[0],new(executable,new(8,3,20,1674)),epf,"auto").ArgumentList.ToArray();if(web[1]!="/WS"||web[2]!="https://example.test/base")throw new Exception("Web launch failed");if(file.Contains("password")||file.Contains("secret")||file[2]!=list[0].File||file.Length!=7)throw new Exception("Unsafe launch arguments");bool invalid=false;try{OneC.StartInfo(list[0],new(executable,new(8,3,20,1674)),epf,"auto /P password");}catch(ArgumentException){invalid=true;}if(!invalid)throw new Exception("Invalid family accepted");using var form=new SetupForm(true);form.ShowInTaskbar=false;form.Opacity=0;form.Show();Application.DoEvents();foreach(var size in new[]{new Size(960,660),new Size(840,620)}){form.ClientSize=size;Application.DoEvents();using var bitmap=new Bitmap(form.Width,form.Height);form.DrawToBitmap(bitmap,new(0,0,form.Width,form.Height));bitmap.Save(Path.Combine(folder,$"installer-{size.Width}.png"));}form.Close();File.WriteAllText(Path.Combine(folder,"result.txt"),"Base parsing, credential exclusion, launch arguments and UI rendering: OK");}
}
