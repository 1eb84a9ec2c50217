using Microsoft.Win32;

namespace JalvaNor.Capturador;

/// <summary>
/// The chosen device key, kept for the current user on this computer across restarts.
/// </summary>
public static class UsbPlotterSelection
{
    private const string KeyPath = @"Software\JalvaNor\ConectorUSB";
    private const string ValueName = "DeviceKey";

    public static string? Load()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath);
        return key?.GetValue(ValueName)?.ToString();
    }

    public static void Save(string deviceKey)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        key.SetValue(ValueName, deviceKey);
    }
}
