using System.Text.RegularExpressions;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Messages.Transport;
using SMARCLib.Core;
using SMARCLib.Core.Types;
using SMARCLib.Package;

namespace SMARCLib.Updater;

/// <summary>
/// The SSH updater implementation of <see cref="IUpdater"/>
/// </summary>
public class SshUpdater : IUpdater
{
    private readonly ConnectionInfo _connectionInfo;
    private readonly LocalIPKRepository? _repository;
    private SshClient? _client;

    /// <summary>
    /// Throws KeyNotFoundException for an application with no local IPK, which includes the three
    /// built-in applications when the repository lacks them.
    /// </summary>
    private IPKPackage? GetIPKForApp(SMARCApplication app) => _ipkMap[app.Name];

    /// <summary>
    /// Event fired when the connection was terminated unexpectedly. We're not using <see cref="SshClient.Disconnected"/> event since that is
    /// also called when we gracefully close the connection. That complicates things when the SMARC Manager intentionally restarts and later reconnects.
    /// This event allows firing an extra event only in the case of unexpected disconnect.
    /// </summary>
    public event EventHandler? ConnectionLost; 

    /// <summary>
    /// These three are always listed, even with no repository, so FetchCurrentAppInfo can report
    /// their installed versions.
    /// </summary>
    private readonly List<SMARCApplication> _applications = new() { new SMARCApplication("sd-meter-bridge"), new SMARCApplication("sd-bank-switcher"), new SMARCApplication("smarc-manager") };

    private readonly Dictionary<string, IPKPackage> _ipkMap = new();

    /// <summary>
    /// Creates a new <see cref="SshUpdater"/> instance without an associated <see cref="LocalIPKRepository"/>. This instance
    /// will not be able to install/update applications, but can still be used for other operations like rebooting/checking boot config.
    /// </summary>
    /// <param name="slot">Engine slot location</param>
    /// <param name="surface">Surface location</param>
    public SshUpdater(EngineLocation slot, SurfaceLocation surface)
    {
        var (slotA, slotB) = SurfaceAddress.GetIpAddressForSurface(surface);
        var ip = slot == EngineLocation.A ? slotA : slotB;

        // Logs in as root with "none" authentication, so no password or key is ever sent.
        _connectionInfo = new ConnectionInfo(ip.ToString(), @"root", new NoneAuthenticationMethod(@"root"));
    }

    /// <summary>
    /// Creates a new <see cref="SshUpdater"/> instance with an associated <see cref="LocalIPKRepository"/>.
    /// </summary>
    /// <param name="slot">Engine slot location</param>
    /// <param name="surface">Surface location</param>
    /// <param name="repository">Local IPK repository</param>
    public SshUpdater(EngineLocation slot, SurfaceLocation surface, LocalIPKRepository repository)
        : this(slot, surface)
    {
        _repository = repository;
        foreach (var ipk in _repository.IPKPackages)
        {
            SMARCApplication app;
            try
            {
                // Reuses a built-in entry when the package name matches; any other package is
                // appended as a new application.
                app = _applications.First(application => application.Name == ipk.Name);
            }
            catch (InvalidOperationException)
            {
                app = new SMARCApplication(ipk.Name);
                _applications.Add(app);
            }

            _ipkMap[app.Name] = ipk;
            
            try
            {
                // Only the part before the first hyphen is parsed, so "1.4.2-r0" gives 1.4.2. A
                // version with no dot, a non-numeric part or a number too large throws and falls
                // back to 0.0.
                app.Available = new Version(ipk.Version.Split('-')[0]);
            }
            catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
            {
                app.Available = new Version(0, 0);
            }
        }
    }

    /// <summary>
    /// Returns <b>true</b> if the remote is in read-only mode
    /// </summary>
    public Task<bool> IsReadOnly => Task.Run(() =>
    {
        // Every remote query returns a default value instead of throwing when not connected; here
        // false means "unknown", not "writable".
        if (_client?.IsConnected != true)
        {
            return default;
        }

        // ROOTFS says ro or ro, for read-only mode, but might also say rw, or rw,
        // in case of read-write mode. A regular mcf updater boot will say rw, while
        // a recovery boot will say ro
        return _client.RunCommand("grep \"[[:space:]]ro[[:space:],]\" /proc/mounts ").Result.Contains("/dev/root /");
    });

