/*
 * Runs a self-check of the template editor and of printed rotation, saving screenshots and a
 * result file into a folder and throwing on the first failed check. It first shows an editor
 * holding two overlapping elements and captures it. It then opens an example template at three
 * paper sizes and captures each in four window states. Finally it checks that a legacy Rotate flag
 * reads as 180 degrees, that quarter turns resize and move a frame, and that a barcode drawn at 90
 * degrees matches a plain one pixel by pixel.
 */
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;

namespace Valdevel.Print;

internal static class EditorVerification
{
    /// <summary>
    /// The folder receives 14 PNG files and result.txt. A failed check throws a plain Exception,
    /// which stops the run at that point.
    /// </summary>
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);

        // The frames overlap: the first spans 3–43 by 3–13 and the second spans 6–46 by 4–14, so
        // the editor has a conflict to flag.
        var overlapping = new Editor(new Template
        {
            Width = 58,
            Height = 40,
            CustomText1 = "Цена:",
            CustomText2 = "Цена:",
            Elements =
            [
                new Element { Field = "customText1", X = 3, Y = 3, Width = 40, Height = 10 },
                new Element { Field = "customText2", X = 6, Y = 4, Width = 40, Height = 10 }
            ]
        }, "PRICE_TAG");
        // With zero opacity and no taskbar button, the form stays out of sight while still being
        // shown, so DrawToBitmap can capture it.
        overlapping.Opacity = 0;
        overlapping.ShowInTaskbar = false;
        using (var conflictEditor = overlapping)
        {
            conflictEditor.Show();
            // Processes pending window messages so that layout and painting finish before the
            // check and the capture.
            Application.DoEvents();
            conflictEditor.VerifyConflictHighlight();
            using var shot = new Bitmap(conflictEditor.Width, conflictEditor.Height);
            conflictEditor.DrawToBitmap(shot, new Rectangle(Point.Empty, conflictEditor.Size));
            shot.Save(Path.Combine(folder, "overlap-warning.png"));
            conflictEditor.Close();
        }

        // Only the 58-wide paper loads the LABEL example and the others load PRICE_TAG. Each
        // template is resized to its paper before validation.
        Size[] papers = [new Size(58, 40), new Size(100, 150), new Size(100, 40)];
        foreach (var paper in papers)
        {
            var template = Template.Example(paper.Width == 58 ? "LABEL" : "PRICE_TAG");
            template.Width = paper.Width;
            template.Height = paper.Height;
            template.Validate();
            using var editor = new Editor(template, "PRICE_TAG") { Opacity = 0, ShowInTaskbar = false };
            editor.Show();
            // There are four captures per paper, so 3 papers × 4 states gives the 12 screenshots
            // named in result.txt, for example 100x40-maximized.png.
            Capture("normal");
            editor.Size = new Size(980, 700);
            Capture("minimum");
            editor.WindowState = FormWindowState.Maximized;
            Capture("maximized");
            editor.WindowState = FormWindowState.Normal;
            editor.Size = new Size(1180, 860);
            Capture("restored");
            editor.Close();

            // This local function closes over editor and paper. It repeats the preview check in
            // every window state before saving the screenshot.
            void Capture(string name)
            {
                Application.DoEvents();
                editor.VerifyPreview();
                using var image = new Bitmap(editor.Width, editor.Height);
                editor.DrawToBitmap(image, new Rectangle(Point.Empty, editor.Size));
                image.Save(Path.Combine(folder, $"{paper.Width}x{paper.Height}-{name}.png"));
            }
        }

        // A stored element that sets only the legacy boolean Rotate must still read as a 180
        // degree turn.
        if (JsonSerializer.Deserialize<Element>("{\"Rotate\":true}")!.EffectiveRotation != 180)
            throw new Exception("Legacy rotation changed");

        // On a 100x150 page a quarter turn swaps the 40x10 frame to 10x40. Left at Y 120 it would
        // end at 160, past the page, so the check demands Y 110, whose bottom edge is exactly 150.
        var element = new Element { X = 55, Y = 120, Width = 40, Height = 10 };
        var page = new Template { Width = 100, Height = 150, Elements = [element] };
        Editor.RotateElement(element, page, 90);
        page.Validate();
        if (element.Width != 10 || element.Height != 40 || element.Y != 110)
            throw new Exception("Quarter turn bounds were not adjusted");
        // Turning back to 0 must restore 40x10; the position is not checked here.
        Editor.RotateElement(element, page, 0);
        page.Validate();
        if (element.Width != 40 || element.Height != 10)
            throw new Exception("Rotation back lost object size");

        // The frame is already swapped to 10x40 for a 90 degree barcode. A serialize and
        // deserialize round trip must keep the angle.
        var quarter = new Element { Field = "barcode", X = 10, Y = 10, Width = 10, Height = 40, RotationDegrees = 90 };
        if (JsonSerializer.Deserialize<Element>(JsonSerializer.Serialize(quarter))!.EffectiveRotation != 90)
            throw new Exception("Quarter rotation lost");

        // At 10 pixels per mm the plain barcode covers pixels 100–499 by 100–199 and the rotated
        // one covers 100–199 by 100–499.
        using var plain = RenderElement(new Element { Field = "barcode", X = 10, Y = 10, Width = 40, Height = 10 });
        using var rotated = RenderElement(quarter);
        int dark = 0;
        int mismatched = 0;
        for (int row = 0; row < 100; row++)
        {
            for (int column = 0; column < 400; column++)
            {
                bool plainDark = plain.GetPixel(100 + column, 100 + row).R < 128;
                // Maps each plain pixel to its place after a clockwise quarter turn: plain row 0
                // lands in rotated column 199, and plain column 0 lands in rotated row 100.
                bool rotatedDark = rotated.GetPixel(199 - row, 100 + column).R < 128;
                if (plainDark) dark++;
                if (plainDark != rotatedDark) mismatched++;
            }
        }
        // At least 1000 dark pixels show that a barcode was drawn at all. Mismatches may reach 8%
        // of them, so 20000 dark pixels allow 1600 differing ones.
        if (dark < 1000 || mismatched > dark * 0.08)
            throw new Exception("Printed barcode does not rotate inside its frame");

        rotated.Save(Path.Combine(folder, "barcode-90.png"));
        // Written last, so it is produced only when every check before it passed.
        File.WriteAllText(Path.Combine(folder, "result.txt"),
            "12 editor sizes/states: paper and selection OK; 90 degree barcode render and legacy template OK");
    }

    /// <summary>
    /// Renders one element alone on a 60x60 template with a fixed 13-digit barcode value. The
    /// caller owns and disposes the returned bitmap.
    /// </summary>
    internal static Bitmap RenderElement(Element element)
    {
        var template = new Template { Width = 60, Height = 60, Elements = [element] };
        template.Validate();
        var bitmap = new Bitmap(600, 600);
        // 254 dpi is 10 pixels per mm (254 / 25.4), so with millimeter page units the 60 mm page
        // fills the 600-pixel bitmap exactly.
        bitmap.SetResolution(254, 254);
        using var graphics = Graphics.FromImage(bitmap);
        graphics.Clear(Color.White);
        graphics.PageUnit = GraphicsUnit.Millimeter;
        Printer.Draw(graphics, template, new Dictionary<string, string> { ["barcode"] = "4601234567893" }, false, -1, -1);
        return bitmap;
    }
}
