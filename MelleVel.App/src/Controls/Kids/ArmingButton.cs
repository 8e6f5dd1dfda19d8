using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MelleVel.App.Controls.Kids;

// A button that cannot be activated until it is armed. While arming, a fill
// climbs from 0 to 1. Once armed, it shows its ready state and announces it
// to screen readers.
internal sealed class ArmingButton : Button
{
    /// <summary>
    /// Changing it re-coerces IsEnabled, since IsEnabledCore depends on it.
    /// </summary>
    public static readonly DependencyProperty IsArmedProperty =
        DependencyProperty.Register(nameof(IsArmed), typeof(bool), typeof(ArmingButton),
            new FrameworkPropertyMetadata(false, OnIsArmedChanged));

    public static readonly DependencyProperty ArmingDurationProperty =
        DependencyProperty.Register(nameof(ArmingDuration), typeof(Duration), typeof(ArmingButton),
            new FrameworkPropertyMetadata(new Duration(TimeSpan.FromMilliseconds(Logic.MotionSpec.ArmingMs))));

    // 0 → 1 per arming; it climbs over ArmingDuration, or jumps straight to 1
    // when motion is instant.
    public static readonly DependencyProperty FillFractionProperty =
        DependencyProperty.Register(nameof(FillFraction), typeof(double), typeof(ArmingButton),
            new FrameworkPropertyMetadata(0d, OnFillFractionChanged));

    public static readonly DependencyProperty ReadyAnnouncementProperty =
        DependencyProperty.Register(nameof(ReadyAnnouncement), typeof(string), typeof(ArmingButton));

    // When true, arming begins on load. Turn it off to call BeginArming yourself.
    public static readonly DependencyProperty AutoBeginArmingProperty =
        DependencyProperty.Register(nameof(AutoBeginArming), typeof(bool), typeof(ArmingButton),
            new FrameworkPropertyMetadata(true));

