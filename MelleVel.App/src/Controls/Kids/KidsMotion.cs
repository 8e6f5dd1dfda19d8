/*
 * Drives hover, press, entry, pulse, bounce and toast motion for WPF elements by building keyframe
 * animations from MotionSpec data and running them on a per-element scale, rotate and translate
 * render-transform group. Elements opt in through attached flags: the HoverMirror and PressMirror
 * change callbacks read the LiftOnHover, WiggleOnHover and SquashOnPress flags and call the public
 * motion methods, while PopIn waits for the element's next Loaded event. Apart from ApplyPreview,
 * which always snaps, the motion methods check MotionSettings: Animate enables transform motion,
 * Fade without Animate leaves at most an opacity fade, and otherwise a method sets its end state
 * at once or does nothing. The transform group and the wiggle guard are stored on the element, and
 * a cloned shadow on its template part, so repeated calls reuse them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using MelleVel.App.Logic;

namespace MelleVel.App.Controls.Kids
{
    /// <summary>Motion recipes shared by the kids primitives. Every animation path checks
    /// <see cref="MotionSettings"/> first; reduced motion uses an opacity fade, and
    /// "off" changes state without animation.</summary>
    internal static class KidsMotion
    {
        /// <summary>
        /// CLR accessors for the six attached properties, which XAML and code use to read and set
        /// them on any DependencyObject.
        /// </summary>
        public static bool GetLiftOnHover(DependencyObject d) { return (bool)d.GetValue(LiftOnHoverProperty); }
        public static void SetLiftOnHover(DependencyObject d, bool value) { d.SetValue(LiftOnHoverProperty, value); }
        public static bool GetSquashOnPress(DependencyObject d) { return (bool)d.GetValue(SquashOnPressProperty); }
        public static void SetSquashOnPress(DependencyObject d, bool value) { d.SetValue(SquashOnPressProperty, value); }
        public static bool GetWiggleOnHover(DependencyObject d) { return (bool)d.GetValue(WiggleOnHoverProperty); }
        public static void SetWiggleOnHover(DependencyObject d, bool value) { d.SetValue(WiggleOnHoverProperty, value); }
        public static bool GetPopIn(DependencyObject d) { return (bool)d.GetValue(PopInProperty); }
        public static void SetPopIn(DependencyObject d, bool value) { d.SetValue(PopInProperty, value); }
        public static bool GetHoverMirror(DependencyObject d) { return (bool)d.GetValue(HoverMirrorProperty); }
        public static void SetHoverMirror(DependencyObject d, bool value) { d.SetValue(HoverMirrorProperty, value); }
        public static bool GetPressMirror(DependencyObject d) { return (bool)d.GetValue(PressMirrorProperty); }
        public static void SetPressMirror(DependencyObject d, bool value) { d.SetValue(PressMirrorProperty, value); }

        /// <summary>
        /// Registers a plain bool attached flag defaulting to false with no change callback; in
        /// this class these flags are read only by the mirror callbacks and ApplyPreview, so
        /// setting one alone starts no motion.
        /// </summary>
        private static DependencyProperty Flag(string name) =>
            DependencyProperty.RegisterAttached(name, typeof(bool), typeof(KidsMotion),
                new FrameworkPropertyMetadata(false));

        public static readonly DependencyProperty LiftOnHoverProperty = Flag("LiftOnHover");
        public static readonly DependencyProperty SquashOnPressProperty = Flag("SquashOnPress");
        public static readonly DependencyProperty WiggleOnHoverProperty = Flag("WiggleOnHover");

        /// <summary>
        /// Setting PopIn to true arms a one-shot pop-in for the element's next Loaded event.
        /// </summary>
        public static readonly DependencyProperty PopInProperty =
            DependencyProperty.RegisterAttached("PopIn", typeof(bool), typeof(KidsMotion),
                new FrameworkPropertyMetadata(false, OnPopInChanged));

        /// <summary>
        /// The new value is the hover state: true starts the lift or wiggle, false lowers the
        /// element again.
        /// </summary>
        public static readonly DependencyProperty HoverMirrorProperty =
            DependencyProperty.RegisterAttached("HoverMirror", typeof(bool), typeof(KidsMotion),
                new FrameworkPropertyMetadata(false, OnHoverMirrorChanged));

        /// <summary>
        /// The new value is the press state: true squashes the element, false releases it.
        /// </summary>
        public static readonly DependencyProperty PressMirrorProperty =
            DependencyProperty.RegisterAttached("PressMirror", typeof(bool), typeof(KidsMotion),
                new FrameworkPropertyMetadata(false, OnPressMirrorChanged));

        private static void OnHoverMirrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Motion is skipped while a preview state other than Normal is set, so live changes
            // leave the pose set by ApplyPreview in place.
            if (!(d is UIElement element) || KidsVisual.GetPreviewState(d) != KidsPreviewState.Normal) return;
            bool hover = (bool)e.NewValue;
            // Lift runs on both transitions, up on true and down on false, while the wiggle starts
            // only on entering hover.
            if (GetLiftOnHover(d)) Lift(element, hover);
            if (hover && GetWiggleOnHover(d)) PlayWiggle(element);
        }

        private static void OnPressMirrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only elements that opted into SquashOnPress react to the press state.
            if (!(d is UIElement element) || !GetSquashOnPress(d)
                || KidsVisual.GetPreviewState(d) != KidsPreviewState.Normal) return;
            if ((bool)e.NewValue) PressDown(element); else PressRelease(element);
        }

        private static void OnPopInChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (!(d is FrameworkElement element)) return;
            // Removing before adding keeps at most one handler attached however often PopIn is
            // toggled, and a false value simply disarms it.
            element.Loaded -= OnPopInLoaded;
            if ((bool)e.NewValue) element.Loaded += OnPopInLoaded;
        }

        private static void OnPopInLoaded(object sender, RoutedEventArgs e)
        {
            var element = (FrameworkElement)sender;
            // Unsubscribing here makes the pop-in play once, not again if the element is unloaded
            // and loaded again.
            element.Loaded -= OnPopInLoaded;
            PlayPopIn(element);
        }

        public static void PlayPopIn(UIElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            TransformParts parts = TransformsOf(element);
            // With fading off, any running animations are cleared and the element is shown at full
            // scale and opacity straight away.
            if (!MotionSettings.Fade)
            {
                SetNow(parts.Scale, ScaleTransform.ScaleXProperty, 1d);
                SetNow(parts.Scale, ScaleTransform.ScaleYProperty, 1d);
                SetNow(element, UIElement.OpacityProperty, 1d);
                return;
            }
            if (MotionSettings.Animate)
            {
                // One keyframe animation drives both scale axes, keeping the scaling uniform.
                var scale = Frames(MotionSpec.CardEnterScale);
                parts.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
                parts.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
                element.BeginAnimation(UIElement.OpacityProperty, Frames(MotionSpec.CardEnterOpacity));
            }
            else
            {
                // Reduced motion: only opacity fades from 0 to 1, over the duration MotionSettings
                // gives for a card entry.
                element.BeginAnimation(UIElement.OpacityProperty, Fade(0d, 1d,
                    MotionSettings.Current.DurationMs(MotionInteraction.CardEnter), MotionEasing.Standard));
            }
        }

        public static void PlayWiggle(UIElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            // The IsWiggling guard ignores new wiggles until the current rotation completes, so
            // rapid hover changes can't restart it midway.
            if (!MotionSettings.Animate || (bool)element.GetValue(IsWigglingProperty)) return;
            TransformParts parts = TransformsOf(element);
            element.SetValue(IsWigglingProperty, true);
            // from: 0 adds a discrete keyframe at time zero, so each wiggle starts upright and
            // unshifted; the Y track targets the same property as Lift and takes over any running
            // lift animation.
            var rotation = Frames(MotionSpec.TileWiggleRotation, from: 0d);
            // Only the rotation's completion clears the guard; the Y track runs on its own.
            rotation.Completed += (s, e) => element.SetValue(IsWigglingProperty, false);
            parts.Rotate.BeginAnimation(RotateTransform.AngleProperty, rotation);
            parts.Translate.BeginAnimation(TranslateTransform.YProperty, Frames(MotionSpec.TileWiggleY, from: 0d));
        }

        public static void Lift(UIElement element, bool up)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            TransformParts parts = TransformsOf(element);
            double y = up ? MotionSpec.HoverLiftY : 0d;
            DropShadowEffect shadow = ShadowOf(element);
            double depth = up ? MotionSpec.ShadowDepthHover : MotionSpec.ShadowDepthRest;
            // Without full animation the element is put back at rest, with no offset and the
            // resting shadow depth, whether up is true or false.
            if (!MotionSettings.Animate)
            {
                SetNow(parts.Translate, TranslateTransform.YProperty, 0d);
                if (shadow != null) SetNow(shadow, DropShadowEffect.ShadowDepthProperty, MotionSpec.ShadowDepthRest);
                return;
            }
            // SnapshotAndReplace starts from the current animated value, so reversing mid-lift
            // carries on smoothly instead of jumping.
            parts.Translate.BeginAnimation(TranslateTransform.YProperty,
                To(y, MotionSpec.HoverLiftMs, MotionEasing.Standard), HandoffBehavior.SnapshotAndReplace);
            // Elements without a template part named Shadow holding a DropShadowEffect get only
            // the translation.
            shadow?.BeginAnimation(DropShadowEffect.ShadowDepthProperty,
                To(depth, MotionSpec.HoverLiftMs, MotionEasing.Standard), HandoffBehavior.SnapshotAndReplace);
        }

        public static void PressDown(UIElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            // With animation off, pressing leaves the scale untouched; PressRelease still snaps it
            // back to 1.
            if (!MotionSettings.Animate) return;
            TransformParts parts = TransformsOf(element);
            var down = Frames(MotionSpec.PressDown);
            parts.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, down, HandoffBehavior.SnapshotAndReplace);
            parts.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, down, HandoffBehavior.SnapshotAndReplace);
        }

        public static void PressRelease(UIElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            TransformParts parts = TransformsOf(element);
            if (!MotionSettings.Animate)
            {
                SetNow(parts.Scale, ScaleTransform.ScaleXProperty, 1d);
                SetNow(parts.Scale, ScaleTransform.ScaleYProperty, 1d);
                return;
            }
            // Negating the first PressDown keyframe time gives the shift Frames applies to every
            // release keyframe. For example, if PressDown started at 20 ms, release keyframes at
            // 0, 60 and 200 ms would move to 0 (clamped), 40 and 180 ms, and the release would
            // last 180 ms.
            double pressMs = -MotionSpec.PressDown[0].TimeMs;
            var release = Frames(MotionSpec.PressRelease, offsetMs: pressMs);
            parts.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, release, HandoffBehavior.SnapshotAndReplace);
            parts.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, release, HandoffBehavior.SnapshotAndReplace);
        }

        public static void PlayReadyPulse(UIElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (!MotionSettings.Animate) return;
            TransformParts parts = TransformsOf(element);
            // Starting from 1 makes each pulse begin at rest size even if an earlier pulse or
            // press left the scale elsewhere.
            var pulse = Frames(MotionSpec.ReadyPulse, from: 1d);
            parts.Scale.BeginAnimation(ScaleTransform.ScaleXProperty, pulse);
            parts.Scale.BeginAnimation(ScaleTransform.ScaleYProperty, pulse);
        }

        /// <summary>Bounces along <see cref="MotionSpec.SuccessMascotY"/>; under reduced
        /// motion just the opacity fade, never the bounce.</summary>
        public static void PlaySuccessBounce(UIElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            TransformParts parts = TransformsOf(element);
            // With fading off as well, neither branch runs and the element is left as it is.
            if (MotionSettings.Animate)
                parts.Translate.BeginAnimation(TranslateTransform.YProperty, Frames(MotionSpec.SuccessMascotY, from: 0d));
            else if (MotionSettings.Fade)
                element.BeginAnimation(UIElement.OpacityProperty, Fade(0d, 1d,
                    MotionSettings.Current.DurationMs(MotionInteraction.Success), MotionEasing.Standard));
        }

        public static void PlayToastEnter(UIElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            TransformParts parts = TransformsOf(element);
            // With fading off, the toast is shown at once at its resting position and full
            // opacity.
            if (!MotionSettings.Fade)
            {
                SetNow(parts.Translate, TranslateTransform.XProperty, 0d);
                SetNow(element, UIElement.OpacityProperty, 1d);
                return;
            }
            // The slide and the fade share one duration and the Enter easing so they finish
            // together; under reduced motion only the fade runs.
            int ms = MotionSettings.Current.DurationMs(MotionInteraction.ToastEnter);
            if (MotionSettings.Animate)
                parts.Translate.BeginAnimation(TranslateTransform.XProperty,
                    FromTo(MotionSpec.ToastOffsetX, 0d, ms, MotionEasing.Enter));
            element.BeginAnimation(UIElement.OpacityProperty, Fade(0d, 1d, ms, MotionEasing.Enter));
        }

        public static void PlayToastExit(UIElement element, Action done)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            TransformParts parts = TransformsOf(element);
            // With fading off, the toast is hidden at once and done runs synchronously, before
            // this method returns.
            if (!MotionSettings.Fade)
            {
                SetNow(element, UIElement.OpacityProperty, 0d);
                done?.Invoke();
                return;
            }
            int ms = MotionSettings.Current.DurationMs(MotionInteraction.ToastExit);
            if (MotionSettings.Animate)
                parts.Translate.BeginAnimation(TranslateTransform.XProperty, To(MotionSpec.ToastOffsetX, ms, MotionEasing.Exit));
            // done is tied to the opacity fade, not the slide; both use the same duration.
            var fade = To(0d, ms, MotionEasing.Exit);
            if (done != null) fade.Completed += (s, e) => done();
            element.BeginAnimation(UIElement.OpacityProperty, fade);
        }

        public static void FadeTo(UIElement element, double opacity, int durationMs, Action done = null)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            // A zero or negative duration is handled like motion being off: the opacity is set and
            // done is called immediately.
            if (!MotionSettings.Fade || durationMs <= 0)
            {
                SetNow(element, UIElement.OpacityProperty, opacity);
                done?.Invoke();
                return;
            }
            var fade = To(opacity, durationMs, MotionEasing.Standard);
            if (done != null) fade.Completed += (s, e) => done();
            // Handing off from the current animated opacity lets a fade that interrupts another
            // continue from where it is.
            element.BeginAnimation(UIElement.OpacityProperty, fade, HandoffBehavior.SnapshotAndReplace);
        }

        /// <summary>Snaps the transforms to the given preview state without animating.</summary>
        public static void ApplyPreview(UIElement element, KidsPreviewState state)
        {
            // Unlike the motion methods, a null element is ignored rather than rejected.
            if (element == null) return;
            TransformParts parts = TransformsOf(element);
            // Pressed shows a fixed 0.96 scale, and only for elements with SquashOnPress.
            bool squash = state == KidsPreviewState.Pressed && GetSquashOnPress(element);
            SetNow(parts.Scale, ScaleTransform.ScaleXProperty, squash ? 0.96d : 1d);
            SetNow(parts.Scale, ScaleTransform.ScaleYProperty, squash ? 0.96d : 1d);
            bool hover = state == KidsPreviewState.Hover;
            // Hover raises the element if it lifts or wiggles, and wiggling elements also get a
            // fixed -1.5 degree tilt in place of the wiggle motion; the shadow is not changed
            // here.
            SetNow(parts.Translate, TranslateTransform.YProperty, hover && (GetLiftOnHover(element) || GetWiggleOnHover(element)) ? MotionSpec.HoverLiftY : 0d);
            SetNow(parts.Rotate, RotateTransform.AngleProperty, hover && GetWiggleOnHover(element) ? -1.5d : 0d);
        }

        /// <summary>
        /// Caches the TransformParts built for an element so later calls animate the same transform
        /// objects.
        /// </summary>
        private static readonly DependencyProperty TransformPartsProperty =
            DependencyProperty.RegisterAttached("TransformParts", typeof(TransformParts),
                typeof(KidsMotion), new FrameworkPropertyMetadata(null));

        /// <summary>
        /// Holds three transforms combined into one group and applied in child order: scale, then
        /// rotation, then translation, so the translation itself is neither scaled nor rotated.
        /// </summary>
        internal sealed class TransformParts
        {
            public TransformGroup Group { get; }
            public ScaleTransform Scale { get; } = new ScaleTransform();
            public RotateTransform Rotate { get; } = new RotateTransform();
            public TranslateTransform Translate { get; } = new TranslateTransform();

            public TransformParts()
            {
                Group = new TransformGroup();
                Group.Children.Add(Scale);
                Group.Children.Add(Rotate);
                Group.Children.Add(Translate);
            }
        }

        /// <summary>
        /// Per-element guard set while a wiggle's rotation runs.
        /// </summary>
        private static readonly DependencyProperty IsWigglingProperty =
            DependencyProperty.RegisterAttached("IsWiggling", typeof(bool),
                typeof(KidsMotion), new FrameworkPropertyMetadata(false));

        public static TransformParts TransformsOf(UIElement element)
        {
            // The cache is reused only while the element's RenderTransform is still that group; if
            // anything replaced it, a new group is built and installed over the other transform.
            if (element.GetValue(TransformPartsProperty) is TransformParts parts
                && element.RenderTransform == parts.Group)
                return parts;
            parts = new TransformParts();
            element.SetValue(TransformPartsProperty, parts);
            element.RenderTransform = parts.Group;
            // Centring the origin makes scale and rotation act around the element's middle.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            return parts;
        }

        /// <summary>A staged animation. Keyframe times are measured from when the animation
        /// starts; <paramref name="offsetMs"/> shifts every keyframe time, clamping at zero.</summary>
        public static DoubleAnimationUsingKeyFrames Frames(
            IReadOnlyList<MotionKeyframe> frames, double? from = null, double offsetMs = 0d)
        {
            // Worked example: frames at 0, 100 and 250 ms with offsetMs -50 become keyframes at 0
            // (clamped), 50 and 200 ms, and the duration is 200 ms. An empty list gives a zero
            // duration.
            var animation = new DoubleAnimationUsingKeyFrames();
            if (from.HasValue)
                animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(from.Value, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            double end = 0d;
            foreach (MotionKeyframe mark in frames)
            {
                double ms = Math.Max(0d, mark.TimeMs + offsetMs);
                end = Math.Max(end, ms);
                // A keyframe at time zero has no interval to ease over, so it is added as a
                // discrete jump; later ones ease with their own spline.
                if (ms <= 0d)
                    animation.KeyFrames.Add(new DiscreteDoubleKeyFrame(mark.Value, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                else
                    animation.KeyFrames.Add(new SplineDoubleKeyFrame(mark.Value,
                        KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), Spline(mark.Easing)));
            }
            // The duration is the latest keyframe time, so the animation ends exactly on its last
            // keyframe.
            animation.Duration = new Duration(TimeSpan.FromMilliseconds(end));
            return animation;
        }

        public static KeySpline Spline(MotionEasing easing)
        {
            var spline = new KeySpline(easing.X1, easing.Y1, easing.X2, easing.Y2);
            // Frozen so it can't be changed after creation and can be shared by keyframes.
            spline.Freeze();
            return spline;
        }

        /// <summary>
        /// With no keyframe at time zero, the animation starts from the property's current value
        /// and eases to the target over ms.
        /// </summary>
        public static DoubleAnimationUsingKeyFrames To(double to, int ms, MotionEasing easing) =>
            new DoubleAnimationUsingKeyFrames
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
                KeyFrames = { new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), Spline(easing)) },
            };

        /// <summary>
        /// The discrete keyframe at zero jumps to from first, so the start value doesn't depend on
        /// the current state.
        /// </summary>
        public static DoubleAnimationUsingKeyFrames FromTo(double from, double to, int ms, MotionEasing easing) =>
            new DoubleAnimationUsingKeyFrames
            {
                Duration = new Duration(TimeSpan.FromMilliseconds(ms)),
                KeyFrames =
                {
                    new DiscreteDoubleKeyFrame(from, KeyTime.FromTimeSpan(TimeSpan.Zero)),
                    new SplineDoubleKeyFrame(to, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), Spline(easing)),
                },
            };

        /// <summary>
        /// Identical to FromTo; the opacity call sites use this name.
        /// </summary>
        public static DoubleAnimationUsingKeyFrames Fade(double from, double to, int ms, MotionEasing easing) =>
            FromTo(from, to, ms, easing);

        /// <summary>Clear the animation first - WPF ignores a plain set while one is still
        /// driving the property. A frozen target is left unchanged.</summary>
        public static void SetNow(IAnimatable target, DependencyProperty property, double value)
        {
            target.BeginAnimation(property, null);
            if (target is DependencyObject d && !(d is Freezable frozen && frozen.IsFrozen))
                d.SetValue(property, value);
        }

        /// <summary>The drop shadow of the template part named "Shadow"; a frozen effect is
        /// replaced by a clone so it can be animated.</summary>
        private static DropShadowEffect ShadowOf(UIElement element)
        {
            // Only Controls with a template are searched; any other element gets no shadow motion.
            if (!(element is Control control) || control.Template == null) return null;
            if (!(control.Template.FindName("Shadow", control) is UIElement part)) return null;
            if (!(part.Effect is DropShadowEffect shadow)) return null;
            // An unfrozen shadow is returned as is; after the first clone the part holds an
            // unfrozen copy, so later calls reuse it without cloning again.
            if (!shadow.IsFrozen) return shadow;
            var clone = shadow.Clone();
            part.Effect = clone;
            return clone;
        }
    }
}
