/*
 * Network adapter kinds, with explicit values so their numbers stay fixed.
 */
namespace StingrayDeviceManager;

public enum NetworkAdapterType
{
    Engine = 0,
    External = 1,
    ZYNQ = 2,
    SMARC = 3,
}
