using System.Text.Json;
using SMARCLib.Core.Types;
using SMARCLib.Package;
using SMARCLib.Updater;

namespace Tests;

public class PackageTests
{
    [Fact]
    public void FromFile_ReadsArAndTarGzPackages_AndRejectsOtherFiles()
    {
        var folder = Helpers.TemporaryFolder();

        // The default build is the ar form. The "-r0" suffix stays part of the version string that
        // FromFile reads back.
        Assert.Equal(new IPKPackage("sd-meter-bridge", "1.4.2-r0"), IPKPackage.FromFile(Helpers.BuildIpk(folder, "sd-meter-bridge", "1.4.2-r0")));
        Assert.Equal(new IPKPackage("smarc-manager", "2.0.1"), IPKPackage.FromFile(Helpers.BuildIpk(folder, "smarc-manager", "2.0.1", asAr: false)));

        var notAPackage = Path.Combine(folder, "notes.ipk");
        File.WriteAllText(notAPackage, "not a package");
        // A plain text file with an .ipk name is rejected rather than read as an empty package.
        Assert.Throws<InvalidDataException>(() => IPKPackage.FromFile(notAPackage));
    }

    [Fact]
    public void Repository_ListsOnlyIpkFiles_AndRefusesUnknownPackagesAndFolders()
    {
        var folder = Helpers.TemporaryFolder();
        Helpers.BuildIpk(folder, "sd-bank-switcher", "3.1.0-r1");
        File.WriteAllText(Path.Combine(folder, "readme.txt"), "not a package");

        var repository = new LocalIPKRepository(folder);

        // Only the .ipk file is listed; readme.txt is skipped.
        var package = Assert.Single(repository.IPKPackages);
        Assert.Equal(new IPKPackage("sd-bank-switcher", "3.1.0-r1"), package);
        using (var stream = repository.GetIPKFile(package))
        {
            // GetIPKFile opens the whole package file, so the stream length equals the file size.
            Assert.Equal(new FileInfo(Path.Combine(folder, "sd-bank-switcher_3.1.0-r1.ipk")).Length, stream.Length);
        }

        Assert.Throws<FileNotFoundException>(() => repository.GetIPKFile(new IPKPackage("unknown", "1.0")));
        // A missing folder fails when the repository is constructed, not later when it is listed.
        Assert.Throws<FileNotFoundException>(() => new LocalIPKRepository(Path.Combine(folder, "missing")));
    }
}

/// <summary>
/// The Surface CPU Updater's jobs, through SshUpdater and LocalIPKRepository as ClassicWindow and
/// SMARCInfo join them, against the surface CPU stand-in on loopback (slot A, left surface).
/// </summary>
[Collection("Environment")]
public class SshUpdaterTests
{
    /// <summary>
    /// The device process listens on this address, and with SMARC_NETWORK set to 127.0 the updater
    /// for slot A, left surface, is expected to reach it there.
    /// </summary>
    private const string LeftSurfaceA = "127.0.12.2";

    static SshUpdaterTests()
    {
        // Set before any test in the class runs, so that each SshUpdater built afterwards picks up
        // the loopback network.
        Environment.SetEnvironmentVariable("SMARC_NETWORK", "127.0");
    }

    /// <summary>
    /// Builds the state the device script starts from: three installed packages (only
    /// sd-meter-bridge has a flutter folder), the grubenv entries, the booted system, the read-only
    /// flag and smarc-manager's state. The parameters let a test start in recovery, writable, or
    /// with a restarted manager.
    /// </summary>
    private static string Seed(string booted = "system", string savedEntry = "system", bool readOnly = true, int restarts = 0) => JsonSerializer.Serialize(new
    {
        packages = new Dictionary<string, object>
        {
            ["sd-meter-bridge"] = new { version = "1.0.0-r0", flutter = "3.7.12" },
            ["smarc-manager"] = new { version = "2.0.0-r3", flutter = (string?)null },
            ["sd-clock"] = new { version = "20240101", flutter = (string?)null },
        },
        grubenv = new { saved_entry = savedEntry, next_entry = "" },
        booted,
        read_only = readOnly,
        smarc_manager = new { active = true, restarts },
    });

