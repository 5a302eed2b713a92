/*
 * View model that wraps the hardware manager for the setup window. Scan clears the issue and
 * change lists, runs the manager's scan, and builds ChangedDevices from what the manager reports
 * as changed. Configure runs the manager's ConfigureAll and then rescans. Hardware exceptions from
 * either are caught and collected in Issues. The state flags are stored, while the button and
 * banner flags are computed from them, so each state setter raises change notifications for every
 * computed flag that depends on it.
 */
using QuantumHome.Common;
using StingrayDeviceConfigGui.Models;
using StingrayDeviceConfigGui.Utils;
using StingrayDeviceManager;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Media;
using static QuantumHome.Common.ConsoleDefines;

namespace StingrayDeviceConfigGui.ViewModels
{
    public class StingrayDeviceModel : INotifyPropertyChanged, IStingrayDeviceModel
    {
        /// <summary>
        /// All hardware state comes from here. The read-only forwarding properties below are
        /// re-announced only by UpdateProperties, at the end of a scan.
        /// </summary>
        private readonly StingrayDeviceManager.StingrayDeviceManager manager;

        private bool scanInProgress = false;
        private bool configurationInProgress = false;
        private bool successfulConfiguration = false;

        private bool overrideEnabled = false;
        private bool uwfEnabled = false;

        private bool useFriendlyNames = false;

        private Color _accentColour;

        public StingrayDeviceModel(StingrayDeviceManager.StingrayDeviceManager manager = null, bool useFriendlyNames = true, bool enableLogging = true)
        {
            EnableLogging = enableLogging;
            this.manager = manager ?? new StingrayDeviceManager.StingrayDeviceManager();

            UseFriendlyNames = useFriendlyNames;
            AccentColour = (Color)ColorConverter.ConvertFromString(GetConsoleColour(ConsoleType.Passed));
            // Issues only changes through Add and Clear, so this handler keeps the two issue flags
            // in the view in step with its count.
            Issues.CollectionChanged += (sender, args) =>
            {
                OnPropertyChanged(nameof(IssuesPresent));
                OnPropertyChanged(nameof(NoIssuesPresent));
            };

            // Read once at construction. Later changes to the write filter are seen only if
            // something sets UwfEnabled.
            UwfEnabled = WriteFilter.IsUWFCurrentlyEnabled();
        }

        public event EventHandler ScanStarted;
        public event EventHandler ScanCompleted;

        private bool EnableLogging { get; }

        public ObservableCollection<StingrayHardwareException> Issues { get; } = new();

        public ObservableCollection<IChangedDeviceInfo> ChangedDevices { get; } = new();

        /// <summary>
        /// Non-hardware exceptions leave this method for the caller, but the finally block still
        /// clears ConfigurationInProgress.
        /// </summary>
        public async Task Configure()
        {
            Issues.Clear();

            ConfigurationInProgress = true;
            SuccessfulConfiguration = false;

            try
            {
                ConsoleFolderLogger.Log("Beginning hardware setup", "Setup");

                await manager.ConfigureAll();

                ConfigurationInProgress = false;
                SuccessfulConfiguration = true;

                ConsoleFolderLogger.Log("Hardware configuration successful", "Setup");

                // Rescans after a successful run. Scan clears Issues and ChangedDevices again, so
                // the list reflects the hardware as now configured. Because
                // SuccessfulConfiguration is true, ConfigurationRequired reads false until a later
                // state change.
                await Scan();
            }
            catch (StingrayHardwareException ex)
            {
                Issues.Add(ex);
                ConfigurationInProgress = false;
                SuccessfulConfiguration = !Issues.Any();
                ConsoleFolderLogger.Log($"Setup error detected: {ex.Title}", "Setup");
                ConsoleFolderLogger.Log($"Error details: {ex.Message}", "Setup");
            }
            finally
            {
                // Any other exception still ends the configuration, so the buttons come back.
                ConfigurationInProgress = false;
            }
        }

        /// <summary>
        /// Non-hardware exceptions propagate to the caller after the finally block has cleared the
        /// flag and raised ScanCompleted.
        /// </summary>
        public async Task Scan()
        {
            Issues.Clear();
            ChangedDevices.Clear();

            ScanInProgress = true;
            ScanStarted?.Invoke(this, EventArgs.Empty);

            try
            {
                ConsoleFolderLogger.Log("Beginning hardware scan", "Scan");

                await manager.Scan();

                // Reached only when the manager's scan returns without throwing, so a failed scan
                // leaves ChangedDevices empty.
                AddChangedDevices();
            }
            catch (StingrayHardwareException ex)
            {
                Issues.Add(ex);
                ConsoleFolderLogger.Log($"Hardware error detected: {ex.Title}", "Scan");
                ConsoleFolderLogger.Log($"Error details: {ex.Message}", "Scan");
            }
            finally
            {
                // ChangedDevices has no change hook. ConfigurationRequired and Configurable are
                // therefore refreshed here by the ScanInProgress setter, after the forwarding
                // properties are announced.
                UpdateProperties();
                ScanInProgress = false;
                ScanCompleted?.Invoke(this, EventArgs.Empty);
                ConsoleFolderLogger.Log("Hardware scan complete", "Scan");
            }
        }

