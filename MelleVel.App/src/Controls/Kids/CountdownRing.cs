/*
 * Counts down a CountdownClock measured against one Stopwatch and draws the result as a ring with
 * a seconds number. A 100 ms DispatcherTimer runs Update, which refreshes Seconds, moves the arc
 * when no per-frame hook is active, and on finishing zeroes the arc, stops and raises Completed.
 * While the ring is visible and a moving ring is allowed, CompositionTarget.Rendering moves the
 * arc every frame instead. Hover and keyboard focus on a pause source each pause and resume the
 * clock. Loading attaches the pause source before any auto-start, and unloading stops ticking
 * without discarding the clock.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using MelleVel.App.Logic;

namespace MelleVel.App.Controls.Kids;

/// <summary>A countdown: a track circle with a live arc, the seconds remaining at the centre, a
/// 100 ms readout tick, one <see cref="Completed"/> event, and a pause while the pause source is
/// hovered or holds keyboard focus.</summary>
internal sealed class CountdownRing : FrameworkElement
{
    /// <summary>
    /// Read only when Start builds a new clock, so changing it mid-run does not affect the running
    /// countdown.
    /// </summary>
    public static readonly DependencyProperty DurationProperty = DependencyProperty.Register(
        nameof(Duration), typeof(TimeSpan), typeof(CountdownRing),
        new FrameworkPropertyMetadata(TimeSpan.FromMilliseconds(MotionSpec.UndoRingMs)));

    /// <summary>
    /// Fraction and Seconds drive OnRender, and AffectsRender makes every change to them repaint.
    /// </summary>
    public static readonly DependencyProperty FractionProperty = DependencyProperty.Register(
        nameof(Fraction), typeof(double), typeof(CountdownRing),
        new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SecondsProperty = DependencyProperty.Register(
        nameof(Seconds), typeof(int), typeof(CountdownRing),
        new FrameworkPropertyMetadata(10, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty RingBrushProperty = DependencyProperty.Register(
        nameof(RingBrush), typeof(Brush), typeof(CountdownRing),
        new FrameworkPropertyMetadata(Brushes.SlateBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty = DependencyProperty.Register(
        nameof(TrackBrush), typeof(Brush), typeof(CountdownRing),
        new FrameworkPropertyMetadata(Brushes.Lavender, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.Register(
        nameof(Foreground), typeof(Brush), typeof(CountdownRing),
        new FrameworkPropertyMetadata(Brushes.SlateBlue, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty = DependencyProperty.Register(
        nameof(Thickness), typeof(double), typeof(CountdownRing),
        new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AutoStartProperty = DependencyProperty.Register(
        nameof(AutoStart), typeof(bool), typeof(CountdownRing), new FrameworkPropertyMetadata(true));

    public static readonly DependencyProperty PauseSourceProperty = DependencyProperty.Register(
        nameof(PauseSource), typeof(UIElement), typeof(CountdownRing), new FrameworkPropertyMetadata(null));

    /// <summary>
    /// Started at construction and never reset; every clock call receives its Elapsed, so countdown
    /// times are offsets on one monotonic timeline that wall-clock changes do not affect.
    /// </summary>
    private readonly Stopwatch _time = Stopwatch.StartNew();
    private readonly DispatcherTimer _tick;
    private CountdownClock _clock;
    private UIElement _pauseSource;
    private bool _hoverPause;
    private bool _focusPause;
    /// <summary>
    /// True while OnRendering is subscribed to the static CompositionTarget.Rendering event.
    /// </summary>
    private bool _rendering;

    public CountdownRing()
    {
        IsHitTestVisible = false;
        Focusable = false;
        SetResourceReference(RingBrushProperty, "Kids.Brush.Primary");
        SetResourceReference(TrackBrushProperty, "Kids.Brush.RingTrack");
        SetResourceReference(ForegroundProperty, "Kids.Brush.SecondaryInk");
        _tick = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(100) };
        _tick.Tick += (s, e) => Update();
        Loaded += OnLoaded;
        Unloaded += (s, e) => Stop();
        IsVisibleChanged += (s, e) => UpdateRendering();
    }

    /// <summary>Raised once when the countdown reaches zero.</summary>
    public event EventHandler Completed;

    public TimeSpan Duration
    {
        get => (TimeSpan)GetValue(DurationProperty);
        set => SetValue(DurationProperty, value);
    }

    public double Fraction
    {
        get => (double)GetValue(FractionProperty);
        set => SetValue(FractionProperty, value);
    }

    public int Seconds
    {
        get => (int)GetValue(SecondsProperty);
        set => SetValue(SecondsProperty, value);
    }

    public Brush RingBrush { get => (Brush)GetValue(RingBrushProperty); set => SetValue(RingBrushProperty, value); }
    public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public Brush Foreground { get => (Brush)GetValue(ForegroundProperty); set => SetValue(ForegroundProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public bool AutoStart { get => (bool)GetValue(AutoStartProperty); set => SetValue(AutoStartProperty, value); }
    public UIElement PauseSource { get => (UIElement)GetValue(PauseSourceProperty); set => SetValue(PauseSourceProperty, value); }

    /// <summary>
    /// False before the first Start and once the clock reports finished; Stop alone does not make
    /// it false, because the clock keeps counting.
    /// </summary>
    public bool IsRunning => _clock != null && !_clock.IsFinished(_time.Elapsed);

    public void Start()
    {
        // Each call replaces the clock, so Start always restarts from the full Duration.
        _clock = new CountdownClock(Duration);
        // Pause reasons that already hold, for example a ring started under the pointer, are
        // handed to the new clock before it starts.
        if (_hoverPause)
        {
            _clock.Pause(_time.Elapsed);
        }

        if (_focusPause)
        {
            _clock.Pause(_time.Elapsed);
        }

        _clock.Start(_time.Elapsed);
        // Fraction and Seconds are set at once, so the full ring and the first number show without
        // waiting 100 ms for the first tick.
        Fraction = 1;
        Seconds = _clock.SecondsShown(_time.Elapsed);
        _tick.Start();
        UpdateRendering();
    }

    /// <summary>
    /// Leaves _clock untouched, so time keeps passing on the Stopwatch; after an unload and reload,
    /// OnLoaded resumes ticking with the remaining time reduced by the gap.
    /// </summary>
    public void Stop()
    {
        _tick.Stop();
        // Unhooking the static Rendering event matters, because a subscribed handler keeps this
        // ring reachable and updating.
        SetRendering(false);
    }

    protected override AutomationPeer OnCreateAutomationPeer()
    {
        return new DecorativeAutomationPeer(this);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // Caps the desired size at 48 in each dimension, so with infinite available space the ring
        // asks for 48 by 48.
        return new Size(Math.Min(48, availableSize.Width), Math.Min(48, availableSize.Height));
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var diameter = Math.Min(ActualWidth, ActualHeight);
        var thickness = Thickness;
        // The stroke needs room on both sides: with thickness 4, nothing is drawn unless the
        // smaller side exceeds 8.
        if (diameter <= thickness * 2)
        {
            return;
        }

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // The stroke is centred on the radius, so for diameter 48 and thickness 4 the radius is 22
        // and the outer edge reaches 24, the control's edge.
        var radius = (diameter - thickness) / 2;
        drawingContext.DrawEllipse(null, new Pen(TrackBrush, thickness), center, radius, radius);
        var shown = Math.Max(0, Math.Min(1, Fraction));
        var arcPen = new Pen(RingBrush, thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // A full sweep is drawn as an ellipse, because an arc whose end point equals its start
        // point draws nothing.
        if (shown >= 0.9999)
        {
            drawingContext.DrawEllipse(null, arcPen, center, radius, radius);
        }
        else if (shown > 0)
        {
            // The sweep runs clockwise from the top at -90 degrees; for example, 0.25 gives 90
            // degrees and ends at the right edge, and any sweep over 180 sets the large-arc flag.
            var sweep = 360 * shown;
            var start = OnCircle(center, radius, -90);
            var end = OnCircle(center, radius, -90 + sweep);
            var geometry = new StreamGeometry();
            using (var context = geometry.Open())
            {
                context.BeginFigure(start, false, false);
                context.ArcTo(end, new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true, true);
            }

            geometry.Freeze();
            drawingContext.DrawGeometry(null, arcPen, geometry);
        }

        // Falls back to Segoe UI when the font resource is missing or is not a FontFamily.
        var family = TryFindResource("Kids.Font.Text") as FontFamily ?? new FontFamily("Segoe UI");
        // Text size follows the diameter with a floor of 10, so a 48-pixel ring gets 18.24.
        var text = new FormattedText(Seconds.ToString(System.Globalization.CultureInfo.InvariantCulture),
            System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
            new Typeface(family, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal),
            Math.Max(10, diameter * 0.38), Foreground, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(text, new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
    }

    /// <summary>
    /// Screen y grows downward, so -90 degrees lands at the top and increasing angles move
    /// clockwise.
    /// </summary>
    private static Point OnCircle(Point center, double r, double degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        return new Point(center.X + r * Math.Cos(radians), center.Y + r * Math.Sin(radians));
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Attaching first sets the hover and focus flags, so an auto-start under the pointer
        // begins paused.
        AttachPauseSource();
        // AutoStart only starts a fresh ring; after a reload an existing clock is kept and the
        // tick and rendering hook are restored while it is still running.
        if (AutoStart && _clock == null)
        {
            Start();
        }
        else
        {
            if (IsRunning)
            {
                _tick.Start();
            }

            UpdateRendering();
        }
    }

    /// <summary>Hover/focus pause lives on <see cref="PauseSource"/> or the nearest enclosing button,
    /// not on the decorative ring, which ignores hit testing and keyboard focus.</summary>
    private void AttachPauseSource()
    {
        // Attaches once: a later change to PauseSource, or a reload, keeps the first element and
        // its handlers, which are never removed.
        if (_pauseSource != null)
        {
            return;
        }

        var source = PauseSource;
        if (source == null)
        {
            // Without an explicit source, this walks up the visual tree to the nearest ButtonBase
            // ancestor; if none is found, the ring never pauses.
            DependencyObject visual = VisualTreeHelper.GetParent(this);
            while (visual != null && !(visual is System.Windows.Controls.Primitives.ButtonBase))
            {
                visual = VisualTreeHelper.GetParent(visual);
            }

            source = visual as UIElement;
        }

        if (source == null)
        {
            return;
        }

        _pauseSource = source;
        source.MouseEnter += (s, e) => SetPause(ref _hoverPause, true);
        source.MouseLeave += (s, e) => SetPause(ref _hoverPause, false);
        source.IsKeyboardFocusWithinChanged += (s, e) => SetPause(ref _focusPause, (bool)e.NewValue);
        // The initial state is copied straight into the flags without touching any clock, and
        // Start applies them to the next clock.
        _hoverPause = source.IsMouseOver;
        _focusPause = source.IsKeyboardFocusWithin;
    }

    private void SetPause(ref bool reason, bool paused)
    {
        // Repeated events with the same state are ignored, so one reason never pauses or resumes
        // twice in a row.
        if (reason == paused)
        {
            return;
        }

        reason = paused;
        // With no clock yet, only the flag is recorded, for Start to apply later.
        if (_clock == null)
        {
            return;
        }

        if (paused)
        {
            _clock.Pause(_time.Elapsed);
        }
        else
        {
            _clock.Resume(_time.Elapsed);
        }
    }

    private void Update()
    {
        if (_clock == null)
        {
            return;
        }

        var now = _time.Elapsed;
        var seconds = _clock.SecondsShown(now);
        // Seconds is set only when it changes, since each set repaints through AffectsRender.
        if (seconds != Seconds)
        {
            Seconds = seconds;
        }

        if (!_rendering)
        {
            // Without per-frame rendering the arc follows the tick, or stays full when it may not move.
            Fraction = MotionSettings.Current.AllowsMovingRing && !MotionSettings.Instant ? _clock.Fraction(now) : 1;
        }

        // Stop runs before Completed, so the tick is already off and the event cannot repeat for
        // this clock, while a handler may still call Start to begin a new countdown.
        if (_clock.IsFinished(now))
        {
            Fraction = 0;
            Stop();
            Completed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The condition is evaluated only on Start, load and visibility change, so a motion setting
    /// changed mid-run takes effect at the next of these; after Stop, the disabled tick keeps a
    /// visibility change from re-hooking.
    /// </summary>
    private void UpdateRendering()
    {
        // The arc only repaints per frame while the ring is visible with a moving ring allowed;
        // instant motion and a hidden ring never hook CompositionTarget.Rendering.
        SetRendering(_clock != null && _tick.IsEnabled && IsVisible
            && MotionSettings.Current.AllowsMovingRing && !MotionSettings.Instant);
    }

    private void SetRendering(bool on)
    {
        // Guards against subscribing the static event twice or unsubscribing when nothing is
        // subscribed.
        if (on == _rendering)
        {
            return;
        }
        _rendering = on;
        if (on)
        {
            CompositionTarget.Rendering += OnRendering;
        }
        else
        {
            CompositionTarget.Rendering -= OnRendering;
        }
    }

    private void OnRendering(object sender, EventArgs e)
    {
        if (_clock != null)
        {
            // Runs once per rendered frame, giving a smooth arc between the 100 ms ticks.
            Fraction = _clock.Fraction(_time.Elapsed);
        }
    }
}
