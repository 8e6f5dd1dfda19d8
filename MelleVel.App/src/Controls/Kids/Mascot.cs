/*
 * Draws a mascot pose image, centered and fitted inside a space of at most 128 by 128. The element
 * takes no focus and no hit tests, and it exposes a decorative automation peer. On a pose change
 * it keeps the old pose's image and animates a private Blend value from 0 to 1. OnRender draws the
 * old image at 1 - Blend opacity and the new one at Blend. Images load once per pose into a static
 * cache shared by all instances. An optional idle loop animates KidsMotion transforms only while
 * the element is loaded and visible and MotionSettings allows loops. A resource reference to
 * "Kids.Visibility.Decor" turns the drawing off whenever that value is not Visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace MelleVel.App.Controls.Kids;

/// <summary>
/// The flat mascot. A direct image draw is used instead of an image control so the
/// pose can cross-fade (drawing the outgoing pose while the blend value returns to 1)
/// without an animation flashing placeholder frames.
/// </summary>
internal sealed class Mascot : FrameworkElement
{
    /// <summary>
    /// Changing the pose calls OnPoseChanged, which starts the cross-fade or snaps straight to the
    /// new pose.
    /// </summary>
    public static readonly DependencyProperty PoseProperty =
        DependencyProperty.Register(
            nameof(Pose),
            typeof(MascotPose),
            typeof(Mascot),
            new FrameworkPropertyMetadata(MascotPose.HappyIdle, OnPoseChanged));

    public MascotPose Pose
    {
        get => (MascotPose)GetValue(PoseProperty);
        set => SetValue(PoseProperty, value);
    }

    /// <summary>
    /// Any change of Motion stops the running loop and may start the loop for the new motion.
    /// </summary>
    public static readonly DependencyProperty MotionProperty =
        DependencyProperty.Register(
            nameof(Motion),
            typeof(MascotMotion),
            typeof(Mascot),
            new FrameworkPropertyMetadata(
                MascotMotion.None,
                (d, e) => ((Mascot)d).RestartLoop()));

    public MascotMotion Motion
    {
        get => (MascotMotion)GetValue(MotionProperty);
        set => SetValue(MotionProperty, value);
    }

    // 0 = outgoing pose, 1 = current pose.
    private static readonly DependencyProperty BlendProperty =
        DependencyProperty.Register(
            "Blend",
            typeof(double),
            typeof(Mascot),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

    // Anything but Visible hides the art; a change repaints the element.
    private static readonly DependencyProperty DecorVisibilityProperty =
        DependencyProperty.Register(
            "DecorVisibility",
            typeof(Visibility),
            typeof(Mascot),
            new FrameworkPropertyMetadata(
                Visibility.Visible, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Static and keyed by pose. A null entry records a failed load, so later renders return null
    /// at once instead of reading the asset again.
    /// </summary>
    private static readonly Dictionary<MascotPose, BitmapSource?> Cache = new();

    /// <summary>
    /// The image of the pose being replaced. It is drawn only while Blend is below 1 and is not
    /// cleared after the fade, so it stays unused until the next pose change.
    /// </summary>
    private ImageSource? _previous;
    /// <summary>
    /// Lets StopLoop return early when no loop animations were started.
    /// </summary>
    private bool _loopRunning;

    public Mascot()
    {
        Focusable = false;
        IsHitTestVisible = false;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

        // The static MotionSettings.Changed event would keep a reference to this instance, so the
        // handler is attached on Loaded and removed on Unloaded.
        Loaded += (_, _) => { MotionSettings.Changed += OnMotionChanged; RestartLoop(); };
        Unloaded += (_, _) => { MotionSettings.Changed -= OnMotionChanged; StopLoop(); };
        // A resource reference, not a one-time read, so replacing the resource later also updates
        // DecorVisibility and, through AffectsRender, repaints the mascot.
        SetResourceReference(DecorVisibilityProperty, "Kids.Visibility.Decor");
        IsVisibleChanged += (_, e) =>
        {
            if ((bool)e.NewValue)
            {
                RestartLoop();
            }
            else
            {
                StopLoop();
            }
        };
    }

    /// <summary>
    /// True whenever DecorVisibility is anything other than Visible, and then OnRender draws
    /// nothing.
    /// </summary>
    private bool IsHighContrast =>
        (Visibility)GetValue(DecorVisibilityProperty) != Visibility.Visible;

    /// <summary>
    /// The pose's image as an absolute pack URI.
    /// </summary>
    public static Uri UriOf(MascotPose pose) => new(
        "pack://application:,,,/MelleVel;component/Assets/Kids/Mascot/" + FileOf(pose), UriKind.Absolute);

    /// <summary>Plays the success hop, honoring reduced motion.</summary>
    public void Bounce() => KidsMotion.PlaySuccessBounce(this);

    /// <summary>
    /// Decorative to assistive technology: the mascot is set dressing, so it must
    /// not add focus stops or scripted announcements.
    /// </summary>
    protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new DecorativeAutomationPeer(this);

    /// <summary>
    /// Width and height are capped at 128 separately. An infinite available size gives 128 by 128,
    /// and a narrow slot of 60 by 300 gives 60 by 128; Fit keeps the image's aspect inside either
    /// shape.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize) =>
        new(Math.Min(128d, availableSize.Width), Math.Min(128d, availableSize.Height));

    /// <summary>
    /// At Blend 0.25, the outgoing image is drawn at opacity 0.75 under the current one at 0.25. If
    /// the current pose failed to load, only the outgoing image is drawn.
    /// </summary>
    protected override void OnRender(DrawingContext drawingContext)
    {
        var box = new Rect(0, 0, ActualWidth, ActualHeight);
        if (box.Width <= 0 || box.Height <= 0)
        {
            return;
        }

        if (IsHighContrast)
        {
            return;
        }

        var blend = (double)GetValue(BlendProperty);
        if (_previous is not null && blend < 1d)
        {
            drawingContext.PushOpacity(1d - blend);
            drawingContext.DrawImage(_previous, Fit(_previous, box));
            drawingContext.Pop();
        }

        var current = Load(Pose);
        if (current is null)
        {
            return;
        }

        drawingContext.PushOpacity(blend);
        drawingContext.DrawImage(current, Fit(current, box));
        drawingContext.Pop();
    }

    /// <summary>
    /// The old pose's image comes from the same cache, so it is usually already loaded. When the
    /// element is not loaded or fading is off, any running Blend animation is cleared first so it
    /// cannot override the value. Blend is then set to 1, and the visual is invalidated explicitly
    /// because Pose has no AffectsRender flag. Otherwise Blend restarts from 0, over the duration
    /// MotionSettings gives for the Error interaction.
    /// </summary>
    private static void OnPoseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var mascot = (Mascot)d;
        mascot._previous = Load((MascotPose)e.OldValue);
        if (!mascot.IsLoaded || !MotionSettings.Fade)
        {
            mascot.BeginAnimation(BlendProperty, null);
            mascot.SetValue(BlendProperty, 1d);
            mascot.InvalidateVisual();
            return;
        }

        var duration = MotionSettings.Current.DurationMs(Logic.MotionInteraction.Error);
        mascot.BeginAnimation(BlendProperty, KidsMotion.FromTo(0, 1, duration, Logic.MotionEasing.Standard));
    }

    /// <summary>The largest size the image keeps at its native aspect, centered.</summary>
    private static Rect Fit(ImageSource image, Rect box)
    {
        // Example: a 256 by 128 image in a 128 by 128 box gives scale = min(0.5, 1) = 0.5, so the
        // image is drawn at 128 by 64 at y = 32. An image with no positive size fills the whole
        // box.
        double width = image.Width, height = image.Height;
        if (width <= 0 || height <= 0)
        {
            return box;
        }

        var scale = Math.Min(box.Width / width, box.Height / height);
        var scaledWidth = width * scale;
        var scaledHeight = height * scale;
        return new Rect(
            box.X + ((box.Width - scaledWidth) / 2),
            box.Y + ((box.Height - scaledHeight) / 2),
            scaledWidth,
            scaledHeight);
    }

    /// <summary>
    /// The OnLoad cache option reads the whole file at EndInit, and Freeze makes the bitmap
    /// immutable so one instance can be shared across every mascot. Only the four listed exception
    /// types fall back to null; any other exception propagates.
    /// </summary>
    private static BitmapSource? Load(MascotPose pose)
    {
        if (Cache.TryGetValue(pose, out var loaded))
        {
            return loaded;
        }

        BitmapSource? image = null;
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = UriOf(pose);
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();
            image = bitmap;
        }
        catch (Exception ex) when (ex is IOException or NotSupportedException or InvalidOperationException or UriFormatException)
        {
            // A missing or corrupt image degrades to an empty figure.
            image = null;
        }

        Cache[pose] = image;
        return image;
    }

    /// <summary>
    /// HappyIdle and any pose not listed here both map to happy-idle.png.
    /// </summary>
    private static string FileOf(MascotPose pose) => pose switch
    {
        MascotPose.WavingHello => "waving-hello.png",
        MascotPose.Pointing => "pointing.png",
        MascotPose.ThinkingLoading => "thinking-loading.png",
        MascotPose.Cheering => "cheering.png",
        MascotPose.OopsError => "oops-error.png",
        MascotPose.SleepingOffline => "sleeping-offline.png",
        _ => "happy-idle.png",
    };

    private void OnMotionChanged(object? sender, EventArgs e) => RestartLoop();

    /// <summary>
    /// Stopping first keeps animations from stacking when the motion switches or the loop restarts.
    /// ThinkingMaxCycles sets the repeat count for both loops. FillBehavior.Stop returns each
    /// transform to its base value once the cycles finish. Every Motion value other than None and
    /// Thinking gets the breathing scale.
    /// </summary>
    private void RestartLoop()
    {
        StopLoop();
        if (Motion == MascotMotion.None || !IsLoaded || !IsVisible
            || !MotionSettings.Current.AllowsLoops || MotionSettings.Instant)
        {
            return;
        }

        var parts = KidsMotion.TransformsOf(this);
        var repeat = new RepeatBehavior(Logic.MotionSpec.ThinkingMaxCycles);
        if (Motion == MascotMotion.Thinking)
        {
            var lift = KidsMotion.Frames(Logic.MotionSpec.ThinkingY);
            lift.RepeatBehavior = repeat;
            lift.FillBehavior = FillBehavior.Stop;
            var tilt = KidsMotion.Frames(Logic.MotionSpec.ThinkingRotation);
            tilt.RepeatBehavior = repeat;
            tilt.FillBehavior = FillBehavior.Stop;
            parts.Translate.BeginAnimation(TranslateTransform.YProperty, lift);
            parts.Rotate.BeginAnimation(RotateTransform.AngleProperty, tilt);
        }
        else
        {
            var swell = KidsMotion.Frames(Logic.MotionSpec.BreatheScale);
            swell.RepeatBehavior = repeat;
            swell.FillBehavior = FillBehavior.Stop;
            parts.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, swell);
            parts.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, swell);
        }

        _loopRunning = true;
    }

    /// <summary>
    /// All four transform properties are cleared whichever loop ran; passing null to BeginAnimation
    /// removes any animation on that property.
    /// </summary>
    private void StopLoop()
    {
        if (!_loopRunning)
        {
            return;
        }

        _loopRunning = false;
        var parts = KidsMotion.TransformsOf(this);
        parts.Translate.BeginAnimation(TranslateTransform.YProperty, null);
        parts.Rotate.BeginAnimation(RotateTransform.AngleProperty, null);
        parts.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        parts.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }
}
