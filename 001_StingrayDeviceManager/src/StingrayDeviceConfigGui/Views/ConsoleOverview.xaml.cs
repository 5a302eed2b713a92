/*
 * A WPF view that draws a device as two engine slots and two switcher cards, colouring their
 * borders and ports from a scan model and joining them with lines on a canvas. The constructor
 * makes the model the DataContext and subscribes to two of its events. ScanStarted fades
 * everything to 25% and resets it to gray placeholders through ClearState. Any PropertyChanged
 * runs ScanComplete, which colours the engines and switchers from the model's Issues and
 * ChangedDevices, then redraws the lines and fades the canvas back in.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using StingrayDeviceConfigGui.ViewModels;
using StingrayDeviceManager;
using StingrayDeviceConfigGui.Models;

namespace StingrayDeviceConfigGui.Views
{
    /// <summary>
    /// Interaction logic for ConsoleOverview.xaml
    /// </summary>
    public partial class ConsoleOverview : UserControl
    {
        /// <summary>
        /// These two colours tell the SMARC and ZYNQ wiring apart. They are used only when a
        /// SwitcherCardIncorrectUsbPortException is present, and then tint the lines, the engine
        /// hub borders and the switcher port.
        /// </summary>
        private static readonly Brush SmarcBrush = Brushes.DodgerBlue;
        private static readonly Brush ZynqBrush = Brushes.DarkOrange;

        /// <summary>
        /// Defaults to false; the change handler pushes each new value to all four child controls.
        /// </summary>
        public static readonly DependencyProperty ShowComPortsProperty = DependencyProperty
            .Register(nameof(ShowComPorts), typeof(bool), typeof(ConsoleOverview), new PropertyMetadata(false, OnShowComPorts));
        public bool ShowComPorts { get => (bool)GetValue(ShowComPortsProperty); set => SetValue(ShowComPortsProperty, value); }
        /// <summary>
        /// Returns without effect when the sender is not a ConsoleOverview.
        /// </summary>
        private static void OnShowComPorts(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var instance = d as ConsoleOverview;
            if (instance is null) { return; }
            instance._zynqSwitcher.ShowComPort = (bool)e.NewValue;
            instance._smarcSwitcher.ShowComPort = (bool)e.NewValue;
            instance._engineA.ShowComPort = (bool)e.NewValue;
            instance._engineB.ShowComPort = (bool)e.NewValue;
        }

        /// <summary>
        /// Defaults to false; each change rewrites both switcher captions.
        /// </summary>
        public static readonly DependencyProperty UseFriendlyNamesProperty = DependencyProperty
            .Register(
              nameof(UseFriendlyNames),
              typeof(bool),
              typeof(ConsoleOverview),
              new PropertyMetadata(false, OnUseFriendlyNamesChanged)
            );

        public bool UseFriendlyNames
        {
            get => (bool)GetValue(UseFriendlyNamesProperty);
            set => SetValue(UseFriendlyNamesProperty, value);
        }

        private static void OnUseFriendlyNamesChanged(DependencyObject d, DependencyPropertyChangedEventArgs _)
        {
            var instance = d as ConsoleOverview;
            if (instance is null) { return; }
            // Reads the property rather than the event args, which holds the same new value inside
            // the change callback; the friendly captions contain a line break so they span two
            // lines.
            instance._zynqSwitcher.Caption = instance.UseFriendlyNames ? "Surface FPGA\nSwitcher" : "ZYNQ Switcher";
            instance._smarcSwitcher.Caption = instance.UseFriendlyNames ? "Surface CPU\nSwitcher" : "SMARC Switcher";
        }

        /// <summary>
        /// Set once in the constructor and read by every colouring and drawing step.
        /// </summary>
        private StingrayDeviceModel model;

        /// <summary>
        /// Subscriptions are made before InitializeComponent, and the named child controls used by
        /// the handlers exist only after it runs.
        /// </summary>
        public ConsoleOverview(StingrayDeviceModel model)
        {
            this.model = model;
            this.DataContext = model;
            this.model.PropertyChanged += ModelOnPropertyChanged;
            this.model.ScanStarted += (_, _) => ClearState();
            InitializeComponent();
        }

        /// <summary>
        /// The property name is ignored, so every property change on the model reruns the full
        /// recolour and redraw.
        /// </summary>
        private void ModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            this.ScanComplete();
        }

        /// <summary>
        /// Resets all four cards to gray with "..." COM ports and dims them and the canvas to 25%
        /// while a scan runs.
        /// </summary>
        public void ClearState()
        {
            ClearEngine(this._engineA);
            ClearEngine(this._engineB);
            ClearSwitcher(this._smarcSwitcher);
            ClearSwitcher(this._zynqSwitcher);
            ChangeOpacity(_canvas, 0.25);
        }

        /// <summary>
        /// The outer border is reset only when GetEngineBorder finds one; the inner borders and hub
        /// backgrounds are always reset.
        /// </summary>
        private void ClearEngine(Controls.Engine engine)
        {
            var borderElement = GetEngineBorder(engine);
            if (borderElement is not null)
            {
                borderElement.BorderBrush = Brushes.Gray;
            }
            engine._audioEngineBorder.BorderBrush = Brushes.Gray;
            engine.Foreground = Brushes.White;
            engine._smarcBorder.Background = Brushes.Transparent;
            engine._zynqBorder.Background = Brushes.Transparent;
            ChangeOpacity(engine, 0.25);
            engine.ComPort = "...";
        }

        private void ClearSwitcher(Controls.Switcher card)
        {
            // A reference comparison picks the outer border, so any switcher other than
            // _zynqSwitcher maps to the SMARC border.
            var borderElement = card == _zynqSwitcher ? _zynqSwitcherBorder : _smarcSwitcherBorder;
            ChangeOpacity(card, 0.25);
            card.ComPort = "...";
            card.Port = null;
            borderElement.BorderBrush = Brushes.Gray;
        }

        /// <summary>
        /// A null engine slot marks both slots red with "n/a"; otherwise only the engine in the
        /// found slot is coloured. Both switchers are then coloured, the lines are redrawn and the
        /// canvas is faded back to full opacity.
        /// </summary>
        async public void ScanComplete()
        {
            var engineSlot = this.model.EngineSlot;
            if (engineSlot is not null)
            {
                // A value other than A or B changes neither engine.
                switch (engineSlot.Value)
                {
                    case SwitcherCardLocation.A:
                        ChangeEngine(_engineA);
                        break;
                    case SwitcherCardLocation.B:
                        ChangeEngine(_engineB);
                        break;
                }
            }
            else
            {
                // No engine slot was found, so both slots are marked red, with no COM port.
                this._engineA._audioEngineBorder.BorderBrush = Brushes.Red;
                _engineABorder.BorderBrush = Brushes.Red;
                this._engineB._audioEngineBorder.BorderBrush = Brushes.Red;
                _engineBBorder.BorderBrush = Brushes.Red;
                _engineA.ComPort = "n/a";
                _engineB.ComPort = "n/a";
                ChangeOpacity(_engineA, 1);
                ChangeOpacity(_engineB, 1);
            }
            ChangeSwitcherCard(_zynqSwitcher, this.model.ZynqSwitcherCard);
            ChangeSwitcherCard(_smarcSwitcher, this.model.SmarcSwitcherCard);
            DrawLines();
            ChangeOpacity(_canvas, 1);
        }

        /// <summary>
        /// The branches run in priority order and only the first match applies. A missing card, or
        /// a missing network adapter of this card's type, gives a red border. Any port mismatch
        /// gives an OrangeRed port, and any incorrect USB port gives the card's own colour. A
        /// changed device of this card's type gives an orange border; otherwise the port and border
        /// are green. The red and orange branches leave PortBrush as it was.
        /// </summary>
        private void ChangeSwitcherCard(Controls.Switcher element, SwitcherCard card)
        {
            var borderElement = element == _zynqSwitcher ? _zynqSwitcherBorder : _smarcSwitcherBorder;
            borderElement.BorderBrush = this.Foreground;
            // Comparing with true treats a null MissingEthernetCardTypes as no match. A null card
            // is caught here, so the later branches can safely read card.SwitcherType.
            if (card is null || this.model.Issues.OfType<NetworkAdapterNotFoundException>().Any(ex => ex.MissingEthernetCardTypes?.Contains(card.SwitcherType) == true))
            {
                borderElement.BorderBrush = new SolidColorBrush(Colors.Red);
            }
            else if (this.model.Issues.OfType<SwitcherCardPortMismatchException>().Any())
            {
                element.PortBrush = Brushes.OrangeRed;
            }
            else if (this.model.Issues.OfType<SwitcherCardIncorrectUsbPortException>().Any())
            {
                var brushToUse = element == _zynqSwitcher ? ZynqBrush : SmarcBrush;
                element.PortBrush = brushToUse;
            }
            else if (
                this.model.ChangedDevices.OfType<ChangedSerialDeviceInfo>().Any(cd => cd.Current.Type == SerialDeviceType.SwitcherCard && (cd.Current as SwitcherCardConfiguration).SwitcherType == card.SwitcherType)
                || this.model.ChangedDevices.OfType<ChangedNetworkAdapterInfo>().Any(cd => cd.Current.Type.HasValue && StingrayDeviceManager.ConversionUtils.GetSwitcherCardTypeFromAdapter(cd.Current) == card.SwitcherType))
            {
                // Reached when a changed serial switcher card has this SwitcherType, or when a
                // changed network adapter with a Type maps to it.
                borderElement.BorderBrush = Brushes.Orange;
            }
            else //all is well
            {
                element.PortBrush = Brushes.Green;
                borderElement.BorderBrush = Brushes.Green;
            }

            // Only the first double-connection issue of this card's type is used. It overrides the
            // port colour and shows the correct card's port and COM port, then marks the
            // double-connected port red.
            var doubleConnect = card is not null ? this.model.Issues.OfType<SwitcherCardDoubleConnectionException>().FirstOrDefault(ex => ex.DoubleConnectedCard.SwitcherType == card.SwitcherType) : null;
            if (doubleConnect is not null)
            {
                // Location A selects port A and any other value selects port B.
                var borderToChange = doubleConnect.DoubleConnectedCard.Location == SwitcherCardLocation.A ? element._borderA : element._borderB;
                element.PortBrush = Brushes.Green;
                // When the issue has no correct card, the port is cleared and the COM port shows
                // "n/a".
                element.Port = doubleConnect.CorrectCard?.Location;
                element.ComPort = doubleConnect.CorrectCard?.ComPort ?? "n/a";
                borderToChange.Background = Brushes.Red;
            }
            else
            {
                // With no card the COM port shows "n/a" and no port is selected.
                element.ComPort = card?.ComPort ?? "n/a";
                element.Port = card?.Location;
            }
            ChangeOpacity(element, 1);
        }
        /// <summary>
        /// The other engine is reset to a gray outer border, a white inner border and "n/a". The
        /// USB-mismatch case is checked first, so it wins over EngineIncorrectUsbPortException and
        /// leaves the engine's borders unchanged. If there are issues but neither USB issue, only
        /// the COM port and opacity are updated.
        /// </summary>
        private void ChangeEngine(Controls.Engine engine)
        {
            bool usbMismatch = model.IssuesPresent && model.Issues.OfType<SwitcherCardIncorrectUsbPortException>().Any();
            var otherEngine = engine == _engineA ? _engineB : _engineA;
            var otherBorderElement = GetEngineBorder(otherEngine);
            if (otherBorderElement is not null)
            {
                otherBorderElement.BorderBrush = Brushes.Gray;
            }
            otherEngine._audioEngineBorder.BorderBrush = Brushes.White;
            engine.ComPort = model.Engine?.ComPort ?? "n/a";
            otherEngine.ComPort = "n/a";
            if (usbMismatch)
            {
                engine._smarcBorder.Background = SmarcBrush;
                engine._zynqBorder.Background = ZynqBrush;
            }
            else if (!model.IssuesPresent)
            {
                engine._smarcBorder.Background = Brushes.Green;
                engine._zynqBorder.Background = Brushes.Green;
                // A changed serial device of type Engine makes both the inner and outer borders
                // orange instead of green.
                engine._audioEngineBorder.BorderBrush = model.ChangedDevices.OfType<ChangedSerialDeviceInfo>().Any(cd => cd.Current.Type == SerialDeviceType.Engine) ? Brushes.Orange : Brushes.Green;
                var borderElement = GetEngineBorder(engine);
                if (borderElement is not null)
                {
                    borderElement.BorderBrush = model.ChangedDevices.OfType<ChangedSerialDeviceInfo>().Any(cd => cd.Current.Type == SerialDeviceType.Engine) ? Brushes.Orange : Brushes.Green;
                }
            }
            else if (this.model.Issues.OfType<EngineIncorrectUsbPortException>().Any())
            {
                engine._smarcBorder.Background = Brushes.Green;
                engine._zynqBorder.Background = Brushes.Green;
                engine._audioEngineBorder.BorderBrush = Brushes.Red;
                var borderElement = GetEngineBorder(engine);
                if (borderElement is not null)
                {
                    borderElement.BorderBrush = Brushes.Red;
                }
            }
            ChangeOpacity(engine, 1);
        }

        /// <summary>
        /// Expects the nesting Border &gt; ContentControl &gt; Engine. A null Parent gives null,
        /// while a Parent that is not a ContentControl makes the cast throw.
        /// </summary>
        private static Border? GetEngineBorder(Controls.Engine engine)
            => ((ContentControl)engine.Parent)?.Parent as Border;

        /// <summary>
        /// FillBehavior.Stop releases the animated value when the animation ends. The Completed
        /// handler then sets the local Opacity so the element stays at the target instead of
        /// snapping back; the default duration is 250 ms.
        /// </summary>
        private void ChangeOpacity(UIElement element, double to, TimeSpan? duration = null)
        {
            duration ??= TimeSpan.FromMilliseconds(250);
            var opacityAnim = new DoubleAnimation()
            {
                From = element.Opacity,
                To = to,
                Duration = duration.Value,
                FillBehavior = FillBehavior.Stop
            };
            opacityAnim.Completed += (_, _) => element.Opacity = to;
            element.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
        }

        private Point GetEngineUsbCoordinates(SwitcherCardLocation engineSlot, UsbLocation location)
        {
            var engine = engineSlot == SwitcherCardLocation.A ? _engineA : _engineB;
            // Hub 2 selects the ZYNQ hub border and any other hub the SMARC one; the returned
            // point is that border's bottom centre in canvas coordinates.
            var border = location.Hub == 2 ? engine._zynqBorder : engine._smarcBorder;
            return border.TranslatePoint(new(border.ActualWidth / 2, border.ActualHeight), _canvas);
        }

        private Point GetSwitcherPortCoordinates(SwitcherCard card)
        {
            // Every type other than ZYNQ is drawn on the SMARC control.
            var switcher = card.SwitcherType is SwitcherCardType.ZYNQ ? _zynqSwitcher : _smarcSwitcher;
            var border = card.Location is SwitcherCardLocation.A ? switcher._borderA : switcher._borderB;
            // The top centre of the port border, so each line runs from an engine's bottom edge to
            // a switcher's top edge.
            return border.TranslatePoint(new(border.ActualWidth / 2, 0), _canvas);
        }

        private (Point from, Point to) GetPathFromEngineToPort(SwitcherCardLocation engineSlot, SwitcherCard card)
        {
            var from = GetEngineUsbCoordinates(engineSlot, card.UsbDeviceLocation);
            var to = GetSwitcherPortCoordinates(card);
            return (from, to);
        }

        private Line GetDirectLineBetween(SwitcherCardLocation engineSlot, SwitcherCard card)
        {
            var path = GetPathFromEngineToPort(engineSlot, card);
            return new Line()
            {
                X1 = path.from.X,
                Y1 = path.from.Y,
                X2 = path.to.X,
                Y2 = path.to.Y,
            };
        }

        /// <summary>
        /// X is the horizontal midpoint, and Y is the vertical midpoint shifted by a quarter of
        /// half the vertical span, in the sign of direction. For Y1=100 and Y2=300: midY=200 and
        /// dy=100, so direction 1 gives 225 and -1 gives 175. Opposite directions keep the two
        /// cards' horizontal runs apart.
        /// </summary>
        private Point GetMidPoint(Line directLine, double direction)
        {
            var midY = (directLine.Y1 + directLine.Y2) / 2;
            var dy = midY - Math.Min(directLine.Y1, directLine.Y2);
            return new(
                (directLine.X1 + directLine.X2) / 2,
                midY + dy / 4 * direction
            );
        }

        /// <summary>
        /// Vertical segment at the start X, from the start point down to the mid height; with the
        /// middle and end lines it forms a three-segment orthogonal path.
        /// </summary>
        private Line GetStartLine(Line directLine, double direction = 1)
        {
            var mid = GetMidPoint(directLine, direction);
            return new()
            {
                X1 = directLine.X1,
                Y1 = directLine.Y1,
                X2 = directLine.X1,
                Y2 = mid.Y,
            };
        }

        /// <summary>
        /// Horizontal segment across the full X span at the mid height.
        /// </summary>
        private Line GetMiddleLine(Line directLine, double direction = 1)
        {
            var mid = GetMidPoint(directLine, direction);
            return new()
            {
                X1 = directLine.X1,
                Y1 = mid.Y,
                X2 = directLine.X2,
                Y2 = mid.Y,
            };
        }

        /// <summary>
        /// Vertical segment at the end X, from the mid height to the switcher port.
        /// </summary>
        private Line GetEndLine(Line directLine, double direction = 1)
        {
            var mid = GetMidPoint(directLine, direction);
            return new()
            {
                X1 = directLine.X2,
                Y1 = mid.Y,
                X2 = directLine.X2,
                Y2 = directLine.Y2,
            };
        }

        /// <summary>
        /// Clearing first removes the previous lines, so with no engine slot the canvas is left
        /// empty. The pattern match also unwraps the nullable slot.
        /// </summary>
        async private void DrawLines()
        {
            _canvas.Children.Clear();

            if (this.model.EngineSlot is not SwitcherCardLocation engineSlot)
            {
                return;
            }

            // A line takes the card's own colour on a USB mismatch, gray while a scan is in
            // progress, and green otherwise. SMARC uses direction -1, so its horizontal run sits
            // above the midpoint, and ZYNQ uses +1.
            bool usbMismatch = model.IssuesPresent && model.Issues.OfType<SwitcherCardIncorrectUsbPortException>().Any();
            if (this.model.SmarcSwitcherCard is not null)
            {
                var directLine = GetDirectLineBetween(engineSlot, this.model.SmarcSwitcherCard);
                var strokeThickness = 2;
                var stroke = usbMismatch ? SmarcBrush : (model.ScanInProgress ? Brushes.Gray : Brushes.Green);
                Line[] lines = new Line[] {
                    GetStartLine(directLine, -1),
                    GetMiddleLine(directLine, -1),
                    GetEndLine(directLine, -1),
                };
                foreach (var line in lines)
                {
                    line.Stroke = stroke;
                    line.StrokeThickness = strokeThickness;
                    _canvas.Children.Add(line);
                }
            }
            if (this.model.ZynqSwitcherCard is not null)
            {
                var directLine = GetDirectLineBetween(engineSlot, this.model.ZynqSwitcherCard);
                var strokeThickness = 2;
                var stroke = usbMismatch ? ZynqBrush : (model.ScanInProgress ? Brushes.Gray : Brushes.Green);
                Line[] lines = new Line[] {
                    GetStartLine(directLine, 1),
                    GetMiddleLine(directLine, 1),
                    GetEndLine(directLine, 1),
                };
                foreach (var line in lines)
                {
                    line.Stroke = stroke;
                    line.StrokeThickness = strokeThickness;
                    _canvas.Children.Add(line);
                }
            }
        }

        /// <summary>
        /// The line endpoints come from the current layout via TranslatePoint, so they are
        /// recomputed whenever the canvas is resized.
        /// </summary>
        private void _canvas_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            DrawLines();
        }
    }
}
