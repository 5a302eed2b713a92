/*
 * Finds USB network adapters through WMI, keeps them by interface index, and gives switcher-card
 * adapters a fixed MAC address, IPv4 address and name by writing commands to one PowerShell
 * process. Scan runs first: it rebuilds the adapter dictionary and empties ChangedAdapters.
 * UpdateEthernetAdapter then stores each edited adapter and records it as changed when its current
 * MAC or IP differs from the fixed value for its type and location. ConfigureAdapters can run an
 * external cleanup tool, renames every typed and located adapter to a temporary name, then applies
 * addresses, names and a registry record of the index, turning anything PowerShell writes to
 * standard error into an exception.
 */
using System.Data;
using System.Diagnostics;
using System.Management;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace StingrayDeviceManager;

public class EthernetAdapterLocator
{
    /// <summary>
    /// These are composite format strings written through StandardInput.WriteLine, and {0} is the
    /// interface index as text, so index 12 gives the session variable $Interface12 that later
    /// commands pipe from.
    /// </summary>
    private const string AssignAdapterCommand = "$Interface{0} = Get-NetAdapter -InterfaceIndex {1}";
    private const string SetNameCommand = "$Interface{0} | Rename-NetAdapter -NewName '{1}'";
    private const string SetMacAddressCommand = "$Interface{0} | Set-NetAdapter -MacAddress '{1}'";
    private const string AddAddressCommand = "$Interface{0} | New-NetIPAddress -AddressFamily IPv4 -IPAddress '{1}' -PrefixLength {2}";
    /// <summary>
    /// Braces are doubled because the text goes through string formatting, which turns {{ into {.
    /// Each removal runs only when its query finds something, so nothing is removed from an adapter
    /// that has no IPv4 address or default gateway.
    /// </summary>
    private const string RemoveAddressesCommand = "if (($Interface{0} | Get-NetIPConfiguration).IPv4Address.IPAddress) {{\r\n" +
                                           "    $Interface{0} | Remove-NetIPAddress -AddressFamily IPv4 -Confirm:$false\r\n" +
                                           "}}\r\n" +
                                           "if (($Interface{0} | Get-NetIPConfiguration).Ipv4DefaultGateway) {{\r\n" +
                                           "    $Interface{0} | Remove-NetRoute -AddressFamily IPv4 -Confirm:$false\r\n" +
                                           "}}";
    private const int PrefixLength = 24;
    private const string SubKeyPath = Constants.SwitcherRegistryKeyPath;
    /// <summary>
    /// Keyed by InterfaceIndex. Scan fills it and UpdateEthernetAdapter overwrites entries by the
    /// same key.
    /// </summary>
    private readonly Dictionary<uint, EthernetAdapter> adapters = new();

    /// <summary>
    /// Yields one card type per changed ZYNQ or SMARC adapter, so changed A and B adapters of one
    /// type give that type twice.
    /// </summary>
    public IEnumerable<SwitcherCardType> ChangedSwitcherCardTypes => ChangedAdapters
        .Where(adapter => adapter.Type is NetworkAdapterType.ZYNQ or NetworkAdapterType.SMARC)
        .Select(adapter => adapter.Type is not NetworkAdapterType.ZYNQ ? SwitcherCardType.SMARC : SwitcherCardType.ZYNQ);

    /// <summary>
    /// ToList builds a new list on each read, so callers iterate a snapshot rather than the live
    /// dictionary.
    /// </summary>
    public List<EthernetAdapter> Adapters => adapters.Values.ToList();
    public HashSet<EthernetAdapter> ChangedAdapters { get; } = new();

