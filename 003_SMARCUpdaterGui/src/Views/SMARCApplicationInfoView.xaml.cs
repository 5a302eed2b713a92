/*
 * Shows one application's row with its name, install status, progress bar, installed and available
 * versions, and an update checkbox. Each value is a WPF dependency property whose change callback
 * writes to a named control, so callers only need to set properties. Progress also acts as a state
 * code, where the infinities select an indeterminate look and a failed look. One callback serves
 * both version properties and picks its label by property name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SMARCLib.Updater;

namespace SMARCUpdaterGui.Views
{
    public partial class SMARCApplicationInfoView : UserControl
    {
        /// <summary>
        /// WPF runs the callback only when the value actually changes, so setting the same name
        /// again does nothing.
        /// </summary>
        public static readonly DependencyProperty AppNameProperty = DependencyProperty.Register(
            "AppName", typeof(string), typeof(SMARCApplicationInfoView), new FrameworkPropertyMetadata(OnAppNameChangedCallback));

        private static void OnAppNameChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Every callback uses this guard and ignores objects of other types.
            if (d is not SMARCApplicationInfoView self)
            {
                return;
            }

            // The new value goes directly into the label content, so a null value clears the
            // label.
            self.ApplicationNameLabel.Content = e.NewValue;
        }

        public string AppName
        {
            get => (string)GetValue(AppNameProperty);
            set => SetValue(AppNameProperty, value);
        }

        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register(
            "Status", typeof(string), typeof(SMARCApplicationInfoView), new FrameworkPropertyMetadata(StatusChangedCallback));

        private static void StatusChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SMARCApplicationInfoView self)
            {
                return;
            }

            self.InstallationStatusLabel.Content = e.NewValue;
        }

        public string Status
        {
            get => (string)GetValue(StatusProperty);
            set => SetValue(StatusProperty, value);
        }

        /// <summary>
        /// These static brushes are shared by all rows, and the reference comparisons below rely on
        /// these exact instances.
        /// </summary>
        private static readonly Brush redProgress = new SolidColorBrush(Colors.Red);
        private static readonly Brush blueProgress = new SolidColorBrush(Colors.DodgerBlue);
        private static readonly Brush greenProgress = new SolidColorBrush(Colors.LimeGreen);

        /// <summary>
        /// The default value is 0, so no callback runs until a different value is set, and the bar
        /// keeps its XAML state until then.
        /// </summary>
        public static readonly DependencyProperty ProgressProperty = DependencyProperty.Register(
            "Progress", typeof(double), typeof(SMARCApplicationInfoView), new FrameworkPropertyMetadata(ProgressChangedCallback));

        private static void ProgressChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SMARCApplicationInfoView self)
            {
                return;
            }

            // Values are handled as follows: positive infinity means progress is unknown, negative
            // infinity means failure, exactly 100 means done, and any other value is a blue
            // percentage. For example, 42 gives a blue bar at 42, and 99.9 stays blue because only
            // 100 matches the green case.
            switch ((double)e.NewValue)
            {
                case double.PositiveInfinity:
                    self.UpdateProgressBar.IsIndeterminate = true;
                    // Foreground is replaced only when it is not already this brush instance.
                    if (self.UpdateProgressBar.Foreground != blueProgress)
                    {
                        self.UpdateProgressBar.Foreground = blueProgress;
                    }
                    break;
                case double.NegativeInfinity:
                    self.UpdateProgressBar.IsIndeterminate = false;
                    if (self.UpdateProgressBar.Foreground != redProgress)
                    {
                        self.UpdateProgressBar.Foreground = redProgress;
                    }
                    // The failed state fills the bar so the red colour is visible across it.
                    self.UpdateProgressBar.Value = 100;
                    break;
                // This matches exactly 100.0, so values above 100 fall through to the default
                // case.
                case 100:
                    self.UpdateProgressBar.IsIndeterminate = false;
                    if (self.UpdateProgressBar.Foreground != greenProgress)
                    {
                        self.UpdateProgressBar.Foreground = greenProgress;
                    }
                    self.UpdateProgressBar.Value = 100;
                    break;
                default:
                    self.UpdateProgressBar.IsIndeterminate = false;
                    if (self.UpdateProgressBar.Foreground != blueProgress)
                    {
                        self.UpdateProgressBar.Foreground = blueProgress;
                    }
                    self.UpdateProgressBar.Value = (double)e.NewValue;
                    break;
            }
        }

        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }

        public static readonly DependencyProperty CurrentVersionProperty = DependencyProperty.Register(
            "CurrentVersion", typeof(Version), typeof(SMARCApplicationInfoView), new FrameworkPropertyMetadata(VersionChangedCallback));

        private static void VersionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SMARCApplicationInfoView self)
            {
                return;
            }
            var version = (Version)e.NewValue;

            // Any property name other than CurrentVersion is treated as AvailableVersion.
            var label = e.Property.Name == nameof(CurrentVersion) ? self.CurrentVersionLabel : self.AvailableVersionLabel;
            // A null version shows N/A in red, which matches the state the constructor sets up.
            if (version == null)
            {
                SetUnknownVersion(label);
                return;
            }

            // Example: a version of 1.2.3 shows as v1.2.3 in the default colour.
            label.Content = $"v{version}";
            label.Foreground = self.DefaultBrush;
        }

        public Version CurrentVersion
        {
            get => (Version)GetValue(CurrentVersionProperty);
            set => SetValue(CurrentVersionProperty, value);
        }

        public static readonly DependencyProperty AvailableVersionProperty = DependencyProperty.Register(
            "AvailableVersion", typeof(Version), typeof(SMARCApplicationInfoView), new FrameworkPropertyMetadata(VersionChangedCallback));

        /// <summary>
        /// Each call creates a new red brush rather than reusing a shared one.
        /// </summary>
        protected static void SetUnknownVersion(Label label)
        {
            label.Content = "N/A";
            label.Foreground = new SolidColorBrush(Colors.Red);
        }

        /// <summary>
        /// Set at the end of the constructor from the control's Foreground, or from #DDDDDD when
        /// Foreground is null.
        /// </summary>
        protected readonly Brush DefaultBrush;

        public Version AvailableVersion
        {
            get => (Version)GetValue(AvailableVersionProperty);
            set
            {
                SetValue(AvailableVersionProperty, value);
                // The checkbox is refreshed in this wrapper and not in the property callback, and
                // it is enabled only when an available version exists.
                UpdateCheckBox.IsEnabled = AvailableVersion != null;
                UpdateCheckBox.Foreground = UpdateCheckBox.IsEnabled ? DefaultBrush : new SolidColorBrush(Colors.Gray);
            }
        }

        public SMARCApplicationInfoView()
        {
            InitializeComponent();

            // Both version labels start as N/A in red until a version is assigned.
            SetUnknownVersion(CurrentVersionLabel);
            SetUnknownVersion(AvailableVersionLabel);

            // No available version exists yet, so the checkbox starts out disabled and gray.
            UpdateCheckBox.IsEnabled = AvailableVersion != null;
            UpdateCheckBox.Foreground = UpdateCheckBox.IsEnabled ? DefaultBrush : new SolidColorBrush(Colors.Gray);

            // DefaultBrush is readonly, so the constructor is the only place it can be assigned.
            DefaultBrush = Foreground ?? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DDDDDD"));
        }
    }
}
