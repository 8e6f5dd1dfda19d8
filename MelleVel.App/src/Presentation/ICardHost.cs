using System.Windows;
using MelleVel.App.Logic;

namespace MelleVel.App.Presentation;

/// <summary>What the card session asks of the tray host that owns it.</summary>
internal interface ICardHost
{
    UiStrings Strings { get; }

    /// <summary>The art scale chosen for the cursors, as saved.</summary>
    double ArtScale { get; }

    /// <summary>The home window while it is visible, to own the card; otherwise null.</summary>
    Window? HomeWindow { get; }

    /// <summary>Keeps the scale the card chose.</summary>
    void SetArtScale(double scale);

    void ShowHome();

    void OpenUrl(string url);
}
