using JalvaNor.Capturador;

namespace JalvaNor.UsbConnector;

/// <summary>
/// The tray program: runs the HTTP bridge and shows the current plotter in the notification area.
/// </summary>
public sealed class ConnectorContext : ApplicationContext
{
    private readonly Control _ui = new();
    private readonly HttpBridge _bridge;
    private readonly NotifyIcon _icon;
    private PlotterSelectionForm? _selection;

    public ConnectorContext()
    {
        // Created on the UI thread; the bridge's callbacks are marshalled through it.
        _ui.CreateControl();
        var menu = new ContextMenuStrip();
        menu.Items.Add("Escolher plotter…", null, (_, _) => ShowSelection());
        menu.Items.Add("Sair", null, (_, _) => ExitThread());
        _icon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath),
            ContextMenuStrip = menu,
            Visible = true
        };
        _icon.DoubleClick += (_, _) => ShowSelection();
        RefreshStatus();
        _bridge = new HttpBridge(StatusChanged);
        _bridge.Start();
    }

    // The bridge calls back from its worker threads; the icon is touched only on the UI thread.
    private void StatusChanged() => _ui.BeginInvoke(new Action(RefreshStatus));

    private void RefreshStatus()
    {
        var device = UsbPlotterDetector.Detect();
        var text = device is null
            ? "JalvaNor Conector USB: nenhuma plotter escolhida"
            : $"JalvaNor: {device.DisplayName} ({(device.IsPresent ? "conectada" : "desconectada")})";
        // NotifyIcon text holds 63 characters at most.
        _icon.Text = text.Length > 63 ? text.Substring(0, 63) : text;
    }

    private void ShowSelection()
    {
        if (_selection is null || _selection.IsDisposed)
        {
            _selection = new PlotterSelectionForm(StatusChanged);
        }

        _selection.Show();
        _selection.Activate();
    }

    protected override void ExitThreadCore()
    {
        // Frees the port and removes the icon before the message loop ends.
        _bridge.Dispose();
        _icon.Visible = false;
        _icon.Dispose();
        _selection?.Close();
        _ui.Dispose();
        base.ExitThreadCore();
    }
}
