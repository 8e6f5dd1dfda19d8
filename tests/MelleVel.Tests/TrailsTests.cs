using MelleVel.Core.Trails;
using Xunit;

namespace MelleVel.Tests;

public class TrailsTests
{
    private static TrailPreset Flashing() => new() { Id = "7", Effect = "sparkles", Flashing = true };

    [Fact]
    public void PolicyCollectsEveryRefusalAndRanksPolicyFirst()
    {
        var environment = new TrailEnvironment
        {
            Policies = new ManagedPolicies(PolicySetting.NotConfigured, PolicySetting.Disabled,
                PolicySetting.NotConfigured, PolicySetting.NotConfigured),
            KidsMode = true,
            WindowsAnimationsEnabled = false,
            SupportedEffects = new[] { "sparkles_big" },
        };

        var decision = TrailPolicy.Evaluate(TrailStartOrigin.Link, Flashing(), environment);

        Assert.Equal(TrailRefusals.LinkApplyDisabledByPolicy | TrailRefusals.EffectNotSupported
            | TrailRefusals.FlashingInKidsMode | TrailRefusals.WindowsAnimationsOff, decision.Refusals);
        Assert.Equal(TrailRefusals.LinkApplyDisabledByPolicy, decision.PrimaryRefusal);
        Assert.False(decision.ShowFlashingNotice);
    }

    [Fact]
    public void LinkPolicyOnlyRefusesLinkStartsAndAnimationOptOutOnlyLiftsItsOwnRefusal()
    {
        var environment = new TrailEnvironment
        {
            Policies = new ManagedPolicies(PolicySetting.Enabled, PolicySetting.Disabled,
                PolicySetting.NotConfigured, PolicySetting.NotConfigured),
            WindowsAnimationsEnabled = false,
            IgnoreWindowsAnimationsSetting = true,
        };

        var fromApp = TrailPolicy.Evaluate(TrailStartOrigin.App, Flashing(), environment);
        Assert.True(fromApp.IsAllowed);
        Assert.True(fromApp.ShowFlashingNotice);

        environment.Policies = ManagedPolicies.FromRegistry(new PolicyReader(RegValue.Sz(ManagedPolicies.TrailsAllowedValue, "off")));
        Assert.Equal(TrailRefusals.TrailsDisabledByPolicy, TrailPolicy.Evaluate(TrailStartOrigin.Host, Flashing(), environment).Refusals);
    }

    [Fact]
    public void DesiredStateAndStatusRoundTripThroughTheStateFiles()
    {
        string root = Path.Combine(Path.GetTempPath(), "mv-trail-" + Guid.NewGuid().ToString("N"));
        try
        {
            var clock = new FixedClock();
            var paths = new StatePaths(root);
            var until = clock.UtcNow.AddHours(1);

            var update = new TrailStateStore(paths, clock).UpdateDesired(s => s.TurnOn(42).PauseUntil(until));
            Assert.True(update.Changed);
            Assert.False(new TrailStateStore(paths, clock).UpdateDesired(s => s.TurnOn(42).PauseUntil(until)).Changed);
            var desired = new TrailStateStore(paths, clock).LoadDesired(out var problem);
            Assert.Equal("", problem);
            Assert.Equal(update.Current, desired);
            Assert.Equal(1, desired.Revision);
            Assert.Equal(until, desired.PausedUntil);

            var store = new TrailStateStore(paths, clock);
            store.SaveStatus(TrailStatus.Running(4321, clock.UtcNow.AddMinutes(-5), 42, TrailPauseReason.User));
            var status = store.LoadStatus();
            Assert.True(status.IsPaused);
            Assert.Equal(TrailPauseReason.User, status.PausedReason);
            Assert.Equal(4321, status.Pid);
            Assert.Equal(clock.UtcNow.AddMinutes(-5), status.StartedAt);
            Assert.Equal(clock.UtcNow, status.UpdatedAt);

            store.SaveStatus(TrailStatus.Exited(TrailExitReason.EffectUnsupported, 42));
            Assert.Equal(TrailExitReason.EffectUnsupported, store.LoadStatus().ExitReason);
        }
        finally
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    private sealed class FixedClock : IClock
    {
        public DateTimeOffset UtcNow { get; } = new(2026, 3, 1, 10, 0, 0, TimeSpan.Zero);
    }

    private sealed class PolicyReader : IMachineRegistryReader
    {
        private readonly RegValue _value;
        public PolicyReader(RegValue value) => _value = value;
        public IReadOnlyList<RegValue> ReadValues(string subKey) => new[] { _value };
        public RegValue ReadValue(string subKey, string name) => name == _value.Name ? _value : null;
    }

    private sealed class StatePaths : IAppPaths
    {
        public StatePaths(string root) => DataRoot = root;
        public string DataRoot { get; }
        public string LibraryDir => Path.Combine(DataRoot, "library");
        public string ActiveDir => Path.Combine(DataRoot, "active");
        public string StateDir => Path.Combine(DataRoot, "state");
    }
}
