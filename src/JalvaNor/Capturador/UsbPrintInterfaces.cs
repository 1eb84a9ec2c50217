/*
 * Lists present USB printer-class interfaces through SetupAPI and turns each into a
 * UsbPlotterInfo. SetupDiGetClassDevsW builds a device list, and the loop walks it by index until
 * enumeration fails. Each interface's path comes from a two-call read that asks for the size first
 * and then fills the buffer. The path's VID, PID and instance are taken with the detector's
 * UsbPathPattern, and paths the pattern rejects are dropped. The name falls back from friendly
 * name to description to a text built from VID and PID, and the port stays empty. The device list
 * is destroyed whether enumeration ends normally or throws.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace JalvaNor.Capturador;

/// <summary>
/// The "usb-interface" source: every present USB printer-class device interface, through SetupAPI.
/// </summary>
public static class UsbPrintInterfaces
{
    private const int DigcfPresent = 0x00000002;
    private const int DigcfDeviceInterface = 0x00000010;
    /// <summary>
    /// Expected errors: the size-probing detail call must fail with this one, and enumeration must
    /// end with the next one.
    /// </summary>
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorNoMoreItems = 259;
    private const int SpdrpDeviceDesc = 0x00000000;
    private const int SpdrpFriendlyName = 0x0000000C;

    private static readonly Guid UsbPrintInterface = new("28d78fad-5a12-11d1-ae5b-0000f803a8c2");

    /// <summary>
    /// Both structs follow the SetupAPI layouts, and their Size field must hold Marshal.SizeOf of
    /// the struct before they are passed in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInterfaceData
    {
        public int Size;
        public Guid InterfaceClassGuid;
        public int Flags;
        public IntPtr Reserved;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfoData
    {
        public int Size;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevsW(ref Guid classGuid, string? enumerator, IntPtr parent, int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInterfaces(
        IntPtr deviceInfoSet, IntPtr deviceInfo, ref Guid interfaceClassGuid, int index, ref DeviceInterfaceData data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInterfaceDetailW(
        IntPtr deviceInfoSet, ref DeviceInterfaceData data, IntPtr detail, int detailSize, out int requiredSize, ref DeviceInfoData deviceInfo);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceRegistryPropertyW(
        IntPtr deviceInfoSet, ref DeviceInfoData deviceInfo, int property, out int type, byte[] buffer, int size, out int requiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

    public static IReadOnlyList<UsbPlotterInfo> Enumerate()
    {
        var result = new List<UsbPlotterInfo>();
        // A static readonly field can't be passed by ref, so the GUID is copied to a local first.
        var guid = UsbPrintInterface;
        var set = SetupDiGetClassDevsW(ref guid, null, IntPtr.Zero, DigcfPresent | DigcfDeviceInterface);
        if (set == new IntPtr(-1))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        try
        {
            // One interface record serves every index, because SetupDiEnumDeviceInterfaces
            // overwrites it on each call.
            var data = new DeviceInterfaceData { Size = Marshal.SizeOf<DeviceInterfaceData>() };
            for (var index = 0; SetupDiEnumDeviceInterfaces(set, IntPtr.Zero, ref guid, index, ref data); index++)
            {
                // A fresh device record per interface is filled by the detail call and then
                // identifies the device for the property reads.
                var deviceInfo = new DeviceInfoData { Size = Marshal.SizeOf<DeviceInfoData>() };
                var devicePath = ReadDevicePath(set, ref data, ref deviceInfo);
                var match = UsbPlotterDetector.UsbPathPattern.Match(devicePath);
                if (!match.Success)
                {
                    continue;
                }

                // VID and PID are upper-cased while the instance keeps its case; for 0483, 5740
                // and cutter01 the key is "0483:5740:cutter01".
                var vid = match.Groups["vid"].Value.ToUpperInvariant();
                var pid = match.Groups["pid"].Value.ToUpperInvariant();
                // The path writes the instance's separators as '#', so "a#b" becomes "a\b" for the
                // instance ID and key.
                var instance = match.Groups["instance"].Value.Replace('#', '\\');
                var name = ReadProperty(set, ref deviceInfo, SpdrpFriendlyName) ??
                           ReadProperty(set, ref deviceInfo, SpdrpDeviceDesc) ??
                           $"Dispositivo USB {vid}:{pid}";

                // An interface has no spooler port; the merge fills it in from the USB monitor.
                result.Add(new UsbPlotterInfo(
                    name,
                    string.Empty,
                    vid,
                    pid,
                    $@"USB\VID_{vid}&PID_{pid}\{instance}",
                    devicePath,
                    true,
                    $"{vid}:{pid}:{instance}",
                    false) { DetectionSource = "usb-interface" });
            }

            // The loop stops only when enumeration returns false; any error there other than
            // no-more-items is thrown.
            var error = Marshal.GetLastWin32Error();
            if (error != ErrorNoMoreItems)
            {
                throw new Win32Exception(error);
            }
        }
        finally
        {
            SetupDiDestroyDeviceInfoList(set);
        }

        return result;
    }

    private static string ReadDevicePath(IntPtr set, ref DeviceInterfaceData data, ref DeviceInfoData deviceInfo)
    {
        // The first call only reports the size the detail structure needs.
        SetupDiGetDeviceInterfaceDetailW(set, ref data, IntPtr.Zero, 0, out var size, ref deviceInfo);
        var error = Marshal.GetLastWin32Error();
        if (error != ErrorInsufficientBuffer)
        {
            throw new Win32Exception(error);
        }

        // The size from the probe call covers the header and the whole null-terminated path.
        var detail = Marshal.AllocHGlobal(size);
        try
        {
            // cbSize is that of SP_DEVICE_INTERFACE_DETAIL_DATA_W: 8 on 64-bit, 6 on 32-bit; the
            // path follows it at offset 4.
            Marshal.WriteInt32(detail, IntPtr.Size == 8 ? 8 : 6);
            if (!SetupDiGetDeviceInterfaceDetailW(set, ref data, detail, size, out _, ref deviceInfo))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            // Offset 4 skips the cbSize field to reach the path's first character.
            return Marshal.PtrToStringUni(detail + 4) ?? string.Empty;
        }
        finally
        {
            // Freed even when the second call throws.
            Marshal.FreeHGlobal(detail);
        }
    }

    /// <summary>
    /// Reads one string property into a fixed 1024-byte buffer and returns null on any failure,
    /// including a value too large for it, so the caller moves on to its next fallback.
    /// </summary>
    private static string? ReadProperty(IntPtr set, ref DeviceInfoData deviceInfo, int property)
    {
        var buffer = new byte[1024];
        if (!SetupDiGetDeviceRegistryPropertyW(set, ref deviceInfo, property, out _, buffer, buffer.Length, out var size))
        {
            return null;
        }

        // size counts the bytes written, so "AB" and its terminator give 6 bytes, decoded as
        // "AB\0" and trimmed to "AB"; blank values give null so the fallback applies.
        var value = Encoding.Unicode.GetString(buffer, 0, size).TrimEnd('\0');
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}
