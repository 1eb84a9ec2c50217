/*
 * Finds USB printing devices from two sources, a direct interface reader and the print spooler's
 * USB Monitor port list in the registry, and merges them into one deduplicated, sorted list that
 * flags the device matching a saved selection key. Scan feeds both readers and the stored key into
 * ScanWith, which turns Win32, I/O, access and security exceptions into warning strings so that
 * one failing source still leaves the other's results. MergeDevices prefers direct entries,
 * borrowing port, key and sometimes the name from a monitor entry matched by path or instance id.
 * Detect and Select run a full scan on every call.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;

namespace JalvaNor.Capturador;

public sealed record UsbPlotterInfo(
    string DisplayName,
    string UsbPort,
    string Vid,
    string Pid,
    string InstanceId,
    string DevicePath,
    bool IsPresent,
    string DeviceKey,
    bool IsSelected)
{
    /// <summary>
    /// Records built by ReadMonitorDevices keep this default, because they never set it.
    /// </summary>
    public string DetectionSource { get; init; } = "usb-monitor";
}

public sealed record UsbPlotterScan(
    IReadOnlyList<UsbPlotterInfo> Devices,
    int DirectInterfaces,
    int MonitorEntries,
    IReadOnlyList<string> Warnings);

public static class UsbPlotterDetector
{
    private const int CrSuccess = 0;
    private const int CmLocateDevnodeNormal = 0;
    /// <summary>
    /// Status bit tested by IsDevicePresent, so a device counts as present only when its node is
    /// started, not merely known to the system.
    /// </summary>
    private const uint DnStarted = 0x00000008;

    internal static readonly Regex UsbPathPattern = new(
        @"^\\\\\?\\usb#vid_(?<vid>[0-9a-f]{4})&pid_(?<pid>[0-9a-f]{4})(?:&[^#]+)*#(?<instance>[^#]+)#",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    private static extern int CM_Locate_DevNodeW(out uint deviceInstance, string? deviceId, int flags);

    [DllImport("cfgmgr32.dll")]
    private static extern int CM_Get_DevNode_Status(out uint status, out uint problemNumber, uint deviceInstance, int flags);

    public static IReadOnlyList<UsbPlotterInfo> DetectAll() => Scan().Devices;

    /// <summary>
    /// The readers are parameters of ScanWith so they can be replaced without touching the registry
    /// or the device APIs.
    /// </summary>
    public static UsbPlotterScan Scan() =>
        ScanWith(UsbPrintInterfaces.Enumerate, ReadMonitorDevices, UsbPlotterSelection.Load());

    internal static UsbPlotterScan ScanWith(
        Func<IReadOnlyList<UsbPlotterInfo>> directReader,
        Func<IReadOnlyList<UsbPlotterInfo>> monitorReader,
        string? selectedKey)
    {
        List<string> warnings = [];
        // Only the four listed exception types are caught; any other exception escapes from the
        // whole scan, and the message records just the source, the exception type name and the
        // HResult in hexadecimal.
        IReadOnlyList<UsbPlotterInfo> Read(Func<IReadOnlyList<UsbPlotterInfo>> reader, string source)
        {
            try
            {
                return reader();
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException or SecurityException)
            {
                warnings.Add($"{source}: {ex.GetType().Name} (0x{ex.HResult:X8})");
                return [];
            }
        }

        var direct = Read(directReader, "usb-interface");
        var monitor = Read(monitorReader, "usb-monitor");

        // Both counts are taken before merging, so together they can exceed Devices.Count when
        // sources overlap.
        return new UsbPlotterScan(
            MergeDevices(direct, monitor, selectedKey),
            direct.Count,
            monitor.Count,
            warnings);
    }

    /// <summary>
    /// A missing UsbPortList key gives an empty list; only value names starting with "USB" are
    /// considered.
    /// </summary>
    private static IReadOnlyList<UsbPlotterInfo> ReadMonitorDevices()
    {
        var result = new List<UsbPlotterInfo>();

        using var portList = Registry.LocalMachine.OpenSubKey(
            @"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\UsbPortList");
        if (portList is null)
        {
            return result;
        }

        foreach (var portName in portList.GetValueNames()
                     .Where(name => name.StartsWith("USB", StringComparison.OrdinalIgnoreCase)))
        {
            // Null values become an empty string, which the pattern rejects, so such ports are
            // skipped.
            var devicePath = portList.GetValue(portName)?.ToString() ?? string.Empty;
            var match = UsbPathPattern.Match(devicePath);
            if (!match.Success)
            {
                continue;
            }

            var vid = match.Groups["vid"].Value.ToUpperInvariant();
            var pid = match.Groups["pid"].Value.ToUpperInvariant();
            var instance = match.Groups["instance"].Value.Replace('#', '\\');
            // With vid 1234, pid ABCD and instance S1 this gives USB\VID_1234&PID_ABCD\S1 as
            // instance id and 1234:ABCD:S1 as device key; vid and pid are upper-cased first.
            var instanceId = $@"USB\VID_{vid}&PID_{pid}\{instance}";
            var deviceKey = $"{vid}:{pid}:{instance}";
            var isPresent = IsDevicePresent(instanceId);
            // MergeDevices treats a name with this prefix as generic and may replace it.
            var friendlyName = ReadDeviceName(vid, pid, instance) ?? $"Dispositivo USB {vid}:{pid}";

            result.Add(new UsbPlotterInfo(
                friendlyName,
                portName,
                vid,
                pid,
                instanceId,
                devicePath,
                isPresent,
                deviceKey,
                false));
        }

        return result;
    }

    internal static IReadOnlyList<UsbPlotterInfo> MergeDevices(
        IReadOnlyList<UsbPlotterInfo> direct,
        IReadOnlyList<UsbPlotterInfo> monitor,
        string? selectedKey)
    {
        List<UsbPlotterInfo> merged = [];
        var matched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var device in direct)
        {
            // A direct entry pairs with the first monitor entry that shares either its device path
            // or its instance id, compared case-insensitively.
            var portMatch = monitor.FirstOrDefault(item =>
                item.DevicePath.Equals(device.DevicePath, StringComparison.OrdinalIgnoreCase) ||
                item.InstanceId.Equals(device.InstanceId, StringComparison.OrdinalIgnoreCase));
            if (portMatch is not null)
            {
                matched.Add(portMatch.DevicePath);
            }

            var genericName =
                device.DisplayName.StartsWith("Dispositivo USB ", StringComparison.OrdinalIgnoreCase) ||
                device.DisplayName.Equals("Suporte de impressão USB", StringComparison.OrdinalIgnoreCase) ||
                device.DisplayName.Equals("USB Printing Support", StringComparison.OrdinalIgnoreCase);
            // Taking the monitor's key means a key saved from a monitor entry still matches once
            // the direct reader also sees the device.
            merged.Add(device with
            {
                UsbPort = portMatch?.UsbPort ?? device.UsbPort,
                DeviceKey = portMatch?.DeviceKey ?? device.DeviceKey,
                DisplayName = genericName && portMatch is not null ? portMatch.DisplayName : device.DisplayName
            });
        }

        // Unmatched monitor entries go after all direct entries, so when paths collide the GroupBy
        // below keeps the direct version.
        merged.AddRange(monitor.Where(item => !matched.Contains(item.DevicePath)));

        // Present devices come first, then devices are ordered by name in the current culture and
        // finally by port.
        var sorted = merged
            .GroupBy(item => item.DevicePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderByDescending(item => item.IsPresent)
            .ThenBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.UsbPort, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var selected = sorted.FirstOrDefault(item =>
            item.DeviceKey.Equals(selectedKey, StringComparison.OrdinalIgnoreCase));

        // A saved key of the shorter VID:PID form is accepted only when exactly one device has
        // that pair; with two identical devices nothing is selected.
        if (selected is null && !string.IsNullOrWhiteSpace(selectedKey))
        {
            var legacy = sorted.Where(item =>
                (item.Vid + ":" + item.Pid).Equals(selectedKey, StringComparison.OrdinalIgnoreCase)).ToList();
            if (legacy.Count == 1)
            {
                selected = legacy[0];
            }
        }

        // Paths are unique after grouping, so at most one entry is flagged as selected.
        return sorted
            .Select(item => item with
            {
                IsSelected = selected is not null &&
                    item.DevicePath.Equals(selected.DevicePath, StringComparison.OrdinalIgnoreCase)
            })
            .ToList();
    }

    /// <summary>
    /// Returns the selected device even when it is not present; with no selection it picks a device
    /// only if exactly one is present, and otherwise returns null.
    /// </summary>
    public static UsbPlotterInfo? Detect()
    {
        var devices = DetectAll();
        var saved = devices.FirstOrDefault(item => item.IsSelected && item.IsPresent)
                    ?? devices.FirstOrDefault(item => item.IsSelected);
        if (saved is not null)
        {
            return saved;
        }

        var present = devices.Where(item => item.IsPresent).ToList();
        if (present.Count != 1)
        {
            return null;
        }

        // Grava o identificador estável na primeira utilização sem selecção
        // manual, sem exigir uma escolha do operador quando só existe um
        // equipamento detectável.
        Select(present[0].DeviceKey);
        return present[0] with { IsSelected = true };
    }

    /// <summary>
    /// A VID:PID key is resolved with the same single-match rule, and the device's full key is
    /// saved instead of the key given; nothing is saved when no device matches.
    /// </summary>
    public static UsbPlotterInfo? Select(string deviceKey)
    {
        var devices = DetectAll();
        var device = devices.FirstOrDefault(item =>
            item.DeviceKey.Equals(deviceKey, StringComparison.OrdinalIgnoreCase));
        if (device is null)
        {
            var legacy = devices.Where(item =>
                (item.Vid + ":" + item.Pid).Equals(deviceKey, StringComparison.OrdinalIgnoreCase)).ToList();
            if (legacy.Count == 1)
            {
                device = legacy[0];
            }
        }

        if (device is null)
        {
            return null;
        }

        UsbPlotterSelection.Save(device.DeviceKey);
        return device with { IsSelected = true };
    }

    /// <summary>
    /// FriendlyName is tried before DeviceDesc, and only the text after the last ';' is kept, so
    /// "a;b;Plotter" becomes "Plotter"; a missing device key gives null.
    /// </summary>
    private static string? ReadDeviceName(string vid, string pid, string instance)
    {
        using var device = Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Enum\USB\VID_{vid}&PID_{pid}\{instance}");

        foreach (var name in new[] { "FriendlyName", "DeviceDesc" })
        {
            var value = device?.GetValue(name)?.ToString();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var separator = value.LastIndexOf(';');
            return separator < 0 ? value : value[(separator + 1)..];
        }

        return null;
    }

    /// <summary>
    /// Any nonzero result from either call counts as not present.
    /// </summary>
    private static bool IsDevicePresent(string instanceId)
    {
        if (CM_Locate_DevNodeW(out var node, instanceId, CmLocateDevnodeNormal) != CrSuccess)
        {
            return false;
        }

        return CM_Get_DevNode_Status(out var status, out _, node, 0) == CrSuccess &&
               (status & DnStarted) != 0;
    }
}
