/*
 * Code-behind for a WPF control that shows an engine caption and COM port text. Each string
 * dependency property's change callback copies the new value into a named text element from the
 * XAML, while ShowComPort is stored without a callback.
 */
using System.Windows;
using System.Windows.Controls;

namespace StingrayDeviceConfigGui.Controls;

/// <summary>
///     Interaction logic for Engine.xaml
/// </summary>
public partial class Engine
{
    /// <summary>
    /// No default is given, so the value starts null. WPF does not run the callback for a default
    /// value, so the label keeps its XAML text until a value is set.
    /// </summary>
    public static readonly DependencyProperty EngineCaptionProperty = DependencyProperty.Register(
        nameof(EngineCaption), typeof(string), typeof(Engine), new PropertyMetadata(OnEngineCaptionChanged));
    public static readonly DependencyProperty ComPortProperty = DependencyProperty.Register(
        nameof(ComPort), typeof(string), typeof(Engine), new PropertyMetadata(OnComPortChanged));

    public static readonly DependencyProperty ShowComPortProperty =
        DependencyProperty.Register(nameof(ShowComPort), typeof(bool), typeof(Engine), new PropertyMetadata(false));

    public Engine()
    {
        // Set before InitializeComponent so that bindings built from the XAML resolve against this
        // control's own properties.
        DataContext = this;
        InitializeComponent();
        ShowComPort = ShowComPort;
    }

    private static void OnEngineCaptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Engine control) return;

        control._engineLabel.Text = e.NewValue as string;
    }

    public string EngineCaption
    {
        get => (string)GetValue(EngineCaptionProperty);
        set => SetValue(EngineCaptionProperty, value);
    }

    private static void OnComPortChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Engine control) return;

        control._comPortLabel.Text = e.NewValue as string;
    }

    public string ComPort
    {
        get => (string)GetValue(ComPortProperty);
        set => SetValue(ComPortProperty, value);
    }

    public bool ShowComPort
    {
        get => (bool)GetValue(ShowComPortProperty);
        set => SetValue(ShowComPortProperty, value);
    }
}
