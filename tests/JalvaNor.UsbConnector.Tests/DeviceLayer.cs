using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Win32;
using Xunit;

namespace JalvaNor.UsbConnector.Tests;

/// <summary>
/// Tests that use the port 17831, the registry or the stand-in's devices folder: each starts with
/// no plotter plugged in and no choice saved, and none runs beside another.
/// </summary>
[Collection("device layer")]
public abstract class DeviceLayer
{
    /// <summary>
    /// The variable must be set; its folder's entries are what the device layer reads as plugged
    /// devices.
    /// </summary>
    private static readonly string Devices = Environment.GetEnvironmentVariable("STUB_USB_DEVICES")!;
    /// <summary>
    /// One client is shared by all tests.
    /// </summary>
    private static readonly HttpClient Http = new() { BaseAddress = new Uri("http://127.0.0.1:17831/") };

    protected DeviceLayer()
    {
        // Passing false lets a missing key pass without throwing; these lines wipe the recorded
        // ports and device names, then the saved choice.
        Registry.LocalMachine.DeleteSubKeyTree("SYSTEM", false);
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\JalvaNor", false);
        Directory.CreateDirectory(Devices);
        foreach (var entry in Directory.GetFileSystemEntries(Devices)) File.Delete(entry);
    }

    /// <summary>Records a plotter as Windows does and, when present, creates its entry.</summary>
    protected static string Plug(string port, string instance, bool present = true)
    {
        // The entry name for VID 0483, PID 5740 and the given instance, with '\' written '#'.
        var entry = $"USB#VID_0483&PID_5740#{instance}";
        using (var ports = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\UsbPortList"))
            ports.SetValue(port, $@"\\?\{entry.ToLowerInvariant()}#{{28d78fad-5a12-11d1-ae5b-0000f803a8c2}}");
        using (var device = Registry.LocalMachine.CreateSubKey($@"SYSTEM\CurrentControlSet\Enum\USB\VID_0483&PID_5740\{instance}"))
            device.SetValue("FriendlyName", "STM3210 CUTTER");
        var path = Path.Combine(Devices, entry);
        // An absent plotter is still recorded in the registry but gets no entry; its path is
        // returned either way, so tests can delete or replace it.
        if (present) File.WriteAllText(path, string.Empty);
        return path;
    }

    protected static Task<HttpResponseMessage> Call(HttpMethod method, string route, string? body = null, string? origin = null)
    {
        var request = new HttpRequestMessage(method, route);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        if (origin is not null) request.Headers.Add("Origin", origin);
        return Http.SendAsync(request);
    }

    protected static async Task<JsonNode> Json(HttpMethod method, string route, string? body = null, HttpStatusCode status = HttpStatusCode.OK)
    {
        // No Origin header is sent from here.
        var response = await Call(method, route, body);
        Assert.Equal(status, response.StatusCode);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    /// <summary>
    /// Failures are expected as 500 with a message field.
    /// </summary>
    protected static async Task<string?> Failure(string route, string body) =>
        (string?)(await Json(HttpMethod.Post, route, body, HttpStatusCode.InternalServerError))["message"];
}
