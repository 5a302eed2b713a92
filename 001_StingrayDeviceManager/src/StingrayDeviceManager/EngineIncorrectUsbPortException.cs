/*
 * Reports an engine found on a different PC USB port than expected, keeping both locations as
 * properties and listing them in the detail text passed to the base.
 */
namespace StingrayDeviceManager;

public class EngineIncorrectUsbPortException : StingrayHardwareException
{
    public UsbLocation CurrentLocation { get; }
    public UsbLocation ExpectedLocation { get; }

    public EngineIncorrectUsbPortException(UsbLocation current, UsbLocation expected)
        : base(
        "Incorrect internal engine USB connection",
        "Check PC USB connection inside engine",
        $"Engine is connected to the wrong USB port on the PC.\n" +
        $"Expected: {expected}\n" +
        $"Actual: {current}")
    {
        CurrentLocation = current;
        ExpectedLocation = expected;
    }
}
