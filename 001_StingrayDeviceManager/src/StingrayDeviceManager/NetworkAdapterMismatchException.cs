/*
 * Reports an unrecognised network adapter with a fixed title and advice; the optional message is
 * passed through as the detail text.
 */
namespace StingrayDeviceManager;

public class NetworkAdapterMismatchException : StingrayHardwareException
{
    public NetworkAdapterMismatchException(string? message = null) : base(
        "Unknown network adapter detected",
        "Please ensure there are no external USB ethernet adapters connected to the PC.\n" +
        "Contact ZenbeNia support for more information",
        message)
    {
    }
}
