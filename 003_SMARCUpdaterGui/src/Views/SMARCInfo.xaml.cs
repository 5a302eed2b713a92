/*
 * Shows one SMARC device over an SshUpdater: connection state, lock state, boot mode and a row per
 * application, and runs updates of the selected applications. Loading the control or a lost
 * connection starts ConnectToSmarc, which retries until connected, refreshes versions and boot
 * config, then enables the buttons unless the device is in recovery mode. All connect starts go
 * through _connectTask, so only one connect loop runs at a time. An update runs unlock, stop,
 * upload and install, lock, start and refresh in that order. Progress reports from the updater are
 * mapped onto the application rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SMARCLib.Core.Types;
using SMARCLib.Updater;

namespace SMARCUpdaterGui.Views;

/// <summary>
/// Interaction logic for SMARCInfo.xaml
/// </summary>
public partial class SMARCInfo : UserControl
{
    /// <summary>
    /// Shared with the owning window; its ConnectionLost event is subscribed in the constructor and
    /// never unsubscribed here.
    /// </summary>
    public readonly SshUpdater Updater;
    public bool IsConnected { get; private set; }
    public bool InRecoveryMode { get; private set; }
    public BootConfig? CurrentBootConfig { get; private set; }
    private readonly ClassicWindow _classicWindow;

    /// <summary>
    /// Changes to DeviceName are pushed into SMARCLabel by the callback, so the label follows
    /// bindings as well as direct sets.
    /// </summary>
    public static readonly DependencyProperty DeviceNameProperty =
        DependencyProperty.Register("DeviceName", typeof(string), typeof(SMARCInfo),
            new FrameworkPropertyMetadata(OnDeviceNameChangedCallback));

    private static void OnDeviceNameChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not SMARCInfo control)
            return;

        control.SMARCLabel.Content = e.NewValue as string;
    }

    public string DeviceName
    {
        get => (string)GetValue(DeviceNameProperty);
        set => SetValue(DeviceNameProperty, value);
    }

    /// <summary>
    /// Keyed by the application objects from Updater.CurrentApplications at construction;
    /// UpdateSmarcInfo indexes it with later instances, which must be equal keys or the lookup
    /// throws.
    /// </summary>
    private readonly Dictionary<SMARCLib.Core.SMARCApplication, SMARCApplicationInfoView> _viewDict = new();


    public SMARCInfo(SshUpdater updater, ClassicWindow classicWindow)
    {
        _classicWindow = classicWindow;
        InitializeComponent();

        Updater = updater;
        updater.ConnectionLost += Updater_ConnectionLost;

        // Every row starts at progress 0 with status "Pending" until the first refresh or update
        // writes to it.
        foreach (var app in updater.CurrentApplications)
        {
            var view = new SMARCApplicationInfoView
            {
                AppName = app.Name,
                CurrentVersion = app.Current,
                AvailableVersion = app.Available,
                Progress = 0,
                Status = "Pending"
            };
            _viewDict.Add(app, view);
            UpdateStackPanel.Children.Add(view);
        }

        // Not awaited, so the constructor returns before the lock state and boot config are
        // fetched.
        UpdateSmarcInfo();
    }

    private void Updater_ConnectionLost(object sender, EventArgs e)
    {
        // Runs on the UI thread, which both the controls and the _connectTask check need; a
        // connect loop already running is left alone.
        Dispatcher.Invoke(() =>
        {
            if (_connectTask is null or { IsCompleted: true })
                _connectTask = ConnectToSmarc();
        });
    }

    public async Task UpdateSMARCApps()
    {
        UpdateButton.IsEnabled = false;
        SelectAllButton.IsEnabled = false;
        _classicWindow.EnableUpdateAllButton(false, this);

        // Steps stop at the first failure; EnableUpdate then shows the message and re-enables the
        // buttons after a second.
        SetStatusForAll("Unlocking SMARC...");
        if (!await Updater.EnableWrite(true))
        {
            await EnableUpdate("Unable to unlock the SMARC for updating!");
            return;
        }

        await UpdateSmarcInfo();

        SetStatusForAll("Disabling applications...");
        if (!await Updater.StartUpdate())
        {
            await EnableUpdate(
                "Unable to stop SMARC applications before update! Reopen the updater and try again");
            return;
        }

        // Only rows that are both enabled and checked are sent; status helpers below act on every
        // checked row, enabled or not.
        if (!await Updater.UpdateApplication(_viewDict.Where(pair => pair.Value.UpdateCheckBox.IsEnabled && pair.Value.UpdateCheckBox.IsChecked == true).Select(pair => pair.Key).ToArray(),
                new Progress<IUpdateProgress>(UpdateAllProgressHandler)))
        {
            await EnableUpdate();
            return;
        }

        SetStatusForAll("Locking SMARC...");
        if (!await Updater.EnableWrite(false))
        {
            await EnableUpdate("Unable to lock the SMARC after updating!");
            // Negative infinity marks the checked rows as failed; the device may now be left
            // unlocked or with its applications stopped.
            SetProgressForAll(double.NegativeInfinity);
            return;
        }

        SetStatusForAll("Enabling applications...");
        if (!await Updater.FinishUpdate())
        {
            await EnableUpdate("Unable to start SMARC applications after update!");
            SetProgressForAll(double.NegativeInfinity);
            return;
        }

        SetStatusForAll("Refreshing version information...");
        await Updater.FetchCurrentAppInfo();
        await UpdateSmarcInfo();

        // To make the progress bar always100%
        SetProgressForAll(99);
        SetProgressForAll(100);
        await EnableUpdate("Updated successfully");
        SetProgressForAll(99);
        SetProgressForAll(100);
    }

    private void UpdateAllProgressHandler(IUpdateProgress obj)
    {
        switch (obj)
        {
            case UploadingProgress progress:
                // Rows are matched when the reported name contains the application name, so a
                // report named "appX-1.2" goes to the first row whose name is "appX"; with no
                // match First throws.
                var view = _viewDict.First(pair => obj.Name.Contains(pair.Key.Name)).Value;
                view.Progress = progress.Percentage;
                view.Status = $"Uploading {progress.Destination} - {progress.Percentage}%";
                break;
            case InstallingProgress progress:
                // No error and no success means installing is still running, shown as
                // indeterminate progress on every checked row.
                if (string.IsNullOrEmpty(progress.LastError) && !progress.Success)
                {
                    foreach (var v in _viewDict.Values.Where(v => v.UpdateCheckBox.IsChecked == true))
                    {
                        v.Status = $"Installing {progress.Name}...";
                        v.Progress = double.PositiveInfinity;
                    }
                }
                else if (progress.Success)
                {
                    foreach (var v in _viewDict.Values.Where(v => v.UpdateCheckBox.IsChecked == true))
                    {
                        v.Status = "Update successful";
                    }
                }
                else
                {
                    foreach (var v in _viewDict.Values.Where(v => v.UpdateCheckBox.IsChecked == true))
                    {
                        v.Status = progress.LastError;
                        v.Progress = double.NegativeInfinity;
                    }
                }

                break;
        }
    }

    private async Task EnableUpdate(string? message = null)
    {
        if (message is not null)
            SetStatusForAll(message);

        // The buttons stay disabled for one more second after the message is set.
        await Task.Delay(TimeSpan.FromSeconds(1));
        UpdateButton.IsEnabled = true;
        SelectAllButton.IsEnabled = true;
        _classicWindow.EnableUpdateAllButton(true, this);
    }

    private void SetStatusForAll(string status)
    {
        foreach (var v in _viewDict.Values.Where(view => view.UpdateCheckBox.IsChecked == true))
        {
            v.Status = status;
        }
    }

    private void SetProgressForAll(double progress)
    {
        foreach (var v in _viewDict.Values.Where(view => view.UpdateCheckBox.IsChecked == true))
        {
            // Only positive infinity turns on indeterminate mode; any other value, including
            // negative infinity, shows a determinate bar.
            v.UpdateProgressBar.IsIndeterminate = double.IsPositiveInfinity(progress);
            v.Progress = progress;
        }
    }

    private async Task UpdateSmarcInfo()
    {
        LockLabel.Content = await Updater.IsReadOnly ? "\uE72E" : "\uE785";

        foreach (var app in Updater.CurrentApplications)
        {
            var view = _viewDict[app];
            view.AvailableVersion = app.Available;
            view.CurrentVersion = app.Current;
            view.AppName = app.Name;
        }

        CurrentBootConfig = await Updater.GetBootConfig();
        // A missing boot config counts as not in recovery mode.
        InRecoveryMode = CurrentBootConfig is
        {
            Current: BootMode.Recovery
        };

        RecoveryModeChanged();
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        if (_connectTask is null or { IsCompleted: true })
            _connectTask = ConnectToSmarc();
    }

    private Task _connectTask;

    private async Task ConnectToSmarc()
    {
        // Returns at once if an earlier connect task is still running.
        if (_connectTask is { IsCompleted: false }) return;

        IsConnected = false;
        UpdateButton.IsEnabled = false;
        SelectAllButton.IsEnabled = false;
        StatusEllipse.Fill = new SolidColorBrush(Colors.Orange);

        var connectionAttempt = 1;
        StatusLabel.Content = "Connecting";
        // Retries without limit every 2.5 seconds; the attempt counter only feeds the status text.
        while (!await Updater.Connect())
        {
            StatusEllipse.Fill = new SolidColorBrush(Colors.Red);
            StatusLabel.Content = $"Connection failed, reconnecting (attempt {connectionAttempt})";
            connectionAttempt++;
            await Task.Delay(2500);
        }

        StatusEllipse.Fill = new SolidColorBrush(Colors.LawnGreen);
        StatusLabel.Content = "Fetching version information...";
        if (!await Updater.FetchCurrentAppInfo())
            StatusEllipse.Fill = new SolidColorBrush(Colors.Red);

        await UpdateSmarcInfo();

        StatusLabel.Content = InRecoveryMode ? "Connected - Recovery Mode" : "Connected";
        IsConnected = true;
        RestartInProgress(false);
        RestartFailed(false);
        RecoveryModeChanged();
        // In recovery mode the update and select-all buttons stay disabled; the recovery panel
        // takes their place.
        if (!InRecoveryMode)
            await EnableUpdate();
    }

    private void RecoveryModeChanged()
    {
        UpdaterGrid.Visibility = InRecoveryMode ? Visibility.Collapsed : Visibility.Visible;
        RecoveryModePanel.Visibility = InRecoveryMode ? Visibility.Visible : Visibility.Collapsed;
        // Booted normally while the default is recovery; this state shows its own panel and forces
        // the orange status light.
        var recoveredAfterUpdate = CurrentBootConfig is
        {
            Current: BootMode.Normal,
            Default: BootMode.Recovery
        };
        RecoveredAfterUpdatePanel.Visibility = recoveredAfterUpdate ? Visibility.Visible : Visibility.Collapsed;

        StatusEllipse.Fill = recoveredAfterUpdate ? new SolidColorBrush(Colors.Orange) :
            IsConnected ? new SolidColorBrush(Colors.LawnGreen) : new SolidColorBrush(Colors.Red);
        RestartFailed(false);
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e)
    {
        // A click with no enabled, checked row does nothing.
        if (_viewDict.Values.Any(view => view.UpdateCheckBox.IsEnabled && view.UpdateCheckBox.IsChecked == true))
            await UpdateSMARCApps();
    }

    public void SelectAllApps()
    {
        foreach (var v in _viewDict.Values.Where(view => view.UpdateCheckBox.IsEnabled))
        {
            v.UpdateCheckBox.IsChecked = true;
        }
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        SelectAllApps();
    }

    private void RestartInProgress(bool restarting)
    {
        AttemptingRestartPanel.Visibility = restarting ? Visibility.Visible : Visibility.Collapsed;
        RetryButton.IsEnabled = !restarting;
    }

    private void RestartFailed(bool failed)
    {
        NormalRestartText.Visibility = failed ? Visibility.Collapsed : Visibility.Visible;
        FailedRestartText.Visibility = failed ? Visibility.Visible : Visibility.Collapsed;
        // Hidden keeps the button's layout space, unlike Collapsed.
        RetryButton.Visibility = failed ? Visibility.Hidden : Visibility.Visible;

        // Clears the in-progress panel, which also re-enables the hidden retry button.
        if (failed) RestartInProgress(false);
    }

    private async void RetryButton_Click(object sender, RoutedEventArgs e)
    {
        RestartInProgress(true);

        try
        {
            // WaitAsync only stops waiting after 20 seconds; it does not cancel the restart, and
            // the connect loop below also keeps running past its 40-second wait.
            await Updater.RestartSMARC(BootMode.Normal).WaitAsync(TimeSpan.FromSeconds(20));

            if (_connectTask is null or { IsCompleted: true })
                _connectTask = ConnectToSmarc();

            // An existing connect task is reused rather than started twice.
            await _connectTask.WaitAsync(TimeSpan.FromSeconds(40));
            RestartFailed(false);
        }
        catch (TimeoutException)
        {
            RestartFailed(true);
        }
    }
}
