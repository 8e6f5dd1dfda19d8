// Stands in for the WPF-UI library (Wpf.Ui): the button appearances MelleVel uses.
namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    /// <summary>Filled with the accent colour.</summary>
    Primary,

    /// <summary>A plain control fill; the default.</summary>
    Secondary,

    /// <summary>No fill until hovered.</summary>
    Transparent
}
