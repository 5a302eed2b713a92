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

public enum BootMode
{
    Unknown,
    Normal,
    Recovery
}

/// <summary>
/// The value gives the last part of the surface CPU's address: Left is .2, Centre .3, Right .4.
/// </summary>
public enum SurfaceLocation
{
    Left,
    Centre,
    Right
}

/// <summary>
/// The engine slot, A or B, that the switcher cards are cabled from.
/// </summary>
public enum EngineLocation
{
    A,
    B
}

public static class SurfaceAddress
{
    /// <summary>
    /// The first two parts of every surface CPU address, from the SMARC_NETWORK setting.
    /// </summary>
    private static string Network => Environment.GetEnvironmentVariable("SMARC_NETWORK") ?? "169.254";

    /// <summary>
    /// Slot A surfaces sit on the network of the PC's 169.254.12.1 adapter, slot B on 169.254.22.1.
    /// </summary>
    private static IEnumerable<SMARCInfo> Surfaces => Enum.GetValues<SurfaceLocation>().Select(surface =>
        new SMARCInfo(surface, IPAddress.Parse($"{Network}.12.{2 + (int)surface}"), IPAddress.Parse($"{Network}.22.{2 + (int)surface}")));

    /// <summary>
    /// Gets the surface CPU's address for slot A and for slot B
    /// </summary>
    /// <param name="surface">Surface location</param>
    /// <returns>The slot A and slot B addresses</returns>
    public static (IPAddress SlotA, IPAddress SlotB) GetIpAddressForSurface(SurfaceLocation surface)
    {
        var info = Surfaces.First(info => info.Location == surface);
        return (info.SlotA!, info.SlotB!);
    }
}
