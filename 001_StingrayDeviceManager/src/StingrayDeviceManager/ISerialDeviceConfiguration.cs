namespace StingrayDeviceManager;

/// <summary>
/// A serial device's configuration, as mapped from a device, saved, or newly discovered. Get-only,
/// like ISerialDevice; COM port and USB location may be unknown.
/// </summary>
public interface ISerialDeviceConfiguration
{
    SerialDeviceType Type { get; }
    SerialConfigurationType ConfigurationType { get; }
    string? ComPort { get; }
    UsbLocation? UsbDeviceLocation { get; }
}
