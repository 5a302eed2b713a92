/*
 * Tags a serial configuration as mapped, discovered or saved, numbered from zero.
 */
namespace StingrayDeviceManager;

public enum SerialConfigurationType
{
    Mapped = 0,
    Discovered = 1,
    Saved = 2,
}
