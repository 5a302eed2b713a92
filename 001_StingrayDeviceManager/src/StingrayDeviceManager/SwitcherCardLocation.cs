/*
 * Names the two switcher card slots, A and B, that the Switcher control highlights.
 */
namespace StingrayDeviceManager;

public enum SwitcherCardLocation
{
    A = 0,
    B = 1,
}