    /// <summary>
    /// Returns <b>true</b> if the remote is in recovery mode
    /// </summary>
    public Task<bool> RecoveryMode => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
        {
            return default;
        }

        return _client.RunCommand("hostname").Result.Contains("recovery");
    });

    /// <summary>
    /// Gets the current grub boot configuration
    /// </summary>
    /// <returns>The <see cref="BootConfig"/></returns>
    public Task<BootConfig?> GetBootConfig() => Task.Run<BootConfig?>(async () =>
    {
        if (_client?.IsConnected != true)
        {
            return null;
        }

        // The current mode comes from the hostname, while grubenv only gives the saved and next
        // entries.
        var isRecovery = await RecoveryMode;

        var envCmd = _client.RunCommand("cat /boot/grub/grubenv");

        // A missing or unreadable grubenv yields null, the same as being disconnected.
        if (envCmd.ExitStatus != 0)
        {
            return null;
        }

        var match = _bootConfigRx.Match(envCmd.Result);

        if (!match.Success)
        {
            return null;
        }

        var boot = BootConfig.GetBootModeFromGrubString(match.Groups[1].Value);
        // next_entry is optional in grubenv; an absent or blank group means no one-shot boot is
        // pending.
        BootMode? next = !string.IsNullOrEmpty(match.Groups[2].Value.Trim()) ? BootConfig.GetBootModeFromGrubString(match.Groups[2].Value) : null;

        return new BootConfig(isRecovery ? BootMode.Recovery : BootMode.Normal, boot, next);
    });

    /// <summary>
    /// Enables writing (if <b>enable</b> = <b>true</b>) or disables writing (<b>enable</b> = <b>false</b>)
    /// </summary>
    /// <param name="enable">If <b>true</b>, enable writing, otherwise disable writing</param>
    /// <returns><b>true</b> if successful</returns>
    public Task<bool> EnableWrite(bool enable)
    {
        return Task.Run(() =>
        {
            if (_client?.IsConnected != true)
            {
                return false;
            }

            // Enabling write also unmounts /var/lib, and "|| /bin/true" keeps that step from
            // failing the command when nothing is mounted there. Disabling syncs first so pending
            // writes reach disk before the root becomes read-only.
            var cmd = enable ? _client.RunCommand("mount -o remount,rw / && (umount /var/lib || /bin/true)") : _client.RunCommand("sync && mount -o remount,ro /");
            return cmd.ExitStatus == 0;
        });
    }

    /// <summary>
    /// Attempts to connect to the remote
    /// </summary>
    /// <returns><b>true</b> if connected, otherwise <b>false</b></returns>
    public Task<bool> Connect() => Task.Run(() =>
    {
        try
        {
            // Every call creates a new client; the previous one is disconnected and disposed first.
            _client?.Dispose();
            _client = new SshClient(_connectionInfo)
            {
                KeepAliveInterval = TimeSpan.FromSeconds(5)
            };
            _client.ErrorOccurred += _client_ErrorOccurred;
            _client.Connect();
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            return false;
        }
        return true;
    });

    private void _client_ErrorOccurred(object? sender, ExceptionEventArgs e)
    {
        // Only ConnectionLost counts; other SSH errors, and a normal disconnect, raise nothing.
        if (e.Exception is SshConnectionException ex && ex.DisconnectReason == DisconnectReason.ConnectionLost)
        {
            // The connection was lost (as opposed to gracefully closed), fire
            // our own event indicating the connection was lost
            ConnectionLost?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Gets info of all known applications from the current remote. This includes the current version and more info about the application.
    /// </summary>
    /// <returns><b>true</b> if successful, otherwise <b>false</b>.</returns>
    public Task<bool> FetchCurrentAppInfo() => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
        {
            return false;
        }

        foreach (var app in _applications)
        {
            app.Current = GetInstalledVersion(app);
            app.CurrentFlutterVersion = GetInstalledFlutterVersion(app);
        }

        return true;
    });

    private Version? GetInstalledFlutterVersion(SMARCApplication app)
    {
        // The flutter version is read from the installed file list. A path such as
        // /usr/share/flutter/<name>/3.7.12 gives 3.7.12.
        var flutterVersionCommand = _client!.RunCommand("opkg files " + ShellQuote(app.Name));
        if (flutterVersionCommand.ExitStatus != 0)
        {
            // Not installed
            return null;
        }
            
        // A non-matching file list leaves group 1 unsuccessful, so the method returns null rather
        // than throwing.
        var match = _flutterVersionRx.Match(flutterVersionCommand.Result);
        if (!match.Groups[1].Success)
        {
            return null;
        }

        return new Version(match.Groups[1].Value);
    }

    private Version? GetInstalledVersion(SMARCApplication app)
    {
        var versionCommand = _client!.RunCommand("opkg info " + ShellQuote(app.Name));
        if (versionCommand.ExitStatus != 0)
        {
            // Not installed
            return null;
        }

        // Group 1 takes the leading numeric part ("2.1.0-r3" gives 2.1.0). Group 2 catches a
        // version that does not start with a number, which is reported as 0.0 so the package still
        // counts as installed; so is a numeric part with no dot, or a number too large.
        var match = _versionRx.Match(versionCommand.Result);
        if (match.Groups[1].Success)
        {
            return Version.TryParse(match.Groups[1].Value, out var version) ? version : new Version(0, 0);
        }
            
        return match.Groups[2].Success ? new Version(0, 0) : null;
    }

    /// <summary>
    /// Wraps the value in single quotes and turns each embedded quote into '\'' so the remote shell
    /// reads it as one literal argument. For example, it's becomes 'it'\''s'.
    /// </summary>
    private static string ShellQuote(string value) => "'" + value.Replace("'", "'\\''") + "'";

    ~SshUpdater()
    {
        if (_client == null)
        {
            return;
        }

        if (_client.IsConnected)
        {
            _client.Disconnect();
        }

        _client.Dispose();
        _client = null;
    }

    private async Task<bool> InstallIPK(string appName, string ipkLocation, IProgress<IUpdateProgress>? reporter = null)
    {
        return await Task.Run(() =>
        {
            var lastProgress = new InstallingProgress(appName, ipkLocation);
            if (_client?.IsConnected != true)
            {
                reporter?.Report(lastProgress with {LastError = "SSH client closed"});
                return false;
            }

            reporter?.Report(lastProgress with {Name = appName});
            // A failure reports stdout (Result), while the multi-package overload reports stderr
            // (Error).
            var opkg = _client.RunCommand("opkg install --force-reinstall --force-postinstall " + ShellQuote(ipkLocation));
            if (opkg.ExitStatus == 0)
            {
                reporter?.Report(lastProgress with {Success = true});
                return true;
            }

            reporter?.Report(lastProgress with {LastError = opkg.Result, Success = false});
            return false;
        });
    }

    private async Task<bool> InstallIPK(SMARCApplication[] apps, IProgress<IUpdateProgress>? reporter = null)
    {
        return await Task.Run(() =>
        {
            // An empty group counts as success and never touches the connection.
            if (apps.Length == 0)
            {
                return true;
            }

            var appNames = apps.Select(app => app.Name);
            var appLocations = apps.Select(app => @"/tmp/" + app.Name + @".ipk");
            var lastProgress = new InstallingProgress(string.Join(':', appNames), string.Join(':', appLocations));
            if (_client?.IsConnected != true)
            {
                reporter?.Report(lastProgress with {LastError = "SSH client closed"});
                return false;
            }

            reporter?.Report(lastProgress);
            
            try
            {
                // All packages go to a single opkg call, so one failure fails the whole group.
                var opkg = _client.RunCommand("opkg install --force-reinstall --force-postinstall " + string.Join(' ', appLocations.Select(path => ShellQuote(path))));
                if (opkg.ExitStatus == 0)
                {
                    reporter?.Report(lastProgress with {Success = true});
                    return true;
                }

                reporter?.Report(lastProgress with {LastError = opkg.Error, Success = false});
                return false;
            }
            catch (SshException ex)
            {
                reporter?.Report(lastProgress with {LastError = ex.Message, Success = false});
                return false;
            }
        });
    }

    /// <summary>
    /// Updates an application
    /// </summary>
    /// <param name="app">The application to update</param>
    /// <param name="reporter">Optional progress reporter</param>
    /// <returns></returns>
    public async Task<bool> UpdateApplication(SMARCApplication app, IProgress<IUpdateProgress>? reporter = null)
    {
        // Upload progress goes to the same reporter; this relies on IProgress being contravariant.
        if (!await UploadIPK(GetIPKForApp(app)!, reporter))
        {
            return false;
        }

        if (_client?.IsConnected != true)
        {
            reporter?.Report(new InstallingProgress(app.Name, app.Name + ".ipk") with {LastError = "Connection lost"});
            return false;
        }

        // The path must match the upload destination, which is built from the IPK name, not the
        // application name.
        var location = @"/tmp/" + GetIPKForApp(app)!.Name + @".ipk";
        return await InstallIPK(app.Name, location, reporter);
    }

    /// <summary>
    /// Updates a group of applications
    /// </summary>
    /// <param name="apps">The group of applications to update</param>
    /// <param name="reporter">Optional progress reporter</param>
    /// <returns></returns>
    public async Task<bool> UpdateApplication(SMARCApplication[] apps, IProgress<IUpdateProgress>? reporter = null)
    {
        // First, upload all apps; a failed upload stops the update before anything is installed
        if (!(await Task.WhenAll(apps.Select(application => UploadIPK(GetIPKForApp(application)!, reporter)))).All(uploaded => uploaded))
        {
            return false;
        }

        // Then install them all
        var names = apps.Select(app => app.Name);
        var locations = apps.Select(app => @"/tmp/" + app.Name + @".ipk");
        // The names and locations built here are used only for the error report.
        if (_client?.IsConnected == true)
        {
            return await InstallIPK(apps, reporter);
        }

        reporter?.Report(new InstallingProgress(string.Join(':', names), string.Join(':', locations)) {LastError = "Connection lost"});
        return false;
    }

    /// <summary>
    /// Finishes the update by setting the next boot configuration
    /// </summary>
    /// <returns><b>true</b> if successful</returns>
    public Task<bool> FinishUpdate() => Task.Run(async () =>
    {
        if (_client?.IsConnected != true)
        {
            return false;
        }
        
        // Verify that SMARC Manager starts successfully
        var startCmd = _client.RunCommand("systemctl start smarc_manager");
        // A failed start stops the check before the reconnect and the boot switch.
        if (startCmd.ExitStatus != 0)
        {
            return false;
        }

        // Disconnect and reconnect
        _client.Disconnect();
        // Reconnecting makes sure the SSH session still works after the service has started.
        _client.Connect();

        // Wait a little extra, it seems to take a short while before we get all the information we need when SMARC Manager has started
        await Task.Delay(3000);

        // Check if still connected
        if (!_client.IsConnected)
        {
            return false;
        }

        // Active status of SMARC Manager
        var activeCmd = _client.RunCommand("systemctl is-active smarc_manager");
        if (activeCmd.ExitStatus != 0)
        {
            // SMARC Manager isn't running
            return false;
        }

        // Restart count
        var countCmd = _client.RunCommand("systemctl show smarc_manager --property=NRestarts");
        var match = _restartCountRx.Match(countCmd.Result);
        // Any restart at all (NRestarts above 0) counts as failure. Otherwise the default boot
        // would switch back to the normal system while the service is crash-looping.
        if (countCmd.ExitStatus != 0 || !match.Success || !int.TryParse(match.Groups[1].Value, out var restarts) || restarts > 0)
        {
            // SMARC Manager isn't running, failed to retrieve restart count or has restarted some number of times
            return false;
        }

        // Only after every check passes is the saved default moved from recovery back to the
        // normal system.
        return _client.RunCommand("grub-set-default system").ExitStatus == 0;
    });

    /// <summary>
    /// Starts the update by stopping SMARC Manager and setting the next grub boot
    /// configuration to recovery
    /// </summary>
    /// <returns><b>true</b> if successful</returns>
    public Task<bool> StartUpdate() => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
        {
            return false;
        }

        // Set next boot to recovery update
        var grubCmd = _client.RunCommand("grub-set-default recovery");
        if (grubCmd.ExitStatus != 0)
        {
            return false;
        }

        // Then stop the currently running SMARC Manager
        var stopCmd = _client.RunCommand("systemctl stop smarc_manager");
        if (stopCmd.ExitStatus == 0)
        {
            return true;
        }

        return false;
    });

    /// <summary>
    /// Uploads an IPK file to the remote
    /// </summary>
    /// <param name="ipk">The IPK to upload</param>
    /// <param name="reporter">Optional progress reporter</param>
    /// <returns></returns>
    public Task<bool> UploadIPK(IPKPackage ipk, IProgress<UploadingProgress>? reporter = null) =>
        Task.Run(() =>
        {
            if (_repository == null)
            {
                throw new FileNotFoundException("IPK repository not initialized");
            }

            // Looking up the file first makes an unknown package throw KeyNotFoundException before
            // any connection is opened, and that exception escapes the method.
            _repository.GetIPKFileInfo(ipk);
            var destination = @"/tmp/" + ipk.Name + @".ipk";
            var lastProgress = new UploadingProgress(ipk.Name, destination);

            try
            {
                // A separate SCP connection is opened for each upload, so several uploads can run
                // in parallel.
                using var client = new ScpClient(_connectionInfo);
                client.Connect();
                if (reporter != null)
                {
                    client.Uploading += (_, args) =>
                    {
                        // Progress is reported as a whole percentage, and only when it changes, so
                        // repeated chunks within the same percent are not reported again.
                        var progress = lastProgress with {Percentage = Convert.ToInt32((double) args.Uploaded / args.Size * 100)};
                        if (lastProgress != progress)
                        {
                            reporter.Report(progress);
                        }

                        lastProgress = progress;
                    };
                }

                using var stream = _repository.GetIPKFile(ipk);
                // The file is overwritten at the fixed /tmp path that InstallIPK expects.
                client.Upload(stream, destination);

                client.Disconnect();

                return true;
            }
            catch (Exception e)
            {
                reporter?.Report(lastProgress with {LastError = e.Message});
                return false;
            }
        });

    /// <summary>
    /// Restarts the SMARC remote, optionally setting the next grub boot type.
    /// </summary>
    /// <param name="bootType">If non-null, set next boot to the specified the boot mode, otherwise leave grub unmodified</param>
    /// <returns><b>true</b> if the command to restart the remote was sent successfully</returns>
    public Task<bool> RestartSMARC(BootMode? bootType = null) => Task.Run(() =>
    {
        if (_client?.IsConnected != true)
        {
            return false;
        }

        try
        {
            if (bootType != null)
            {
                // grub-reboot applies only to the next boot; the saved default set by StartUpdate
                // or FinishUpdate is left unchanged.
                var grubCmd = _client.RunCommand("grub-reboot " + BootConfig.GetGrubStringFromBootMode(bootType.Value));
                if (grubCmd.ExitStatus != 0)
                {
                    return false;
                }
            }

            // The reboot usually drops the connection, so the exception handled below is the
            // expected success path.
            _client.RunCommand("reboot");
        }
        catch (SshConnectionException e)
        {
            // If the reboot command returns without the connection dropping, the result is false.
            return e.DisconnectReason == DisconnectReason.ConnectionLost;
        }

        return false;
    });

    /// <summary>
    /// Gets the known applications installed on the current remote. Use <see cref="FetchCurrentAppInfo"/> to fetch the current installed versions.
    /// </summary>
    public SMARCApplication[] CurrentApplications => _applications.ToArray();

    private static readonly Regex _versionRx = new(@"Version:\s+(?:((?:\d+\.)*\d+).*|([^\s]+))", RegexOptions.Compiled);
    private static readonly Regex _flutterVersionRx = new(@"^\/usr\/share\/flutter\/[\w_-]+\/((?:\d+\.)*\d+)$", RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// Matches the "NRestarts=0" line that systemctl show prints.
    /// </summary>
    private static readonly Regex _restartCountRx = new(@"\w+=(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// Both values are lazy captures ended by whitespace, so each entry name must be followed by a
    /// newline or space to match.
    /// </summary>
    private static readonly Regex _bootConfigRx = new(@"saved_entry=(.*?)\s+(?:next_entry=(.*?)\s+)?", RegexOptions.Compiled);
}
