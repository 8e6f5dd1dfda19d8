using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using MelleVel.App.Controls.Kids;
using MelleVel.App.Logic;
using MelleVel.Trails;
using MelleVel.Trails.Preview;

namespace MelleVel.App.Controls.LinkCards
{
    /// <summary>
    /// The customization card's pointer trails preview: the production engine, rendered on a
    /// synthetic gliding path. It composes the SAME registry and the SAME
    /// TrailFrameDriver.Step as the host, so the preview exists iff the selected effect renders on
    /// the live cursor and draws nothing per frame the host would not.
    /// </summary>
    internal sealed class TrailLivePreview : FrameworkElement, ITrailTryTarget
    {
        /// <summary>
        /// A new preset goes through Rebuild as well as AffectsRender, because the surface, driver
        /// and bitmap all depend on it.
        /// </summary>
        public static readonly DependencyProperty PresetProperty =
            DependencyProperty.Register(
                "Preset", typeof(TrailPreset), typeof(TrailLivePreview),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnPresetChanged));

        /// Surface edges in device pixels: larger previews are capped, smaller ones are not built.
        private const int MaxSurfaceEdge = 1400;
        /// <summary>
        /// Below 16 device pixels on either edge, Rebuild leaves everything null and the loop stays
        /// stopped.
        /// </summary>
        private const int MinSurfaceEdge = 16;
        /// <summary>
        /// A fixed seed makes the effect the same on every build of the surface.
        /// </summary>
        private const int Seed = 20260919;

        /// How much larger the effect renders in this card than on the live cursor, so that a
        /// 3-pixel trail is a visible shape at the card's size. The effect and its advance are
        /// both scaled, so the spacing stays what the real cursor shows.
        private const double PreviewZoom = 1.6;

        private readonly TrailPreviewLoop _loop = new TrailPreviewLoop();
        private readonly Stopwatch _clock = new Stopwatch();
        private DispatcherTimer _timer;
        private WriteableBitmap _bitmap;
        private TrailSurface _surface;
        private TrailFrameDriver _driver;
        private SyntheticPath _path;
        private Window _window;
        private double _lastSeconds;
        /// <summary>
        /// This is device pixels per DIP. It is 1.0 until Attach or a DPI change sets it.
        /// </summary>
        private double _scale = 1.0;
        private Point? _pointer;

        public TrailLivePreview()
        {
            ClipToBounds = true;
            Focusable = false;
            Loaded += (s, e) => Attach();
            Unloaded += (s, e) => Detach();
            IsVisibleChanged += (s, e) => UpdateLoop();
        }

        /// <summary>
        /// THE SELECTED EFFECT. Null is the disabled state: no surface is built and the timer is
        /// stopped.
        /// </summary>
        public TrailPreset Preset
        {
            get { return (TrailPreset)GetValue(PresetProperty); }
            set { SetValue(PresetProperty, value); }
        }

        /// <summary>True while the timer runs, for tests that assert the loop really stops.</summary>
        public bool IsAnimating { get { return _loop.IsRunning; } }

