using System;
using System.Windows;
using MelleVel.App.Controls.Kids;
using MelleVel.App.Logic;

namespace MelleVel.App.Views;

/// <summary>The dev gallery: the kids controls side by side; <c>Page</c> is the part a screenshot renders.</summary>
internal partial class KidsGalleryWindow : Window
{
    public KidsGalleryWindow(UiStrings strings)
    {
        DataContext = strings ?? throw new ArgumentNullException(nameof(strings));
        InitializeComponent();
        Title = strings.AppName;
        Poses.ItemsSource = Enum.GetValues(typeof(MascotPose));
        Glyphs.ItemsSource = Enum.GetValues(typeof(KidsGlyph));
        // A still frame, so every screenshot shows the same confetti.
        Loaded += (_, _) => Burst.ShowStill(0.5);
    }
}
