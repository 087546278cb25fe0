using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Path = Microsoft.UI.Xaml.Shapes.Path;
using ValneLio.App.Theme;
using ValneLio.App.Theme.Controls;

namespace ValneLio.App.Settings;

    /// <summary>
    /// The Live busy spinner: a 16px track ring with a quarter accent arc turning at
    /// 0.9s/turn, the busy indicator beside a LiveCardButton busy label.
    /// </summary>
    internal sealed class LiveCardSpinner : Grid
    {
        private readonly Ellipse _track;
        private readonly Path _arc;
        private readonly RotateTransform _turn;
        private Storyboard? _running;
        private bool _active;

        public LiveCardSpinner()
        {
            // The ring is 16px with a 2.2px stroke drawn inside the bounds. Its stroke centre sits
            // at radius 8 - 1.1 = 6.9, which the arc below matches.
            _track = new Ellipse { Width = 16, Height = 16 };
            _track.StrokeThickness = 2.2;
            _arc = new Path();
            _arc.StrokeThickness = 2.2;
            _arc.StrokeStartLineCap = PenLineCap.Round;
            _arc.StrokeEndLineCap = PenLineCap.Round;
            // Centre (8, 8) is the middle of the 16px box, so the arc turns about the ring's
            // centre.
            _turn = new RotateTransform { CenterX = 8, CenterY = 8 };
            // The fixed 16px size matches the hard-coded geometry coordinates; other sizes would
            // misalign the arc and ring.
            Width = 16;
            Height = 16;
            HorizontalAlignment = HorizontalAlignment.Center;
            VerticalAlignment = VerticalAlignment.Center;
            // The quarter arc with round caps, starting at 12 o'clock.
            PathFigure figure = new()
            {
                StartPoint = new global::Windows.Foundation.Point(8, 1.1),
                IsClosed = false,
                IsFilled = false
            };
            // This runs from (8, 1.1) at 12 o'clock to (14.9, 8) at 3 o'clock on radius 6.9, which
            // is exactly a quarter turn.
            figure.Segments.Add(new ArcSegment
            {
                Point = new global::Windows.Foundation.Point(14.9, 8),
                Size = new global::Windows.Foundation.Size(6.9, 6.9),
                SweepDirection = SweepDirection.Clockwise
            });
            PathGeometry geometry = new();
            geometry.Figures.Add(figure);
            _arc.Data = geometry;
            _arc.RenderTransform = _turn;
            Children.Add(_track);
            Children.Add(_arc);
            // A busy spinner is chrome next to the button's label — the
            // label is the one accessible state word.
            AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
            Unloaded += (_, _) => Stop();
            // Unloaded stops the storyboard, so Loaded restarts it if still active. Update before
            // load returns without starting anything.
            Loaded += (_, _) => Update();
            SettingsControls.FollowTheme(this, () =>
            {
                _track.Stroke = ThemeBrushes.Get(this, "SurfaceSliderTrackBrush");
                _arc.Stroke = ThemeBrushes.Get(this, "InformTextBrush");
            });
        }

        /// Whether the arc turns; reduce-motion and UI testing keep it still.
        public bool IsActive
        {
            get => _active;
            set
            {
                if (_active == value)
                    return;
                _active = value;
                Update();
            }
        }

        private void Update()
        {
            // Stopping first keeps repeated Update calls from stacking storyboards. A stopped
            // storyboard returns Angle to its base value, so a still arc rests at 12 o'clock.
            Stop();
            // Free-running animations stay off under reduce-motion and UI testing; the frozen
            // arc stays an honest rest state.
            if (!_active || !IsLoaded || ValneLioTheme.ReduceMotion || ValneLioTheme.IsUiTesting)
                return;
            DoubleAnimation animation = new()
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(0.9),
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTarget(animation, _turn);
            Storyboard.SetTargetProperty(animation, "Angle");
            _running = new Storyboard();
            _running.Children.Add(animation);
            _running.Begin();
        }

        private void Stop()
        {
            _running?.Stop();
            _running = null;
        }
    }
