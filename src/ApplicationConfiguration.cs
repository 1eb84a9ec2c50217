using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
#if NET
        // Must run before any window is created; per-process DPI mode cannot be changed once it is
        // set.
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
#endif
    }
}
