using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace StingrayDeviceManager;

/// <summary>
/// Finds the console's serial devices (the ZYNQ and SMARC switcher cards and the audio engine)
/// through WMI, compares them with the configuration saved in the registry and Q8Serial.ini, and
/// saves a new configuration.
/// </summary>
public class SerialDeviceChecker
{
    private const string LocationSection = "Location";
    private const string SlotKey = "Slot";

    private static readonly Regex ComPortRx = new(@"\((COM\d+)\)", RegexOptions.Compiled);
    private static readonly Regex FirmwareNameRx = new(@"^(?:(ZYNQ|SMARC) ([AB])|(Engine))$", RegexOptions.Compiled);

    /// <summary>
    /// Every console has one card of each type.
    /// </summary>
    public static readonly SwitcherCardType[] ExpectedCardTypes = { SwitcherCardType.ZYNQ, SwitcherCardType.SMARC };

    /// <summary>
    /// The root port (hub) each card's cable is on: USB cable 5 for the ZYNQ card, 6 for the SMARC card.
    /// </summary>
    public static readonly Dictionary<SwitcherCardType, int> ExpectedCardHubLocation = new()
    {
        [SwitcherCardType.ZYNQ] = 2,
        [SwitcherCardType.SMARC] = 3,
    };

    public static readonly UsbLocation ExpectedEngineLocation = new(0, null, 1);

    private readonly string _registryKeyPath;
    private readonly string _switcherRegistryKeyPath;
    private readonly string _engineRegistryKeyPath;
    private readonly string _iniFilePath;
    private readonly List<ISerialDevice> _serialDevices = new();

    /// <summary>
    /// Null key paths mean the Constants ones, under HKLM. Windows paths such as D:\Quantum8 name a
    /// folder on other systems too.
    /// </summary>
    public SerialDeviceChecker(string? registryKeyPath, string? switcherRegistryKeyPath, string? engineRegistryKeyPath, string iniFilePath)
    {
        _registryKeyPath = registryKeyPath ?? Constants.RegistryKeyPath;
        _switcherRegistryKeyPath = switcherRegistryKeyPath ?? Constants.SwitcherRegistryKeyPath;
        _engineRegistryKeyPath = engineRegistryKeyPath ?? Constants.EngineRegistryKeyPath;
        _iniFilePath = iniFilePath.Replace('\\', Path.DirectorySeparatorChar);
    }

    public IEnumerable<ISerialDevice> SerialDevices => _serialDevices;
    public SwitcherCard? ZynqSwitcher => _serialDevices.OfType<SwitcherCard>().FirstOrDefault(card => card.SwitcherType == SwitcherCardType.ZYNQ);
    public SwitcherCard? SmarcSwitcher => _serialDevices.OfType<SwitcherCard>().FirstOrDefault(card => card.SwitcherType == SwitcherCardType.SMARC);
    public Engine? Engine => _serialDevices.OfType<Engine>().FirstOrDefault();

    /// <summary>
    /// The port, A or B, that every card found is cabled from; null when they differ or none is found.
    /// </summary>
    public SwitcherCardLocation? Location { get; private set; }

    /// <summary>
    /// Previous configuration -> device now, for each device that is new (Discovered) or whose saved
    /// COM port or slot differs (Saved). Unchanged devices are not listed.
    /// </summary>
    public Dictionary<ISerialDeviceConfiguration, ISerialDevice> UnknownConfigurations { get; } = new();

    /// <summary>
    /// True when the ini file exists and its SHA1 is the one saved in the registry.
    /// </summary>
    public bool ValidIniFile { get; private set; }

