using System.Text.RegularExpressions;

namespace ScanRepeater.Sender;

internal static class DeviceNames
{
    private static readonly Regex HidIds = new(@"VID_([0-9A-F]{4})&PID_([0-9A-F]{4})(?:&MI_([0-9A-F]{2}))?",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// \\?\HID#VID_0C2E&amp;PID_0B61&amp;MI_00#... gives "HID-клавиатура VID 0C2E, PID 0B61, MI 00". A
    /// path without vendor and product ids is returned as it is.
    /// </summary>
    public static string GetFriendlyName(string deviceName)
    {
        Match match = HidIds.Match(deviceName ?? "");
        if (!match.Success) return deviceName ?? "";
        string name = $"HID-клавиатура VID {match.Groups[1].Value.ToUpperInvariant()}, PID {match.Groups[2].Value.ToUpperInvariant()}";
        return match.Groups[3].Success ? name + ", MI " + match.Groups[3].Value.ToUpperInvariant() : name;
    }
}