    /// <summary>
    /// Both collections are cleared before the search, so a scan that throws part way leaves only
    /// the adapters found up to that point.
    /// </summary>
    public Task Scan(bool fullSearch = false)
    {
        return Task.Run(() =>
        {
            adapters.Clear();
            ChangedAdapters.Clear();
            // Only PnP devices of the Net class whose device ID starts with USB are considered.
            foreach (var device in new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity " + "WHERE PNPClass = 'Net' AND PNPDeviceID like 'USB%'").Get().OfType<ManagementObject>())
            {
                if (device["Name"] is not string name) continue;
                // GetDeviceProperties returns its result through the second argument, and the code
                // reads that slot back after the call. Index 0 is read as the instance id and
                // index 1 as the location paths, following the order requested here.
                object[] interfacePropArgs = {
                    new[] {
                        // Required Properties
                        "DEVPKEY_Device_InstanceId",
                        // ReSharper disable once StringLiteralTypo
                        "DEVPKEY_Device_LocationPaths"
                    }, string.Empty
                };
                device.InvokeMethod("GetDeviceProperties", interfacePropArgs);
                var interfaceProps = (ManagementBaseObject[])interfacePropArgs[1];
                // Devices that return fewer than two property objects are skipped.
                if (interfaceProps.Length <= 1) continue;

                var idProp = interfaceProps[0].Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data");
                var locationProp = interfaceProps[1].Properties.OfType<PropertyData>().FirstOrDefault(p => p.Name == "Data");
                if (idProp == null || locationProp == null) continue;
                var pnpDeviceId = (string) idProp.Value;
                // The first location path containing "#USBROOT" is handed to UsbHubFinder, and a
                // null location skips the device.
                var location = UsbHubFinder.GetUsbLocation(((string[]) locationProp.Value).FirstOrDefault(s => s.Contains("#USBROOT")));
                if (location == null) continue;
                // Backslashes are doubled and single quotes escaped with a backslash so the device
                // id fits inside a quoted WQL string literal.
                var hardwareSearcher = new ManagementObjectSearcher($"SELECT NetConnectionID, InterfaceIndex, MACAddress FROM Win32_NetworkAdapter WHERE PnPDeviceID = '{pnpDeviceId.Replace("\\", "\\\\").Replace("'", "\\'")}'");
                var hardwareSearchResults = hardwareSearcher.Get().OfType<ManagementObject>().ToArray();
                // Two or more matches throw. The code then reads the first result.
                if (hardwareSearchResults.Length > 1)
                {
                    throw new DuplicateNameException($"More than one adapter was found with the same PnPDeviceID! PnPDeviceID: {pnpDeviceId}");
                }

                var hardwareAttributes = hardwareSearchResults.First().Properties.OfType<PropertyData>().ToArray();
                var adapterNameProp = hardwareAttributes.FirstOrDefault(p => p.Name == "NetConnectionID");
                var adapterIndexProp = hardwareAttributes.FirstOrDefault(p => p.Name == "InterfaceIndex");
                var macAddressProp = hardwareAttributes.FirstOrDefault(p => p.Name == "MACAddress");
                if (adapterNameProp == null || adapterIndexProp == null || macAddressProp == null) continue;
                // WMI reports InterfaceIndex as an unsigned 32-bit value, which is unboxed here to
                // key the dictionary.
                var interfaceIndex = (uint)adapterIndexProp.Value;
                var macAddress = (string)macAddressProp.Value;

                // The adapter's address configuration is read in a second query joined on
                // InterfaceIndex.
                var configSearcher = new ManagementObjectSearcher($"SELECT DHCPEnabled, IPAddress, IPSubnet FROM Win32_NetworkAdapterConfiguration WHERE InterfaceIndex = {interfaceIndex}");
                var configSearchResults = configSearcher.Get().OfType<ManagementObject>().ToArray();
                if (configSearchResults.Length > 1)
                {
                    throw new DuplicateNameException($"More than one adapter was found with the same InterfaceIndex! InterfaceIndex: {interfaceIndex}");
                }
                var configProps = configSearchResults.First().Properties.OfType<PropertyData>().ToArray();
                var dhcpProp = configProps.FirstOrDefault(p => p.Name == "DHCPEnabled");
                var ipAddressProp = configProps.FirstOrDefault(p => p.Name == "IPAddress");
                var subnetProp = configProps.FirstOrDefault(p => p.Name == "IPSubnet");
                if (dhcpProp == null || ipAddressProp == null || subnetProp == null) continue;

                // IPAddress and IPSubnet are arrays, and only the first entry is kept. A null
                // array, as an adapter with no link reports, leaves both null.
                var ipAddress = ((string[]?)ipAddressProp.Value)?.FirstOrDefault();
                var subnet = ((string[]?)subnetProp.Value)?.FirstOrDefault();

                var adapter = new EthernetAdapter(location, (string)adapterNameProp.Value, interfaceIndex, macAddress, pnpDeviceId, ipAddress, subnet);
                // Dictionary.Add throws if two scanned devices report the same interface index.
                adapters.Add(interfaceIndex, adapter);
            }
        });
    }

    /// <summary>
    /// The adapter is stored even when it has no type, but only typed adapters are compared against
    /// their expected addresses.
    /// </summary>
    public void UpdateEthernetAdapter(EthernetAdapter adapter)
    {
        // Update stored adapter
        adapters[adapter.InterfaceIndex] = adapter;

        if (adapter.Type == null) return;

        // If adapter category has changed then track it so that CPU can be correctly config'd later.
        var expectedMacAddress = GetMacAddressForNetworkAdapter(adapter);
        var expectedIpAddress = GetIpAddressForNetworkAdapter(adapter);
        // An Engine adapter has an expected IP but no expected MAC, so it returns here and is
        // never added to ChangedAdapters.
        if (expectedMacAddress == null || expectedIpAddress == null) return;

        // The expected MAC uses dashes and is compared in colon form, for example
        // 00-11-22-33-44-55 becomes 00:11:22:33:44:55.
        expectedMacAddress = expectedMacAddress.Replace('-', ':');
        if (expectedMacAddress != adapter.MacAddress || expectedIpAddress != adapter.IpAddress)
        {
            ChangedAdapters.Add(adapter);
        }
    }

    /// <summary>
    /// Returns false only when PowerShell fails to start. Cleanup failures and anything written to
    /// PowerShell's standard error throw instead.
    /// </summary>
    public Task<bool> ConfigureAdapters(IEnumerable<EthernetAdapter>? adapters = null, bool removeAbsentDevices = true)
    {
        return Task.Run(() =>
        {
            // With no argument, it works on a snapshot of the adapters from the last Scan.
            adapters ??= Adapters;
            if (removeAbsentDevices)
            {
                // The cleanup tool is started with the argument Net and must exit with code 0
                // before any adapter is touched.
                var process = Process.Start(new ProcessStartInfo
                {
                    FileName = Constants.DeviceCleanupLocation,
                    Arguments = "Net",
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });
                // A process that could not be started is reported with return code -1.
                if (process == null) throw new NetworkDeviceCleanupException(-1, "Failed to start cleanup process");
                // Both pipes are read while the tool runs, so its output never fills them.
                process.BeginOutputReadLine();
                var error = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // Reading .Result waits for the standard error read started before
                    // WaitForExit, and its text becomes the exception reason.
                    throw new NetworkDeviceCleanupException(process.ExitCode, error.Result);
                }
            }

            using var powershell = CreatePowershellInstance();
            // PowerShell runs with -Command -, so every later step is a line of script written to
            // its standard input.
            if (powershell == null) return false;
            // Closing standard input on the way out ends PowerShell even when configuring throws.
            using var input = powershell.StandardInput;
            // Standard output is read and dropped as it comes, so the objects the commands print
            // never fill its pipe.
            powershell.BeginOutputReadLine();

            // Adapters missing a Location or Type are left untouched by both passes.
            var configuredAdapters = adapters.Where(adapter => adapter is { Location: not null, Type: not null }).ToArray();

            // We need to clear any conflicts first
            foreach (var adapter in configuredAdapters)
            {
                // Every adapter gets a temporary name first, so a final name still held by another
                // adapter does not clash. For example, indexes 7 and 9 swapping names become Temp7
                // and Temp9 before either is given its final name.
                AssignAdapter(powershell, adapter.InterfaceIndex.ToString(), adapter.InterfaceIndex);
                RenameAdapter(powershell, adapter.InterfaceIndex, $"Temp{adapter.InterfaceIndex}", 500);
                Sleep(powershell);
                // The variable is fetched again after the rename so later pipelines start from the
                // renamed adapter.
                AssignAdapter(powershell, adapter.InterfaceIndex.ToString(), adapter.InterfaceIndex);
            }

            foreach (var adapter in configuredAdapters)
            {
                ConfigureAdapter(powershell, adapter);
            }

            // After exit, PowerShell finishes the queued commands and closes its error stream,
            // which lets the ReadToEnd below complete.
            powershell.StandardInput.WriteLine("exit");

            // Only the first three error lines are kept. Empty output trims to "", splits to one
            // empty string and joins back to "", so no exception is thrown.
            var result = powershell.StandardError.ReadToEnd().Trim().Split('\n').Take(3);
            var errors = string.Join('\n', result);
            if (errors != string.Empty)
            {
                throw new NetworkAdapterConfigurationFailedException($"Error: {errors}" +
                                                                     $"\nAdapters:\n- {string.Join("\n- ", configuredAdapters.AsEnumerable())}");
            }

            powershell.WaitForExit();
            return true;
        });
    }

