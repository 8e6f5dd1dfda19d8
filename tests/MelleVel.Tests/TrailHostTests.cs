/*
 * Exercises the app's TrailController and the helper's TrailHostState, which talk only through
 * TrailStateStore. The app writes the desired state; the host polls it, applies pause and policy,
 * and writes its status and exit reason. Tests run the host in this process. Poll returns true
 * while the trail should keep running, and Finish records why it stopped.
 */
using System.Diagnostics;
using MelleVel.App.Hosting;
using MelleVel.App.Logic;
using MelleVel.Core;
using MelleVel.Core.Api;
using MelleVel.Core.Trails;
using MelleVel.TrailHost;
using MelleVel.Trails;
using MelleVel.Windows;
using Xunit;

namespace MelleVel.Tests;

public sealed class TrailHostTests : IDisposable
{
    private readonly TempFolder _root = new();
    private readonly SystemClock _clock = new();
    private readonly WindowsAppPaths _paths;
    private readonly TrailStateStore _store;
    /// <summary>
    /// The Environment lambda reads this at each call, so a test can change it before NewHost.
    /// </summary>
    private ManagedPolicies _policies = ManagedPolicies.NotConfigured;

    public TrailHostTests()
    {
        _paths = new WindowsAppPaths(_root.Path);
        _store = new TrailStateStore(_paths, _clock);
    }

    public void Dispose() => _root.Dispose();

    private TrailHostState NewHost()
    {
        // Kids mode is on for every host made here.
        var options = new TrailHostOptions { Paths = _paths, Clock = _clock, Environment = () => new TrailEnvironment { Policies = _policies, KidsMode = true } };
        using var self = Process.GetCurrentProcess();
        // Passes this process's id and start time to the host.
        return new TrailHostState(options, new TrailEngine(), self.Id, new DateTimeOffset(self.StartTime), 1.0);
    }

    [Fact]
    public async Task TheAppTurnsTheTrailOnThroughTheHelperAndOffAsOnExit()
    {
        using var services = WindowsServices.Create(new WindowsServicesOptions { DataRoot = _paths.DataRoot, ClientVersion = "1.0.0" });
        // The launched exe exits at once; the helper's decisions are polled here as its window polls them.
        using var trails = new TrailController(services, "/bin/true", "tests");
        // Waits until the app has written an enabled wish, then polls the host until it says stop,
        // then records the finish.
        Task helper = Task.Run(() =>
        {
            while (!_store.LoadDesired().Enabled) Thread.Sleep(20);
            var host = NewHost();
            while (host.Poll(TrailPauseReason.None, animationsEnabled: true)) Thread.Sleep(20);
            host.Finish();
        });

        await trails.TurnOnAsync(trails.DefaultPresetId!);
        Assert.True(trails.GetState().IsOn);
        // The default preset is id 1.
        Assert.Equal("1", trails.GetState().PresetId);

        // Turning off makes the host's Poll return false, so the helper task ends with exit reason
        // TurnedOff.
        await trails.TurnOffAsync();
        await helper;
        Assert.False(trails.GetState().IsOn);
        Assert.Equal(TrailExitReason.TurnedOff, _store.LoadStatus().ExitReason);
    }

    [Fact]
    public async Task AnEditedEffectIsWhatThePreviewDrawsAndWhatTheAppTurnsOn()
    {
        var editor = new TrailEditor(TrailEditor.Original(5), UiLanguage.English);
        int changes = 0;
        editor.Changed += (_, _) => changes++;
        editor.Numbers.Single(n => n.Key == "pixel_size").Value = 99;
        editor.Options.Single(o => o.Key == "pattern_type").Value = "grid";
        TrailManifest draft = editor.Build();
        // The two edits raise Changed twice. The 99 pixel size is cut to 20 in the built manifest,
        // whose version is marked custom.
        Assert.Equal(2, changes);
        Assert.Equal(20, draft.Numbers["pixel_size"]);
        Assert.StartsWith("custom-", draft.Version);
        // The live preview builds it with the helper's engine.
        Assert.NotNull(new TrailEngine(null).Create(draft.ToPreset(), 1, 1.6));

        using var services = WindowsServices.Create(new WindowsServicesOptions { DataRoot = _paths.DataRoot, ClientVersion = "1.0.0" });
        using var trails = new TrailController(services, "/bin/true", "tests");
        // Once the draft is saved, fetching preset 5 returns it rather than the unchanged preset.
        new TrailCustomizationStore(services.Paths, services.Clock).Save(draft);
        TrailFetch fetched = await trails.GetPresetAsync("5", UiLanguage.English, CancellationToken.None);
        Assert.Equal(draft.Version, fetched.Manifest!.Version);
    }

