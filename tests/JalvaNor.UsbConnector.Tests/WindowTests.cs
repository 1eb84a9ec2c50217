/*
 * Runs the tray program and the selection window against recorded plotters. The tray test starts
 * ConnectorContext on its own thread with a message loop, reads its private icon by reflection,
 * and then drives it through the HTTP bridge and its menu. The window test uses the form directly
 * on the test thread and pumps messages with DoEvents.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using JalvaNor.Capturador;
using Xunit;

namespace JalvaNor.UsbConnector.Tests;

public class WindowTests : DeviceLayer
{
    [Fact]
    public async Task TrayStartsTheBridgeFollowsTheChosenPlotterAndSairFreesThePort()
    {
        Plug("USB001", "CUTTER01");
        Plug("USB002", "CUTTER02", present: false);
        ConnectorContext? context = null;
        Control? uiThread = null;
        using var started = new ManualResetEventSlim();
        using var exited = new ManualResetEventSlim();
        // Under Mono a second thread's message loop does not end once another thread has made
        // controls, so the test waits for ThreadExit, which ends Application.Run on Windows.
        new Thread(() =>
        {
            // Made here, not on the test's thread, whose awaits would otherwise wait for its messages.
            uiThread = new Control();
            uiThread.CreateControl();
            // Built on the loop thread, so its controls and icon belong to that thread.
            context = new ConnectorContext();
            context.ThreadExit += (_, _) => exited.Set();
            started.Set();
            Application.Run(context);
        }) { IsBackground = true }.Start();
        // Waits until the context exists before its icon is read.
        started.Wait();
        var icon = (NotifyIcon)typeof(ConnectorContext).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(context);
        // The only present plotter is shown as connected.
        Assert.Equal("JalvaNor: STM3210 CUTTER (conectada)", icon.Text);

        await Json(HttpMethod.Post, "api/devices/select", """{"key":"0483:5740:cutter02"}""");
        // The change reaches the icon through BeginInvoke, so this polls for up to 100 × 50 ms = 5
        // s.
        for (var wait = 0; wait < 100 && icon.Text.EndsWith("(conectada)"); wait++) await Task.Delay(50);

        Assert.Equal("JalvaNor: STM3210 CUTTER (desconectada)", icon.Text);
        var exit = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Sair");
        // The click must run on the loop thread; Sair calls ExitThread, whose ExitThreadCore
        // disposes the bridge.
        uiThread!.BeginInvoke(new Action(exit.PerformClick));
        Assert.True(exited.Wait(10000));
        // Binding the port succeeds only once the bridge has let it go.
        var port = new TcpListener(IPAddress.Loopback, 17831);
        port.Start();
        port.Stop();
    }

    [Fact]
    public void SelectionWindowListsThePlottersAndSavesTheOneChosen()
    {
        Plug("USB001", "CUTTER01");
        Plug("USB002", "CUTTER02", present: false);
        var changes = 0;
        using var form = new PlotterSelectionForm(() => changes++);

        form.Show();
        // Lets the form process its pending messages before the list is read.
        Application.DoEvents();
        var list = form.Controls.OfType<ListView>().Single();
        string Rows() => string.Join(" | ", list.Items.Cast<ListViewItem>().Select(item =>
            string.Join(" ", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(cell => cell.Text)).Trim()));
        // Each row shows state, name, port and VID:PID.
        Assert.Equal("Conectada STM3210 CUTTER USB001 0483:5740 | Desconectada STM3210 CUTTER USB002 0483:5740", Rows());
        void Press(string text) =>
            form.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().Single(b => b.Text == text).PerformClick();
        list.Items[1].Selected = true;
        Press("Usar esta plotter");

        // The saved key is the chosen row's, and the callback ran once.
        Assert.Equal(("0483:5740:cutter02", 1), (UsbPlotterSelection.Load(), changes));
        Assert.Equal("Conectada STM3210 CUTTER USB001 0483:5740 | Desconectada STM3210 CUTTER USB002 0483:5740 Selecionada", Rows());
        // The chosen row is also drawn in bold.
        Assert.True(list.Items[1].Font.Bold);
        // A newly plugged plotter appears only after Atualizar lista.
        Plug("USB003", "CUTTER03");
        Press("Atualizar lista");
        Assert.Equal(3, list.Items.Count);
    }
}
