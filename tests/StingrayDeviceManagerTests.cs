/*
 * Tests StingrayDeviceManager against consoles that ConsoleSetup writes as WMI tables and registry
 * data. New wipes the saved registry and moves to a fresh current folder, so no ini exists.
 * Recable swaps the devices but keeps what was saved. Scan reads the devices, sets the slot, and
 * lists serial devices and adapters that differ from what was saved; ConfigureAll, ConfigureSerial
 * and ConfigureNetwork then write the registry, the ini and the adapter settings, so Scan runs
 * first. PATH and ProgramData are process-wide, hence the shared Environment collection.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using StingrayDeviceConfigGui.Models;
using StingrayDeviceManager;
using static Tests.ConsoleSetup;

namespace Tests;

/// <summary>
/// Q8 Setup's jobs, through StingrayDeviceManager as its windows build it, on consoles written into
/// the WMI, registry and PowerShell stand-ins.
/// </summary>
[Collection("Environment")]
public class StingrayDeviceManagerTests
{
    /// <summary>
    /// With usbPortOffset 4, a card on root hub h pairs with the adapter on hub h + 4. In SlotA,
    /// the ZYNQ card on hub 2 pairs with adapter 11 on hub 6, and the SMARC card on hub 3 with
    /// adapter 12 on hub 7.
    /// </summary>
    private static StingrayDeviceManager.StingrayDeviceManager Manager() => new(usbPortOffset: 4, switcherCardCount: 2);

    [Fact]
    public async Task Scan_ConfiguredConsole_ListsNoChange_AndReportsEveryDevice()
    {
        // A slot B console. The adapters already carry the MACs and addresses slot B is meant to
        // have, which is why no adapter shows as changed.
        New(Serial("COM3", "ZYNQ B", 2), Serial("COM4", "SMARC B", 3), Serial("COM5", "Engine", null),
            Adapter(11, 6, "00:04:C4:31:2C:9E", "169.254.21.1"), Adapter(12, 7, "00:04:C4:31:2C:9F", "169.254.22.1"));
        // The hash at 443 covers these exact UTF-8 bytes, CRLFs included. Any other text would
        // make ValidIniFile false.
        var ini = "[Location]\r\nSlot=B\r\n";
        Directory.CreateDirectory(Path.GetDirectoryName(IniPath)!);
        File.WriteAllText(IniPath, ini);
        using (var switcher = Registry.LocalMachine.CreateSubKey(Constants.SwitcherRegistryKeyPath))
        using (var engine = Registry.LocalMachine.CreateSubKey(Constants.EngineRegistryKeyPath))
        using (var main = Registry.LocalMachine.CreateSubKey(Constants.RegistryKeyPath))
        {
            switcher.SetValue(Constants.ZynqComPortValueName, "COM3");
            switcher.SetValue(Constants.SmarcComPortValueName, "COM4");
            engine.SetValue(Constants.EngineComPortValueName, "COM5");
            // Convert.ToHexString writes uppercase hex, and that is the form the manager compares
            // against.
            main.SetValue(Constants.IniFileHashValueName, Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(ini))));
        }

        var manager = Manager();
        await manager.Scan();

        Assert.Empty(manager.ChangedSerialDevices);
        Assert.Empty(manager.ChangedSwitcherCardAdapters);
        Assert.True(manager.ValidIniFile);
        Assert.Equal(SwitcherCardLocation.B, manager.EngineSlot);
        // Engine's path ends in USBROOT(0)#USB(1) with no hub, giving UsbLocation(0, null, 1). The
        // SMARC card's path has USB(3)#USB(1), giving UsbLocation(0, 3, 1).
        Assert.Equal(new Engine("COM5", new UsbLocation(0, null, 1), SwitcherCardLocation.B), manager.Engine);
        Assert.Equal(new SwitcherCard(SwitcherCardType.SMARC, SwitcherCardLocation.B, "COM4", new UsbLocation(0, 3, 1)), manager.SmarcSwitcherCard);

        var output = new MemoryStream();
        manager.Report(output);
        var report = Encoding.UTF8.GetString(output.ToArray());
        // These are the record ToString forms the report prints after each label.
        Assert.Contains("ZYNQ Switcher:\tSwitcherCard { SwitcherType = ZYNQ, Location = B, ComPort = COM3", report);
        Assert.Contains("SMARC Switcher:\tSwitcherCard { SwitcherType = SMARC, Location = B, ComPort = COM4", report);
        Assert.Contains("Engine:\t\tEngine { ComPort = COM5", report);
        Assert.Contains("InterfaceIndex = 11, MacAddress = 00:04:C4:31:2C:9E", report);
        Assert.Contains("Location = B, Type = SMARC", report);
    }

    [Fact]
    public async Task Scan_NewConsole_ListsSerialDevicesAsDiscovered_AndAdaptersAsChanged()
    {
        // The SMARC adapter has no link, so WMI reports no address arrays for it.
        var devices = SlotA();
        // devices[4] is the SMARC adapter, index 12. Setting the nodes to null writes JSON nulls
        // into wmi.json.
        devices[4]["Win32_NetworkAdapterConfiguration"]!["IPAddress"] = null;
        devices[4]["Win32_NetworkAdapterConfiguration"]!["IPSubnet"] = null;
        New(devices);
        var manager = Manager();

        await manager.Scan();

        Assert.Equal(3, manager.ChangedSerialDevices.Count);
        // New deleted the registry, so nothing is saved and all three serial devices are new.
        Assert.All(manager.ChangedSerialDevices.Keys, previous => Assert.Equal(SerialConfigurationType.Discovered, previous.ConfigurationType));
        Assert.Equal(new[] { (11u, NetworkAdapterType.ZYNQ), (12u, NetworkAdapterType.SMARC) },
            manager.ChangedSwitcherCardAdapters.Select(adapter => (adapter.InterfaceIndex, adapter.Type!.Value)).OrderBy(pair => pair.InterfaceIndex));
        // Taken from the serial devices' "ZYNQ A" and "SMARC A" names.
        Assert.Equal(SwitcherCardLocation.A, manager.EngineSlot);
        // The fresh current folder has no ini file.
        Assert.False(manager.ValidIniFile);
        Assert.Null(manager.Adapters.Single(adapter => adapter.InterfaceIndex == 12).IpAddress);
    }

    [Fact]
    public async Task ConfigureAll_SavesTheConsole_AndARescanShowsNothingChanged()
    {
        New(SlotA());
        var manager = Manager();
        await manager.Scan();

        await manager.ConfigureAll();
        await manager.Scan();

        Assert.Empty(manager.ChangedSerialDevices);
        Assert.Empty(manager.ChangedSwitcherCardAdapters);
        Assert.True(manager.ValidIniFile);
        // ConfigureAll's renames, MACs and addresses reach wmi.json through the PowerShell stub on
        // PATH, and Rows reads them back from there.
        var adapters = Rows("Win32_NetworkAdapter").ToDictionary(row => (uint)row!["InterfaceIndex"]!);
        Assert.Equal(("ZYNQ A", "00:04:C4:31:2C:9C"), ((string)adapters[11]!["NetConnectionID"]!, (string)adapters[11]!["MACAddress"]!));
        Assert.Equal(("SMARC A", "00:04:C4:31:2C:9D"), ((string)adapters[12]!["NetConnectionID"]!, (string)adapters[12]!["MACAddress"]!));
        var addresses = Rows("Win32_NetworkAdapterConfiguration").ToDictionary(row => (uint)row!["InterfaceIndex"]!, row => row!["IPAddress"]!.ToJsonString());
        Assert.Equal("[\"169.254.11.1\"]", addresses[11]);
        Assert.Equal("[\"169.254.12.1\"]", addresses[12]);

        using var switcher = Registry.LocalMachine.OpenSubKey(Constants.SwitcherRegistryKeyPath)!;
        Assert.Equal(("COM3", "COM4", 11, 12), (switcher.GetValue(Constants.ZynqComPortValueName), switcher.GetValue(Constants.SmarcComPortValueName), switcher.GetValue("ZYNQAdapterIndex"), switcher.GetValue("SMARCAdapterIndex")));
        Assert.Equal("COM5", Registry.LocalMachine.OpenSubKey(Constants.EngineRegistryKeyPath)!.GetValue(Constants.EngineComPortValueName));
        // The saved hash is the SHA-1 of the ini file's bytes as written, so it matches a later
        // Scan, and ValidIniFile turns true.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(IniPath))), Registry.LocalMachine.OpenSubKey(Constants.RegistryKeyPath)!.GetValue(Constants.IniFileHashValueName));
        Assert.Contains("Slot=A", File.ReadAllLines(IniPath));
    }

    [Fact]
    public async Task ConfigureAll_Finishes_WhenTheToolsPrintMoreThanAPipeHolds()
    {
        New(SlotA());
        var manager = Manager();
        await manager.Scan();
        // Pads 0 to 200,000 digits, far more than a pipe buffer holds. A caller that waits for the
        // tool to exit before reading its output would hang.
        const string print = "printf %0200000d 0\n";
        // The cleanup tool becomes a script that only prints and then exits 0 through printf.
        File.WriteAllText(CleanupTool, "#!/bin/sh\n" + print);
        var bin = Helpers.TemporaryFolder();
        var powershell = Path.Combine(bin, "powershell.exe");
        // The wrapper prints first, then hands the same arguments to the real stub, so the renames
        // still happen.
        File.WriteAllText(powershell, $"#!/bin/sh\n{print}exec \"{Path.Combine(StubBin, "powershell.exe")}\" \"$@\"\n");
        File.SetUnixFileMode(powershell, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepended so the wrapper is found before the stub's own powershell.exe.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        try
        {
            // A hang shows up as a TimeoutException after one minute instead of a stalled test
            // run.
            await manager.ConfigureAll().WaitAsync(TimeSpan.FromMinutes(1));
        }
        finally
        {
            // PATH is restored even on failure, because it is shared by every later test in the
            // process.
            Environment.SetEnvironmentVariable("PATH", path);
        }

        Assert.Equal("ZYNQ A", (string)Rows("Win32_NetworkAdapter").Single(row => (uint)row!["InterfaceIndex"]! == 11)!["NetConnectionID"]!);
    }

    [Fact]
    public void ChangedSerialDeviceInfo_ShowsAnEngineSlotGoneAsNoSlot()
    {
        // Engine with no slot argument stands for a device whose slot is unknown. Against a saved
        // Slot A, the change reads "Slot A" to "No Slot".
        var change = new ChangedSerialDeviceInfo("Audio Engine", new EngineConfiguration(SerialConfigurationType.Saved, ComPort: "COM5", Slot: SwitcherCardLocation.A),
            EngineConfiguration.FromDevice(new Engine("COM5", new UsbLocation(0, null, 1))));

        Assert.Equal(("Slot A", "No Slot"), (change.ChangedFrom, change.ChangedTo));
    }

    [Fact]
    public async Task Scan_AfterRecabling_ListsTheSavedConfigurationOfWhatChanged()
    {
        New(SlotA());
        var manager = Manager();
        await manager.Scan();
        await manager.ConfigureAll();

        // ZYNQ moves from COM3 to COM6 and both names turn to slot B. The saved ZYNQ entry (COM3)
        // and the engine entry (Slot A) show as changed. SMARC, still on COM4, does not show. Both
        // adapters count as changed now that the slot is B.
        Recable(SlotA(zynq: "ZYNQ B", smarc: "SMARC B").Skip(1).Prepend(Serial("COM6", "ZYNQ B", 2)).ToArray());
        await manager.Scan();

        var changed = manager.ChangedSerialDevices.Keys.ToList();
        Assert.Equal(2, changed.Count);
        Assert.Contains(new SwitcherCardConfiguration(SwitcherCardType.ZYNQ, SerialConfigurationType.Saved, ComPort: "COM3"), changed);
        Assert.Contains(new EngineConfiguration(SerialConfigurationType.Saved, ComPort: "COM5", Slot: SwitcherCardLocation.A), changed);
        Assert.Equal(2, manager.ChangedSwitcherCardAdapters.Count());
    }

    /// <summary>
    /// Each case pairs a fault name with a predicate that checks the exception type and the fields
    /// a user would see.
    /// </summary>
    public static TheoryData<string, Func<StingrayHardwareException, bool>> CablingFaults => new()
    {
        { "engine missing", ex => ex is EngineNotFoundException },
        { "engine on the wrong port", ex => ex is EngineIncorrectUsbPortException { CurrentLocation.Port: 4, ExpectedLocation.Port: 1 } },
        { "SMARC card missing", ex => ex is SwitcherCardNotFoundException { ZynqPresent: true, SmarcPresent: false } },
        { "one card cabled twice", ex => ex is SwitcherCardDoubleConnectionException { DoubleConnectedCard.Location: SwitcherCardLocation.B, CorrectCard.Location: SwitcherCardLocation.A, MissingCardType: SwitcherCardType.SMARC } },
        { "one card cabled twice, neither on its hub", ex => ex is SwitcherCardDoubleConnectionException { DoubleConnectedCard.Location: SwitcherCardLocation.A, CorrectCard: null, MissingCardType: SwitcherCardType.SMARC } },
        { "cards on different ports", ex => ex is SwitcherCardPortMismatchException { ZynqLocation: SwitcherCardLocation.A, SmarcLocation: SwitcherCardLocation.B } },
        { "card cables swapped", ex => ex is SwitcherCardIncorrectUsbPortException { Title: "The USB cables are swapped", ZynqUsbLocation.Hub: 3, SmarcLocation.Hub: 2 } },
        { "adapter missing", ex => ex is NetworkAdapterNotFoundException { MissingEthernetCardTypes: [SwitcherCardType.SMARC] } },
    };

    [Theory]
    [MemberData(nameof(CablingFaults))]
    public async Task Scan_CablingFault_ThrowsItsException(string fault, Func<StingrayHardwareException, bool> expected)
    {
        // SlotA's order: 0 ZYNQ on COM3, 1 SMARC on COM4, 2 Engine on COM5, 3 ZYNQ adapter, 4
        // SMARC adapter.
        var devices = SlotA().ToList();
        switch (fault)
        {
            case "engine missing": devices.RemoveAt(2); break;
            case "engine on the wrong port": devices[2] = Serial("COM5", "Engine", null, 4); break;
            case "SMARC card missing": devices.RemoveAt(1); break;
            // ZYNQ A stays correct on hub 2, ZYNQ B sits on SMARC's hub 3, and the SMARC card is
            // missing.
            case "one card cabled twice": devices[1] = Serial("COM4", "ZYNQ B", 3); break;
            // Hubs 4 and 5 are not the expected 2 and 3, so no card counts as correct.
            case "one card cabled twice, neither on its hub": devices[0] = Serial("COM3", "ZYNQ A", 4); devices[1] = Serial("COM4", "ZYNQ B", 5); break;
            case "cards on different ports": devices[1] = Serial("COM4", "SMARC B", 3); break;
            case "card cables swapped": devices = SlotA(zynqHub: 3, smarcHub: 2).ToList(); break;
            case "adapter missing": devices.RemoveAt(4); break;
        }

        New(devices.ToArray());

        // ThrowsAnyAsync accepts any subclass, and the predicate then tells the specific fault
        // apart.
        var ex = await Assert.ThrowsAnyAsync<StingrayHardwareException>(() => Manager().Scan());
        Assert.True(expected(ex), $"{fault}: {ex.GetType().Name}: {ex.Message}");
    }

    [Fact]
    public async Task Configure_Fails_WithNoSlot_AnAdapterGone_OrTheCleanupToolFailing()
    {
        New(SlotA(smarc: "SMARC B"));
        var manager = Manager();
        // ZYNQ A with SMARC B gives no single slot, so Scan throws.
        await Assert.ThrowsAsync<SwitcherCardPortMismatchException>(() => manager.Scan());

        // Without a slot from Scan, ConfigureSerial fails and keeps the Scan error as its inner
        // exception.
        var noSlot = await Assert.ThrowsAsync<EngineLocationUnknownException>(() => manager.ConfigureSerial());
        Assert.IsType<SwitcherCardPortMismatchException>(noSlot.InnerException);

        // Without a new Scan, ConfigureNetwork still targets adapter 12, which is now gone from
        // WMI.
        Recable(SlotA(smarc: "SMARC B").SkipLast(1).ToArray());
        var adapterGone = await Assert.ThrowsAsync<NetworkAdapterConfigurationFailedException>(() => manager.ConfigureNetwork());
        Assert.Contains("'InterfaceIndex' equal to '12'", adapterGone.Reason);

        File.WriteAllText(CleanupTool, "#!/bin/sh\necho \"cleanup of $1 failed\" >&2\nexit 3\n");
        var network = await Assert.ThrowsAsync<NetworkDeviceCleanupException>(() => manager.ConfigureNetwork());
        var serial = await Assert.ThrowsAsync<SerialDeviceCleanupException>(() => manager.ConfigureSerial());
        // The script's first argument is the device class, Net for network and Ports for serial
        // devices. The exception carries the exit code and the stderr text.
        Assert.Equal((3, "cleanup of Net failed\n"), (network.ReturnCode, network.Message));
        Assert.Equal((3, "cleanup of Ports failed\n"), (serial.ReturnCode, serial.Message));
    }

    [Theory]
    [InlineData(@"PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(2)#USB(1)", 0, 2, 1)]
    [InlineData(@"PCIROOT(0)#PCI(1400)#USBROOT(1)#USB(3)", 1, null, 3)]
    [InlineData(@"PCIROOT(0)#PCI(1400)#USBROOT(0)#USB(6)#USB(4)#USB(2)#USBMI(0)", 0, 6, 2)]
    public void UsbHubFinder_ReadsRootHubAndPort(string path, int root, int? hub, int port)
    {
        Assert.Equal(new UsbLocation(root, hub, port), UsbHubFinder.GetUsbLocation(path));
    }

    [Theory]
    [InlineData(null)]
    [InlineData(@"ACPI(_SB_)#ACPI(PCI0)#ACPI(XHC_)#ACPI(RHUB)#ACPI(HS02)")]
    public void UsbHubFinder_GivesNullWithoutAUsbRoot(string? path)
    {
        Assert.Null(UsbHubFinder.GetUsbLocation(path));
    }
}
