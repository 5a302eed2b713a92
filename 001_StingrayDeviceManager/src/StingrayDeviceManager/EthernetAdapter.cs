namespace StingrayDeviceManager;

/// <summary>
/// Represents a USB->Ethernet adapter, including network configuration.
/// </summary>
/// <param name="DeviceLocation">The USB topological location of the device.</param>
/// <param name="EthernetAdapterId">The system-dependent ID used to disable or enable the adapter.</param>
/// <param name="InterfaceIndex">Interface Index value of adapter.</param>
/// <param name="MacAddress">This adapter's MAC Address.</param>
/// <param name="DeviceId">The local system's device ID, including USB location and other
/// system-dependent device descriptors.</param>
/// <param name="IpAddress">When not <c>null</c>, indicates this adapter has an auto-configured IP address
/// on the Audio/Video LAN.</param>
/// <param name="SubnetMask">Corresponding IP Subnet Mask.</param>
/// <param name="Location">When not <c>null</c>, indicates the physical location on the switcher device.</param>
public record class EthernetAdapter(
    UsbLocation DeviceLocation,
    string EthernetAdapterId,
    uint InterfaceIndex,
    string MacAddress,
    string? DeviceId = null,
    string? IpAddress = null,
    string? SubnetMask = null,
    SwitcherCardLocation? Location = null,
    NetworkAdapterType? Type = null)
{
    /// <summary>
    /// User-readable Adapter name, based on the physical location of the device, or its order on the USB bus.
    /// </summary>
    public string AdapterName => Location.HasValue && Type.HasValue ?
            $"{Type} {Location}".Trim()
            : $"Temp{InterfaceIndex}";

    /// <summary>
    /// Every dash becomes a colon, so "00-1A-2B-3C-4D-5E" reads "00:1A:2B:3C:4D:5E". A MAC address
    /// with no dashes is returned unchanged, and other separators such as dots are kept as they
    /// are. The result is computed on each read and never stored.
    /// </summary>
    public string FormattedMacAddress => MacAddress.Replace('-', ':');
}
