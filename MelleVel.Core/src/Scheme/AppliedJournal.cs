/*
 * Two immutable records describe an applied cursor scheme: AppliedRole holds one changed role with
 * the pair, art scale, apply id and file it received, and AppliedJournal holds the whole
 * application with its state, roles, active folder and journaled registry values. The constructors
 * copy every incoming list into a new array, so later changes to a caller's list do not reach the
 * journal, and they turn null optional text into empty strings. Completed builds a new journal in
 * the Applied state instead of changing this one, while Find and RoleValues look up the journaled
 * values by registry location.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Text.Json;
using MelleVel.Core.Api;
using MelleVel.Core.IO;

namespace MelleVel.Core.Scheme
{
    /// <summary>One role this journal changed, with its exact verified value.</summary>
    public sealed class AppliedRole
    {
        /// <summary>
        /// Null text becomes an empty string, so readers never see null in these fields; the
        /// numbers and the time are stored without any range check.
        /// </summary>
        public AppliedRole(CursorRole role, long pairId, string pairVersion, string pairName,
            double artScale, string applyId, string file, DateTimeOffset appliedAt)
        {
            Role = role;
            PairId = pairId;
            PairVersion = pairVersion ?? "";
            PairName = pairName ?? "";
            ArtScale = artScale;
            ApplyId = applyId ?? "";
            File = file ?? "";
            AppliedAt = appliedAt;
        }

        public CursorRole Role { get; }
        public long PairId { get; }
        public string PairVersion { get; }
        public string PairName { get; }
        public double ArtScale { get; }
        public string ApplyId { get; }
        public string File { get; }
        public DateTimeOffset AppliedAt { get; }
    }

    /// <summary>
    /// The persisted rollback journal: the current application, the roles it
    /// applied and the values it changed.
    /// </summary>
    public sealed class AppliedJournal
    {
        public AppliedJournal(JournalState state, string applyId, DateTimeOffset appliedAt,
            long pairId, string pairVersion, string pairName, IReadOnlyList<CursorRole> roles,
            double artScale, string activeFolder, bool schemesKeyExisted,
            IReadOnlyList<AppliedRole> appliedRoles, IReadOnlyList<JournaledValue> values)
        {
            State = state;
            // The apply id, active folder and all three lists are required and throw on null,
            // while a null pair version or name only becomes empty.
            ApplyId = applyId ?? throw new ArgumentNullException(nameof(applyId));
            AppliedAt = appliedAt;
            PairId = pairId;
            PairVersion = pairVersion ?? "";
            PairName = pairName ?? "";
            // ToArray always copies, so the journal keeps its own snapshot of the roles even if
            // the caller's list is changed afterwards.
            Roles = (roles ?? throw new ArgumentNullException(nameof(roles))).ToArray();
            ArtScale = artScale;
            ActiveFolder = activeFolder ?? throw new ArgumentNullException(nameof(activeFolder));
            SchemesKeyExisted = schemesKeyExisted;
            AppliedRoles = (appliedRoles ?? throw new ArgumentNullException(nameof(appliedRoles))).ToArray();
            Values = (values ?? throw new ArgumentNullException(nameof(values))).ToArray();
        }

        public JournalState State { get; }
        public string ApplyId { get; }
        public DateTimeOffset AppliedAt { get; }
        public long PairId { get; }
        public string PairVersion { get; }
        public string PairName { get; }
        public IReadOnlyList<CursorRole> Roles { get; }
        public double ArtScale { get; }
        public string ActiveFolder { get; }
        public bool SchemesKeyExisted { get; }
        public IReadOnlyList<AppliedRole> AppliedRoles { get; }
        public IReadOnlyList<JournaledValue> Values { get; }

        public JournaledValue Find(string subKey, string name)
        {
            // Returns the first value whose Targets accepts this subkey and name, or the default
            // when none does; if several match, the earliest in Values wins.
            return Values.FirstOrDefault(v => v.Targets(subKey, name));
        }

        /// <summary>Cursor-role values only.</summary>
        public IEnumerable<KeyValuePair<CursorRole, JournaledValue>> RoleValues()
        {
            foreach (JournaledValue value in Values)
            {
                // Yields only values under Control Panel\Cursors whose name maps to a cursor role;
                // a value under that key with an unrecognised name is skipped.
                if (CursorRegistryPaths.SameName(value.SubKey, "Control Panel\\Cursors") &&
                    CursorRegistryPaths.TryGetRole(value.Name, out CursorRole role))
                    yield return new KeyValuePair<CursorRole, JournaledValue>(role, value);
            }
        }

        /// <summary>The same journal marked applied, with superseded markings dropped.</summary>
        internal AppliedJournal Completed()
        {
            // Every field carries over except the state, which becomes Applied, and each value,
            // which is replaced by its WithoutSuperseded form; the journal this is called on stays
            // as it was.
            return new AppliedJournal(JournalState.Applied, ApplyId, AppliedAt, PairId, PairVersion, PairName,
                Roles, ArtScale, ActiveFolder, SchemesKeyExisted, AppliedRoles,
                Values.Select(v => v.WithoutSuperseded()).ToArray());
        }
    }
}
