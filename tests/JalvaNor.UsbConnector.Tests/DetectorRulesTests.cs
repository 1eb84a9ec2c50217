/*
 * Checks the detector's rules on hand-built devices that all share VID 0483 and PID 5740. The
 * tests cover how MergeDevices joins direct interfaces with monitor entries and marks the saved
 * device, and how ScanWith treats a source that throws.
 */
using System.ComponentModel;
using JalvaNor.Capturador;
using Xunit;

namespace JalvaNor.UsbConnector.Tests;

public class DetectorRulesTests
{
    /// <summary>
    /// The device path, instance ID and key all derive from instance, and the port defaults to
    /// empty.
    /// </summary>
    private static UsbPlotterInfo Device(string name, string instance, string port = "", bool present = true) =>
        new(name, port, "0483", "5740", $@"USB\VID_0483&PID_5740\{instance}", $@"\\?\usb#vid_0483&pid_5740#{instance}#",
            present, $"0483:5740:{instance}", false);

    [Fact]
    public void MergeTakesTheMonitorsPortKeyAndNameForAGenericMatchKeepsAbsentDevicesAndSortsPresentFirst()
    {
        // Direct "a" has a generic name and its own key, so the merge must take name, port and key
        // from the monitor's "a"; "b" has no monitor entry.
        var direct = new[] { Device("USB Printing Support", "a") with { DeviceKey = "interface-key" }, Device("Suporte de impressão USB", "b") };
        var monitor = new[] { Device("Zeta Cutter", "old", "USB002", present: false), Device("STM3210 CUTTER", "a", "USB001") };

        var merged = UsbPlotterDetector.MergeDevices(direct, monitor, null);

        // Present devices come first, and the monitor-only "old" is kept as absent.
        Assert.Equal(
            new[] { ("STM3210 CUTTER", "USB001", "0483:5740:a", true), ("Suporte de impressão USB", "", "0483:5740:b", true), ("Zeta Cutter", "USB002", "0483:5740:old", false) },
            merged.Select(d => (d.DisplayName, d.UsbPort, d.DeviceKey, d.IsPresent)));
    }

    [Fact]
    public void SavedFullKeySelectsAndLegacyKeySelectsOnlyASingleMatch()
    {
        UsbPlotterInfo[] one = [Device("A", "a")], two = [Device("A", "a"), Device("B", "b")];

        // The saved full key selects "0483:5740:b" despite the difference in case.
        Assert.Equal("B", UsbPlotterDetector.MergeDevices(two, [], "0483:5740:B").Single(d => d.IsSelected).DisplayName);
        Assert.True(UsbPlotterDetector.MergeDevices(one, [], "0483:5740").Single().IsSelected);
        // A VID:PID key that matches two devices selects neither.
        Assert.DoesNotContain(UsbPlotterDetector.MergeDevices(two, [], "0483:5740"), d => d.IsSelected);
    }

    [Fact]
    public void ScanTurnsASourcesAccessFailureIntoAWarningAndLetsOtherFailuresThrough()
    {
        // The direct source throws, yet the monitor's device still comes through with counts 0 and
        // 1 and one warning naming the source.
        var scan = UsbPlotterDetector.ScanWith(() => throw new Win32Exception(5), () => [Device("A", "a", "USB001")], null);

        Assert.Equal(("A", 0, 1), (scan.Devices.Single().DisplayName, scan.DirectInterfaces, scan.MonitorEntries));
        Assert.StartsWith("usb-interface: Win32Exception", Assert.Single(scan.Warnings));
        // An exception of another type propagates.
        Assert.Throws<InvalidOperationException>(() =>
            UsbPlotterDetector.ScanWith(() => [], () => throw new InvalidOperationException(), null));
    }
}