    /// <summary>
    /// Runs on a worker thread and clears earlier results first, so callers must await it before
    /// reading the results. fullSearch is not used.
    /// </summary>
    public Task Scan(bool fullSearch = false)
    {
        return Task.Run(() =>
        {
            _serialDevices.Clear();
            UnknownConfigurations.Clear();
            foreach (var device in new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE PNPClass = 'Ports' AND PNPDeviceID like 'USB%'").Get().OfType<ManagementObject>())
            {
                if (device["Name"] is not string name || ComPortRx.Match(name) is not { Success: true } comPort) continue;
                object[] propertyArgs = { new[] { "DEVPKEY_Device_LocationPaths", "DEVPKEY_Device_BusReportedDeviceDesc" }, string.Empty };
                device.InvokeMethod("GetDeviceProperties", propertyArgs);
                var properties = ((ManagementBaseObject[])propertyArgs[1])
                    .Select(property => property.Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data")?.Value).ToArray();
                if (properties.Length <= 1 || properties[0] is not string[] locationPaths || properties[1] is not string firmwareName) continue;

                // Only the location path through a USB root hub is used.
                var location = UsbHubFinder.GetUsbLocation(locationPaths.FirstOrDefault(s => s.Contains("#USBROOT")));
                var firmware = FirmwareNameRx.Match(firmwareName.Trim());
                if (location == null || !firmware.Success) continue;

                _serialDevices.Add(firmware.Groups[3].Success
                    ? new Engine(comPort.Groups[1].Value, location)
                    : new SwitcherCard(Enum.Parse<SwitcherCardType>(firmware.Groups[1].Value), Enum.Parse<SwitcherCardLocation>(firmware.Groups[2].Value), comPort.Groups[1].Value, location));
            }

            var cardLocations = _serialDevices.OfType<SwitcherCard>().Select(card => card.Location).Distinct().ToArray();
            Location = cardLocations.Length == 1 ? cardLocations[0] : null;
            if (Engine is { } engine)
            {
                _serialDevices[_serialDevices.IndexOf(engine)] = engine with { Slot = Location };
            }

            FindUnknownConfigurations();
            ValidIniFile = File.Exists(_iniFilePath) && GetHash(_iniFilePath) == ReadRegistryValue(_registryKeyPath, Constants.IniFileHashValueName);
        });
    }

    private void FindUnknownConfigurations()
    {
        foreach (var (card, valueName) in new[] { (ZynqSwitcher, Constants.ZynqComPortValueName), (SmarcSwitcher, Constants.SmarcComPortValueName) })
        {
            if (card == null) continue;
            var savedComPort = ReadRegistryValue(_switcherRegistryKeyPath, valueName);
            if (savedComPort == null)
            {
                UnknownConfigurations[new SwitcherCardConfiguration(card.SwitcherType, SerialConfigurationType.Discovered)] = card;
            }
            else if (savedComPort != card.ComPort)
            {
                UnknownConfigurations[new SwitcherCardConfiguration(card.SwitcherType, SerialConfigurationType.Saved, ComPort: savedComPort)] = card;
            }
        }

        if (Engine is not { } engine) return;
        var savedEngineComPort = ReadRegistryValue(_engineRegistryKeyPath, Constants.EngineComPortValueName);
        SwitcherCardLocation? savedSlot = Enum.TryParse<SwitcherCardLocation>(ReadIniValue(LocationSection, SlotKey), out var slot) ? slot : null;
        if (savedEngineComPort == null)
        {
            UnknownConfigurations[new EngineConfiguration(SerialConfigurationType.Discovered)] = engine;
        }
        else if (savedEngineComPort != engine.ComPort || savedSlot != engine.Slot)
        {
            UnknownConfigurations[new EngineConfiguration(SerialConfigurationType.Saved, ComPort: savedEngineComPort, Slot: savedSlot)] = engine;
        }
    }

    /// <summary>
    /// Saves the COM ports of the devices (null: those of the last scan) to the registry, and writes
    /// the ini file, named as the one the constructor was given, in directory with the slot (null:
    /// the last scan's) and the COM ports. Mirrors EthernetAdapterLocator.ConfigureAdapters.
    /// </summary>
    public Task Configure(string directory, IEnumerable<ISerialDevice>? devices = null, SwitcherCardLocation? slot = null, bool removeAbsentDevices = true)
    {
        return Task.Run(() =>
        {
            var serialDevices = (devices ?? SerialDevices).ToArray();
            if (removeAbsentDevices)
            {
                // Runs the external cleanup tool for "Ports" devices before configuring. A failure
                // to start or a nonzero exit aborts configuration.
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = Constants.DeviceCleanupLocation,
                    Arguments = "Ports",
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                if (process == null) throw new SerialDeviceCleanupException(-1, "Failed to start cleanup process");
                // Both pipes are read while the tool runs, so its output never fills them.
                process.BeginOutputReadLine();
                var error = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new SerialDeviceCleanupException(process.ExitCode, error.Result);
                }
            }

            var zynq = serialDevices.OfType<SwitcherCard>().FirstOrDefault(card => card.SwitcherType == SwitcherCardType.ZYNQ);
            var smarc = serialDevices.OfType<SwitcherCard>().FirstOrDefault(card => card.SwitcherType == SwitcherCardType.SMARC);
            var engine = serialDevices.OfType<Engine>().FirstOrDefault();
            if ((slot ?? Location) is not { } engineSlot)
            {
                throw new EngineLocationUnknownException(zynq?.Location, smarc?.Location);
            }

            var comPorts = new[]
            {
                (_switcherRegistryKeyPath, Constants.ZynqComPortValueName, zynq?.ComPort),
                (_switcherRegistryKeyPath, Constants.SmarcComPortValueName, smarc?.ComPort),
                (_engineRegistryKeyPath, Constants.EngineComPortValueName, engine?.ComPort),
            };
            var ini = new StringBuilder($"[{LocationSection}]\r\n{SlotKey}={engineSlot}\r\n[Serial]\r\n");
            foreach (var (keyPath, valueName, comPort) in comPorts.Where(port => port.Item3 != null))
            {
                using var key = Registry.LocalMachine.CreateSubKey(keyPath);
                key.SetValue(valueName, comPort!);
                ini.Append($"{valueName}={comPort}\r\n");
            }

            directory = directory.Replace('\\', Path.DirectorySeparatorChar);
            Directory.CreateDirectory(directory);
            var iniPath = Path.Combine(directory, Path.GetFileName(_iniFilePath));
            File.WriteAllText(iniPath, ini.ToString());
            using var mainKey = Registry.LocalMachine.CreateSubKey(_registryKeyPath);
            mainKey.SetValue(Constants.IniFileHashValueName, GetHash(iniPath));
        });
    }

    private static string GetHash(string path) => Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(path)));

    private static string? ReadRegistryValue(string keyPath, string valueName)
    {
        using var key = Registry.LocalMachine.OpenSubKey(keyPath);
        return key?.GetValue(valueName) as string;
    }

    /// <summary>
    /// The value of key in [section] of the ini file; null when the file, section or key is missing.
    /// </summary>
    private string? ReadIniValue(string section, string key)
    {
        if (!File.Exists(_iniFilePath)) return null;
        var currentSection = string.Empty;
        foreach (var line in File.ReadLines(_iniFilePath).Select(line => line.Trim()))
        {
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                currentSection = line.Trim('[', ']');
            }
            else if (currentSection == section && line.Split('=', 2) is [var name, var value] && name.Trim() == key)
            {
                return value.Trim();
            }
        }

        return null;
    }
}
