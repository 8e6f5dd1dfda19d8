using System;
using System.Globalization;
using System.IO;
using System.Security;

namespace MelleVel.Core.Trails
{
    /// <summary>
    /// The four managed-policy flags a work machine can stamp on us.
    /// A company PC enforces policy in the registry and we do what it says.
    /// </summary>
    public sealed class ManagedPolicies
    {
        /// <summary>The one key.</summary>
        public const string RegistryKey = @"SOFTWARE\Policies\DalvaVo\MelleVel";

        public const string TrailsAllowedValue = "TrailsAllowed";
        public const string LinkApplyValue = "LinkApply";
        public const string AutostartAllowedValue = "AutostartAllowed";
        public const string SiteLinksValue = "SiteLinks";

        /// <summary>Nothing set: no policy, nothing blocked, nothing forced.</summary>
        public static ManagedPolicies NotConfigured { get; } = new ManagedPolicies(
            PolicySetting.NotConfigured,
            PolicySetting.NotConfigured,
            PolicySetting.NotConfigured,
            PolicySetting.NotConfigured);

        public ManagedPolicies(
            PolicySetting trailsAllowed,
            PolicySetting linkApply,
            PolicySetting autostartAllowed,
            PolicySetting siteLinks)
        {
            TrailsAllowed = trailsAllowed;
            LinkApply = linkApply;
            AutostartAllowed = autostartAllowed;
            SiteLinks = siteLinks;
        }

        public PolicySetting TrailsAllowed { get; }
        public PolicySetting LinkApply { get; }
        public PolicySetting AutostartAllowed { get; }
        public PolicySetting SiteLinks { get; }

        /// <summary>
        /// Is turning a trail on permitted at all? Only an explicit "disabled"
        /// bans it — everything else defaults to allowed, so an ordinary home PC
        /// (where this key does not exist) is never refused.
        /// </summary>
        public bool AreTrailsAllowed => TrailsAllowed != PolicySetting.Disabled;

        /// <summary>Account-specific and free-URL applying are allowed.</summary>
        public bool AreApplyLinksAllowed => LinkApply != PolicySetting.Disabled;

        /// <summary>Bringing ourselves back after a sign-in is allowed.</summary>
        public bool IsAutostartAllowed => AutostartAllowed != PolicySetting.Disabled;

        /// <summary>
        /// Like the other flags, only an explicit Disabled blocks site links; both NotConfigured
        /// and Enabled allow them.
        /// </summary>
        public bool AreSiteLinksAllowed => SiteLinks != PolicySetting.Disabled;

        /// <summary>
        /// Read the policy key from the machine hive. No reader means "no
        /// policy"; a value that cannot be read counts as disabled.
        /// Machine-scope only: HKCU is user-writable and would let anyone lift
        /// a managed block.
        /// </summary>
        public static ManagedPolicies FromRegistry(IMachineRegistryReader machineRegistry)
        {
            if (machineRegistry is null)
            {
                return NotConfigured;
            }

            // Each value is read on its own, so one unreadable value disables only its own feature
            // and leaves the other three as the registry sets them.
            return new ManagedPolicies(
                Read(machineRegistry, TrailsAllowedValue),
                Read(machineRegistry, LinkApplyValue),
                Read(machineRegistry, AutostartAllowedValue),
                Read(machineRegistry, SiteLinksValue));
        }

        /// <summary>
        /// Turn one raw value into the setting it means.
        /// <list type="bullet">
        ///   <item>0 — explicitly turned off: the enforced state</item>
        ///   <item>non-zero — explicitly allowed</item>
        ///   <item>REG_BINARY or an unparseable string — a disabled state, so a
        ///         strict feature stays off rather than silently inheriting the
        ///         user's choice</item>
        ///   <item>no value — not configured</item>
        /// </list>
        /// </summary>
        public static PolicySetting Interpret(RegValue? value)
        {
            if (value is null)
            {
                return PolicySetting.NotConfigured;
            }

            switch (value.Kind)
            {
                case RegValueKind.DWord:
                case RegValueKind.QWord:
                    // A DWORD or QWORD kind with no number is treated as unreadable and counts as
                    // disabled, not as not configured.
                    if (!value.Number.HasValue)
                    {
                        return PolicySetting.Disabled;
                    }

                    // Any non-zero number, negative ones included, means enabled; only exactly 0
                    // disables.
                    return FromNumber(value.Number.Value);

                case RegValueKind.String:
                case RegValueKind.ExpandString:
                    // Strings are trimmed and parsed as invariant-culture integers, so " 0 "
                    // disables and "1" enables, while "yes", "off" or "" fail to parse and count
                    // as disabled.
                    long number;
                    if (!long.TryParse(
                            (value.Text ?? string.Empty).Trim(),
                            NumberStyles.Integer,
                            CultureInfo.InvariantCulture,
                            out number))
                    {
                        return PolicySetting.Disabled;
                    }

                    return FromNumber(number);

                // A value that exists in any unlisted kind never falls through to NotConfigured.
                default:
                    // REG_BINARY and anything else unrecognized: a shape we
                    // cannot read is not a policy we may inherit into.
                    return PolicySetting.Disabled;
            }
        }

        private static PolicySetting FromNumber(long number)
        {
            return number == 0 ? PolicySetting.Disabled : PolicySetting.Enabled;
        }

        private static PolicySetting Read(IMachineRegistryReader registry, string name)
        {
            try
            {
                // Only the four listed exception types are caught; any other exception from the
                // reader propagates out of FromRegistry.
                return Interpret(registry.ReadValue(RegistryKey, name));
            }
            catch (Exception ex) when (
                ex is NotSupportedException
                || ex is UnauthorizedAccessException
                || ex is SecurityException
                || ex is IOException)
            {
                // A policy value that exists but cannot be read keeps the
                // feature off rather than lifting a possible block.
                return PolicySetting.Disabled;
            }
        }
    }
}
