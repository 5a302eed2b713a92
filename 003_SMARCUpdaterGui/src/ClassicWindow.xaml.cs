/*
 * Builds the updater window. The constructor requires a Surface_CPU folder in the working
 * directory and reads the engine slot from an optional Q8Serial.ini. It then creates left, centre
 * and right SMARCInfo panels, each with its own SshUpdater over one shared LocalIPKRepository.
 * Panels report when an update starts and ends through EnableUpdateAllButton, which keeps the
 * Update All and per-panel buttons disabled while any panel is busy.
 */
using Microsoft.Win32;
using System.Collections.Generic;
using SMARCLib.Updater;
using System.Linq;
using System.Windows;
using SMARCLib.Core.Types;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Controls;
using System;
using System.Security.Cryptography;
using SMARCUpdaterGui.Views;
using SMARCInfo = SMARCUpdaterGui.Views.SMARCInfo;

namespace SMARCUpdaterGui
{
    /// <summary>
    /// Interaction logic for ClassicWindow.xaml
    /// </summary>
    public partial class ClassicWindow : Window
    {
        /// <summary>
        /// Panels that have reported an update in progress; Update All stays disabled until this
        /// list empties.
        /// </summary>
        private readonly List<SMARCInfo> _updatingSMARCS = new();

        public ClassicWindow()
        {
            // Check that the update folder exists
            string folderPath = "Surface_CPU";
            // The path is relative, so it is resolved against the process working directory.
            if (!Directory.Exists(folderPath))
            {
                MessageBox.Show(this, $"The '{folderPath}' folder does not exist in the current directory, please run this program from the console application folder", "Could not find update folder", MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 marks the missing folder, and the return skips component
                // initialisation and panel creation.
                Application.Current.Shutdown(1);
                return;
            }

            // Check whether slotA or slotB is plugged in
            var currentLocation = EngineLocation.A;
            // If the ini file is missing or fails to parse, the slot stays at A.
            if (File.Exists("Q8Serial.ini"))
            {
                try
                {
                    var parser = new IniParser();
                    parser.Parse("Q8Serial.ini");

                    // Only a Slot value of B, in any case, picks engine B; a missing section or
                    // key, or any other value, gives A.
                    currentLocation = (parser.GetValue("Location", "Slot") ?? "A").ToUpper() == "B" ? EngineLocation.B : EngineLocation.A;
                }
                catch (Exception) //incase it doesn't exist or some other issue
                {
                }
            }
            var repo = new LocalIPKRepository(folderPath);
            // Attempt to connect to each SMARC Surface
            InitializeComponent();

            // Each panel is given this window so that it can call EnableUpdateAllButton.
            var leftSurface = new SMARCInfo(new SshUpdater(currentLocation, SurfaceLocation.Left, repo), this) { DeviceName = "Left Surface" };
            UpdatePanel.Children.Add(leftSurface);

            var centreSurface = new SMARCInfo(new SshUpdater(currentLocation, SurfaceLocation.Centre, repo), this) { DeviceName = "Centre Surface" };
            UpdatePanel.Children.Add(centreSurface);

            var rightSurface = new SMARCInfo(new SshUpdater(currentLocation, SurfaceLocation.Right, repo), this) { DeviceName = "Right Surface" };
            UpdatePanel.Children.Add(rightSurface);
        }

        private async void UpdateAllButton_Click(object sender, RoutedEventArgs e)
        {
            UpdateAllButton.IsEnabled = false;
            // Disconnected panels and panels in recovery mode are left out of both the app
            // selection and the update.
            var smarcsToUpdate = UpdatePanel.Children.OfType<SMARCInfo>().Where(info => info.IsConnected && !info.InRecoveryMode);
            foreach (var smarc in smarcsToUpdate)
            {
                smarc.SelectAllApps();
            }
            // All chosen panels update concurrently, and the button is re-enabled only after every
            // update task completes.
            await Task.WhenAll(smarcsToUpdate.Select(smarc => smarc.UpdateSMARCApps()));
            UpdateAllButton.IsEnabled = true;
        }

        /// <summary>
        /// Sets the enabled property on the UpdateAllButton
        /// Call this based on whether a SMARCInfo component is updaing or not
        /// Enables Update All button only if true and all SMARCInfo controls are finished updating
        /// </summary>
        public void EnableUpdateAllButton(bool enable, SMARCInfo updater)
        {
            // Example: left and right each report false, so the list holds two; when left reports
            // true it holds one, and Update All stays disabled until right also reports true.
            if (enable)
            {
                // Remove drops a single entry, so a panel that reported false twice needs two true
                // calls.
                _updatingSMARCS.Remove(updater);
            }
            else
            {
                _updatingSMARCS.Add(updater);
            }
            UpdateAllButton.IsEnabled = _updatingSMARCS.Count == 0;

            // Update buttons independently
            foreach (var child in UpdatePanel.Children)
            {
                if (child is SMARCInfo smarcInfo)
                {
                    // A panel's own button is enabled only when that panel is connected and no
                    // panel is busy.
                    smarcInfo.UpdateButton.IsEnabled = smarcInfo.IsConnected && UpdateAllButton.IsEnabled;
                }
            }
        }
    }

    /// <summary>
    /// Keeps section to key to value maps with case-sensitive names.
    /// </summary>
    public class IniParser
    {
        private readonly Dictionary<string, Dictionary<string, string>> sections;

        public IniParser()
        {
            sections = new Dictionary<string, Dictionary<string, string>>();
        }

        /// <summary>
        /// Repeated calls accumulate sections, and a later value for the same key overwrites the
        /// earlier one.
        /// </summary>
        public void Parse(string filePath)
        {
            string currentSection = string.Empty;

            foreach (var line in File.ReadLines(filePath))
            {
                // Header lines are not trimmed first, so a header with surrounding spaces is
                // handled as an ordinary key line.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // Trim strips every bracket at either end, so [[Location]] also names
                    // Location.
                    currentSection = line.Trim('[', ']');
                    if (!sections.ContainsKey(currentSection))
                    {
                        sections[currentSection] = new Dictionary<string, string>();
                    }
                }
                else if (!string.IsNullOrWhiteSpace(currentSection))
                {
                    // Lines before the first header, and lines under a blank header name, are
                    // ignored.
                    string[] parts = line.Split('=');
                    // Exactly one '=' is required: Slot=B stores Slot as B, while lines with no
                    // '=' or with two, such as a=b=c, are skipped.
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim();
                        string value = parts[1].Trim();
                        sections[currentSection][key] = value;
                    }
                }
            }
        }
        /// <summary>
        /// Returns null when either the section or the key is absent.
        /// </summary>
        public string GetValue(string section, string key)
        {
            if (sections.TryGetValue(section, out var sectionData) &&
                sectionData.TryGetValue(key, out var value))
            {
                return value;
            }

            return null;
        }
    }
}