    private static readonly DependencyPropertyKey ArmStatePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(ArmState), typeof(ArmingState), typeof(ArmingButton),
            new FrameworkPropertyMetadata(ArmingState.Arming));

    public static readonly DependencyProperty ArmStateProperty = ArmStatePropertyKey.DependencyProperty;

    // Read-only on purpose: views bind it, they never assign it.
    private static readonly DependencyPropertyKey FillMaskPropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(FillMask), typeof(Brush), typeof(ArmingButton),
            new FrameworkPropertyMetadata(null));

    public static readonly DependencyProperty FillMaskProperty = FillMaskPropertyKey.DependencyProperty;

    private UIElement? _armingLayer;
    private UIElement? _readyLayer;
    private UIElement? _unavailableLayer;
    private TextBlock? _announce;
    private bool _loaded;

    // The two stops ride the fraction together, giving the fill a hard edge.
    private readonly GradientStop _fillEdgeOpaque = new GradientStop(Colors.Black, 0d);
    private readonly GradientStop _fillEdgeClear = new GradientStop(Colors.Transparent, 0d);

    public ArmingButton()
    {
        // Horizontal mask, black from 0 up to the fill edge, transparent from the edge to 1; at
        // fraction 0.3 the left 30% shows.
        var mask = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
        mask.GradientStops.Add(new GradientStop(Colors.Black, 0d));
        mask.GradientStops.Add(_fillEdgeOpaque);
        mask.GradientStops.Add(_fillEdgeClear);
        mask.GradientStops.Add(new GradientStop(Colors.Transparent, 1d));
        SetValue(FillMaskPropertyKey, mask);

        // A resource reference, so the style follows theme resource swaps at run time.
        this.SetResourceReference(StyleProperty, "Kids.Primary.Arming");
        IsEnabledChanged += (s, e) =>
        {
            // Disabling an armed button moves it between Ready and Unavailable; the cross-fade
            // plays only once loaded.
            UpdateState(_loaded);
        };

        // Re-coerce so IsEnabledCore applies from the start.
        CoerceValue(IsEnabledProperty);

        Loaded += OnLoaded;
        Unloaded += (s, e) =>
        {
            _loaded = false;
            // Clearing the animation on unload stops the clock; the base value of FillFraction is
            // kept.
            BeginAnimation(FillFractionProperty, null);
        };
    }

    public bool IsArmed
    {
        get => (bool)GetValue(IsArmedProperty);
        set => SetValue(IsArmedProperty, value);
    }

    public Duration ArmingDuration
    {
        get => (Duration)GetValue(ArmingDurationProperty);
        set => SetValue(ArmingDurationProperty, value);
    }

    public double FillFraction
    {
        get => (double)GetValue(FillFractionProperty);
        set => SetValue(FillFractionProperty, value);
    }

    public string? ReadyAnnouncement
    {
        get => (string?)GetValue(ReadyAnnouncementProperty);
        set => SetValue(ReadyAnnouncementProperty, value);
    }

    public bool AutoBeginArming
    {
        get => (bool)GetValue(AutoBeginArmingProperty);
        set => SetValue(AutoBeginArmingProperty, value);
    }

    public ArmingState ArmState => (ArmingState)GetValue(ArmStateProperty);

    public Brush? FillMask => (Brush?)GetValue(FillMaskProperty);

    // Restarts the fill at 0 and climbs it to 1 over ArmingDuration. Instant
    // motion jumps to 1; when the fill is not animated it stays at 0.
    public void BeginArming()
    {
        // An armed button keeps its full fill; arming again would reset it to 0.
        if (IsArmed)
        {
            return;
        }

        // The running animation must be removed first, or it would override the local values set
        // below.
        BeginAnimation(FillFractionProperty, null);
        FillFraction = 0d;
        // The instant check comes before the animates-fill check, so instant motion always fills
        // even when the fill is not animated.
        if (MotionSettings.Instant)
        {
            FillFraction = 1d;
            return;
        }

        if (!MotionSettings.Current.AnimatesArmingFill)
        {
            return;
        }

        // HoldEnd keeps the fraction at 1 once the animation ends.
        var animation = new DoubleAnimation(0d, 1d, ArmingDuration)
        {
            FillBehavior = FillBehavior.HoldEnd,
        };
        BeginAnimation(FillFractionProperty, animation);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _armingLayer = GetTemplateChild("PART_ArmingLayer") as UIElement;
        _readyLayer = GetTemplateChild("PART_ReadyLayer") as UIElement;
        _unavailableLayer = GetTemplateChild("PART_UnavailableLayer") as UIElement;
        _announce = GetTemplateChild("PART_Announce") as TextBlock;
        // Template parts arrive after the state may have changed; snap them to the current state
        // with no fade.
        UpdateState(false);
    }

    // Unarmed, the button stays disabled whatever its parents say.
    protected override bool IsEnabledCore => base.IsEnabledCore && IsArmed;

    // A held keyboard repeat must not activate the button; the repeat is swallowed.
    protected override void OnKeyDown(KeyEventArgs? e)
    {
        // Only Return and Space repeats are swallowed; other keys and the first press go through
        // normally.
        if (e is not null && e.IsRepeat
            && (e.Key == Key.Return || e.Key == Key.Space))
        {
            e.Handled = true;
            return;
        }

        base.OnKeyDown(e);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _loaded = true;
        UpdateState(false);
        // Re-loading an unarmed button restarts the fill from 0.
        if (AutoBeginArming && !IsArmed)
        {
            BeginArming();
        }
    }

    private static void OnIsArmedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (ArmingButton)d;
        button.CoerceValue(IsEnabledProperty);
        if ((bool)e.NewValue)
        {
            // The animation is dropped so the fill snaps to 1 rather than being held by the
            // animation clock.
            button.BeginAnimation(FillFractionProperty, null);
            button.FillFraction = 1d;
            button.UpdateState(button._loaded);
            if (button._loaded)
            {
                // The pulse plays only in the tree; the announcement below fires either way.
                KidsMotion.PlayReadyPulse(button);
            }

            button.Announce();
        }
        else
        {
            button.UpdateState(false);
            if (button._loaded)
            {
                // Disarming a loaded button restarts arming at once.
                button.BeginArming();
            }
        }
    }

    private static void OnFillFractionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var button = (ArmingButton)d;
        // Values outside 0..1 are clamped for the stops only; FillFraction itself keeps the raw
        // value.
        var fraction = Math.Max(0d, Math.Min(1d, (double)e.NewValue));
        button._fillEdgeOpaque.Offset = fraction;
        button._fillEdgeClear.Offset = fraction;
    }

    private void UpdateState(bool animate)
    {
        // Armed but disabled shows Unavailable; unarmed is always Arming, enabled or not.
        var state = IsArmed
            ? (IsEnabled ? ArmingState.Ready : ArmingState.Unavailable)
            : ArmingState.Arming;
        SetValue(ArmStatePropertyKey, state);

        // A duration of 0 snaps the layers without a fade.
        var ms = animate ? MotionSettings.Current.ReadyCrossFadeMs : 0;
        Show(_armingLayer, state == ArmingState.Arming, ms);
        Show(_readyLayer, state == ArmingState.Ready, ms);
        Show(_unavailableLayer, state == ArmingState.Unavailable, ms);
    }

    private static void Show(UIElement? layer, bool visible, int ms)
    {
        if (layer is null)
        {
            return;
        }

        KidsMotion.FadeTo(layer, visible ? 1 : 0, ms);
    }

    // The announcement is not decoration, so it fires whatever the motion setting.
    private void Announce()
    {
        var text = ReadyAnnouncement;
        if (_announce is null || string.IsNullOrEmpty(text))
        {
            return;
        }

        // The live region carries the sentence as both its text and its accessible name.
        _announce.Text = text;
        AutomationProperties.SetName(_announce, text);
        // Skips building a peer when no client listens for live-region changes.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            return;
        }

        var peer = UIElementAutomationPeer.FromElement(_announce)
            ?? UIElementAutomationPeer.CreatePeerForElement(_announce);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
