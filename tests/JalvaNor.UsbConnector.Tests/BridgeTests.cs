/*
 * Drives a running HttpBridge over HTTP through DeviceLayer's helpers. Each test's base
 * constructor first clears recorded plotters and the saved choice, and this constructor then
 * starts a fresh bridge that is disposed at the end, freeing the port for the next test. Plotters
 * are recorded with Plug, and the bridge's change callback bumps a counter that tests read back.
 * The cases cover status, the merged device list, selection, sending, cancelling and origin rules.
 */
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using JalvaNor.Capturador;
using Xunit;

namespace JalvaNor.UsbConnector.Tests;

public class BridgeTests : DeviceLayer, IDisposable
{
    private readonly HttpBridge _bridge;
    private int _changes;

    public BridgeTests()
    {
        // Interlocked, because the bridge may call back from its own threads.
        _bridge = new HttpBridge(() => Interlocked.Increment(ref _changes));
        _bridge.Start();
    }

    public void Dispose() => _bridge.Dispose();

    /// <summary>
    /// Turns a plotter's entry into a named pipe, so a send blocks until the test reads.
    /// </summary>
    [DllImport("libc")]
    private static extern int mkfifo(string path, int mode);

    /// <summary>
    /// Body for api/send: the PLT text in data, plus a label.
    /// </summary>
    private static string Job(string data) => JsonSerializer.Serialize(new { data, label = "teste" });

    [Fact]
    public async Task StatusReportsTheOnlyPresentPlotterAndSavesIt()
    {
        Plug("USB001", "CUTTER01");

        var status = await Json(HttpMethod.Get, "api/status");

        // With one present plotter and no saved choice, status reports that plotter and also saves
        // its key, as the next assertion reads back.
        Assert.Equal("True STM3210 CUTTER USB001 0483:5740:cutter01",
            $"{status["devicePresent"]} {status["deviceName"]} {status["deviceUsbPort"]} {status["deviceKey"]}", ignoreCase: true);
        Assert.Equal("0483:5740:cutter01", UsbPlotterSelection.Load());
    }

    [Fact]
    public async Task DevicesMergesAPluggedPlotterAndKeepsAnUnpluggedOne()
    {
        Plug("USB001", "CUTTER01");
        Plug("USB002", "CUTTER02", present: false);

        var answer = await Json(HttpMethod.Get, "api/devices");

        // The plugged plotter is found by both sources and shows as usb-interface with the
        // monitor's port; the unplugged one is known only to the monitor and stays listed as
        // absent.
        Assert.Equal(
            new[] { "STM3210 CUTTER USB001 0483:5740:cutter01 true usb-interface", "STM3210 CUTTER USB002 0483:5740:cutter02 false usb-monitor" },
            answer["devices"]!.AsArray().Select(d => $"{d!["name"]} {d["usbPort"]} {d["deviceKey"]} {d["isPresent"]} {d["detectionSource"]}"));
        var diagnostics = answer["diagnostics"]!;
        // One direct interface, two monitor port entries and no warnings.
        Assert.Equal("1 2 0", $"{diagnostics["directInterfaces"]} {diagnostics["monitorEntries"]} {diagnostics["warnings"]!.AsArray().Count}");
    }

    [Fact]
    public async Task SelectSavesTheChoiceAndAnswersBlankOrUnknownKeys()
    {
        Plug("USB001", "CUTTER01");
        // A key with only VID and PID resolves while a single plotter matches it; the same key is
        // refused at the end, once two are recorded.
        var legacy = await Json(HttpMethod.Post, "api/devices/select", """{"key":"0483:5740"}""");
        Assert.Equal("0483:5740:cutter01", (string?)legacy["deviceKey"]);
        Plug("USB002", "CUTTER02", present: false);

        // The instance is upper case here, yet the saved key is the listed device's lower-case
        // one.
        await Json(HttpMethod.Post, "api/devices/select", """{"key":"0483:5740:CUTTER02"}""");

        Assert.Equal("0483:5740:cutter02", UsbPlotterSelection.Load());
        var devices = (await Json(HttpMethod.Get, "api/devices"))["devices"]!.AsArray();
        Assert.Equal("0483:5740:cutter02", (string?)devices.Single(d => (bool)d!["isSelected"]!)!["deviceKey"]);
        // The two successful selects reported one change each.
        Assert.Equal(2, _changes);
        Assert.Equal("Escolha uma plotter válida.", await Failure("api/devices/select", """{"key":" "}"""));
        Assert.Equal("A plotter escolhida não foi encontrada.", await Failure("api/devices/select", """{"key":"0483:5740"}"""));
    }

