/*
 * Holds the About window's bound state: a localized version line, the data folder path, and three
 * commands, two of which run the actions the caller passes in, while Close raises CloseRequested
 * for the view to handle.
 */
using MelleVel.App.Logic;

namespace MelleVel.App.Presentation;

/// <summary>Presentation state for AboutWindow.</summary>
internal sealed class AboutViewModel : ObservableObject
{
    public AboutViewModel(
        UiStrings strings, string versionText, string dataFolder,
        Action openDataFolder, Action openSite)
    {
        S = strings ?? throw new ArgumentNullException(nameof(strings));
        if (openDataFolder == null) throw new ArgumentNullException(nameof(openDataFolder));
        if (openSite == null) throw new ArgumentNullException(nameof(openSite));
        // The raw version text goes through the localized AboutVersionFormat pattern, so
        // VersionText is the display sentence, not the bare value.
        VersionText = S.Format(S.AboutVersionFormat, versionText);
        // A null folder becomes an empty string, so bindings never see null.
        DataFolder = dataFolder ?? "";
        OpenDataFolderCommand = new RelayCommand(openDataFolder);
        OpenSiteCommand = new RelayCommand(openSite);
        CloseCommand = new RelayCommand(() => CloseRequested?.Invoke(this, EventArgs.Empty));
    }

    public event EventHandler? CloseRequested;
    public UiStrings S { get; }
    public string VersionText { get; }
    public string DataFolder { get; }
    public RelayCommand OpenDataFolderCommand { get; }
    public RelayCommand OpenSiteCommand { get; }
    public RelayCommand CloseCommand { get; }
}
