/*
 * Sets Windows Forms visual styles, text rendering and DPI mode; call it before any form is
 * created.
 */
using System.Windows.Forms;
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
