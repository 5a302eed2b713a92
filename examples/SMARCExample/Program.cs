// Connects to one surface CPU, prints each application's installed and available version and,
// with "update", updates them in the order the Surface CPU Updater's Update button does.
// Usage: SMARCExample IPK_FOLDER A|B Left|Centre|Right [update]
using SMARCLib.Core.Types;
using SMARCLib.Updater;

if (args.Length < 3)
{
    Console.Error.WriteLine("Usage: SMARCExample IPK_FOLDER A|B Left|Centre|Right [update]");
    return 2;
}

var updater = new SshUpdater(Enum.Parse<EngineLocation>(args[1], true), Enum.Parse<SurfaceLocation>(args[2], true), new LocalIPKRepository(args[0]));
if (!await updater.Connect())
{
    Console.Error.WriteLine("Could not connect to the surface CPU");
    return 1;
}

await PrintVersions();
if (args.ElementAtOrDefault(3) != "update")
{
    return 0;
}

var apps = updater.CurrentApplications.Where(app => app.Available != null).ToArray();
var updated = await updater.EnableWrite(true)
              && await updater.StartUpdate()
              && await updater.UpdateApplication(apps, new ConsoleProgress())
              && await updater.EnableWrite(false)
              && await updater.FinishUpdate();
Console.WriteLine(updated ? "Updated successfully" : "Update failed");
await PrintVersions();
return updated ? 0 : 1;

async Task PrintVersions()
{
    await updater.FetchCurrentAppInfo();
    Console.WriteLine($"Boot: {await updater.GetBootConfig()}, read-only: {await updater.IsReadOnly}");
    foreach (var app in updater.CurrentApplications)
    {
        Console.WriteLine($"{app.Name,-20} installed {app.Current?.ToString() ?? "N/A",-10} available {app.Available?.ToString() ?? "N/A"}");
    }
}

/// <summary>
/// Prints each report as it is made.
/// </summary>
internal class ConsoleProgress : IProgress<IUpdateProgress>
{
    public void Report(IUpdateProgress value) => Console.WriteLine(value switch
    {
        UploadingProgress { LastError: null } uploading => $"Uploading {uploading.Destination} - {uploading.Percentage}%",
        InstallingProgress { LastError: null, Success: false } installing => $"Installing {installing.Name}...",
        InstallingProgress { Success: true } installing => $"Installed {installing.Name}",
        _ => $"{value.Name}: {value.LastError}",
    });
}
