/*
 * Checks that TrailPolicy.Evaluate combines a start origin, a preset and a TrailEnvironment into
 * one decision with combined refusal flags, a primary refusal and a flashing-notice flag. The
 * second test changes its environment between calls, so each assertion depends on the fields set
 * just before it.
 */
using MelleVel.Core.Trails;
using Xunit;

namespace MelleVel.Tests;

public class TrailsTests
{
    /// <summary>
    /// A flashing preset, so both kids mode and the flashing notice come into play.
    /// </summary>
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
        // Four refusals apply, yet the policy refusal is the one reported as primary.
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

        var machine = new MemoryRegistry();
        machine.SetValue(ManagedPolicies.RegistryKey, RegValue.Sz(ManagedPolicies.TrailsAllowedValue, "off"));
        environment.Policies = ManagedPolicies.FromRegistry(machine);
        // The registry-loaded policy replaces the earlier one, and the animation opt-out still
        // holds, so the trails policy is the only refusal left.
        Assert.Equal(TrailRefusals.TrailsDisabledByPolicy, TrailPolicy.Evaluate(TrailStartOrigin.Host, Flashing(), environment).Refusals);
    }
}
