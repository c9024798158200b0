/*
 * Runs the tray app as a single instance, or, when started with --verify-templates and an output
 * directory, runs a self-check that throws on the first failed assertion and writes rendered
 * images. The verify path calls the verification classes in a fixed order, checks editor resize
 * and template save logic, and then renders each stock template, the editor and several MainForm
 * screens to PNG files. Verify runs use their own mutex name and a test-settings folder under the
 * output directory, so they can run next to a normal copy.
 */
using System.Text.Json;

namespace Valdevel.Print;
static class Program
{
    [STAThread]static void Main(string[] args)
    {
        // The flag counts anywhere in args, but verify mode below needs it as args[0] with exactly
        // two arguments.
        if (args.Contains("--verify-templates") && args.Length != 2) throw new ArgumentException("Expected --verify-templates and one output directory");
        bool verify=args.Length==2&&args[0]=="--verify-templates";
        // Store.Folder is set from the absolute output path before the mutex is taken and before
        // any form is created.
        if(verify)Store.Folder=Path.Combine(Path.GetFullPath(args[1]),"test-settings");
        // The Local\ prefix scopes the mutex to the current session, and the using holds it until
        // Main returns; first is false when another process already owns that name.
        using var single=new Mutex(true,verify?@"Local\VALDEVEL.Print.Verify":@"Local\VALDEVEL.Print",out bool first);
        if(!first)
        {
            MessageBox.Show("VALDEVEL Печать уже запущена. Откройте её значок возле часов.");return;
        }
        ApplicationConfiguration.Initialize();
        if(verify)
        {
            Directory.CreateDirectory(args[1]);
            ZReportVerification.Run(Path.Combine(args[1],"z-reports"));
            // The async checks are blocked on with GetAwaiter().GetResult(), so any exception
            // reaches Main unwrapped and stops the run.
            Kkm.VerifyRecovery().GetAwaiter().GetResult();
            TemplateLayoutVerification.Run();
            TemplateInkVerification.Run();
            TemplateVerification.Run(Path.Combine(args[1],"branding"));
            EditorVerification.Run(Path.Combine(args[1],"editor-layout"));
            DashboardVerification.Run();
            Kkm.VerifyManualClose().GetAwaiter().GetResult();
            // The picker must keep only device 1 when the list also holds a busy device, and must
            // clear a selection whose device has become busy on reload.
            ReceiptPrinterVerification.Run(Path.Combine(args[1],"receipts"));using var devices=new DevicePicker();devices.SetDevices([new DeviceChoice(1,"One",true,true,""),new DeviceChoice(2,"Busy",true,false,"Other")],false);if(!devices.SelectedIds.SequenceEqual([1])) throw new Exception("Occupied device selected");devices.SetDevices([new DeviceChoice(1,"One",true,false,"Other")],true);if(devices.SelectedIds.Length!=0)throw new Exception("Newly occupied selection retained");
            // The start rectangle spans 10..40 by 10..30; handle 0 moved by (5,3) gives
            // (15,13,25,17), so the right edge stays at 40 and the bottom at 30.
            RectangleF start=new(10,10,30,20);if(Editor.ResizeBounds(start,0,5,3,58,40)!=new RectangleF(15,13,25,17))throw new Exception("Resize must preserve opposite edges");
            // Handle 4 pulled by (100,100) must be clamped to the 58 by 40 paper.
            RectangleF grow=Editor.ResizeBounds(start,4,100,100,58,40);if(grow.Right!=58||grow.Bottom!=40)throw new Exception("Resize must stay inside paper");
            Template template=new();
            // Each element's computed bounds are copied into Width and Height, so the JSON round
            // trip below has explicit sizes to compare.
            foreach(var item in template.Elements){var b=item.Bounds(template);item.Width=b.Width;item.Height=b.Height;}
            template.Validate();
            var clone=JsonSerializer.Deserialize<Template>(JsonSerializer.Serialize(template))!;
            if(clone.Elements[0].Width!=template.Elements[0].Width)throw new Exception("Object width was not saved");
            foreach(var pair in new Config().Templates){
                pair.Value.Validate();
                // Millimetres become 300 dpi pixels, rounded up: a 58 mm width gives 58*300/25.4 =
                // 685.04, which becomes 686.
                int w=(int)Math.Ceiling(pair.Value.Width*300/25.4),h=(int)Math.Ceiling(pair.Value.Height*300/25.4);
                using Bitmap image=new(w,h);image.SetResolution(300,300);using Graphics g=Graphics.FromImage(image);g.Clear(Color.White);g.PageUnit=GraphicsUnit.Millimeter;
                // Sample data uses grouped prices with decimals, and the image is named after the
                // template key.
                Printer.Draw(g,pair.Value,new(){["name"]="Кофе зерновой, 250 г",["price"]="2 490.00",["oldPrice"]="2 990.00",["barcode"]="4601234567893",["article"]="A-102",["store"]="VALDEVEL Market",["unit"]="шт",["currency"]="₸"},false);
                image.Save(Path.Combine(args[1],pair.Key+".png"));
                var stockPath=Path.Combine(args[1],"stock");Directory.CreateDirectory(stockPath);
                // A second pass uses plain integer prices on a cleared bitmap and saves into the stock
                // subfolder.
                g.Clear(Color.White);Printer.Draw(g,pair.Value,new(){["name"]="Кофе зерновой, 250 г",["price"]="2490",["oldPrice"]="2990",["barcode"]="4601234567893",["article"]="A-102",["store"]="VALDEVEL Market",["unit"]="шт",["currency"]="₸"},false);
                image.Save(Path.Combine(stockPath,pair.Key+".png"));
                using Editor editor=new(pair.Value,pair.Key);editor.Opacity=0;editor.ShowInTaskbar=false;editor.Show();Application.DoEvents();using Bitmap snap=new(editor.Width,editor.Height);editor.DrawToBitmap(snap,new(0,0,editor.Width,editor.Height));snap.Save(Path.Combine(args[1],pair.Key+"-editor.png"));editor.Close();
            }
            // false saves login.png and true saves workspace.png.
            foreach(bool kkm in new[]{false,true}){
                using MainForm main=new(false,true);main.Preview(kkm);main.Opacity=0;main.ShowInTaskbar=false;main.Show();Application.DoEvents();using Bitmap shot=new(main.Width,main.Height);main.DrawToBitmap(shot,new(0,0,main.Width,main.Height));shot.Save(Path.Combine(args[1],kkm?"workspace.png":"login.png"));
            }
            using(MainForm kassa=new(false,true)){kassa.PreviewKkm();kassa.Opacity=0;kassa.ShowInTaskbar=false;kassa.Show();Application.DoEvents();using Bitmap shot=new(kassa.Width,kassa.Height);kassa.DrawToBitmap(shot,new(0,0,kassa.Width,kassa.Height));shot.Save(Path.Combine(args[1],"kkm.png"));}
            string folder=Path.Combine(args[1],"settings");Directory.CreateDirectory(folder);
            string receiptFolder=Path.Combine(args[1],"receipt-ui");Directory.CreateDirectory(receiptFolder);
            // Each receipt screen is shot at two window sizes, and the file names carry the width.
            foreach(var size in new[]{new Size(1060,820),new Size(1000,700)})
            {
                using MainForm historyForm=new(false,true);historyForm.PreviewKkm();historyForm.Size=size;historyForm.Opacity=0;historyForm.ShowInTaskbar=false;historyForm.Show();Application.DoEvents();using Bitmap shot=new(historyForm.Width,historyForm.Height);historyForm.DrawToBitmap(shot,new(0,0,historyForm.Width,historyForm.Height));shot.Save(Path.Combine(receiptFolder,$"history-{size.Width}.png"));historyForm.Close();
            }
            foreach(var size in new[]{new Size(1060,820),new Size(1000,700)})
            {
                using MainForm queueForm=new(false,true);queueForm.PreviewQueue();queueForm.Size=size;queueForm.Opacity=0;queueForm.ShowInTaskbar=false;queueForm.Show();Application.DoEvents();using Bitmap queueShot=new(queueForm.Width,queueForm.Height);queueForm.DrawToBitmap(queueShot,new(0,0,queueForm.Width,queueForm.Height));queueShot.Save(Path.Combine(receiptFolder,$"queue-{size.Width}.png"));queueForm.Close();
            }
            // Three settings tabs at two sizes give six images named tab-width.png.
            foreach(int tab in new[]{0,1,2})foreach(var size in new[]{new Size(1060,820),new Size(1000,700)}){
                using MainForm form=new(false,true);form.PreviewSettings(tab);form.Size=size;form.Opacity=0;form.ShowInTaskbar=false;form.Show();Application.DoEvents();using Bitmap shot=new(form.Width,form.Height);form.DrawToBitmap(shot,new(0,0,form.Width,form.Height));shot.Save(Path.Combine(folder,$"{tab}-{size.Width}.png"));
            }
            using(MainForm home=new(false,true)){home.PreviewHome(false);home.Opacity=0;home.ShowInTaskbar=false;home.Show();Application.DoEvents();using Bitmap shot=new(home.Width,home.Height);home.DrawToBitmap(shot,new(Point.Empty,home.Size));shot.Save(Path.Combine(args[1],"home.png"));}
            string dashboardFolder=Path.Combine(args[1],"dashboard");Directory.CreateDirectory(dashboardFolder);
            // Two dashboard modes at two sizes give four images named by width and mode.
            foreach(bool kkm in new[]{false,true})foreach(var size in new[]{new Size(1000,700),new Size(1440,1000)}){
                using MainForm page=new(false,true);page.PreviewHome(kkm);page.Size=size;page.Opacity=0;page.ShowInTaskbar=false;page.Show();Application.DoEvents();using Bitmap shot=new(page.Width,page.Height);page.DrawToBitmap(shot,new(Point.Empty,page.Size));shot.Save(Path.Combine(dashboardFolder,$"{size.Width}-{kkm}.png"));
            }
            // Returning here keeps a verify run from starting the normal tray app.
            return;
        }
        // --background can be anywhere in args; an exception from the message loop is shown in an
        // error box instead of ending the process unhandled.
        try{Application.Run(new MainForm(args.Contains("--background"),false));}
        catch(Exception exception){MessageBox.Show(exception.Message,"VALDEVEL Печать",MessageBoxButtons.OK,MessageBoxIcon.Error);}
    }
}