    private void AssignAdapter(Process powershell, string reference, uint id)
    {
        // For example, reference "12" and id 12 write $Interface12 = Get-NetAdapter
        // -InterfaceIndex 12.
        powershell.StandardInput.WriteLine(AssignAdapterCommand, reference, id);
    }

    private bool RenameAdapter(Process powershell, uint id, string name, uint delay = 500)
    {
        // Single quotes are doubled for the single-quoted PowerShell literal, so A'B becomes A''B.
        powershell.StandardInput.WriteLine(SetNameCommand, id, name?.Replace("'", "''"));
        Sleep(powershell, delay);
        return true;
    }

    private void Sleep(Process powershell, uint milliseconds = 250)
    {
        // Each pause is a Sleep command queued in the script, so it delays the commands that
        // follow inside PowerShell, not the calling thread.
        powershell.StandardInput.WriteLine($"Sleep -Milliseconds {milliseconds}");
        powershell.StandardInput.WriteLine();
    }

    private Process? CreatePowershellInstance()
    {
        return Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = "-Command -",
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true
        });
    }

    private void ConfigureAdapter(Process powershell, EthernetAdapter adapter)
    {
        var ipAddress = adapter.Type switch
        {
            NetworkAdapterType.ZYNQ => adapter.Location == SwitcherCardLocation.A ? "169.254.11.1" : "169.254.21.1",
            NetworkAdapterType.SMARC => adapter.Location == SwitcherCardLocation.A ? "169.254.12.1" : "169.254.22.1",
            NetworkAdapterType.Engine => "169.254.10.2",
            _ => null
        };
        var macAddress = adapter.Type switch
        {
            NetworkAdapterType.ZYNQ => adapter.Location == SwitcherCardLocation.A ? Constants.ZynqAMacAddress : Constants.ZynqBMacAddress,
            NetworkAdapterType.SMARC => adapter.Location == SwitcherCardLocation.A ? Constants.SmarcAMacAddress : Constants.SmarcBMacAddress,
            _ => null
        };

        var interfaceReference = adapter.InterfaceIndex.ToString();

        // An Engine adapter has an IP but no MAC in these tables, so it also ends up in this
        // throw.
        if (ipAddress == null || macAddress == null)
        {
            throw new NetworkAdapterMismatchException($"Tried auto-setting address for {adapter.Type}, which is not a valid ");
        }

        powershell.StandardInput.WriteLine(SetMacAddressCommand, interfaceReference, macAddress);
        // Two seconds are queued after the MAC change before the adapter is fetched again.
        Sleep(powershell, 2000);

        // The variable is fetched again after the MAC change so later commands pipe a fresh
        // adapter object.
        AssignAdapter(powershell, adapter.InterfaceIndex.ToString(), adapter.InterfaceIndex);

        // Old IPv4 addresses and routes are removed before the new address is added, so the
        // adapter is left with the single fixed address.
        powershell.StandardInput.WriteLine(RemoveAddressesCommand, interfaceReference);
        Sleep(powershell);
        powershell.StandardInput.WriteLine(AddAddressCommand, interfaceReference, ipAddress, PrefixLength);
        Sleep(powershell);
        if (!RenameAdapter(powershell, adapter.InterfaceIndex, adapter.AdapterName, 500))
            throw new NetworkAdapterConfigurationFailedException("Failed to rename adapter", adapter);

        // The key is created once if absent, because SaveNetworkAdapterID only opens it and
        // returns false when it is missing.
        if (!NetworkKeyExists())
        {
            Registry.LocalMachine.CreateSubKey(SubKeyPath).Dispose();
        }

        // The registry value is written as soon as this adapter's commands are queued, before
        // PowerShell has run them or reported errors.
        SaveNetworkAdapterID(adapter);
        powershell.StandardInput.WriteLine();
    }

    /// <summary>
    /// Writes a DWORD named ZYNQAdapterIndex or SMARCAdapterIndex under HKLM, so one adapter index
    /// is kept per card type and a later adapter of the same type replaces it. Any other type
    /// throws.
    /// </summary>
    private static bool SaveNetworkAdapterID(EthernetAdapter adapter)
    {
        using var key = Registry.LocalMachine.OpenSubKey(SubKeyPath, true);
        if (key == null) return false;
        var cardType = adapter.Type switch
        {
            NetworkAdapterType.ZYNQ => "ZYNQ",
            NetworkAdapterType.SMARC => "SMARC",
            _ => throw new NetworkAdapterConfigurationFailedException($"Failed to save adapter ID! Selected adapter is not a ZYNQ or SMARC network interface!", adapter)
        };
        key.SetValue($"{cardType}AdapterIndex", adapter.InterfaceIndex, RegistryValueKind.DWord);
        return true;
    }

    private static bool NetworkKeyExists()
    {
        using var key = Registry.LocalMachine.OpenSubKey(SubKeyPath);
        return key != null;
    }

    private static SwitcherCardType? NetworkAdapterToSwitcherCard(NetworkAdapterType type)
    {
        return type switch
        {
            NetworkAdapterType.ZYNQ => SwitcherCardType.ZYNQ,
            NetworkAdapterType.SMARC => SwitcherCardType.SMARC,
            _ => null
        };
    }

    /// <summary>
    /// Uses the same type and location table as ConfigureAdapter. An untyped or Engine adapter
    /// gives null.
    /// </summary>
    public static string? GetMacAddressForNetworkAdapter(EthernetAdapter adapter)
    {
        return adapter.Type switch
        {
            NetworkAdapterType.ZYNQ => adapter.Location == SwitcherCardLocation.A ? Constants.ZynqAMacAddress : Constants.ZynqBMacAddress,
            NetworkAdapterType.SMARC => adapter.Location == SwitcherCardLocation.A ? Constants.SmarcAMacAddress : Constants.SmarcBMacAddress,
            _ => null
        };
    }

    /// <summary>
    /// Engine adapters get one address whatever their location. Untyped adapters give null.
    /// </summary>
    public static string? GetIpAddressForNetworkAdapter(EthernetAdapter adapter)
    {
        return adapter.Type switch
        {
            NetworkAdapterType.ZYNQ => adapter.Location == SwitcherCardLocation.A ? "169.254.11.1" : "169.254.21.1",
            NetworkAdapterType.SMARC => adapter.Location == SwitcherCardLocation.A ? "169.254.12.1" : "169.254.22.1",
            NetworkAdapterType.Engine => "169.254.10.2",
            _ => null
        };
    }
}
