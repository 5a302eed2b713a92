// Does what Q8 Setup's window does, through StingrayDeviceManager: scans the console and reports
// what it found and what changed and, with "configure", configures it, then scans and reports again.
// Usage: Q8SetupExample [configure]
using StingrayDeviceManager;

var manager = new StingrayDeviceManager.StingrayDeviceManager(usbPortOffset: 4, switcherCardCount: 2);
await ScanAndReport();
if (!args.Contains("configure"))
{
    return 0;
}

try
{
    await manager.ConfigureAll();
    Console.WriteLine("Configuration successful");
}
catch (StingrayHardwareException ex)
{
    PrintIssue(ex);
    return 1;
}

await ScanAndReport();
return 0;

async Task ScanAndReport()
{
    try
    {
        await manager.Scan();
    }
    catch (StingrayHardwareException ex)
    {
        PrintIssue(ex);
    }

    Console.WriteLine($"Engine slot: {manager.EngineSlot?.ToString() ?? "unknown"}, Q8Serial.ini valid: {manager.ValidIniFile}");
    foreach (var (previous, device) in manager.ChangedSerialDevices)
    {
        Console.WriteLine($"Changed: {device.Type} on {device.ComPort} ({previous.ConfigurationType}{(previous.ComPort == null ? "" : ", was " + previous.ComPort)})");
    }

    foreach (var adapter in manager.ChangedSwitcherCardAdapters)
    {
        Console.WriteLine($"Changed: {adapter.Type} network adapter {adapter.MacAddress} {adapter.IpAddress}");
    }

    using var output = new MemoryStream();
    manager.Report(output);
    Console.WriteLine(System.Text.Encoding.UTF8.GetString(output.ToArray()));
}

void PrintIssue(StingrayHardwareException ex)
{
    Console.WriteLine($"{ex.Title}\n{ex.CustomerMessage}\n{ex.Message}");
}
