// Stand-in tool for running the connector on Linux, not part of it: plugs a stand-in plotter in as
// Windows records it (the USB monitor's port and the device's name in the registry, through Mono's
// registry) and creates its entry in STUB_USB_DEVICES, which stubs/windows-usb.c reads; unplugging
// removes the entry and leaves the registry as the spooler leaves it.
using System;
using System.IO;
using Microsoft.Win32;

static class Plug
{
    static int Main(string[] args)
    {
        var devices = Environment.GetEnvironmentVariable("STUB_USB_DEVICES");
        if (args.Length == 4 && args[0] == "--unplug")
        {
            File.Delete(Path.Combine(devices, Entry(args[1], args[2], args[3])));
            return 0;
        }

        if (args.Length != 5 || string.IsNullOrEmpty(devices))
        {
            Console.Error.WriteLine("usage: plug USBnnn VID PID INSTANCE NAME | plug --unplug VID PID INSTANCE (STUB_USB_DEVICES set)");
            return 2;
        }

        string port = args[0], vid = args[1].ToUpperInvariant(), pid = args[2].ToUpperInvariant(), instance = args[3];
        var entry = Entry(vid, pid, instance);
        using (var ports = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Monitors\USB Monitor\UsbPortList"))
        {
            ports.SetValue(port, @"\\?\" + entry.ToLowerInvariant() + "#{28d78fad-5a12-11d1-ae5b-0000f803a8c2}");
        }

        using (var device = Registry.LocalMachine.CreateSubKey($@"SYSTEM\CurrentControlSet\Enum\USB\VID_{vid}&PID_{pid}\{instance}"))
        {
            device.SetValue("FriendlyName", args[4]);
        }

        Directory.CreateDirectory(devices);
        var path = Path.Combine(devices, entry);
        if (!File.Exists(path))
        {
            File.WriteAllBytes(path, new byte[0]);
        }

        return 0;
    }

    // A device instance ID with '\' written '#', as stubs/windows-usb.c names its entries.
    static string Entry(string vid, string pid, string instance) =>
        $"USB#VID_{vid.ToUpperInvariant()}&PID_{pid.ToUpperInvariant()}#{instance}";
}