    /// <summary>
    /// Every package built here carries flutter 3.10.0, so after an install the flutter version of
    /// an updated app changes to it.
    /// </summary>
    private static SshUpdater Updater(params (string Name, string Version)[] packages)
    {
        var folder = Helpers.TemporaryFolder();
        foreach (var (name, version) in packages)
        {
            Helpers.BuildIpk(folder, name, version, flutterVersion: "3.10.0");
        }

        return new SshUpdater(EngineLocation.A, SurfaceLocation.Left, new LocalIPKRepository(folder));
    }

    [Fact]
    public async Task Connect_ReadsVersionsAndModesFromTheDevice()
    {
        using var device = new SmarcDevice(Seed(), LeftSurfaceA);
        var updater = Updater(("sd-meter-bridge", "1.1.0-r0"), ("sd-clock", "1.4b-r0"));

        Assert.True(await updater.Connect());
        Assert.True(await updater.FetchCurrentAppInfo());

        // CurrentApplications also lists sd-bank-switcher, which neither the seed nor the
        // repository has; its Current is null.
        var apps = updater.CurrentApplications.ToDictionary(app => app.Name);
        // "1.0.0-r0" reads as 1.0.0, because the revision suffix is dropped. Available comes from
        // the repository's 1.1.0-r0 file.
        Assert.Equal(new Version(1, 0, 0), apps["sd-meter-bridge"].Current);
        Assert.Equal(new Version(3, 7, 12), apps["sd-meter-bridge"].CurrentFlutterVersion);
        Assert.Equal(new Version(1, 1, 0), apps["sd-meter-bridge"].Available);
        Assert.Equal(new Version(2, 0, 0), apps["smarc-manager"].Current);
        Assert.Null(apps["smarc-manager"].CurrentFlutterVersion);
        Assert.Null(apps["sd-bank-switcher"].Current);
        // Versions that do not read as major.minor count as 0.0, installed or available.
        Assert.Equal((new Version(0, 0), new Version(0, 0)), (apps["sd-clock"].Current, apps["sd-clock"].Available));
        // These come from the seed's read_only true and booted "system".
        Assert.True(await updater.IsReadOnly);
        Assert.False(await updater.RecoveryMode);
        Assert.Equal(new BootConfig(BootMode.Normal, BootMode.Normal), await updater.GetBootConfig());
    }

    [Fact]
    public async Task UpdateSequence_InstallsTheAvailableVersions_AndBootsNormallyAgain()
    {
        using var device = new SmarcDevice(Seed(), LeftSurfaceA);
        var updater = Updater(("sd-meter-bridge", "1.1.0-r0"), ("smarc-manager", "2.1.0-r0"));
        var reports = new List<IUpdateProgress>();
        Assert.True(await updater.Connect());
        await updater.FetchCurrentAppInfo();

        // The sequence SMARCInfo.UpdateSMARCApps runs
        Assert.True(await updater.EnableWrite(true));
        // StartUpdate is expected to make recovery the default boot before anything is installed.
        Assert.True(await updater.StartUpdate());
        Assert.Equal(BootMode.Recovery, (await updater.GetBootConfig())!.Default);
        // These objects are checked again after the second FetchCurrentAppInfo, so the test relies
        // on that call updating them in place rather than replacing them.
        var apps = updater.CurrentApplications.Where(app => app.Available != null).ToArray();
        Assert.True(await updater.UpdateApplication(apps, new SynchronousProgress(reports)));
        Assert.True(await updater.EnableWrite(false));
        Assert.True(await updater.FinishUpdate());
        Assert.True(await updater.FetchCurrentAppInfo());

        Assert.All(apps, app => Assert.Equal(app.Available, app.Current));
        Assert.Equal(new Version(3, 10, 0), apps[0].CurrentFlutterVersion);
        // Uploads are reported per package, but the install is reported once, with the package
        // names joined by ':'.
        Assert.Contains(reports, report => report is UploadingProgress { Name: "smarc-manager", Percentage: 100, LastError: null });
        Assert.Contains(reports, report => report is InstallingProgress { Success: true, Name: "sd-meter-bridge:smarc-manager" });
        Assert.Equal(new BootConfig(BootMode.Normal, BootMode.Normal), await updater.GetBootConfig());
        // EnableWrite(false) has made the root file system read-only again.
        Assert.True(await updater.IsReadOnly);
    }

