using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;

namespace ValneLio.App.Settings;

    /// <summary>
    /// The Live inline progress bar: a 4px rounded track with a 28%-width accent segment
    /// that sweeps the row on a 1.6s ease-in-out loop, clipped to the bar. When the host
    /// supplies a real fraction (Progress) the bar shows a determinate fill instead —
    /// same 4px track and colour, width = fraction, no animation.
    /// </summary>
    internal sealed class LiveCardProgressBar : Grid
    {
        /// The indeterminate segment's share of the bar width (28%).
        public const double SegmentFraction = 0.28;

        /// The one-directional sweep period (1.6s) — and the ReduceMotion pulse's period.
        public static readonly TimeSpan SweepDuration = TimeSpan.FromSeconds(1.6);

        private readonly Border _track = new() { CornerRadius = new CornerRadius(2) };
        private readonly Border _fill = new() { CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left };
        private readonly Border _segment = new() { CornerRadius = new CornerRadius(2), HorizontalAlignment = HorizontalAlignment.Left };
        /// <summary>
        /// The sweep animates this transform's X, not the segment's margin, so moving the segment
        /// never re-runs layout.
        /// </summary>
        private readonly TranslateTransform _offset = new();
        private Storyboard? _running;
        /// <summary>
        /// Null means no determinate fraction; with IsActive set, that selects the sweep.
        /// </summary>
        private double? _progress;
        private bool _active;

        public LiveCardProgressBar()
        {
            Height = 4;
            _segment.RenderTransform = _offset;
            Children.Add(_track);
            Children.Add(_fill);
            Children.Add(_segment);
            // Chrome only: the bar itself stays out of UIA.
            AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
            // Segment width and keyframes are computed from ActualWidth when the animation is
            // built. A resize must rebuild them or the sweep keeps the old span.
            SizeChanged += (_, _) => Layout();
            Unloaded += (_, _) => Stop();
            // Layout bails out before load, so Loaded is what starts the first animation, and
            // restarts it after Unloaded stopped it.
            Loaded += (_, _) => Layout();
            SettingsControls.FollowTheme(this, () =>
            {
                _track.Background = ThemeBrushes.Get(this, "SurfaceSliderTrackBrush");
                _fill.Background = ThemeBrushes.Get(this, "InformTextBrush");
                _segment.Background = ThemeBrushes.Get(this, "InformTextBrush");
            });
        }

        /// The determinate fraction: a value selects the fill segment (clamped to 0..1),
        /// null restores the indeterminate sweep.
        public double? Progress
        {
            get => _progress;
            set
            {
                if (_progress == value)
                    return;
                _progress = value;
                Layout();
            }
        }

        /// Whether the sweep is running; re-setting the same value never restarts a running sweep.
        public bool IsActive
        {
            get => _active;
            set
            {
                if (_active == value)
                    return;
                _active = value;
                Layout();
            }
        }

        private void Layout()
        {
            // The clip is rebuilt at the current width because the segment starts left of the bar
            // and ends past its right edge.
            Clip = new RectangleGeometry { Rect = new global::Windows.Foundation.Rect(0, 0, ActualWidth, Height) };
            double width = ActualWidth;
            // Inactive with Progress null leaves the fill visible at zero width: an empty track,
            // no animation.
            bool indeterminate = _active && _progress is null;
            // The fill shows the determinate fraction; the sweeping segment only while active without one.
            _fill.Visibility = indeterminate ? Visibility.Collapsed : Visibility.Visible;
            // For example, width 200 with Progress 0.35 gives a 70px fill; Progress 1.4 clamps to
            // 200px, and -0.2 to 0px.
            _fill.Width = Math.Max(0, width * Math.Clamp(_progress ?? 0, 0, 1));
            _segment.Visibility = indeterminate ? Visibility.Visible : Visibility.Collapsed;
            // Every pass stops the running storyboard first, so repeated layouts replace the
            // animation instead of stacking a second one.
            Stop();
            if (!indeterminate || width <= 0 || !IsLoaded)
                return;
            // For example, width 250 gives a 70px segment sweeping from X = -70 to X = 250, so it
            // enters and leaves fully clipped.
            double segment = width * SegmentFraction;
            // ReduceMotion: a full-width opacity pulse instead of the sweep;
            // otherwise the sweep's keyframes (-segment → right edge).
            if (ValneLioTheme.ReduceMotion)
            {
                _segment.Width = width;
                _offset.X = 0;
                if (ValneLioTheme.IsUiTesting)
                {
                    _segment.Opacity = 0.6;      // the frozen .85→.3 midpoint (0.6)
                    return;
                }
                DoubleAnimation pulse = new() { From = 0.3, To = 0.85, Duration = SweepDuration, AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever };
                Storyboard.SetTarget(pulse, _segment);
                Storyboard.SetTargetProperty(pulse, nameof(UIElement.Opacity));
                Start(pulse);
                return;
            }
            _segment.Width = segment;
            // Opacity is reset because a reduce-motion pass may have left the segment at a pulsed
            // value.
            _segment.Opacity = 1;
            if (ValneLioTheme.IsUiTesting)
            {
                // For example, width 300 freezes the segment at X = 100.
                _offset.X = width / 3;           // frozen mid-transit
                return;
            }
            DoubleAnimationUsingKeyFrames animation = new() { RepeatBehavior = RepeatBehavior.Forever };
            // The discrete keyframe snaps back to -segment at the start of every repeat, so the
            // sweep only ever runs left to right.
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = -segment });
            animation.KeyFrames.Add(new SplineDoubleKeyFrame
            {
                KeyTime = SweepDuration,
                Value = width,
                KeySpline = new KeySpline { ControlPoint1 = new global::Windows.Foundation.Point(0.45, 0), ControlPoint2 = new global::Windows.Foundation.Point(0.55, 1) }
            });
            Storyboard.SetTarget(animation, _offset);
            Storyboard.SetTargetProperty(animation, nameof(Microsoft.UI.Xaml.Media.TranslateTransform.X));
            Start(animation);
        }

        private void Start(Timeline timeline)
        {
            _running = new Storyboard();
            _running.Children.Add(timeline);
            _running.Begin();
        }

        private void Stop()
        {
            _running?.Stop();
            _running = null;
        }
    }
