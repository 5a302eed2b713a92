/*
 * Runs the advanced setup window, which is wired like the simple one but uses a model without
 * friendly names and an overview that shows COM ports and raw names. The window scans on load and
 * on Rescan, and runs Configure unless a run is already in progress. After a successful run it
 * tells the user that further steps are needed to finish and lock the console. Ctrl+Shift keys
 * drive the model's error override, and Ctrl+Shift+D sets the overview's display flags. Unlock
 * calls WriteFilter.DisableUWF, then starts a forced immediate restart and ends the process,
 * exiting with code 1 if either step fails.
 */
using StingrayDeviceConfigGui.ViewModels;
using StingrayDeviceConfigGui.Views;
using System.Windows;
using System.Windows.Input;
using System;
using StingrayDeviceConfigGui.Utils;
using System.Diagnostics;

namespace StingrayDeviceConfigGui.Windows
{

    public partial class AdvancedWindow : Window
    {
        public static readonly RoutedCommand OverrideErrors = new();

        private readonly ConsoleOverview overview;

        private readonly StingrayDeviceManager.StingrayDeviceManager manager;
        public readonly StingrayDeviceModel model;

        public AdvancedWindow()
        {
            // Ctrl+Shift+C fires OverrideErrors, and CommandBinding_Executed then sets the model's
            // override to true.
            OverrideErrors.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Control | ModifierKeys.Shift));
            manager = new(usbPortOffset: 4, switcherCardCount: 2);
            // Friendly names are off here, unlike the simple window.
            model = new StingrayDeviceModel(manager, useFriendlyNames: false);
            DataContext = model;

            // The overview is created after InitializeComponent because MainControl does not exist
            // before that call.
            InitializeComponent();
            overview = new(model)
            {
                ShowComPorts = true,
                UseFriendlyNames = false,
            };
            MainControl.Content = overview;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            await model.Scan();
        }

        private async void RescanButton_Click(object sender, RoutedEventArgs e)
        {
            Focus();
            await model.Scan();
        }

        private async void _configureButton_Click(object sender, RoutedEventArgs e)
        {
            Focus();
            // This guard stops a second Configure from starting while an awaited run has not
            // finished.
            if (model.ConfigurationInProgress)
            {
                return;
            }
            await model.Configure();

            // SuccessfulConfiguration is read only after Configure has completed, so the message
            // reflects the run that just ended.
            if (model.SuccessfulConfiguration)
            {
                MessageBox.Show("Setup ran successfully. Please return to Advanced Settings in Quantum Home and press \"Configure All\" and follow all prompts to finish the setup process and lock the console.",
                    "Setup successful - Monitor configuration required", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Focus();
            Environment.Exit(0x00);
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            model.OverrideEnabled = true;
        }

        private void Window_KeyEvent(object sender, KeyEventArgs e)
        {
            KeyboardDevice keyboardDevice = e.KeyboardDevice;
            // The override holds only while both Ctrl and Shift are down. Any key event this
            // handler receives without both clears it.
            model.OverrideEnabled = keyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) &&
                keyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift);

            // Debug shortcut to show COM ports
            if (keyboardDevice.Modifiers.HasFlag(ModifierKeys.Control)
                && keyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift)
                && e.Key is Key.D)
            {
                // These two properties are set on the overview instance that lives in MainControl.
                overview.ShowComPorts = true;
                overview.UseFriendlyNames = false;
            }
        }

        private void UnlockButton_Click(object sender, RoutedEventArgs e)
        {
            bool unlockResult = WriteFilter.DisableUWF();

            if (unlockResult == false)
            {
                MessageBox.Show("Failed to unlock console - the setup utility will now close.\nPlease try unlocking from Quantum Home and try again", "Failed to unlock console", MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit does not return, so the restart below runs only after the unlock has
                // succeeded.
                Environment.Exit(0x01);
            }


            ShutdownManager.SuppressShutdownMessage();
            // The -r flag restarts, -f forces applications to close, and -t 00 makes the restart
            // happen with no delay.
            var restartResult = Process.Start(new ProcessStartInfo()
                {
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "shutdown.exe",
                    Arguments = "-r -f -t 00"
                });
            // A null result means no process was started. The user is told to restart manually,
            // and the process exits with code 1.
            if (restartResult is null)
            {
                MessageBox.Show("Failed to restart console - the setup utility will now close.\nPlease try restarting from Quantum Home and try again", "Failed to restart console", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0x01);
            }
            Environment.Exit(0x00);
        }
    }
}
