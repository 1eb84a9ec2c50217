/*
 * Shows the USB plotters that UsbPlotterDetector finds and lets the user pick one. RefreshDevices
 * rebuilds the list when the form is first shown and when the refresh button is pressed. Each row
 * carries its device key, and a double-click or the use button sends that key to
 * UsbPlotterDetector.Select. Only when Select returns a non-null result does the form run the
 * owner's callback and rebuild the list.
 */
using JalvaNor.Capturador;

namespace JalvaNor.UsbConnector;

public sealed class PlotterSelectionForm : Form
{
    /// <summary>
    /// Called after a successful selection, before the list is rebuilt.
    /// </summary>
    private readonly Action _changed;
    private readonly ListView _devices = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    /// <summary>
    /// One bold font shared by selected rows. It is created on first need and disposed with the
    /// form.
    /// </summary>
    private Font? _selectedFont;

    public PlotterSelectionForm(Action changed)
    {
        _changed = changed;
        Text = "JalvaNor — escolher plotter";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(720, 330);
        Size = new Size(820, 390);
        _devices.Columns.Add("Estado", 100);
        _devices.Columns.Add("Plotter / dispositivo", 250);
        _devices.Columns.Add("Porta", 80);
        _devices.Columns.Add("Identificação", 120);
        _devices.Columns.Add("Uso", 130);
        _devices.DoubleClick += (_, _) => SelectCurrent();

        var use = new Button { Text = "Usar esta plotter", AutoSize = true };
        use.Click += (_, _) => SelectCurrent();

        var refresh = new Button { Text = "Atualizar lista", AutoSize = true };
        refresh.Click += (_, _) => RefreshDevices();

        var info = new Label
        {
            Text = "Conecte e ligue a máquina. O JalvaNor guarda a escolha neste computador.",
            AutoSize = true,
            ForeColor = Color.DimGray,
            Padding = new Padding(8, 8, 0, 0)
        };

        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(8) };
        panel.Controls.Add(use);
        panel.Controls.Add(refresh);
        panel.Controls.Add(info);
        Controls.Add(_devices);
        Controls.Add(panel);

        Shown += (_, _) => RefreshDevices();
        Disposed += (_, _) => _selectedFont?.Dispose();
    }

    private void RefreshDevices()
    {
        // Cleared first so that each refresh replaces the rows instead of adding to them.
        _devices.Items.Clear();
        foreach (var device in UsbPlotterDetector.DetectAll())
        {
            // The Tag holds the device key that SelectCurrent later reads and passes to Select.
            var item = new ListViewItem(device.IsPresent ? "Conectada" : "Desconectada") { Tag = device.DeviceKey };
            item.SubItems.Add(device.DisplayName);
            item.SubItems.Add(device.UsbPort);
            item.SubItems.Add($"{device.Vid}:{device.Pid}");
            item.SubItems.Add(device.IsSelected ? "Selecionada" : string.Empty);
            if (device.IsSelected) item.Font = _selectedFont ??= new Font(item.Font, FontStyle.Bold);
            if (!device.IsPresent) item.ForeColor = Color.Gray;
            _devices.Items.Add(item);
        }
    }

    private void SelectCurrent()
    {
        if (_devices.SelectedItems.Count == 0) return;
        var key = _devices.SelectedItems[0].Tag?.ToString();
        // A blank key or a null result from Select ends here, so the callback does not run.
        if (string.IsNullOrWhiteSpace(key) || UsbPlotterDetector.Select(key) is null) return;
        _changed();
        // Rebuilt so the Uso column and the bold marking follow the new selection.
        RefreshDevices();
    }
}
