/*
 * Code-behind for a WPF control that shows a switcher caption, a COM port and which of two slots,
 * A or B, is selected. Port and PortBrush work together: a Port change clears both slot borders
 * and paints the chosen one with the current PortBrush, while a PortBrush change repaints only the
 * border of the slot already chosen. ShowComPort collapses or restores the COM port row, using the
 * height the row had right after the XAML loaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using StingrayDeviceManager;

namespace StingrayDeviceConfigGui.Controls;

/// <summary>
///     Interaction logic for Switcher.xaml
/// </summary>
public partial class Switcher
{
    private readonly GridLength _originalComPortHeight;

    /// <summary>
    /// Green is the default, so a Port set before any PortBrush paints green. A later brush change
    /// recolours only the selected border.
    /// </summary>
    public static readonly DependencyProperty PortBrushProperty =
        DependencyProperty.Register(nameof(PortBrush), typeof(Brush), typeof(Switcher),
            new PropertyMetadata(Brushes.Green, OnPortBrushChanged));

    public static readonly DependencyProperty PortProperty = DependencyProperty.Register(
        nameof(Port), typeof(SwitcherCardLocation?), typeof(Switcher),
        new PropertyMetadata(OnPortChanged));

    public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(
        nameof(Caption), typeof(string), typeof(Switcher),
        new FrameworkPropertyMetadata(OnCaptionChangedCallback));

    public static readonly DependencyProperty ComPortProperty = DependencyProperty.Register(
        nameof(ComPort), typeof(string), typeof(Switcher), new PropertyMetadata(OnComPortChanged));

    public static readonly DependencyProperty ShowComPortProperty =
        DependencyProperty.Register(nameof(ShowComPort), typeof(bool), typeof(Switcher),
            new PropertyMetadata(false, OnShowComPortChanged));

    public Switcher()
    {
        DataContext = this;
        InitializeComponent();
        // Read after InitializeComponent, which creates the row. The default false for ShowComPort
        // fires no callback, so the row keeps this height until ShowComPort is changed.
        _originalComPortHeight = _comPortRow.Height;
    }

    private static void OnPortBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Switcher control) return;

        // With Port null, neither case matches and nothing is painted.
        switch (control.Port)
        {
            case SwitcherCardLocation.A:
                control._borderA.Background = control.PortBrush;
                break;
            case SwitcherCardLocation.B:
                control._borderB.Background = control.PortBrush;
                break;
        }
    }

    public Brush PortBrush
    {
        get => (Brush)GetValue(PortBrushProperty);
        set => SetValue(PortBrushProperty, value);
    }

    private static void OnPortChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Switcher control) return;

        // Both borders are cleared first so that, for example, changing Port from A to B leaves A
        // transparent and paints only B.
        control._borderA.Background = Brushes.Transparent;
        control._borderB.Background = Brushes.Transparent;

        // A null Port leaves both slots transparent.
        if (e.NewValue is not SwitcherCardLocation port) return;

        switch (port)
        {
            case SwitcherCardLocation.A:
                control._borderA.Background = control.PortBrush;
                break;
            case SwitcherCardLocation.B:
                control._borderB.Background = control.PortBrush;
                break;
        }
    }

    public SwitcherCardLocation? Port
    {
        get => (SwitcherCardLocation?)GetValue(PortProperty);
        set => SetValue(PortProperty, value);
    }

    private static void OnCaptionChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Switcher control) return;

        control._switcherLabel.Text = e.NewValue as string;
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    private static void OnComPortChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Switcher control) return;

        control._comPortLabel.Text = e.NewValue as string;
    }

    public string ComPort
    {
        get => (string)GetValue(ComPortProperty);
        set => SetValue(ComPortProperty, value);
    }

    private static void OnShowComPortChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Switcher control) return;

        // A zero star height gives the row no space, and true restores the stored XAML height
        // rather than a fixed size.
        control._comPortRow.Height = control.ShowComPort ? control._originalComPortHeight : new GridLength(0, GridUnitType.Star);
    }

    public bool ShowComPort
    {
        get => (bool)GetValue(ShowComPortProperty);
        set => SetValue(ShowComPortProperty, value);
    }
}