        /// <summary>
        /// Each key is the previous configuration and each value is the live device. A device that
        /// is neither a switcher card nor an engine, or a switcher type other than ZYNQ or SMARC,
        /// throws NotImplementedException, which Scan does not catch.
        /// </summary>
        private void AddChangedDevices()
        {
            foreach (var kvPair in manager.ChangedSerialDevices)
            {
                var device = kvPair.Value;

                ISerialDeviceConfiguration serialConfiguration = device switch
                {
                    SwitcherCard switcherCard => SwitcherCardConfiguration.FromDevice(switcherCard),
                    Engine engine => EngineConfiguration.FromDevice(engine),
                    _ => throw new NotImplementedException()
                };

                var previous = kvPair.Key;

                // The display name comes from the previous configuration, so a switcher's name
                // follows its recorded type rather than the live device.
                var humanReadableName = previous switch
                {
                    SwitcherCardConfiguration switcherCard => switcherCard.SwitcherType switch
                    {
                        SwitcherCardType.ZYNQ => UseFriendlyNames ? "Surface FPGA Switcher" : "ZYNQ Switcher",
                        SwitcherCardType.SMARC => UseFriendlyNames ? "Surface CPU Switcher" : "SMARC Switcher",
                        _ => throw new NotImplementedException()
                    },
                    EngineConfiguration => "Audio Engine",
                    _ => throw new NotImplementedException()
                };

                ChangedDevices.Add(new ChangedSerialDeviceInfo(humanReadableName, kvPair.Key, serialConfiguration));
            }

            foreach (var device in manager.ChangedSwitcherCardAdapters)
            {
                // Adapter types other than ZYNQ and SMARC give null and are skipped below.
                var humanReadableName = device.Type switch
                {
                    NetworkAdapterType.ZYNQ => UseFriendlyNames ? "Surface FPGA Switcher" : "ZYNQ Switcher",
                    NetworkAdapterType.SMARC => UseFriendlyNames ? "Surface CPU Switcher" : "SMARC Switcher",
                    _ => null,
                };

                var mac = EthernetAdapterLocator.GetMacAddressForNetworkAdapter(device);
                var ip = EthernetAdapterLocator.GetIpAddressForNetworkAdapter(device);

                // Check to see if we've already added this device to our list. This can happen if we've already
                // noted that the switcher's firmware has a custom MAC address, and configured it appropriately,
                // and now we're also picking up that its network adapter has been changed as well.
                bool deviceAlreadyPresent = ChangedDevices.OfType<ChangedSerialDeviceInfo>().Any(d =>
                    d.Current is SwitcherCardConfiguration switcherConfiguration && switcherConfiguration.SwitcherType == ConversionUtils.GetSwitcherCardTypeFromAdapter(device));

                // Relies on the serial loop above having already run. An adapter is added only
                // when it has a name, both address lookups returned a value, and no serial entry
                // exists for the same switcher type.
                if (humanReadableName != null && mac != null && ip != null && !deviceAlreadyPresent)
                {
                    // Previous is the adapter as the manager reported it. Current is a copy
                    // carrying the looked-up MAC and IP, so the entry shows only the fields that
                    // differ.
                    ChangedDevices.Add(new ChangedNetworkAdapterInfo(humanReadableName, device, device with { MacAddress = mac, IpAddress = ip }));
                }
            }
        }

        /// <summary>
        /// These properties read straight from the manager, and no setter here runs when its scan
        /// changes them, so they must be announced explicitly.
        /// </summary>
        private void UpdateProperties()
        {
            OnPropertyChanged(nameof(Adapters));

            OnPropertyChanged(nameof(ZynqSwitcherCard));
            OnPropertyChanged(nameof(SmarcSwitcherCard));
            OnPropertyChanged(nameof(Engine));

            OnPropertyChanged(nameof(EngineSlot));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        // <param name="propertyName">The (optional) property name to use (defaults to the calling member name).</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new(propertyName));
        }

        // <typeparam name="T">The type of the property to update.</typeparam>
        // <param name="field">The reference to the backing field of a property.</param>
        // <param name="value">The new property value to set.</param>
        // <param name="propertyName">The (optional) property name to use (defaults to the calling member name).</param>
        protected bool SetField<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // Returns false and raises nothing when the value is unchanged. The setters below
            // still raise their dependent flags either way, while AccentColour uses the result to
            // skip AccentBrush.
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return false;
            }

            field = value;
            OnPropertyChanged(propertyName);

