/*
 * Draws an animated beacon whose color, brightness and pacing follow a connection state. While the
 * element is loaded and visible, it hooks the per-frame rendering event and invalidates itself on
 * every frame, so OnRender rebuilds the whole picture from a stopwatch's elapsed time. Changing
 * the state restarts that stopwatch, so the new state's cycles begin at zero. Halos, expanding
 * rings and a center dot are drawn with frozen brushes made fresh for each frame, and the halo and
 * accent pulses follow an eased ping-pong curve.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Media;
namespace Dornefen.Windows
{
    public sealed class AndroidStatusBeacon : FrameworkElement
    {
        /// <summary>
        /// AffectsRender redraws the beacon on a state change, and the callback also resets the
        /// animation clock.
        /// </summary>
        public static readonly DependencyProperty ConnectionStateProperty = DependencyProperty.Register(
            nameof(ConnectionState),
            typeof(BeaconState),
            typeof(AndroidStatusBeacon),
            new FrameworkPropertyMetadata(BeaconState.Disconnected, FrameworkPropertyMetadataOptions.AffectsRender, StateChanged));

        private static readonly Color DisconnectedGray = Color.FromRgb(0xA4, 0xAF, 0xB3);
        private static readonly Color ConnectingGreen = Color.FromRgb(0x74, 0xC8, 0x4F);
        private static readonly Color ConnectedGreen = Color.FromRgb(0x36, 0xA8, 0x52);
        /// <summary>
        /// Every animation phase in OnRender is derived from this clock's elapsed milliseconds.
        /// </summary>
        private readonly Stopwatch _time = new();
        /// <summary>
        /// Loaded and IsVisibleChanged both call UpdateAnimation, so this flag stops OnRendering
        /// from being subscribed twice.
        /// </summary>
        private bool _rendering;

        public BeaconState ConnectionState
        {
            get => (BeaconState)GetValue(ConnectionStateProperty);
            set => SetValue(ConnectionStateProperty, value);
        }

        public AndroidStatusBeacon()
        {
            // This matches the 104-unit design size that OnRender divides by, so dp is 1 at the
            // default size.
            Width = 104;
            Height = 104;
            IsHitTestVisible = false;
            Loaded += (_, _) => UpdateAnimation();
            Unloaded += (_, _) => StopAnimation();
            IsVisibleChanged += (_, _) => UpdateAnimation();
        }

        private static void StateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var beacon = (AndroidStatusBeacon)d;
            beacon._time.Restart();
            beacon.InvalidateVisual();
        }

        private void UpdateAnimation()
        {
            // The static Rendering event would keep firing, and keep this element referenced, if
            // it stayed hooked while the element is unloaded or hidden.
            if (!IsLoaded || !IsVisible)
            {
                StopAnimation();
                return;
            }
            if (_rendering) return;
            _time.Restart();
            CompositionTarget.Rendering += OnRendering;
            _rendering = true;
        }

        private void StopAnimation()
        {
            if (!_rendering) return;
            CompositionTarget.Rendering -= OnRendering;
            _rendering = false;
            _time.Stop();
        }

        private void OnRendering(object? sender, EventArgs e) => InvalidateVisual();

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);
            var scale = Math.Min(ActualWidth, ActualHeight);
            if (scale <= 0) return;
            // For a 52 by 52 element, dp is 0.5 and the button radius is 8.5.
            var dp = scale / 104;
            var halfSize = Math.Min(ActualWidth, ActualHeight) / 2;
            var button = 17 * dp;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var elapsed = _time.Elapsed.TotalMilliseconds;
            var state = ConnectionState;
            var color = state switch { BeaconState.Connecting => ConnectingGreen, BeaconState.Connected => ConnectedGreen, _ => DisconnectedGray };
            var alphaScale = state switch { BeaconState.Disconnected => 0.62, BeaconState.Connecting => 1, BeaconState.Connected => 0.86, _ => 0.62 };
            var colorPeriod = state switch { BeaconState.Disconnected => 3200.0, BeaconState.Connecting => 1150.0, _ => 2300.0 };
            var distancePeriod = state switch { BeaconState.Disconnected => 1800.0, BeaconState.Connecting => 700.0, _ => 1250.0 };
            var accentPeriod = state switch { BeaconState.Disconnected => 2100.0, BeaconState.Connecting => 780.0, _ => 1450.0 };
            // Fraction of the ring cycle; for example, Connecting at 1725 ms gives 575 / 1150 =
            // 0.5.
            var phase = elapsed % colorPeriod / colorPeriod;
            var halo = 0.96 + 0.08 * EasedPingPong(elapsed, distancePeriod);
            var accent = 0.7 + 0.3 * EasedPingPong(elapsed, accentPeriod);
            FillCircle(dc, center, halfSize * 0.96, color, 0.035 * accent * alphaScale);
            FillCircle(dc, center, halfSize * 0.70 * halo, color, 0.070 * accent * alphaScale);
            FillCircle(dc, center, halfSize * 0.48 * halo, color, 0.110 * accent * alphaScale);
            var waveCount = state == BeaconState.Connecting ? 4 : 3;
            for (var i = 0; i < waveCount; i++)
            {
                // Rings are spaced evenly through the cycle; with 4 rings and phase 0.5, they sit
                // at 0.5, 0.75, 0 and 0.25.
                var wave = (phase + i / (double)waveCount) % 1;
                // A ring grows from 1.25 button radii out to 0.92 of the half size as wave goes
                // from 0 to 1.
                var radius = button * 1.25 + (halfSize * 0.92 - button * 1.25) * wave;
                // Quadratic fade, so a ring is invisible when it reaches the outer edge.
                var alpha = (1 - wave) * (1 - wave) * 0.17 * alphaScale;
                var width = (1.15 + (1 - wave) * 0.85) * dp;
                var pen = new Pen(MakeBrush(color, alpha), width);
                pen.Freeze();
                dc.DrawEllipse(null, pen, center, radius, radius);
            }
            var buttonRadius = button * halo;
            FillCircle(dc, center, buttonRadius * 1.30, color, (0.14 + 0.05 * accent) * alphaScale);
            FillCircle(dc, center, buttonRadius, color, 1);
            FillCircle(dc, center, buttonRadius * 0.12, Colors.White, 0.88);
        }

        private static void FillCircle(DrawingContext dc, Point center, double radius, Color color, double alpha)
            => dc.DrawEllipse(MakeBrush(color, alpha), null, center, radius, radius);

        private static SolidColorBrush MakeBrush(Color color, double alpha)
        {
            // Color is a struct, so this changes only the local copy; clamping keeps the byte
            // inside 0 to 255.
            color.A = (byte)Math.Round(Math.Clamp(alpha, 0.0, 1.0) * 255);
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        private static double EasedPingPong(double elapsed, double halfCycle)
        {
            // Maps time to a triangle wave from 0 to 1 and back; with halfCycle 700 and elapsed
            // 1050, 1050 / 700 = 1.5 folds to 0.5.
            var value = elapsed % (halfCycle * 2) / halfCycle;
            if (value > 1) value = 2 - value;
            return FastOutSlowIn(value);
        }

        private static double FastOutSlowIn(double x)
        {
            var lower = 0.0;
            var upper = 1.0;
            // Bisection finds the t whose x coordinate (controls 0.4 and 0.2) equals x; 24
            // halvings narrow t to within 2^-24. The y coordinate (controls 0 and 1) is then
            // evaluated at that t.
            for (var i = 0; i < 24; i++)
            {
                var t = (lower + upper) * 0.5;
                if (Bezier(t, 0.4, 0.2) < x) lower = t; else upper = t;
            }
            return Bezier((lower + upper) * 0.5, 0, 1);
        }

        private static double Bezier(double t, double p1, double p2)
        {
            var inverse = 1 - t;
            // One coordinate of a cubic Bezier with endpoints 0 and 1 and inner control values p1
            // and p2.
            return 3 * inverse * inverse * t * p1 + 3 * inverse * t * t * p2 + t * t * t;
        }
    }
}
