/*
 * Signals an invalid serial device configuration, with no message or data.
 */
namespace StingrayDeviceManager;

public class InvalidSerialDeviceConfigurationException : Exception
{
    public InvalidSerialDeviceConfigurationException()
    {
    }
}
