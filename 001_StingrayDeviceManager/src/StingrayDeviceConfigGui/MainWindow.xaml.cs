/*
 * Runs the simple setup window. The constructor builds a device manager and a StingrayDeviceModel
 * that uses friendly names, sets the model as the DataContext, and places a ConsoleOverview with
 * COM ports hidden into MainControl. The model is scanned when the window loads and on each
 * Rescan, and Configure runs through the model unless a run is already in progress. Key handling
 * turns the model's error override on while Ctrl+Shift is held and switches to AdvancedWindow on
 * Ctrl+Shift+D. Unlock calls WriteFilter.DisableUWF, then starts a forced immediate restart and
 * ends the process.
 */
using StingrayDeviceConfigGui.ViewModels;
using StingrayDeviceConfigGui.Views;
using StingrayDeviceConfigGui.Windows;
using System.Windows;
using System.Windows.Input;
using System;
using StingrayDeviceConfigGui.Utils;
using System.Diagnostics;

namespace StingrayDeviceConfigGui
{

    public partial class MainWindow : Window
    {
        public static readonly RoutedCommand OverrideErrors = new();

        private readonly ConsoleOverview overview;

        private readonly StingrayDeviceManager.StingrayDeviceManager manager;
        public readonly StingrayDeviceModel model;

        public MainWindow()
        {
            // Binds Ctrl+Shift+C to the static OverrideErrors command, whose handler
            // CommandBinding_Executed turns on the model's error override.
            OverrideErrors.InputGestures.Add(new KeyGesture(Key.C, ModifierKeys.Control | ModifierKeys.Shift));
            // This window and the advanced one each create their own manager and model with the
            // same settings, so switching windows starts from a fresh scan.
            manager = new(usbPortOffset: 4, switcherCardCount: 2);
            model = new StingrayDeviceModel(manager, useFriendlyNames: true);
            DataContext = model;

            // MainControl is created by InitializeComponent, so the overview can only be assigned
            // to it after this call.
            InitializeComponent();
            overview = new(model)
            {
                ShowComPorts = false,
                UseFriendlyNames = true,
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
            // An async void handler can run again while an earlier Configure is still awaiting, so
            // a click during a run is ignored rather than starting a second run.
            if (model.ConfigurationInProgress)
            {
                return;
            }

            await model.Configure();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Focus();
            // Exit ends the whole process with code 0, not just this window.
            Environment.Exit(0x00);
        }

        private void CommandBinding_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            model.OverrideEnabled = true;
        }

        private void Window_KeyEvent(object sender, KeyEventArgs e)
        {
            KeyboardDevice keyboardDevice = e.KeyboardDevice;
            // The override is recomputed on every key event this handler receives: it is true only
            // while both Ctrl and Shift are held, and any key event without both turns it off
            // again.
            model.OverrideEnabled = keyboardDevice.Modifiers.HasFlag(ModifierKeys.Control) &&
                keyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift);

            // Add a shortcut to enable advanced mode
            if (keyboardDevice.Modifiers.HasFlag(ModifierKeys.Control)
                && keyboardDevice.Modifiers.HasFlag(ModifierKeys.Shift)
                && e.Key is Key.D)
            {
                // The advanced window is made the application's main window and shown before this
                // one closes, so an open window exists throughout the switch.
                Application.Current.MainWindow = new AdvancedWindow();
                Application.Current.MainWindow.Show();
                Close();
            }
        }

        private void UnlockButton_Click(object sender, RoutedEventArgs e)
        {
            bool unlockResult = WriteFilter.DisableUWF();

            if (unlockResult == false)
            {
                MessageBox.Show("Failed to unlock console - the setup utility will now close.\nPlease try unlocking from Quantum Home and try again", "Failed to unlock console", MessageBoxButton.OK, MessageBoxImage.Error);
                // Environment.Exit does not return, so a failed unlock never reaches the restart
                // below.
                Environment.Exit(0x01);
            }

            ShutdownManager.SuppressShutdownMessage();
            // For shutdown.exe, -r restarts the machine, -f forces running applications to close,
            // and -t 00 sets a zero-second delay.
            var restartResult = Process.Start(new ProcessStartInfo()
            {
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = "shutdown.exe",
                Arguments = "-r -f -t 00"
            });

            // Process.Start can return null. In that case an error is shown and the process exits
            // with code 1. Otherwise it exits with 0 and leaves the restart running.
            if (restartResult is null)
            {
                MessageBox.Show("Failed to restart console - the setup utility will now close.\nPlease try restarting from Quantum Home and try again", "Failed to restart console", MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0x01);
            }
            Environment.Exit(0x00);
        }
    }
}