    [Fact]
    public async Task SendWritesTheJobToThePlotterAndAnswersEmptyJobsAndMissingPlotters()
    {
        var plotter = Plug("USB001", "CUTTER01");
        // 24 characters repeated 500 times make a 12000-byte job, which bytesWritten must match.
        var data = string.Concat(Enumerable.Repeat("PU0,0;PD400,0;PD400,400;", 500));

        var sent = await Json(HttpMethod.Post, "api/send", Job(data));

        Assert.Equal(data.Length, (int)sent["bytesWritten"]!);
        Assert.Equal(data, File.ReadAllText(plotter));
        // An empty body and a job of only whitespace fail with different messages.
        Assert.Equal("Tamanho de trabalho inválido.", await Failure("api/send", string.Empty));
        Assert.Equal("O trabalho PLT está vazio.", await Failure("api/send", Job(" ")));
        // Removing the entry unplugs the plotter, so the same job now fails.
        File.Delete(plotter);
        Assert.Equal("A STM3210 CUTTER não está conectada.", await Failure("api/send", Job(data)));
    }

    [Fact]
    public async Task CancelInterruptsTheRunningSendAndASecondJobIsRefusedMeanwhile()
    {
        var plotter = Plug("USB001", "CUTTER01");
        File.Delete(plotter);
        // Mode 0600 octal gives owner read and write; the pipe holds the writer until the test
        // reads, which keeps the first send in flight.
        Assert.Equal(0, mkfifo(plotter, Convert.ToInt32("600", 8)));
        var job = Job(new string('A', 1024 * 1024));

        // Started without awaiting, because it answers only after the cancel; a cancelled send
        // answers 409.
        var first = Json(HttpMethod.Post, "api/send", job, HttpStatusCode.Conflict);
        using var input = new FileStream(plotter, FileMode.Open, FileAccess.Read);
        var buffer = new byte[4096];
        long received = input.Read(buffer, 0, buffer.Length);
        // The bridge holds this named mutex while a send is running.
        Assert.True(Mutex.TryOpenExisting(@"Local\JalvaNor.ConectorUSB.Transmitting", out var watcher));
        var second = await Json(HttpMethod.Post, "api/send", job, HttpStatusCode.Conflict);
        var cancel = await Json(HttpMethod.Post, "api/cancel", string.Empty);
        // Drains the pipe to its end, so the bridge's last write completes and the first request
        // can answer.
        for (int read; (read = input.Read(buffer, 0, buffer.Length)) > 0;) received += read;
        var canceled = await first;
        using (watcher)
        {
            // Acquiring the mutex at once shows the bridge released it after the cancel.
            Assert.True(watcher.WaitOne(0));
            watcher.ReleaseMutex();
        }

        Assert.True((bool)second["busy"]!);
        Assert.True((bool)cancel["canceled"]!);
        Assert.True((bool)canceled["canceled"]!);
        // Every byte reported as written reached the reader, and the send stopped after the first
        // byte but before the full megabyte.
        Assert.Equal(received, (int)canceled["bytesWritten"]!);
        Assert.InRange(received, 1, 1024 * 1024 - 1);
        // With nothing running, cancel answers false.
        Assert.False((bool)(await Json(HttpMethod.Post, "api/cancel", string.Empty))["canceled"]!);
    }

    [Fact]
    public async Task BrowserRulesAllowOnlyListedOriginsAndAnswerPreflightAndUnknownRoutes()
    {
        // Origins outside the allowed list get 403, including the plain http form of a host whose
        // https www form is allowed.
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(HttpMethod.Get, "api/status", origin: "https://evil.example")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await Call(HttpMethod.Get, "api/status", origin: "http://portal.example")).StatusCode);
        var page = await Call(HttpMethod.Get, "api/status", origin: "http://localhost:5173");
        Assert.Equal("http://localhost:5173", page.Headers.GetValues("Access-Control-Allow-Origin").Single());

        // A preflight answers 204 and echoes the allowed origin.
        var preflight = await Call(HttpMethod.Options, "api/send", origin: "https://www.portal.example");

        Assert.Equal(HttpStatusCode.NoContent, preflight.StatusCode);
        Assert.Equal("https://www.portal.example", preflight.Headers.GetValues("Access-Control-Allow-Origin").Single());
        // An unknown route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Call(HttpMethod.Get, "api/nada")).StatusCode);
    }
}
