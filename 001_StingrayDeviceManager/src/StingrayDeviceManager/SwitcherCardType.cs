/*
 * Names the two switcher card kinds, ZYNQ and SMARC, numbered zero and one.
 */
namespace StingrayDeviceManager;

public enum SwitcherCardType
{
    ZYNQ = 0,
    SMARC = 1,
}
