/*
 * Code-behind for a user control that registers two dependency properties so markup can set, bind
 * or style them: TileSize, defaulting to 144, and ActualSizeBeside, defaulting to false.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelleVel.App.Controls;

/// <summary>Cursor preview card with a configurable tile size.</summary>
internal partial class CursorPreviewCard : UserControl
{
    public CursorPreviewCard()
    {
        InitializeComponent();
    }

    public double TileSize
    {
        get => (double)GetValue(TileSizeProperty);
        set => SetValue(TileSizeProperty, value);
    }

    public bool ActualSizeBeside
    {
        get => (bool)GetValue(ActualSizeBesideProperty);
        set => SetValue(ActualSizeBesideProperty, value);
    }

    /// <summary>
    /// The 144d default applies wherever TileSize is never set; a style or local value overrides
    /// it.
    /// </summary>
    public static readonly DependencyProperty TileSizeProperty =
        DependencyProperty.Register(
            nameof(TileSize),
            typeof(double),
            typeof(CursorPreviewCard),
            new PropertyMetadata(144d));

    public static readonly DependencyProperty ActualSizeBesideProperty =
        DependencyProperty.Register(
            nameof(ActualSizeBeside),
            typeof(bool),
            typeof(CursorPreviewCard),
            new PropertyMetadata(false));
}
