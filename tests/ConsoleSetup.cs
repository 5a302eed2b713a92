using System.Text.Json.Nodes;

namespace Tests;

/// <summary>
/// A console as Windows presents it to Q8 Setup, written into the stand-ins' files: serial devices
/// and USB network adapters in %ProgramData%/wmi.json, the registry in %ProgramData%/registry.json.
/// ProgramData is one folder for the test run, since Constants reads it once; each console starts
/// with no wmi.json or registry.json, and in a new current folder, where the default ini path
/// D:\Quantum8\Q8Serial.ini lies.
/// </summary>
public static class ConsoleSetup
{
    public static readonly string ProgramData = Helpers.TemporaryFolder();
    public static readonly string CleanupTool = Path.Combine(ProgramData, "ZenbeNia", "bin", "DeviceCleanupCmd.exe");
    public static readonly string IniPath = Path.Combine("D:", "Quantum8", "Q8Serial.ini");
    public static readonly string StubBin = Path.Combine(Helpers.RepositoryRoot, "stubs", "bin");

    static ConsoleSetup()
    {
        Environment.SetEnvironmentVariable("ProgramData", ProgramData);
        Environment.SetEnvironmentVariable("PATH", StubBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static string WmiPath => Path.Combine(ProgramData, "wmi.json");

    /// <summary>
    /// Starts a console: the given devices, nothing saved, the cleanup tool in place as Q8 Setup unpacks it.
    /// </summary>
    public static void New(params JsonObject[] devices)
    {
        File.Delete(Path.Combine(ProgramData, "registry.json"));
        Directory.CreateDirectory(Path.GetDirectoryName(CleanupTool)!);
        File.Copy(Path.Combine(StubBin, "DeviceCleanupCmd.exe"), CleanupTool, true);
        Directory.SetCurrentDirectory(Helpers.TemporaryFolder());
        Recable(devices);
    }

    /// <summary>
    /// The console's devices now, keeping what was saved.
    /// </summary>
    public static void Recable(params JsonObject[] devices)
    {
        var table = new JsonObject { ["Win32_PnPEntity"] = new JsonArray(), ["Win32_NetworkAdapter"] = new JsonArray(), ["Win32_NetworkAdapterConfiguration"] = new JsonArray() };
        foreach (var device in devices)
        {
            foreach (var (className, row) in device)
            {
                table[className]!.AsArray().Add(row!.DeepClone());
            }
        }

        File.WriteAllText(WmiPath, table.ToJsonString());
    }

    /// <summary>
    /// A USB serial device: firmware name "ZYNQ A", "SMARC B" or "Engine", on root port hub (null for the engine's own port) and port.
    /// </summary>
    public static JsonObject Serial(string comPort, string firmwareName, int? hub, int port = 1) => new()
    {
        ["Win32_PnPEntity"] = new JsonObject
        {
            ["Name"] = $"USB Serial Port ({comPort})",
            ["PNPClass"] = "Ports",
            ["PNPDeviceID"] = $@"USB\VID_0403&PID_6015\{comPort}",
            ["DEVPKEY_Device_LocationPaths"] = new JsonArray($"PCIROOT(0)#PCI(1400)#USBROOT(0){(hub == null ? "" : $"#USB({hub})")}#USB({port})", "ACPI(_SB_)#ACPI(PCI0)"),
            ["DEVPKEY_Device_BusReportedDeviceDesc"] = firmwareName,
        },
    };

    /// <summary>
    /// A USB 3 network adapter on the cable of the card on hub - 4.
    /// </summary>
    public static JsonObject Adapter(uint index, int hub, string mac, string ip)
    {
        var id = $@"USB\VID_0B95&PID_1790\0004C4{index:D6}";
        return new JsonObject
        {
            ["Win32_PnPEntity"] = new JsonObject
            {
                ["Name"] = "USB 3.0 to Gigabit Ethernet Adapter",
                ["PNPClass"] = "Net",
                ["PNPDeviceID"] = id,
                ["DEVPKEY_Device_InstanceId"] = id,
                ["DEVPKEY_Device_LocationPaths"] = new JsonArray($"PCIROOT(0)#PCI(1400)#USBROOT(0)#USB({hub})#USB(2)"),
            },
            ["Win32_NetworkAdapter"] = new JsonObject { ["PnPDeviceID"] = id, ["NetConnectionID"] = $"Ethernet {index}", ["InterfaceIndex"] = index, ["MACAddress"] = mac },
            ["Win32_NetworkAdapterConfiguration"] = new JsonObject { ["InterfaceIndex"] = index, ["DHCPEnabled"] = true, ["IPAddress"] = new JsonArray(ip), ["IPSubnet"] = new JsonArray("255.255.0.0") },
        };
    }

    /// <summary>
    /// The console's devices cabled to slot A as expected; adapters with their own MACs and addresses.
    /// </summary>
    public static JsonObject[] SlotA(string zynq = "ZYNQ A", int zynqHub = 2, string smarc = "SMARC A", int smarcHub = 3) =>
    [
        Serial("COM3", zynq, zynqHub),
        Serial("COM4", smarc, smarcHub),
        Serial("COM5", "Engine", null),
        Adapter(11, 6, "00:0E:C6:00:00:11", "169.254.80.11"),
        Adapter(12, 7, "00:0E:C6:00:00:12", "169.254.80.12"),
    ];

    public static JsonArray Rows(string className) => JsonNode.Parse(File.ReadAllText(WmiPath))![className]!.AsArray();
}