    [Fact]
    public async Task RestartFromRecovery_BootsTheNormalSystem()
    {
        using var device = new SmarcDevice(Seed(booted: "recovery", savedEntry: "recovery"), LeftSurfaceA);
        // No repository is given, since restarting needs no packages.
        var updater = new SshUpdater(EngineLocation.A, SurfaceLocation.Left);
        Assert.True(await updater.Connect());
        Assert.True(await updater.RecoveryMode);

        Assert.True(await updater.RestartSMARC(BootMode.Normal));

        Assert.True(await updater.Connect());
        // The seed's saved_entry is recovery. After RestartSMARC(Normal) and a new Connect,
        // Default reads Normal while the second value stays Recovery.
        Assert.Equal(new BootConfig(BootMode.Normal, BootMode.Recovery), await updater.GetBootConfig());
    }

    [Fact]
    public async Task ErrorPaths_NotConnected_ReadOnlyInstall_RestartedManager()
    {
        // restarts: 2 makes smarc-manager look restarted, and that is the case where FinishUpdate
        // is expected to fail at the end.
        using var device = new SmarcDevice(Seed(restarts: 2), LeftSurfaceA);
        var folder = Helpers.TemporaryFolder();
        var ipk = Helpers.BuildIpk(folder, "sd-meter-bridge", "1.1.0-r0", flutterVersion: "3.10.0");
        var updater = new SshUpdater(EngineLocation.A, SurfaceLocation.Left, new LocalIPKRepository(folder));
        var reports = new List<IUpdateProgress>();

        // None of these calls has a connection yet, so they return false or null instead of
        // throwing.
        Assert.False(await updater.FetchCurrentAppInfo());
        Assert.False(await updater.EnableWrite(true));
        Assert.Null(await updater.GetBootConfig());

        Assert.True(await updater.Connect());
        // Only Connect has run, yet the one repository package is already listed with an Available
        // version.
        var app = updater.CurrentApplications.Single(app => app.Available != null);
        Assert.False(await updater.UpdateApplication([app], new SynchronousProgress(reports)));
        // The seed leaves the device read-only, so the install step fails and its report carries
        // the device's error text.
        Assert.Contains("Read-only file system", Assert.IsType<InstallingProgress>(reports.Last()).LastError);

        // A failed upload stops the update: the copy the last upload left in /tmp is not installed.
        Assert.True(await updater.EnableWrite(true));
        // With the file gone the repository cannot open the package, so the upload step reports
        // the error.
        File.Delete(ipk);
        Assert.False(await updater.UpdateApplication([app], new SynchronousProgress(reports)));
        Assert.NotNull(Assert.IsType<UploadingProgress>(reports.Last()).LastError);

        Assert.False(await updater.FinishUpdate());
    }

    /// <summary>
    /// Records reports as they are made; Progress&lt;T&gt; would post them to the thread pool.
    /// </summary>
    private class SynchronousProgress(List<IUpdateProgress> reports) : IProgress<IUpdateProgress>
    {
        public void Report(IUpdateProgress value)
        {
            // Report may be called from threads other than the test's, and List is not
            // thread-safe.
            lock (reports)
            {
                reports.Add(value);
            }
        }
    }
}
