using System.Diagnostics;
using MelleVel.Core.Api;
using MelleVel.Core.Trails;
using MelleVel.TrailHost;
using MelleVel.Trails;
using Xunit;

namespace MelleVel.Tests;

public sealed class TrailHostTests : IDisposable
{
    private readonly HostPaths _paths = new();
    private readonly HostClock _clock = new();
    private readonly TrailStateStore _store;
    private ManagedPolicies _policies = ManagedPolicies.NotConfigured;

    public TrailHostTests() => _store = new TrailStateStore(_paths, _clock);

    public void Dispose() { if (Directory.Exists(_paths.DataRoot)) Directory.Delete(_paths.DataRoot, true); }

    private TrailHostState NewHost()
    {
        var options = new TrailHostOptions { Paths = _paths, Clock = _clock, Environment = () => new TrailEnvironment { Policies = _policies, KidsMode = true } };
        using var self = Process.GetCurrentProcess();
        return new TrailHostState(options, new TrailEngine(), self.Id, new DateTimeOffset(self.StartTime), 1.0);
    }

    [Fact]
    public void TurnOnShowsTheWantedPresetWithoutAHelperAndTurnOffClearsIt()
    {
        // The launched "helper" exits at once without writing a status, as a helper that failed to start.
        var client = new TrailHostClient(_paths, _clock, new TrailHostLaunch("/bin/true"), "tests");
        client.TurnOn(3);
        TrailHostSnapshot on = client.Read();
        Assert.True(on.Desired.Enabled);
        Assert.Equal(3, on.Desired.PresetId);
        Assert.False(on.IsAlive);
        Assert.False(on.IsOn);

        client.TurnOff();
        Assert.False(client.Read().Desired.Enabled);
    }

    [Fact]
    public void HostFollowsTheStateFiles()
    {
        _store.UpdateDesired(s => s.TurnOn(1));
        var host = NewHost();
        Assert.True(host.Poll(TrailPauseReason.None, animationsEnabled: true));
        ITrailEffect first = host.Effect!;
        TrailHostSnapshot seen = new TrailHostClient(_paths, _clock, new TrailHostLaunch("/bin/true"), "tests").Read();
        Assert.True(seen.IsOn);
        Assert.Equal(1, seen.Status.PresetId);

        // Another preset swaps the effect; the tray's pause is a user pause.
        _store.UpdateDesired(s => s.TurnOn(3));
        host.PauseForAnHour();
        Assert.True(host.Poll(TrailPauseReason.None, animationsEnabled: true));
        Assert.NotSame(first, host.Effect);
        Assert.Equal(TrailPauseReason.User, _store.LoadStatus().PausedReason);
        Assert.Equal(3, _store.LoadStatus().PresetId);

        // Windows animations turned off while running pause the trail instead of ending it.
        _store.UpdateDesired(s => s.Resume());
        Assert.True(host.Poll(TrailPauseReason.None, animationsEnabled: false));
        Assert.Equal(TrailPauseReason.AnimationsOff, host.Pause);
    }

    [Theory]
    [InlineData("turned off", TrailExitReason.TurnedOff)]
    [InlineData("policy", TrailExitReason.Policy)]
    [InlineData("unknown effect", TrailExitReason.EffectUnsupported)]
    [InlineData("animations off", TrailExitReason.AnimationsOff)]
    public void HostEndsWithTheReason(string situation, TrailExitReason expected)
    {
        _store.UpdateDesired(s => situation == "turned off" ? s.TurnOn(1).TurnOff() : s.TurnOn(situation == "unknown effect" ? 40 : 1));
        if (situation == "policy") _policies = new ManagedPolicies(PolicySetting.Disabled, PolicySetting.NotConfigured, PolicySetting.NotConfigured, PolicySetting.NotConfigured);
        if (situation == "unknown effect")
            new TrailLibraryStore(_paths, _clock).Commit(new TrailManifest(40, "v1", "Lasers", "Lasers", "lasers",
                new Dictionary<string, double>(), new List<uint>(), new Dictionary<string, string>(), false, null));

        var host = NewHost();
        Assert.False(host.Poll(TrailPauseReason.None, animationsEnabled: situation != "animations off"));
        host.Finish();
        Assert.Equal(expected, _store.LoadStatus().ExitReason);
        Assert.False(_store.LoadStatus().IsRunning);
    }

    private sealed class HostClock : IClock
    {
        public DateTimeOffset UtcNow { get; } = new DateTimeOffset(2026, 3, 4, 5, 6, 7, TimeSpan.Zero);
    }

    private sealed class HostPaths : IAppPaths
    {
        public string DataRoot { get; } = Path.Combine(Path.GetTempPath(), "mellevel-host-" + Guid.NewGuid().ToString("N"));
        public string LibraryDir => Path.Combine(DataRoot, "library");
        public string ActiveDir => Path.Combine(DataRoot, "active");
        public string StateDir => Path.Combine(DataRoot, "state");
    }
}
