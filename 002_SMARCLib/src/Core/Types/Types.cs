using System;
using System.Net;

namespace SMARCLib.Core.Types;

public record BootConfig(BootMode Current, BootMode Default, BootMode? Next = null)
{
    public static BootConfig UnknownBootConfig =>
        new BootConfig(BootMode.Unknown, BootMode.Unknown);

    public static BootMode GetBootModeFromGrubString(String grubString)
    {
        // Whitespace and case are ignored; unrecognised names give Unknown rather than failing.
        return grubString.Trim().ToLower() switch
        {
            "system" => BootMode.Normal,
            "recovery" => BootMode.Recovery,
            _ => BootMode.Unknown
        };
    }

    /// <summary>
    /// Anything but Recovery, including Unknown, becomes "system", so Unknown never survives a
    /// round trip.
    /// </summary>
    public static String GetGrubStringFromBootMode(BootMode mode)
    {
        return mode switch
        {
            BootMode.Recovery => "recovery",
            _ => "system"
        };
    }
}

public record SMARCInfo(SurfaceLocation Location, IPAddress? SlotA, IPAddress? SlotB);
