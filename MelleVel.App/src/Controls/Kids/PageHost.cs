using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using MelleVel.App.Logic;

namespace MelleVel.App.Controls.Kids;

/// <summary>
/// The show layer's stage. Changing <see cref="Content"/> keeps the outgoing page under
/// the incoming one and animates the pair: the leaving page slides and fades while the
/// arriving page slides in to take its place.
///
/// Content is never copied between elements, so a page's visual tree stays intact
/// while it is mid-transition. The outgoing presenter stays live for the duration of
/// the transition so the exit animation has something to act on.
/// </summary>
internal sealed class PageHost : Grid
{
    public static readonly DependencyProperty ContentProperty =
        DependencyProperty.Register(
            nameof(Content),
            typeof(object),
            typeof(PageHost),
            new FrameworkPropertyMetadata(null, OnContentChanged));

    public static readonly DependencyProperty DirectionProperty =
        DependencyProperty.Register(
            nameof(Direction),
            typeof(PageDirection),
            typeof(PageHost),
            new FrameworkPropertyMetadata(PageDirection.Forward));

    private ContentPresenter? _current;

    public PageHost()
    {
        ClipToBounds = true;
    }

    public object? Content
    {
        get => GetValue(ContentProperty);
        set => SetValue(ContentProperty, value);
    }

    public PageDirection Direction
    {
        get => (PageDirection)GetValue(DirectionProperty);
        set => SetValue(DirectionProperty, value);
    }

    /// <summary>Navigates with an explicit direction, then swaps the content.</summary>
    public void Navigate(object? content, PageDirection direction)
    {
        Direction = direction;
        Content = content;
    }

    private static void OnContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((PageHost)d).Swap(e.NewValue);
    }

    private void Swap(object? content)
    {
        var outgoing = _current;
        // Every change builds a new presenter instead of reusing one, so the incoming page never
        // shares an element with the one leaving.
        var incoming = new ContentPresenter { Content = content };
        _current = incoming;
        Children.Add(incoming);

        // Before the first page or while unloaded there is nothing to animate, so any old page is
        // removed right away.
        if (outgoing is null || !IsLoaded)
        {
            if (outgoing is not null)
            {
                Children.Remove(outgoing);
            }

            return;
        }

        // The leaving page is kept out of hit testing and tab order for the rest of the transition
        // so it cannot take input while it fades.
        outgoing.IsHitTestVisible = false;
        KeyboardNavigation.SetTabNavigation(outgoing, KeyboardNavigationMode.None);

        // Direction carries the motion: forward glides content left toward the next
        // step it is about to enter; back glides it right. Opacity always eases.
        var sign = Direction == PageDirection.Back ? -1d : 1d;
        var duration = MotionSettings.Current.DurationMs(MotionInteraction.PageTransition);
        if (MotionSettings.Animate)
        {
            var outParts = KidsMotion.TransformsOf(outgoing);
            var inParts = KidsMotion.TransformsOf(incoming);
            // An 8-pixel offset in each direction: forward moves the old page from 0 to -8 and
            // brings the new page in from 8 to 0.
            outParts.Translate.BeginAnimation(
                TranslateTransform.XProperty,
                KidsMotion.FromTo(0, -MotionSpec.PageOffsetX * sign, duration, MotionEasing.Standard));
            inParts.Translate.BeginAnimation(
                TranslateTransform.XProperty,
                KidsMotion.FromTo(MotionSpec.PageOffsetX * sign, 0, duration, MotionEasing.Standard));
        }

        // With the instant preference the old page is removed at once, even if a slide has just
        // started on it.
        if (!MotionSettings.Fade)
        {
            Children.Remove(outgoing);
            return;
        }

        incoming.BeginAnimation(OpacityProperty, KidsMotion.Fade(0, 1, duration, MotionEasing.Standard));
        // The outgoing presenter leaves the Children collection only when its fade completes, so
        // rapid navigation can briefly stack several fading pages.
        KidsMotion.FadeTo(outgoing, 0, duration, () => Children.Remove(outgoing));
    }
}
