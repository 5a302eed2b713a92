/*
 * Classifies a serial device as an engine, a switcher card or unknown.
 */
namespace StingrayDeviceManager;

public enum SerialDeviceType
{
    Engine = 0,
    SwitcherCard = 1,
    Unknown = 2,
}
