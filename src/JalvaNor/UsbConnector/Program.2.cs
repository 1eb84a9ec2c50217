namespace JalvaNor.UsbConnector;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Holding this named mutex for the whole process keeps a second copy from starting; a
        // later launch exits immediately.
        using var mutex = new Mutex(true, @"Local\JalvaNor.ConectorUSB", out var created);
        if (!created) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new ConnectorContext());
    }
}
