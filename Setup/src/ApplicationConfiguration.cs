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

/// <summary>net48 has no Application.SetHighDpiMode: system DPI awareness is asked of Windows directly, and Mono has no DPI modes.</summary>
internal enum HighDpiMode { SystemAware }
internal static class HighDpiModePolyfill
{
    [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
    extension(Application)
    {
        public static void SetHighDpiMode(HighDpiMode mode) { if (mode == HighDpiMode.SystemAware && Environment.OSVersion.Platform == PlatformID.Win32NT) SetProcessDPIAware(); }
    }
}
