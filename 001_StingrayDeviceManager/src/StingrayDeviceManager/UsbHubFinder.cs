using System.Text.RegularExpressions;

namespace StingrayDeviceManager;

/// <summary>
/// Reads the USB topology out of Windows location paths.
/// </summary>
public static class UsbHubFinder
{
    private static readonly Regex PathPartRx = new(@"^(USBROOT|USB)\((\d+)\)$", RegexOptions.Compiled);

    /// <summary>
    /// For <c>PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(2)#USB(1)</c> gives Root 0, Hub 2, Port 1: Root is
    /// the USBROOT number and, of the USB(n) parts after it, Port is the last and Hub the first when
    /// there are two or more. A device on a root port has no hub, and USBMI(n) parts (interfaces of a
    /// composite device) are skipped. Null, or a path without USBROOT, gives null.
    /// </summary>
    public static UsbLocation? GetUsbLocation(string? locationPath)
    {
        int? root = null;
        var ports = new List<int>();
        foreach (var match in (locationPath ?? string.Empty).Split('#').Select(part => PathPartRx.Match(part)).Where(match => match.Success))
        {
            var number = int.Parse(match.Groups[2].Value);
            if (match.Groups[1].Value == "USBROOT")
            {
                root = number;
            }
            else if (root != null)
            {
                ports.Add(number);
            }
        }

        if (root == null || ports.Count == 0)
        {
            return null;
        }

        return new UsbLocation(root.Value, ports.Count > 1 ? ports[0] : null, ports[^1]);
    }
}
