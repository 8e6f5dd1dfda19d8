namespace MelleVel.App.Logic;

/// <summary>What the command line asks this run of the program to do.</summary>
public enum StartupAction
{
    ShowMainWindow,
    HandleLink,
    UninstallCleanup,
    TrailHost,
}

/// <summary>Which view a dev screenshot run captures; Main unless the environment names another.</summary>
public enum ScreenshotView
{
    Main,
    About,
    RestoreDefaultConfirmation,
    Gallery,
}
