/*
 * Exposes a serial device's type, COM port name and USB location.
 */
namespace StingrayDeviceManager;

public interface ISerialDevice
{
    SerialDeviceType Type { get; }
    string ComPort { get; }
    UsbLocation UsbDeviceLocation { get; }
}
