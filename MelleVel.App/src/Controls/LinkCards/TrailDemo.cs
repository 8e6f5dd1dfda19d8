using MelleVel.App.Controls.Kids;
using MelleVel.App.Logic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace MelleVel.App.Controls.LinkCards
{
    /// <summary>
    /// Plays the healthy-trail story when its card is chosen. The path is sampled in fractions, so
    /// the same motion fits the narrow grid card and the modal without violating the measured-layout
    /// invariant: hover, focus, card size, opening a page, or changing this animation does not change
    /// its size.
    ///
    /// Reduced motion and instant motion use one deterministic frame. Rendering stops at the end of
    /// the short demonstration, because a finished chooser must leave the UI thread idle.
    /// </summary>
    internal sealed class TrailDemo : FrameworkElement, ITrailTryTarget
    {
        /// <summary>
        /// The order matters: a seed picks its shape by seed modulo 3, so reordering changes which
        /// shape every star shows.
        /// </summary>
        private static readonly string[] ShapeKeys = { "Kids.Image.Confetti.GoldStar", "Kids.Image.Confetti.PinkHeart", "Kids.Image.Sparkle" };

        /// <summary>What the visitor left with them as the cursor animates: a star, not the gem.</summary>
        private readonly struct PointerParticle
        {
            public PointerParticle(Point position, double bornMs, int seed)
            { Position = position; BornMs = bornMs; Seed = seed; }
            public Point Position { get; }
            public double BornMs { get; }
            public int Seed { get; }
        }

        /// <summary>
        /// This clock is not started until Restart, which first runs on Loaded, so IsDemonstrating
        /// stays false before that.
        /// </summary>
        private readonly Stopwatch _clock = new Stopwatch();
        /// <summary>
        /// Started once and never reset, so every BornMs shares one time base and particle ages
        /// stay comparable across Restart.
        /// </summary>
        private readonly Stopwatch _pointerClock = Stopwatch.StartNew();
        private readonly List<PointerParticle> _pointerParticles = new List<PointerParticle>();
        private Point? _lastPointer;
        // How often the trail follows the pointer. Shorter, and particles bunch up as the user
        // reverses; longer and the gem line looks cut off by a fast mouse.
        private const double PointerSpacing = 22;
        /// <summary>
        /// When the limit is passed the oldest stars are dropped first, so at most 12 are ever
        /// drawn.
        /// </summary>
        private const int PointerMaxParticles = 12;

        private bool _rendering;
        private Window _window;

        public TrailDemo()
        {
            ClipToBounds = true;
            Focusable = false;
            // The static MotionSettings.Changed holds this control through its handler, so
            // Unloaded must remove exactly what Loaded adds.
            Loaded += (s, e) =>
            {
                _window = Window.GetWindow(this);
                if (_window != null) { _window.Activated += OnWindowActivationChanged; _window.Deactivated += OnWindowActivationChanged; }
                MotionSettings.Changed += OnMotionChanged;
                Restart();
            };
            Unloaded += (s, e) =>
            {
                if (_window != null) { _window.Activated -= OnWindowActivationChanged; _window.Deactivated -= OnWindowActivationChanged; }
                MotionSettings.Changed -= OnMotionChanged;
                SetRendering(false);
            };
            IsVisibleChanged += (s, e) => UpdateRendering();
        }

        /// <summary>Whether a demonstration is still playing (the last particle has not faded yet).</summary>
        public bool IsDemonstrating => _clock.IsRunning && !TrailDemoTimeline.IsFinished(_clock.Elapsed.TotalMilliseconds);

        protected override AutomationPeer OnCreateAutomationPeer() => new DecorativeAutomationPeer(this);

        protected override Size MeasureOverride(Size availableSize)
        {
            // An infinite constraint falls back to 400 × 130. A finite size is returned unchanged,
            // so the card decides the size.
            double width = double.IsInfinity(availableSize.Width) ? 400 : availableSize.Width;
            // A fixed reservation (not the last grid row's leftover): the surface must be the same
            // height in the grid and the modal, so the screenshot, the tour, and the card agree.
            double height = double.IsInfinity(availableSize.Height) ? 130 : availableSize.Height;
            return new Size(width, height);
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (e == null) return;
            FollowPointer(e.GetPosition(this));
        }

        public void TryPointerAt(double fractionX, double fractionY)
        {
            double w = ActualWidth, h = ActualHeight;
            // Before the first layout there is no size to scale the fractions by, so the call is
            // ignored.
            if (w <= 0 || h <= 0) return;
            FollowPointer(new Point(fractionX * w, fractionY * h));
        }

        public void TryPointerLeft()
        {
            // A leave with no pointer stars would otherwise restart a story that is still playing.
            if (_pointerParticles.Count == 0) return;
            Restart();
        }

        public void PlayDemonstration() => Restart();

        /// <summary>
        /// The cursor on the demo animated: one star per pointer position, left behind and faded,
        /// at a fixed spacing so the pointer's speed does not leave gaps.
        /// </summary>
        private void FollowPointer(Point p)
        {
            // The first point is always kept. After that a move must reach 22 units: (0,0) to
            // (15,15) is about 21.2 and is dropped, (16,16) is about 22.6 and is kept.
            if (_lastPointer.HasValue && (p - _lastPointer.Value).Length < PointerSpacing) return;
            _lastPointer = p;
            // Stopping the story clock means only the pointer's fade can keep the frame loop
            // alive.
            _clock.Reset();   // the line is the pointer's now; the passing line fades out behind it
            // With no fading, only the newest star is kept, so an unmoving line does not build up.
            if (!MotionSettings.Current.AllowsLoops || MotionSettings.Instant)
                _pointerParticles.Clear();
            // The count is read before Add. The third star at (40.7, 10.2) gets 2 + 50 = 52, and
            // 52 % 3 = 1, the pink heart.
            _pointerParticles.Add(new PointerParticle(p, _pointerClock.Elapsed.TotalMilliseconds, _pointerParticles.Count + (int)(p.X + p.Y)));
            while (_pointerParticles.Count > PointerMaxParticles) _pointerParticles.RemoveAt(0);
            // The new star is 0 ms old, so "trailing" is true and the frame loop starts.
            UpdateRendering();
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            double w = ActualWidth, h = ActualHeight;
            if (w <= 0 || h <= 0) return;
            // Transparent backdrop: the surface must read the same on a card, a tile, and the modal,
            // so any background would hide the opposite window's through-points.
            drawingContext.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, w, h));

            // A 400 × 130 surface gives a path box from x 40 to 248 and y 15.6 to 98.8.
            double left = w * 0.10, right = w * 0.62, top = h * 0.12, bottom = h * 0.76;
            Brush gem = Resource<Brush>("Kids.Brush.Primary") ?? Brushes.SlateBlue;

            if (_pointerParticles.Count > 0)
            {
                // The cursor's own line: one star per recorded position, faded and gone in 600 ms.
                double now = _pointerClock.Elapsed.TotalMilliseconds;
                bool instant = !MotionSettings.Current.AllowsLoops || MotionSettings.Instant;
                foreach (PointerParticle p in _pointerParticles)
                {
                    double age = now - p.BornMs;
                    // At 300 ms a star is at 0.5, and at 600 ms or more it is skipped. The same
                    // 600 ms ends "trailing" in UpdateRendering.
                    double opacity = instant ? 1.0 : 1 - age / 600.0;
                    if (opacity <= 0) continue;
                    DrawShape(drawingContext, p.Seed, p.Position, PointerSpacing, opacity);
                }
                // Pointer stars replace the story entirely: neither the gem path nor the head is
                // drawn.
                return;
            }

            // The path: 27 gems at rest, evenly spaced from its start to its end.
            for (int i = 0; i <= 26; i++)
            {
                (double x, double y) at = TrailDemoTimeline.PointOnPath((double)i / 26, left, top, right - left, bottom - top);
                drawingContext.PushOpacity(0.55);
                drawingContext.DrawEllipse(gem, null, new Point(at.x, at.y), 3, 3);
                drawingContext.Pop();
            }

            double elapsed = _clock.Elapsed.TotalMilliseconds;
            // Without motion, StaticShapes gives one fixed frame however much time has passed.
            bool playing = _clock.IsRunning && !TrailDemoTimeline.IsFinished(elapsed) && MotionSettings.Current.AllowsLoops && !MotionSettings.Instant;

            // Stars trail the moving tip; each fades at its own age so the trail looks like it closes.
            IReadOnlyList<TrailDemoParticle> shapes = playing ? TrailDemoTimeline.Particles(elapsed) : TrailDemoTimeline.StaticShapes();
            foreach (TrailDemoParticle particle in shapes)
            {
                (double x, double y) at = TrailDemoTimeline.PointOnPath(particle.PathPosition, left, top, right - left, bottom - top);
                DrawShape(drawingContext, particle.Index, new Point(at.x, at.y), 26, particle.Opacity);
            }

            // The pointer marks the moving tip. On the finished demo the star sits at its end, which
            // is exactly where the reveal ends.
            (double x, double y) tip = TrailDemoTimeline.PointOnPath(playing ? TrailDemoTimeline.Head(elapsed) ?? 1 : 1, left, top, right - left, bottom - top);
            DrawHead(drawingContext, new Point(tip.x, tip.y));
        }

        private void DrawShape(DrawingContext dc, int seed, Point center, double size, double opacity)
        {
            ImageSource shape = Resource<ImageSource>(ShapeKeys[Math.Abs(seed) % ShapeKeys.Length]);
            if (shape == null) return;
            // Clamping keeps PushOpacity inside 0 to 1.
            dc.PushOpacity(Math.Max(0, Math.Min(1, opacity)));
            dc.DrawImage(shape, new Rect(center.X - size / 2, center.Y - size / 2, size, size));
            dc.Pop();
        }

        private void DrawHead(DrawingContext dc, Point tip)
        {
            Geometry cursor = Resource<Geometry>("Cards.Geo.Pointer");
            if (cursor == null) return;
            Brush fill = Resource<Brush>("Kids.Brush.Surface") ?? Brushes.White;
            Brush rim = Resource<Brush>("Kids.Brush.Sky") ?? Brushes.DeepSkyBlue;

            // The translate is pushed first, so the geometry is scaled before it is moved. The
            // offsets are (5.5, 3) × 1.6, which puts that geometry point on the tip.
            dc.PushTransform(new TranslateTransform(tip.X - 8.8, tip.Y - 4.800000000000001));
            dc.PushTransform(new ScaleTransform(1.6, 1.6));
            // The pen is scaled too, so the rim is 1.6 × 1.6 = 2.56 units wide on screen.
            dc.DrawGeometry(fill, new Pen(rim, 1.6) { LineJoin = PenLineJoin.Round }, cursor);
            dc.Pop();
            dc.Pop();
        }

        private T Resource<T>(string key) where T : class => TryFindResource(key) as T;

        private void Restart()
        {
            _pointerParticles.Clear();
            _lastPointer = null;
            _clock.Restart();
            UpdateRendering();
            InvalidateVisual();
        }

        private void OnMotionChanged(object sender, EventArgs e)
        {
            UpdateRendering();
            InvalidateVisual();
        }

        private void OnWindowActivationChanged(object sender, EventArgs e)
        {
            // The story clock pauses while the window is inactive and resumes where it stopped. A
            // finished story is not started again.
            if (_window != null && _window.IsActive && !TrailDemoTimeline.IsFinished(_clock.Elapsed.TotalMilliseconds)) _clock.Start();
            else _clock.Stop();
            UpdateRendering();
        }

        private void UpdateRendering()
        {
            // Without a window the control counts as active.
            bool active = _window == null || _window.IsActive;
            bool playing = _clock.IsRunning && !TrailDemoTimeline.IsFinished(_clock.Elapsed.TotalMilliseconds);
            bool trailing = _pointerParticles.Count > 0 && _pointerClock.Elapsed.TotalMilliseconds - _pointerParticles[_pointerParticles.Count - 1].BornMs < 600;
            SetRendering(IsVisible && active && (playing || trailing) && MotionSettings.Current.AllowsLoops && !MotionSettings.Instant);
        }

        private void SetRendering(bool on)
        {
            // The guard keeps the handler from being added twice to the static Rendering event,
            // which would invalidate twice per frame.
            if (on == _rendering) return;
            _rendering = on;
            if (on) CompositionTarget.Rendering += OnFrame;
            else CompositionTarget.Rendering -= OnFrame;
        }

        private void OnFrame(object sender, EventArgs e)
        {
            // Invalidating before re-checking means that when the loop turns itself off, one last
            // render still runs and draws the fully faded state.
            InvalidateVisual();
            UpdateRendering();
        }
    }
}
