/*
 * Runs at application start: it starts the console/folder logger, then makes sure the
 * DeviceCleanupCmd executable exists at its utils location, copying it out of this assembly's
 * embedded resources if it is missing. Any failure while extracting is caught and shown as a
 * warning. Cancel ends the process with exit code 1, while OK carries on without the cleanup tool.
 * Finally it chooses and shows either the advanced window or the normal main window, based on the
 * command-line arguments.
 */
using QuantumHome.Common;
using StingrayDeviceConfigGui.Windows;
using StingrayDeviceManager;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace StingrayDeviceConfigGui;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    private void Application_Startup(object sender, StartupEventArgs e)
    {
        ConsoleFolderLogger.CreateInstance("Q8SetupLog.txt","QS");

        // extract DeviceCleanupCmd
        if (!File.Exists(Constants.DeviceCleanupLocation))
        {
            try
            {
                Directory.CreateDirectory(Constants.UtilsLocation);

                // The resource is found by substring match on its manifest name, and the first
                // match wins; if none matches, the throw is handled by the catch below.
                string outputResourceName = Assembly.GetExecutingAssembly().GetManifestResourceNames().FirstOrDefault(r => r.Contains("DeviceCleanupCmd.exe")) ?? throw new FileNotFoundException("The embedded resource does not exist");
                using Stream? resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(outputResourceName);
                using FileStream file = new FileStream(Constants.DeviceCleanupLocation, FileMode.Create, FileAccess.Write);
                if (resource == null)
                {
                    throw new FileNotFoundException("The embedded resource could not be located");
                }
                // Copies the whole embedded stream into the file, which FileMode.Create truncates
                // if it already exists.
                resource.CopyTo(file);
            }
            catch (Exception ex)
            {
                if (MessageBox.Show($"This utility will not be able to clean up existing devices!\n\nError:\n{ex.Message}", "Cannot extract DeviceCleanupCmd", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.Cancel)
                {
                    Environment.Exit(1);
                }
            }
        }


        // Arguments are matched exactly, so "/a" or "-a" select the advanced window, but "/A"
        // falls through to the normal one.
        if (e.Args.Contains("/a") || e.Args.Contains("-a"))
        {
            Current.MainWindow = new AdvancedWindow();
        }
        else
        {
            Current.MainWindow = new MainWindow();
        }
        Current.MainWindow.Show();
    }
}
