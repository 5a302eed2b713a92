/*
 * Extension and helper methods that turn switcher card types into display names and map a located
 * Ethernet adapter to the switcher card type it serves.
 */
using System;

namespace StingrayDeviceManager;

public static class ConversionUtils
{
    /// <summary>
    /// Only the two card types have names; any other value throws NotImplementedException.
    /// </summary>
    public static string GetFriendlyName(this SwitcherCardType type) => type switch
    {
        SwitcherCardType.ZYNQ => "Surface FPGA",
        SwitcherCardType.SMARC => "Surface CPU",
        _ => throw new NotImplementedException()
    };

    /// <summary>
    /// Returns null for a null adapter and for any adapter type other than ZYNQ or SMARC, such as
    /// Engine.
    /// </summary>
    public static SwitcherCardType? GetSwitcherCardTypeFromAdapter(EthernetAdapter? adapter)
    {
        if (adapter is null) return null;
        
        return adapter.Type switch
        {
            NetworkAdapterType.ZYNQ => SwitcherCardType.ZYNQ,
            NetworkAdapterType.SMARC => SwitcherCardType.SMARC,
            _ => null
        };
    }
}
