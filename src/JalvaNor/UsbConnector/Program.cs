/*
 * Runs a loopback-only HTTP bridge that lets a web page from an allowed origin read plotter
 * status, list and select USB plotters, send a PLT job and interrupt it, and holds the
 * single-instance entry point that starts the connector's application context. Start opens the
 * listener and a background loop that hands each request to HandleAsync on its own task, so
 * requests run concurrently. Sends are serialized by a one-slot semaphore. The current send's
 * cancellation source and byte progress live in fields guarded by one lock, which is how the
 * cancel route reaches a send running in another request. Dispose ends the listen loop and cancels
 * any active send.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using JalvaNor.Capturador;
using Microsoft.Win32;

namespace JalvaNor.UsbConnector;

public sealed class HttpBridge : IDisposable
{
    private const string Prefix = "http://127.0.0.1:17831/";
    /// <summary>
    /// Upper bound of 10 MiB (10,485,760 bytes), applied to the declared request body length and
    /// again to the encoded payload.
    /// </summary>
    private const int MaxJobBytes = 10 * 1024 * 1024;
    private readonly HttpListener _listener = new();
    /// <summary>
    /// One slot, so at most one /api/send in this process writes to the plotter at a time; a
    /// competing send gets a 409 instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Invoked after a successful selection or send so the owner can react to the changed state; it
    /// runs on the request's thread-pool thread.
    /// </summary>
    private readonly Action _statusChanged;
    /// <summary>
    /// Created by Start. Its token ends the listen loop and is linked into each send's cancellation
    /// source, so Dispose also stops a running transmission.
    /// </summary>
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Cancellation source of the send in progress, or null; read and written only under
    /// _activeSendGate.
    /// </summary>
    private CancellationTokenSource? _activeSend;
    private readonly object _activeSendGate = new();
    /// <summary>
    /// Running total reported by the transport's progress callback for the current send; reset to 0
    /// when a send begins.
    /// </summary>
    private int _activeBytesWritten;

    public HttpBridge(Action statusChanged)
    {
        _statusChanged = statusChanged;
        _listener.Prefixes.Add(Prefix);
    }

    /// <summary>
    /// Must be called before any request is served; the listen loop runs on the thread pool and
    /// Start returns at once.
    /// </summary>
    public void Start()
    {
        _stop = new CancellationTokenSource();
        _listener.Start();
        Task.Run(() => ListenAsync(_stop.Token));
    }

    private async Task ListenAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync().ConfigureAwait(false); }
            catch when (token.IsCancellationRequested || !_listener.IsListening) { break; }
            // Not awaited, so a long send does not block accepting the next request, such as a
            // cancel arriving mid-transmission.
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private static bool OriginAllowed(string? origin)
    {
        if (string.IsNullOrWhiteSpace(origin)) return true;
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback) return true;
        return uri.Scheme == Uri.UriSchemeHttps && (
            uri.Host.Equals("portal-local.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("portal.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("www.portal.example", StringComparison.OrdinalIgnoreCase));
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            var origin = request.Headers["Origin"];
            // Checked before AddCors, so a rejected origin gets its 403 without an
            // Access-Control-Allow-Origin header.
            if (!OriginAllowed(origin))
            {
                await WriteJson(response, 403, new { success = false, message = "Origem não autorizada." });
                return;
            }
            AddCors(response, origin);
            // A preflight gets only the CORS headers and a 204, whatever the path.
            if (request.HttpMethod == "OPTIONS") { response.StatusCode = 204; response.Close(); return; }
            if (request.HttpMethod == "GET" && request.Url?.AbsolutePath == "/api/status")
            {
                // When Detect returns null, the ?. chain yields devicePresent false and null for
                // every other field.
                var device = UsbPlotterDetector.Detect();
                await WriteJson(response, 200, new {
                    connector = true,
                    name = "JalvaNor Conector USB",
                    version = typeof(HttpBridge).Assembly.GetName().Version?.ToString(),
                    devicePresent = device?.IsPresent == true,
                    deviceName = device?.DisplayName,
                    deviceUsbPort = device?.UsbPort,
                    deviceKey = device?.DeviceKey,
                    vid = device?.Vid,
                    pid = device?.Pid
                });
                return;
            }
            if (request.HttpMethod == "GET" && request.Url?.AbsolutePath == "/api/devices")
            {
                var scan = UsbPlotterDetector.Scan();
                var devices = scan.Devices.Select(device => new {
                    deviceKey = device.DeviceKey,
                    name = device.DisplayName,
                    usbPort = device.UsbPort,
                    vid = device.Vid,
                    pid = device.Pid,
                    isPresent = device.IsPresent,
                    isSelected = device.IsSelected,
                    detectionSource = device.DetectionSource
                });
                await WriteJson(response, 200, new {
                    connector = true,
                    version = typeof(HttpBridge).Assembly.GetName().Version?.ToString(),
                    devices,
                    diagnostics = new {
                        directInterfaces = scan.DirectInterfaces,
                        monitorEntries = scan.MonitorEntries,
                        warnings = scan.Warnings
                    }
                });
                return;
            }
            if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/api/devices/select")
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? System.Text.Encoding.UTF8);
                var selection = JsonSerializer.Deserialize<DeviceSelection>(await reader.ReadToEndAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                // A missing body, a JSON null or a blank key all end here; the outer catch turns
                // the exception into a 500 carrying its message.
                if (string.IsNullOrWhiteSpace(selection?.Key)) throw new InvalidOperationException("Escolha uma plotter válida.");
                var device = UsbPlotterDetector.Select(selection.Key) ?? throw new InvalidOperationException("A plotter escolhida não foi encontrada.");
                _statusChanged();
                await WriteJson(response, 200, new { success = true, deviceKey = device.DeviceKey, deviceName = device.DisplayName, deviceUsbPort = device.UsbPort, devicePresent = device.IsPresent });
                return;
            }
            if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/api/cancel")
            {
                bool hadActiveSend;
                int bytesWritten;
                // The flag, the count and the cancel are handled under one lock so they agree with
                // the send's own progress updates and its cleanup. canceled is false when no send
                // exists or a cancel was already requested, as with a second click.
                lock (_activeSendGate)
                {
                    hadActiveSend = _activeSend is not null && !_activeSend.IsCancellationRequested;
                    bytesWritten = _activeBytesWritten;
                    _activeSend?.Cancel();
                }
                await WriteJson(response, 200, new {
                    success = true,
                    canceled = hadActiveSend,
                    bytesWritten,
                    message = hadActiveSend
                        ? "Interrupção solicitada ao envio USB."
                        : "Não há transmissão USB ativa; os dados podem já ter sido entregues à plotter."
                });
                return;
            }
            if (request.HttpMethod == "POST" && request.Url?.AbsolutePath == "/api/send")
            {
                // Checked before reading the body; a request without a known length reports -1 and
                // is refused.
                if (request.ContentLength64 <= 0 || request.ContentLength64 > MaxJobBytes)
                    throw new InvalidOperationException("Tamanho de trabalho inválido.");
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding ?? System.Text.Encoding.UTF8);
                var job = JsonSerializer.Deserialize<SendJob>(await reader.ReadToEndAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                if (string.IsNullOrWhiteSpace(job?.Data)) throw new InvalidOperationException("O trabalho PLT está vazio.");
                var device = UsbPlotterDetector.Detect();
                if (device is null || !device.IsPresent) throw new InvalidOperationException("A STM3210 CUTTER não está conectada.");
                // Encoding.ASCII writes '?' for any non-ASCII character, so PLT text is expected
                // to be plain ASCII.
                var payload = System.Text.Encoding.ASCII.GetBytes(job.Data);
                if (payload.Length > MaxJobBytes) throw new InvalidOperationException("O trabalho ultrapassa o limite permitido.");

                // Zero timeout: a second send is refused immediately rather than queued behind the
                // current one.
                if (!await _sendLock.WaitAsync(0).ConfigureAwait(false))
                {
                    await WriteJson(response, 409, new { success = false, busy = true, message = "Já existe uma transmissão em andamento. Aguarde a conclusão ou interrompa o envio atual antes de iniciar outro trabalho." });
                    return;
                }
                // Held only while this request writes to the plotter; the "Local\" name scopes it
                // to the current session, so another process can see a transmission is running.
                // It is taken with a zero wait, so this never waits for or refuses on another
                // holder.
                using var hardwareGuard = new Mutex(false, @"Local\JalvaNor.ConectorUSB.Transmitting");
                var ownsHardwareGuard = hardwareGuard.WaitOne(0);
                // Linked to _stop so both /api/cancel and disposing the bridge can end the
                // transfer.
                using var sendCancellation = CancellationTokenSource.CreateLinkedTokenSource(_stop?.Token ?? CancellationToken.None);
                // Published for /api/cancel; the reset makes a cancel before the first progress
                // callback report 0 bytes.
                lock (_activeSendGate)
                {
                    _activeSend = sendCancellation;
                    _activeBytesWritten = 0;
                }
                try
                {
                    try
                    {
                        int written;
                        try
                        {
                            // Blocks this thread until the transport returns. The callback stores
                            // each running total under the lock so /api/cancel and the canceled
                            // branch read a consistent value.
                            written = UsbPlotterTransport.Send(device, payload, sendCancellation.Token, value =>
                            {
                                lock (_activeSendGate) _activeBytesWritten = value;
                            });
                        }
                        finally
                        {
                            // Released on the thread that took it, before an await can move on to
                            // another; disposing only closes the handle and keeps it owned.
                            if (ownsHardwareGuard) hardwareGuard.ReleaseMutex();
                        }
                        // Only reached when Send returned normally, so observers are notified of
                        // completed sends only.
                        _statusChanged();
                        await WriteJson(response, 200, new { success = true, bytesWritten = written, deviceName = device.DisplayName, deviceUsbPort = device.UsbPort });
                    }
                    catch (OperationCanceledException)
                    {
                        int bytesWritten;
                        // Reports how far the transfer got before it was interrupted, for the page
                        // to show alongside the warning.
                        lock (_activeSendGate) bytesWritten = _activeBytesWritten;
                        await WriteJson(response, 409, new { success = false, canceled = true, bytesWritten, message = "Envio interrompido. Parte dos dados pode ter chegado à plotter; use o botão físico de parada se ela continuar se movendo." });
                    }
                }
                finally
                {
                    // Cleared only if the field still refers to this send's source, and done
                    // before the semaphore is released, so the next send cannot publish its own
                    // source and then have it cleared here.
                    lock (_activeSendGate)
                        if (ReferenceEquals(_activeSend, sendCancellation)) _activeSend = null;
                    _sendLock.Release();
                }
                return;
            }
            await WriteJson(response, 404, new { success = false, message = "Rota não encontrada." });
        }
        catch (Exception ex)
        {
            // Writes the 500 only while the output stream still accepts writes.
            if (response.OutputStream.CanWrite)
                await WriteJson(response, 500, new { success = false, message = ex.Message });
        }
    }

    private static void AddCors(HttpListenerResponse response, string? origin)
    {
        // The origin is echoed rather than using "*", and Vary: Origin keeps caches from reusing
        // one origin's response for another. The Private-Network header answers browser preflights
        // from public pages calling a loopback address.
        if (!string.IsNullOrWhiteSpace(origin)) response.Headers["Access-Control-Allow-Origin"] = origin;
        response.Headers["Vary"] = "Origin";
        response.Headers["Access-Control-Allow-Methods"] = "GET, POST, OPTIONS";
        response.Headers["Access-Control-Allow-Headers"] = "Content-Type";
        response.Headers["Access-Control-Allow-Private-Network"] = "true";
        response.Headers["Cache-Control"] = "no-store";
    }

    /// <summary>
    /// Sets Content-Length from the serialized bytes and closes the response, so each handler path
    /// writes one reply and returns.
    /// </summary>
    private static async Task WriteJson(HttpListenerResponse response, int status, object value)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(value);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
        response.Close();
    }

    public void Dispose()
    {
        // Cancelling first makes ListenAsync's exception filter treat the failure caused by
        // stopping the listener as shutdown. The active send is cancelled next, and _stop is
        // disposed last because the send's linked source depends on it.
        _stop?.Cancel();
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
        lock (_activeSendGate) _activeSend?.Cancel();
        _stop?.Dispose();
    }

    private sealed record SendJob(string Data, string Label);
    private sealed record DeviceSelection(string Key);
}

internal static class Program
{
    /// <summary>
    /// Windows Forms requires the UI thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // created is false when another instance in the same session already owns this name; that
        // process then returns without starting anything. The using keeps the mutex owned until
        // Application.Run returns.
        using var mutex = new Mutex(true, @"Local\JalvaNor.ConectorUSB", out var created);
        if (!created) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new ConnectorContext());
    }
}
