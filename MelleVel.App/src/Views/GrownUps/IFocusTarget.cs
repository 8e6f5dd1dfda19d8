using System.Windows;

namespace MelleVel.App.Views.GrownUps;

/// <summary>A page that names where keyboard focus lands when it is shown.</summary>
internal interface IFocusTarget
{
    UIElement? PreferredFocus { get; }
}