    [Fact]
    public async Task ATrailFetchWithNoNetworkIsOfflineNotAnError()
    {
        // A FakeFetcher with no responses fails every request as a network error.
        using var services = WindowsServices.Create(new WindowsServicesOptions { DataRoot = _paths.DataRoot, ClientVersion = "1.0.0", Fetcher = new FakeFetcher() });
        using var trails = new TrailController(services, "/bin/true", "tests");

        TrailFetch fetched = await trails.GetPresetAsync("9001", UiLanguage.English, CancellationToken.None);

        // That failure is reported as Offline, not as an error.
        Assert.Equal(ApiStatus.Offline, fetched.Status);
        Assert.True(fetched.IsOffline);
    }

    [Fact]
    public void HostFollowsTheStateFiles()
    {
        // Preset 1 is wished on, and the first poll starts its effect.
        _store.UpdateDesired(s => s.TurnOn(1));
        var host = NewHost();
        Assert.True(host.Poll(TrailPauseReason.None, animationsEnabled: true));
        ITrailEffect first = host.Effect!;

        // Another preset swaps the effect; the tray's pause is a user pause.
        _store.UpdateDesired(s => s.TurnOn(3));
        host.PauseForAnHour();
        Assert.True(host.Poll(TrailPauseReason.None, animationsEnabled: true));
        Assert.NotSame(first, host.Effect);
        Assert.Equal(TrailPauseReason.User, _store.LoadStatus().PausedReason);
        Assert.Equal(3, _store.LoadStatus().PresetId);

        // Windows animations turned off while running pause the trail instead of ending it.
        _store.UpdateDesired(s => s.Resume());
        // Resume clears the user pause first, so the pause now seen is AnimationsOff.
        Assert.True(host.Poll(TrailPauseReason.None, animationsEnabled: false));
        Assert.Equal(TrailPauseReason.AnimationsOff, host.Pause);
    }

    [Fact]
    public void TheSameWishIsNotWrittenAgain()
    {
        // The second identical wish reports no change and leaves the revision at 1.
        Assert.True(_store.UpdateDesired(s => s.TurnOn(42)).Changed);
        Assert.False(_store.UpdateDesired(s => s.TurnOn(42)).Changed);
        Assert.Equal(1, _store.LoadDesired().Revision);
    }

    [Theory]
    [InlineData("turned off", TrailExitReason.TurnedOff)]
    [InlineData("policy", TrailExitReason.Policy)]
    [InlineData("unknown effect", TrailExitReason.EffectUnsupported)]
    [InlineData("animations off", TrailExitReason.AnimationsOff)]
    public void HostEndsWithTheReason(string situation, TrailExitReason expected)
    {
        // For turned off, the wish is on then off. For unknown effect it is preset 40; otherwise
        // preset 1.
        _store.UpdateDesired(s => situation == "turned off" ? s.TurnOn(1).TurnOff() : s.TurnOn(situation == "unknown effect" ? 40 : 1));
        // Disabling the first managed policy ends the trail under policy.
        if (situation == "policy") _policies = new ManagedPolicies(PolicySetting.Disabled, PolicySetting.NotConfigured, PolicySetting.NotConfigured, PolicySetting.NotConfigured);
        if (situation == "unknown effect")
            new TrailLibraryStore(_paths, _clock).Commit(new TrailManifest(40, "v1", "Lasers", "Lasers", "lasers",
                new Dictionary<string, double>(), new List<uint>(), new Dictionary<string, string>(), false, null));

        var host = NewHost();
        // Each situation ends the host on its first poll. Animations off here, before the trail
        // has run, ends it rather than pausing it.
        Assert.False(host.Poll(TrailPauseReason.None, animationsEnabled: situation != "animations off"));
        host.Finish();
        Assert.Equal(expected, _store.LoadStatus().ExitReason);
        // The status must record the reason and no longer show the host running.
        Assert.False(_store.LoadStatus().IsRunning);
    }
}