            return true;
        }

        public IEnumerable<EthernetAdapter> Adapters => manager.Adapters;

        public SwitcherCard ZynqSwitcherCard => manager.ZynqSwitcherCard;
        public SwitcherCard SmarcSwitcherCard => manager.SmarcSwitcherCard;

        public Engine Engine => manager.Engine;
        public SwitcherCardLocation? EngineSlot => manager.EngineSlot;

        /// <summary>
        /// True only when the model is idle, with no issues and nothing to configure. For example,
        /// during a scan this is false even when Issues is empty.
        /// </summary>
        public bool NoIssuesPresent => !IssuesPresent && !ScanInProgress && !ConfigurationInProgress && !ConfigurationRequired;

        public bool IssuesPresent => Issues.Count > 0;

        /// <summary>
        /// Becomes false after a successful configuration until SuccessfulConfiguration is reset by
        /// the next Configure call.
        /// </summary>
        public bool ConfigurationRequired => ChangedDevices.Any() && !ScanInProgress && !ConfigurationInProgress && !SuccessfulConfiguration && !IssuesPresent;

        /// <summary>
        /// manager.ValidIniFile is never announced on its own. This flag is re-read only when the
        /// scan, configuration or success setters raise it.
        /// </summary>
        public bool IniFileConfigurationRequired => !manager.ValidIniFile && !ScanInProgress && !ConfigurationInProgress && !SuccessfulConfiguration && !IssuesPresent;

        /// <summary>
        /// The setter raises the stored value and every dependent flag on each assignment, even
        /// when the value is unchanged.
        /// </summary>
        public bool ConfigurationInProgress
        {
            get => configurationInProgress;
            set
            {
                SetField(ref configurationInProgress, value);
                OnPropertyChanged(nameof(IssuesPresent));
                OnPropertyChanged(nameof(NoIssuesPresent));
                OnPropertyChanged(nameof(Configurable));
                OnPropertyChanged(nameof(ConfigurationRequired));
                OnPropertyChanged(nameof(IniFileConfigurationRequired));
                OnPropertyChanged(nameof(Scannable));
                OnPropertyChanged(nameof(ConsoleNeedsUnlocking));
            }
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, OverrideEnabled alone makes this true, even
        /// mid-scan or with the write filter on. Without the override, all five conditions must
        /// hold.
        /// </summary>
        public bool Configurable
        {
            get => !ScanInProgress
                && !IssuesPresent
                && !ConfigurationInProgress
                && ConfigurationRequired
                && !UwfEnabled
                || OverrideEnabled;
        }

        public bool Scannable
        {
            get => !ScanInProgress
                && !ConfigurationInProgress;
        }

        /// <summary>
        /// Covers the case that Configurable excludes: configuration is needed but the write filter
        /// is on, so only the override enables configuring.
        /// </summary>
        public bool ConsoleNeedsUnlocking
        {
            get => !ScanInProgress
                && !ConfigurationInProgress
                && ConfigurationRequired
                && UwfEnabled;
        }

        public bool ScanInProgress
        {
            get => scanInProgress;
            private set
            {
                SetField(ref scanInProgress, value);
                OnPropertyChanged(nameof(IssuesPresent));
                OnPropertyChanged(nameof(NoIssuesPresent));
                OnPropertyChanged(nameof(ConfigurationRequired));
                OnPropertyChanged(nameof(IniFileConfigurationRequired));
                OnPropertyChanged(nameof(Configurable));
                OnPropertyChanged(nameof(Scannable));
                OnPropertyChanged(nameof(ConsoleNeedsUnlocking));
            }
        }

        public bool SuccessfulConfiguration
        {
            get => successfulConfiguration;
            private set
            {
                SetField(ref successfulConfiguration, value);
                OnPropertyChanged(nameof(ConfigurationRequired));
                OnPropertyChanged(nameof(IniFileConfigurationRequired));
            }
        }

        public bool OverrideEnabled
        {
            get => overrideEnabled;
            set
            {
                SetField(ref overrideEnabled, value);
                OnPropertyChanged(nameof(Configurable));
            }
        }

        public bool UwfEnabled
        {
            get => uwfEnabled;
            set
            {
                SetField(ref uwfEnabled, value);
                OnPropertyChanged(nameof(Configurable));
                OnPropertyChanged(nameof(ConsoleNeedsUnlocking));
            }
        }

        /// <summary>
        /// Names are applied when AddChangedDevices builds its entries, so a change here only
        /// affects the list produced by the next scan.
        /// </summary>
        public bool UseFriendlyNames
        {
            get => useFriendlyNames;
            set => SetField(ref useFriendlyNames, value);
        }

        public Color AccentColour
        {
            get => _accentColour;
            set
            {
                if (SetField(ref _accentColour, value))
                {
                    OnPropertyChanged(nameof(AccentBrush));
                }
            }
        }

        /// <summary>
        /// A new brush is built on every read, using the colour at that moment.
        /// </summary>
        public Brush AccentBrush => new SolidColorBrush(AccentColour);
    }
}
