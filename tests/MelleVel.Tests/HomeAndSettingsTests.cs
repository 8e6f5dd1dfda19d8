/*
 * Each test feeds fixed inputs to one helper and checks its answer. The helpers cover recent-pair
 * ordering, the trail switch, update banners and notices parsed from client-info JSON, and back
 * navigation. They also cover language settings, plus autostart and link-handler registration run
 * against MemoryRegistry.
 */
using System.Text;
using MelleVel;
using MelleVel.App.Logic;
using MelleVel.Core.Api;
using MelleVel.Core.Settings;
using MelleVel.Windows;
using Xunit;

namespace MelleVel.Tests;

// The rules MainViewModel puts together for the home, grown-ups and settings pages; no WPF needed.
public class HomeAndSettingsTests
{
    /// <summary>
    /// English strings, used where the helpers build text such as the trail switch help.
    /// </summary>
    private static readonly UiStrings S = UiStrings.For(UiLanguage.English);

    [Fact]
    public void MyCursorsRowShowsThePairsInUseThenRecentOnesThenTheRestOfTheLibrary()
    {
        // As an apply is remembered: the pair used last goes first in the recent list.
        IReadOnlyList<long> recent = RecentPairs.Touch(new long[] { 3, 9 }, 5, AppSettings.MaxRecentPairs);

        // Pair 9 has since been removed from the library; pair 4 is on now.
        Assert.Equal(new long[] { 4, 5, 3, 1 }, RecentPairs.ForHome(new long[] { 1, 2, 3, 4, 5 }, recent, new long[] { 4 }));
    }

    [Fact]
    public void TrailSwitchNamesTheTrailOnAndIsOffLimitsUntilTrailsAreAllowed()
    {
        TrailSwitchState on = TrailSwitchState.From(TrailUiState.Running("2", "Sparkle stars"), trailsAllowed: true, S);
        // trailsAllowed false leaves the switch disabled, with availability NotAllowed.
        TrailSwitchState notAllowed = TrailSwitchState.From(TrailUiState.Off, trailsAllowed: false, S);
        TrailSwitchState newer = TrailSwitchState.From(TrailUiState.NotInThisVersion, trailsAllowed: true, S);

        Assert.True(on.IsOn);
        Assert.Contains("Sparkle stars", on.Help);
        Assert.False(notAllowed.IsEnabled);
        Assert.Equal(TrailAvailability.NotAllowed, notAllowed.Availability);
        Assert.True(newer.ShowsClock);
    }

    [Fact]
    public void UpdateBannerOffersTheDownloadAndWarnsAnUnsupportedBuild()
    {
        // Sets minimum 1.2.0 and latest 2.0.0, with a titled warning notice and an info notice
        // that has no title.
        string json = "{\"schema\":1,\"client\":{\"min_version\":\"1.2.0\",\"latest_version\":\"2.0.0\",\"notices\":["
            + "{\"id\":\"m\",\"severity\":\"warning\",\"title\":\"Maintenance\"},{\"id\":\"blank\",\"severity\":\"info\"}]}}";
        // On failure the parser's error text becomes the assert message.
        Assert.True(ClientInfoParser.TryParse(Encoding.UTF8.GetBytes(json), out ClientInfo? info, out string error), error);

        // 1.5.0 is supported but older than latest, so the banner is an info download. 1.0.0 is
        // below the minimum, so its banner is a warning.
        Banner update = UpdatePresenter.UpdateBanner(info!, new Version(1, 5, 0), S);
        Banner unsupported = UpdatePresenter.UpdateBanner(info!, new Version(1, 0, 0), S);

        Assert.Equal(Tone.Info, update.Tone);
        Assert.Equal(BannerAction.DownloadUpdate, update.Action);
        Assert.Equal(Tone.Warning, unsupported.Tone);
        // Running the latest version gives no banner.
        Assert.Null(UpdatePresenter.UpdateBanner(info!, new Version(2, 0, 0), S));
        // Only the titled notice comes through, and it keeps its warning tone.
        NoticeItem notice = Assert.Single(UpdatePresenter.Notices(info!));
        Assert.Equal(Tone.Warning, notice.Tone);
    }

    [Fact]
    public void GrownUpsBackStepsFromADetailPageToItsOverviewAndFromAnOverviewHome()
    {
        // Item steps back to Library. Privacy is an overview with no parent, so back goes home.
        Assert.Equal(GrownUpsPage.Library, GrownUpsNavigation.Parent(GrownUpsPage.Item));
        Assert.Null(GrownUpsNavigation.Parent(GrownUpsPage.Privacy));
        Assert.True(GrownUpsNavigation.IsForward(GrownUpsPage.Library, GrownUpsPage.Item));
        Assert.False(GrownUpsNavigation.IsForward(GrownUpsPage.About, GrownUpsPage.Preferences));
    }

    [Fact]
    public void LanguageChoiceIsSavedAsASettingAndSystemFollowsTheCulture()
    {
        foreach (LanguageChoice choice in Enum.GetValues(typeof(LanguageChoice)))
        {
            // Every choice must survive conversion to a setting and back.
            Assert.Equal(choice, UiLanguages.ChoiceFromSetting(UiLanguages.SettingFromChoice(choice)));
        }
        // System takes the language from the culture name; an explicit English choice ignores the
        // Ukrainian culture.
        Assert.Equal(UiLanguage.Ukrainian, UiLanguages.Resolve(LanguageChoice.System, "uk-UA"));
        Assert.Equal(UiLanguage.English, UiLanguages.ResolveSetting(UiLanguages.SettingFromChoice(LanguageChoice.English), "uk-UA"));
    }

    [Fact]
    public void StartWithWindowsWritesAndRemovesTheRunEntryOfThisExe()
    {
        var autostart = new AutostartRegistration(new MemoryRegistry());
        // The exe need not exist; only its path is written to the registry.
        string exe = Path.Combine(Path.GetTempPath(), "MelleVel.exe");

        // Set returns whether autostart is now on, so turning it off returns false.
        Assert.True(autostart.Set(true, exe));
        Assert.True(autostart.GetStatus(exe).IsEnabled);
        Assert.False(autostart.Set(false, exe));
        Assert.Equal(AutostartState.NotRegistered, autostart.GetStatus(exe).State);
    }

    [Fact]
    public void LinkHandlerIsRepairedOnlyWhileItDoesNotPointAtThisExe()
    {
        var protocol = new ProtocolRegistration(new MemoryRegistry());
        string exe = Path.Combine(Path.GetTempPath(), "MelleVel.exe");

        // With nothing registered the handler needs repair. After Register for this exe it does
        // not, but it still does when checked against another exe path.
        Assert.True(InstallLocation.NeedsProtocolRepair(protocol.GetStatus(exe)));
        protocol.Register(exe);
        Assert.False(InstallLocation.NeedsProtocolRepair(protocol.GetStatus(exe)));
        Assert.True(InstallLocation.NeedsProtocolRepair(protocol.GetStatus(Path.Combine(Path.GetTempPath(), "Other.exe"))));
    }
}
