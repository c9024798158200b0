/*
 * Turns a PNG file into the Base64 text of a black-and-white PNG for thermal printing: transparent
 * and light pixels become white, dark ones black. Choose asks the user for the file.
 */
namespace Valdevel.Print;

public static class PrintLogo
{
    public static string Load(string path)
    {
        var bytes = File.ReadAllBytes(path);
        byte[] signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (bytes.Length < signature.Length || !bytes.Take(signature.Length).SequenceEqual(signature)) throw new Exception("Выберите файл PNG");
        using var stream = new MemoryStream(bytes);
        using var source = new Bitmap(stream);
        using var result = new Bitmap(source.Width, source.Height);
        for (var y = 0; y < source.Height; y++)
            for (var x = 0; x < source.Width; x++)
            {
                var p = source.GetPixel(x, y);
                var dark = p.A >= 128 && p.R * .299 + p.G * .587 + p.B * .114 < 160;
                result.SetPixel(x, y, dark ? Color.Black : Color.White);
            }
        using var output = new MemoryStream();
        result.Save(output, System.Drawing.Imaging.ImageFormat.Png);
        return Convert.ToBase64String(output.ToArray());
    }

    public static string Choose(IWin32Window owner)
    {
        using var dialog = new OpenFileDialog { Filter = "PNG|*.png" };
        return dialog.ShowDialog(owner) == DialogResult.OK ? Load(dialog.FileName) : null;
    }
}
