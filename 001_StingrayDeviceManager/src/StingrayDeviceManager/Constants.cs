/*
 * Shared constants for the program: registry key paths and value names, four fixed MAC address
 * strings, and the location of helper executables under the ProgramData folder.
 */
using System;
using System.IO;

namespace StingrayDeviceManager;

public class Constants
{
    public const string RegistryKeyPath = @"SOFTWARE\ZenbeNia\Stingray";
    public const string SwitcherRegistryKeyPath = @"SOFTWARE\ZenbeNia\Stingray\Switcher";
    public const string EngineRegistryKeyPath = @"SOFTWARE\ZenbeNia\Stingray\Engine";

    public const string ZynqComPortValueName = "SwitcherCOMPort";
    public const string SmarcComPortValueName = "SMARCSwitcherCOMPort";
    public const string EngineComPortValueName = "EngineCOMPort";
    public const string IniFileHashValueName = "Q8SerialSHA1";
    
    public const string ZynqAMacAddress = "00-04-C4-31-2C-9C";
    public const string ZynqBMacAddress = "00-04-C4-31-2C-9E";
    public const string SmarcAMacAddress = "00-04-C4-31-2C-9D";
    public const string SmarcBMacAddress = "00-04-C4-31-2C-9F";

    /// <summary>
    /// This is static rather than const because it is built at runtime from an environment
    /// variable; Path.Combine throws ArgumentNullException if ProgramData is unset.
    /// </summary>
    public static string UtilsLocation = Path.Combine(Environment.GetEnvironmentVariable("ProgramData")!, "ZenbeNia", "bin");
    /// <summary>
    /// Static initializers run in textual order, so UtilsLocation must stay above this line or it
    /// would still be null here.
    /// </summary>
    public static string DeviceCleanupLocation = Path.Combine(UtilsLocation, "DeviceCleanupCmd.exe");
}