        /// <summary>STARTS and STOPS, for tests that assert a mode change did not blink the loop.</summary>
        public int Starts { get { return _loop.Starts; } }
        public int Stops { get { return _loop.Stops; } }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new DecorativeAutomationPeer(this);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            double width = double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width;
            double height = double.IsInfinity(availableSize.Height) ? 134 : availableSize.Height;
            return new Size(width, height);
        }

        protected override void OnRenderSizeChanged(SizeChangedInfo info)
        {
            base.OnRenderSizeChanged(info);
            Rebuild();
        }

        protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
        {
            base.OnDpiChanged(oldDpi, newDpi);
            // A DPI scale that is not positive falls back to 1.0.
            _scale = newDpi.DpiScaleX > 0 ? newDpi.DpiScaleX : 1.0;
            Rebuild();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e == null || _surface == null)
                return;

            Point p = e.GetPosition(this);
            // Stored in device pixels, the same coordinates as the surface and the path.
            _pointer = new Point(p.X * _scale, p.Y * _scale);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            _pointer = null;
        }

        public void TryPointerAt(double fractionX, double fractionY)
        {
            if (_surface == null)
                return;

            // The loop keeps running, so the visitor sees the effect RESPOND to the pointer;
            // when it is asleep the one step is given directly, which makes this deterministic.
            _pointer = new Point(fractionX * ActualWidth * _scale, fractionY * ActualHeight * _scale);

            // When the loop is stopped, one step is drawn directly. When it runs, the next tick
            // picks up the pointer.
            if (!_loop.IsRunning)
                StepOnce();
        }

        public void TryPointerLeft()
        {
            _pointer = null;
        }

        public void PlayDemonstration()
        {
            // The preview's demonstration: start the gliding path again and let it play out.
            _pointer = null;
            // Rebuild restarts the clock and the path at zero.
            Rebuild();
        }

        protected override void OnRender(DrawingContext dc)
        {
            double width = ActualWidth;
            double height = ActualHeight;

            if (width <= 0 || height <= 0)
                return;

            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, width, height));

            // Device pixels, stretched back to the measured rectangle: the production cursor's
            // own shape and spacing, which is what this card claims to show.
            if (_bitmap != null)
                dc.DrawImage(_bitmap, new Rect(0, 0, width, height));
        }

        private static void OnPresetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TrailLivePreview)d).Rebuild();
        }

        private void Attach()
        {
            _window = Window.GetWindow(this);
            if (_window != null)
            {
                _window.Activated += OnWindowActivationChanged;
                _window.Deactivated += OnWindowActivationChanged;
            }

            MotionSettings.Changed += OnMotionChanged;
            _scale = VisualTreeHelper.GetDpi(this).DpiScaleX;
            Rebuild();
        }

        private void Detach()
        {
            if (_window != null)
            {
                _window.Activated -= OnWindowActivationChanged;
                _window.Deactivated -= OnWindowActivationChanged;
                _window = null;
            }

            MotionSettings.Changed -= OnMotionChanged;
            StopTimer();
            _loop.Reset();
            _driver = null;
            _surface = null;
            _bitmap = null;
            _clock.Reset();
        }

        private void OnMotionChanged(object sender, EventArgs e)
        {
            UpdateLoop();
        }

        private void OnWindowActivationChanged(object sender, EventArgs e)
        {
            UpdateLoop();
        }

        private void Rebuild()
        {
            // Leaving the state that was running (tab switch, card close, new preset, new size)
            // stops the loop BEFORE the surface is replaced, so no stale tick can arrive.
            StopTimer();
            _loop.Reset();
            _driver = null;
            _surface = null;
            _bitmap = null;
            _pointer = null;

            TrailPreset preset = Preset;
            // At 1.5 scale, a 250 × 134 card gives a 375 × 201 surface. At 2.0 scale, an
            // 800-DIP-wide card is capped to 1400, and OnRender stretches the bitmap to fill.
            int width = (int)Math.Round(ActualWidth * _scale);
            int height = (int)Math.Round(ActualHeight * _scale);

            // The timer is already stopped above, so returning here leaves the preview dark.
            if (preset == null || width < MinSurfaceEdge || height < MinSurfaceEdge)
                return;

            width = Math.Min(width, MaxSurfaceEdge);
            height = Math.Min(height, MaxSurfaceEdge);

            ITrailEffect effect;
            try
            {
                // The SAME catalog and precedence the live cursor builds from.
                effect = new TrailEngine().Create(preset, Seed, _scale * PreviewZoom);
            }
            catch (NotSupportedException)
            {
                // Absent / unknown / degenerate / disabled: the disabled state, not an error.
                return;
            }
            catch (ArgumentException)
            {
                return;
            }

            _surface = new TrailSurface(width, height);
            _driver = new TrailFrameDriver(effect, _surface);

            // The host's pointer model: identical displacements each second regardless of the
            // preview's size, so a crafted Path is the same experience everywhere it renders.
            int inset = (int)Math.Round(16 * _scale);
            _path = SyntheticPath.Create(
                SyntheticPathKind.WanderingCurve,
                inset,
                inset,
                Math.Max(MinSurfaceEdge, width - (2 * inset)),
                Math.Max(MinSurfaceEdge, height - (2 * inset)),
                1200.0 * 3,
                0.0,
                0.7);

            _bitmap = new WriteableBitmap(
                width,
                height,
                96.0 * _scale,
                96.0 * _scale,
                PixelFormats.Pbgra32,
                null);

            _clock.Restart();
            _lastSeconds = 0.0;
            InvalidateVisual();
            UpdateLoop();
        }

        private void UpdateLoop()
        {
            bool windowActive = _window == null || _window.IsActive;
            bool disabled = !MotionSettings.Current.AllowsLoops || MotionSettings.Instant;

            TrailPreviewAction action = _loop.Update(
                _driver != null, IsVisible, windowActive, disabled);

            switch (action)
            {
                case TrailPreviewAction.Animate:
                    StartTimer();
                    break;
                case TrailPreviewAction.StaticFrame:
                    StopTimer();
                    DrawStaticFrame();
                    break;
                default:
                    StopTimer();
                    break;
            }
        }

        private void StartTimer()
        {
            if (_timer == null)
            {
                _timer = new DispatcherTimer(DispatcherPriority.Render);
                _timer.Interval = TrailPreviewLoop.FrameInterval(TrailPreviewLoop.MaxFramesPerSecond);
                _timer.Tick += (s, e) => OnFrame();
            }

            if (!_clock.IsRunning)
                _clock.Start();

            // The first tick measures its delta from this start, not from before a pause.
            _lastSeconds = _clock.Elapsed.TotalSeconds;
            _timer.Start();
        }

        private void StopTimer()
        {
            if (_timer != null)
                _timer.Stop();

            // Stopping the clock freezes the path's time while the control is hidden or inactive,
            // so it resumes without a jump.
            _clock.Stop();
        }

        private void OnFrame()
        {
            if (_driver == null || _surface == null || _bitmap == null)
            {
                StopTimer();
                return;
            }

            double seconds = _clock.Elapsed.TotalSeconds;
            // A clamped delta of zero or less draws nothing for this tick.
            double dt = TrailPreviewLoop.ClampDelta(seconds - _lastSeconds);
            _lastSeconds = seconds;

            if (dt <= 0)
                return; // beyond the clamp or a zero tick; the callback is idempotent

            Publish(Step(seconds, dt));
        }

        private void DrawStaticFrame()
        {
            if (_driver == null || _surface == null || _bitmap == null)
                return;

            // Reduced motion / instant: a FIXED delta, replayed from zero so the image is the
            // same frame on every machine and every run: a fresh effect, not the one that was
            // animating.
            _driver = new TrailFrameDriver(new TrailEngine().Create(Preset, Seed, _scale * PreviewZoom), _surface);
            _surface.ClearAll();
            double frame = 1.0 / 60;
            // About 84 steps of 1/60 s, covering the first 1.4 s of the path.
            for (double t = 0.0; t < TrailPreviewLoop.StaticFrameSeconds; t += frame)
                Step(t + frame, frame);

            // The whole surface is published, because the replay may have touched any part of it.
            Publish(_surface.ScreenBounds);
        }

        /// <summary>Deterministic single step: no timer, the path clock advances by one frame.</summary>
        private void StepOnce()
        {
            if (_driver == null || _surface == null || _bitmap == null)
                return;

            // Only valid while the timer is stopped. StartTimer resets _lastSeconds to the clock
            // when animation resumes.
            _lastSeconds += 1.0 / 60;

            Publish(Step(_lastSeconds, 1.0 / 60));
        }

        /// <summary>
        /// One frame. THE SAME TrailFrameDriver.Step the host's clock calls — not a reimplementation.
        /// </summary>
        private PixelRect Step(double seconds, double dt)
        {
            double x;
            double y;

            // A pointer position overrides the synthetic path until it is cleared.
            if (_pointer.HasValue)
            {
                x = _pointer.Value.X;
                y = _pointer.Value.Y;
            }
            else
            {
                _path.Sample(seconds, out x, out y);
            }

            return _driver.Step(
                new TrailInput(seconds, (int)Math.Round(x), (int)Math.Round(y), true, false),
                dt);
        }

        /// <summary>The shared atlas-first present seam: only the changed region is copied.</summary>
        private void Publish(PixelRect dirty)
        {
            TrailSurface surface = _surface;
            // Clipping to the screen bounds keeps WritePixels inside the bitmap. An empty region
            // copies nothing.
            PixelRect area = dirty.Intersect(surface.ScreenBounds);
            if (area.IsEmpty)
                return;

            // Pbgra32 has 4 bytes per pixel, so the stride is width × 4. The region is read and
            // written at the same offset.
            _bitmap.WritePixels(
                new System.Windows.Int32Rect(area.X, area.Y, area.Width, area.Height),
                surface.Pixels,
                surface.Width * 4,
                area.X,
                area.Y);
        }
    }
}
