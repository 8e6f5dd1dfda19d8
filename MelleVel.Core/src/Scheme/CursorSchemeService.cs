/*
 * Applies a cursor scheme built from a library pair to the user's registry cursor settings, puts
 * earlier values back, and reports what the registry shows now. An apply builds and decodes every
 * cursor in memory first. It then takes the cross-process lock, writes the files into a new
 * folder, checks them with the Windows loader, saves a journal of every value it will change with
 * its previous value, writes those values, asks Windows to reload, and prunes old folders.
 * Restore-previous replays that journal one value at a time and only touches values that still
 * hold what was written; restore-default and uninstall clean-up work from the Windows default
 * table instead. A reload-pending marker is set before any registry write and cleared after a
 * successful reload, so an unfinished reload carries over to the next action and to the status
 * report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using MelleVel.Core.Library;

namespace MelleVel.Core.Scheme
{
    /// <summary>
    /// The cursor scheme service: the whole, deliberately small, contract of
    /// the application - apply a library pair, put the previous scheme back,
    /// put the Windows default back, clean up on uninstall, report the
    /// current state.
    /// 
    /// The cursors are the user's property, so the rules are explicit:
    /// - back up before changing; capture the original once and never
    ///   overwrite it;
    /// - write back only values that still hold what this app wrote; later
    ///   changes by the user or another program are kept;
    /// - generated files are never deleted while the registry may still
    ///   refer to them, and the next apply removes older ones that nothing
    ///   refers to any more.
    ///
    /// Failures are reported in the result rather than thrown. The registry,
    /// the cursor reloader, the verifier, the builder, the machine registry,
    /// the clock and the environment expansion are injected.
    /// </summary>
    public sealed class CursorSchemeService
    {
        /// <summary>The frame sizes written into each generated cursor.</summary>
        public static readonly IReadOnlyList<int> FrameSizes =
            new[] { 32, 48, 64, 96, 128, 256 };

        /// <summary>The sizes at which each generated cursor is checked with
        /// the Windows loader.</summary>
        public static readonly IReadOnlyList<int> VerifySizes =
            new[] { 32, 48, 64, 96, 128, 256 };

        /// <summary>
        /// How long one process waits for the other MelleVel processes
        /// before an operation reports itself busy rather than starting.
        /// </summary>
        public static readonly TimeSpan MutationLockTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Returned when the only work left was a reload that an earlier action owed;
        /// RestorePreviousCore uses it both when no journal exists and when the journal held
        /// nothing to write back.
        /// </summary>
        private const string OwedReloadDone =
            "The cursor settings were already written back by an earlier action; Windows has now reloaded them.";

        /// <summary>
        /// Probe and RandomSuffix are optional and are checked before each use: without Probe the
        /// result has no effective-cursor info, and without RandomSuffix ApplyIds.RandomSuffix is
        /// used. ExpandEnvironment falls back to Environment.ExpandEnvironmentVariables in Expand.
        /// </summary>
        private readonly SchemeServiceDependencies _dependencies;

        /// <summary>Wires the service. The dependencies are required: the
        /// service never reaches out to defaults the caller did not choose.</summary>
        public CursorSchemeService(SchemeServiceDependencies dependencies)
        {
            // The nine collaborators are checked here, so a missing one fails at construction
            // rather than partway through a sequence of registry writes.
            _dependencies = dependencies ?? throw new ArgumentNullException(nameof(dependencies));
            if (_dependencies.Registry == null || _dependencies.Reloader == null || _dependencies.Verifier == null
                || _dependencies.Builder == null || _dependencies.Png == null || _dependencies.Paths == null
                || _dependencies.Clock == null || _dependencies.Library == null || _dependencies.MutationLock == null)
                throw new ArgumentException(
                    "Registry, Reloader, Verifier, Builder, Png, Paths, Clock, Library and MutationLock are required.",
                    nameof(dependencies));
        }

        /// <summary>Applies the roles of a library pair to the user's
        /// cursors.</summary>
        public ApplyResult Apply(ApplyRequest request)
        {
            // Only the null check runs here. Unlike the restore entry points, Apply does not wrap
            // its work in Exclusive; ApplyCore takes the lock itself after the image work is done.
            if (request == null) throw new ArgumentNullException(nameof(request));
            return ApplyCore(request);
        }

        /// <summary>Puts back the cursor values the last apply replaced,
        /// keeping values that were changed since.</summary>
        public RestoreResult RestorePrevious()
        {
            // Exclusive returns Busy without calling the core when the lock is not acquired within
            // MutationLockTimeout, so two processes never replay the journal at the same time.
            return Exclusive(RestorePreviousCore);
        }

        /// <summary>Sets every cursor role to the Windows default (the
        /// system's "Windows Aero" scheme, or a built-in table where the
        /// machine holds none) and removes what this app had added: the
        /// MelleVel scheme, the empty Schemes key it may have created,
        /// and the cursor size the apply changed. No cursor files are
        /// deleted.</summary>
        public RestoreResult RestoreWindowsDefault()
        {
            // Runs under the same lock as every other mutating operation.
            return Exclusive(RestoreWindowsDefaultCore);
        }

        /// <summary>Uninstall clean-up: afterwards nothing in the cursor
        /// settings may still point into this app's data folder. Roles go
        /// back to their previous value or to the Windows default, user-saved
        /// schemes keep their other slots, and the MelleVel scheme is
        /// removed.</summary>
        public RestoreResult UninstallCleanup()
        {
            // Runs under the same lock as every other mutating operation; it is meant to be
            // callable from the uninstaller while the app may still be running.
            return Exclusive(UninstallCleanupCore);
        }

        /// <summary>Reports the state of the applied cursors as the registry
        /// shows it now.</summary>
        public SchemeStatus GetStatus()
        {
            // Takes no lock, so it may observe another process's apply midway; a journal still
            // marked Pending is then reported as Interrupted.
            return GetStatusCore();
        }

        // --- apply ---------------------------------------------------------

        private ApplyResult ApplyCore(ApplyRequest request)
        {
            IReadOnlyList<CursorRole> roles;
            string problem;
            // On success the validator yields the ordered role list used by every later step. A
            // failure returns InvalidRequest before any file or registry access.
            if (!ApplyRequestValidator.TryValidate(request, out roles, out problem))
                return ApplyFailure(ApplyStatus.InvalidRequest, problem);

            SchemeStoragePaths storage;
            // Resolves the storage folders and the matcher that decides whether a registry text
            // points into this app's data folder. Nothing is created on disk at this step.
            if (!SchemeStoragePaths.TryCreate(_dependencies.Paths, _dependencies.ExpandEnvironment, out storage, out problem))
                return ApplyFailure(ApplyStatus.StorageError, problem);

            // The same options object goes to the builder and later to the self-check, so the
            // frame sizes that are verified are the ones that were written.
            var options = new CursorBuildOptions
            {
                FrameSizes = FrameSizes.ToArray(),
                ArtScale = request.ArtScale
            };
            Dictionary<CursorRole, byte[]> cursors;
            Dictionary<CursorRole, GridHotspot> hotspots;
            // Produces the cursor bytes and the resolved hotspot for each role, in memory. The
            // hotspots are kept because SelfCheck passes them to the loader check for each file.
            if (!TryBuildCursors(request.Entry, roles, options, request.Edits, out cursors, out hotspots, out problem))
                return ApplyFailure(ApplyStatus.SourceError, problem);

            // The lock is taken only after the request is checked and every cursor is built and
            // decoded, so slow image work never holds up the other MelleVel processes. A
            // failure up to here has touched nothing.
            var mutation = EnterMutation(out problem);
            // A null means the lock timed out or could not be opened; EnterMutation has already
            // put the reason into problem.
            if (mutation == null)
                return ApplyFailure(ApplyStatus.Busy, problem);
            // Disposing releases the lock on every way out of ApplyLocked, including an exception
            // that ApplyLocked does not catch.
            using (mutation)
            {
                return ApplyLocked(request, roles, storage, options, cursors, hotspots);
            }
        }

        private ApplyResult ApplyLocked(ApplyRequest request, IReadOnlyList<CursorRole> roles,
            SchemeStoragePaths storage, CursorBuildOptions options,
            Dictionary<CursorRole, byte[]> cursors, IReadOnlyDictionary<CursorRole, GridHotspot> hotspots)
        {
            // Read once and shared by the apply id and the journal plan, so both carry the same
            // instant.
            var now = _dependencies.Clock.UtcNow;
            string applyId;
            try
            {
                // The id names the new folder. It is built from this time and a suffix, taken from
                // the injected RandomSuffix when present and from ApplyIds.RandomSuffix otherwise.
                applyId = NewApplyId(now);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                // Caught so the method keeps its contract of reporting rather than throwing; at
                // this point nothing has been written.
                return ApplyFailure(ApplyStatus.StorageError, "No valid apply id could be created: " + ex.Message);
            }

            Dictionary<CursorRole, string> files;
            string problem;
            // On failure no final folder has appeared, so this return has nothing to clean up.
            if (!TryWriteApplyFolder(storage, applyId, cursors, out files, out problem))
                return ApplyFailure(ApplyStatus.StorageError, problem);
            // Computed again from the id because TryWriteApplyFolder returns only the file path
            // for each role, not the folder.
            string folder = storage.FolderFor(applyId);

            var result = new ApplyResult { ApplyId = applyId, Files = files };
            // Each written file is checked at every VerifySizes entry. The reports stay on the
            // result even when they all pass.
            var checks = SelfCheck(hotspots, files, options);
            result.Checks = checks;
            var failedCheck = checks.FirstOrDefault(c => !c.Passed);
            // The first failing report stops the apply before the registry is touched. The folder
            // is deleted because nothing will refer to it, and Finish empties Files so the result
            // does not list deleted paths.
            if (failedCheck != null)
            {
                DeleteFolderQuietly(folder);
                return Finish(result, ApplyStatus.VerificationFailed,
                    "The generated cursor did not pass the Windows loader check ("
                    + CursorFileSelfCheck.Describe(failedCheck) + "). Nothing was changed.", true);
            }

            ApplyPlan plan;
            AppliedJournalStore store;
            ApplyStatus status;
            // Reads the current state, saves the original snapshot, plans the writes and saves the
            // journal. All of this must succeed before the first registry write, because the
            // journal is what restore-previous replays.
            if (!TryPrepareJournal(request, roles, storage, applyId, now, folder, files,
                    out plan, out store, out status, out problem))
            {
                // Without a saved journal, nothing will refer to the new folder, so it is removed.
                DeleteFolderQuietly(folder);
                return Finish(result, status, problem, true);
            }

            // Captured before the writer exists, because the writer sets the marker on its first
            // write. Only this value tells whether a reload was already owed before this apply.
            bool owedBefore = ReloadMarker.IsPending;
            // The writer's callback records the pending reload before a write, so a crash right
            // after a write still leaves the marker for GetStatus and the next action.
            var writer = NewWriter("apply");
            // Names the step in progress, for the failure message.
            string stage = "";
            try
            {
                // Values are written in plan order. A failure partway leaves the earlier values
                // written, and the journal saved above covers them.
                foreach (var value in plan.Writes)
                {
                    stage = "writing " + Describe(value.SubKey, value.Name);
                    writer.Set(value.SubKey, value.Written);
                }
                stage = "asking Windows to reload the cursors";
                // The marker is cleared only after the reload returns, so a reload that throws
                // leaves the marker set.
                _dependencies.Reloader.ReloadSystemCursors();
                ReloadMarker.Clear();
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                // If nothing was changed and no earlier reload was owed, the marker set by the
                // failed write attempt is dropped; otherwise it stays so a reload is retried
                // later.
                DropUnusedReloadRecord(writer, owedBefore);
                // Files are not cleared and the folder is kept, because values already written may
                // point into it and the saved journal can undo them.
                return Finish(result, ApplyStatus.RegistryError,
                    "Failed while " + stage + ": " + ex.Message + ". " + writer.Changes
                    + " registry value(s) had been changed; the change journal is kept, so 'Return my previous scheme' puts the previous cursors back.",
                    false);
            }

            // problem still holds TryPrepareJournal's note here, such as a corrupt journal that
            // was replaced, or is empty.
            string notes = problem.Length > 0 ? " " + problem : "";
            try
            {
                // A journal that is never marked complete is reported by GetStatus as Interrupted.
                // A failure here therefore only adds a note, because the cursors are already
                // applied.
                store.Save(plan.Journal.Completed());
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex))
            {
                notes += " The change journal could not be marked complete (" + ex.Message
                    + "); the app will offer to restore on next start.";
            }

            // Probing and pruning run only after success, and each swallows its own errors, so
            // neither can turn an applied scheme into a failure.
            result.Effective = ProbeQuietly(roles);
            result.PrunedFolders = PruneQuietly(storage, applyId, plan.Journal);
            // For example, an empty pair name with PairId 7 gives "pair 7" in the message.
            string pairName = plan.Journal.PairName.Length > 0
                ? plan.Journal.PairName
                : "pair " + plan.Journal.PairId;
            return Finish(result, ApplyStatus.Applied,
                "Applied " + pairName + " (" + string.Join(", ", roles.Select(role => CursorRoles.ApiKey(role)))
                + ")." + notes, false);
        }

        private bool TryPrepareJournal(ApplyRequest request, IReadOnlyList<CursorRole> roles,
            SchemeStoragePaths storage, string applyId, DateTimeOffset now, string folder,
            IReadOnlyDictionary<CursorRole, string> files,
            [NotNullWhen(true)] out ApplyPlan plan, [NotNullWhen(true)] out AppliedJournalStore store,
            out ApplyStatus status, out string problem)
        {
            // plan and status start at their failure values; store is set on every path below,
            // either by LoadJournal or in the read-failure branch.
            plan = null;
            status = ApplyStatus.StorageError;

            CursorKeyState state;
            try
            {
                // The state is read before anything is saved, because the planner takes the
                // previous values it journals from it.
                state = CursorKeyState.Read(_dependencies.Registry);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                store = null;
                status = ApplyStatus.RegistryError;
                problem = "The current cursor settings could not be read (" + ex.Message + "). Nothing was changed.";
                return false;
            }

            AppliedJournal journal;
            string journalProblem;
            // A missing or corrupt journal still yields a store. Only an unusable state folder
            // leaves store null, and that stops the apply.
            var loaded = LoadJournal(out store, out journal, out journalProblem);
            if (store == null)
            {
                problem = journalProblem + " Nothing was changed.";
                return false;
            }

            // Runs before the new journal is saved, so the first apply captures the settings as
            // they were before this app changed anything.
            if (!TryWriteOriginalSnapshot(state, storage.Matcher, out problem))
                return false;

            // The Windows default is read only when the planner needs it.
            WindowsDefaultScheme defaults = null;
            // The earlier journal is passed only when it loaded cleanly. The default lookup reads
            // the machine registry on first use and caches it, so the read is skipped when no role
            // needs a default.
            var planner = new JournalPlanner(state,
                loaded == JournalLoadStatus.Ok ? journal : null,
                storage.Matcher,
                role => (defaults ?? (defaults = WindowsDefaultScheme.Read(_dependencies.MachineRegistry))).ValueFor(role));

            string recordProblem;
            try
            {
                // CursorBaseSize goes to the planner, which decides from it whether the size is
                // written and journaled.
                plan = planner.Plan(request.Entry, roles, request.ArtScale, applyId, now, folder, files,
                    request.CursorBaseSize);
                AppliedJournal roundTrip;
                // The journal is serialized and parsed back without being saved. A journal that
                // could not be loaded later is refused now, because an unreadable journal makes
                // restore-previous refuse to run. Only the reported problem is used; the parsed
                // copy is discarded.
                AppliedJournalSerializer.TryRead(AppliedJournalSerializer.Write(plan.Journal),
                    out roundTrip, out recordProblem);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                recordProblem = ex.Message;
            }
            // plan is still null when Plan threw. Either way the apply stops before the journal is
            // saved and before any registry write.
            if (plan == null || recordProblem.Length > 0)
            {
                plan = null;
                problem = "The current cursor settings cannot be recorded safely (" + recordProblem
                    + "). Nothing was changed.";
                return false;
            }

            try
            {
                // Saved before any registry write; ApplyLocked replaces it with the Completed()
                // copy only after the writes and the reload succeed.
                store.Save(plan.Journal);
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex))
            {
                problem = "The change journal could not be saved (" + ex.Message + "). Nothing was changed.";
                return false;
            }

            // On success, a corrupt journal that was replaced is reported as a note, which
            // ApplyLocked adds to its message.
            problem = loaded == JournalLoadStatus.Corrupt
                ? "The previous change journal was unreadable (" + journalProblem + ") and has been replaced."
                : "";
            return true;
        }

        // The original settings are captured once, and never while a role
        // already points into this app's data folder.
        private bool TryWriteOriginalSnapshot(CursorKeyState state, DataRootMatcher matcher, out string problem)
        {
            problem = "";
            // If any role already points into the data folder, the registry shows this app's
            // cursors, and capturing now would record them as the original. The step is skipped
            // and counts as success.
            if (CursorRoles.SchemeOrder.Any(role => matcher.IsInside(state.RoleText(role))))
                return true;
            try
            {
                var snapshots = new OriginalSchemeSnapshotStore(_dependencies.Paths);
                // The Exists check followed by WriteOnce keeps the first snapshot; later applies
                // never overwrite it.
                if (!snapshots.Exists)
                    snapshots.WriteOnce(OriginalSchemeSnapshot.Capture(_dependencies.Registry, _dependencies.Clock));
                return true;
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                problem = "The original cursor settings could not be saved (" + ex.Message + "). Nothing was changed.";
                return false;
            }
        }

        private IReadOnlyList<EffectiveCursorInfo> ProbeQuietly(IEnumerable<CursorRole> roles)
        {
            var effective = new List<EffectiveCursorInfo>();
            // With no probe, the result carries an empty list.
            if (_dependencies.Probe == null) return effective;
            foreach (var role in roles)
            {
                try
                {
                    var info = _dependencies.Probe.Probe(role);
                    // A role whose probe throws or returns null is left out, so the list can be
                    // shorter than roles.
                    if (info != null) effective.Add(info);
                }
                catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
                {
                }
            }
            return effective;
        }

        private IReadOnlyList<string> PruneQuietly(SchemeStoragePaths storage, string applyId, AppliedJournal journal)
        {
            CursorKeyState state;
            try
            {
                // Read again after the writes, so the references include everything this apply has
                // just set. If the read fails, nothing is pruned.
                state = CursorKeyState.Read(_dependencies.Registry);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                return Array.Empty<string>();
            }
            // A folder counts as referenced if the current registry names it, if this journal
            // applied a file in it, or if any comma-separated part of a previous value the journal
            // can restore points into it. Old folders that restore-previous would need are
            // therefore kept.
            var referenced = state.ReferencedTexts()
                .Concat(journal.AppliedRoles.Select(r => r.File))
                .Concat(journal.Values.SelectMany(v => SchemeString.Parts(RegValues.TextOf(v.Previous))));
            return ActiveFolderPruner.Prune(storage, applyId, referenced);
        }

        private static ApplyResult ApplyFailure(ApplyStatus status, string message)
        {
            // Used only before any file exists, so the result has no id, files or checks.
            return new ApplyResult { Status = status, Message = message };
        }

        private static ApplyResult Finish(ApplyResult result, ApplyStatus status, string message,
            bool clearFiles = false)
        {
            result.Status = status;
            result.Message = message;
            if (clearFiles)
                result.Files = new Dictionary<CursorRole, string>();
            return result;
        }

        private bool TryBuildCursors(LibraryEntry entry, IReadOnlyList<CursorRole> roles,
            CursorBuildOptions options, IReadOnlyDictionary<CursorRole, CursorEdit> edits,
            out Dictionary<CursorRole, byte[]> cursors, out Dictionary<CursorRole, GridHotspot> hotspots,
            out string problem)
        {
            // Both dictionaries are filled role by role. On failure they hold only the roles done
            // so far, and the caller discards them.
            cursors = new Dictionary<CursorRole, byte[]>();
            hotspots = new Dictionary<CursorRole, GridHotspot>();
            foreach (var role in roles)
            {
                // The library record supplies the expected size and the default hotspot for the
                // role.
                var cursor = entry.Cursors[role];
                string what = "The '" + CursorRoles.ApiKey(role) + "' image of pair " + entry.Id;

                RgbaImage image;
                try
                {
                    byte[] png;
                    // A false return is reported as an image that is missing or no longer matches
                    // its recorded hash.
                    if (!_dependencies.Library.TryReadImage(entry, role, out png))
                    {
                        problem = what + " is missing from the library or no longer matches its SHA-256; download the pair again.";
                        return false;
                    }
                    // Decoding is bounded by MaxImageDimension.
                    image = _dependencies.Png.Decode(png, Api.ApiLimits.MaxImageDimension);
                }
                catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
                {
                    problem = what + " is not a valid PNG: " + ex.Message;
                    return false;
                }

                // Only square images at least MinImageDimension wide are accepted; for example, a
                // 256x255 image fails here before the size comparison.
                if (image == null || image.Width != image.Height || image.Width < Api.ApiLimits.MinImageDimension)
                {
                    problem = what + " must be a square PNG of at least " + Api.ApiLimits.MinImageDimension + " px.";
                    return false;
                }
                // The decoded size must equal the size the library recorded; for example, a
                // 512x512 file recorded as 256x256 is refused.
                if (image.Width != cursor.Width || image.Height != cursor.Height)
                {
                    problem = what + " is " + image.Width + "x" + image.Height
                        + " px but the library records " + cursor.Width + "x" + cursor.Height + ".";
                    return false;
                }

                byte[] built;
                try
                {
                    CursorEdit edit;
                    // An edit passed in the request wins. Otherwise the edit saved for this pair
                    // and role is loaded; when that is null, the image and the library hotspot are
                    // used unchanged.
                    if (edits == null || !edits.TryGetValue(role, out edit))
                        edit = new CursorEditStore(_dependencies.Paths).Load(entry, role);
                    var hotspot = edit?.ResolveHotspot(cursor.Hotspot) ?? cursor.Hotspot;
                    built = _dependencies.Builder.BuildCur(edit?.Render(image) ?? image, hotspot, options);
                    // The hotspot is stored only after the build returns, so the self-check
                    // receives the hotspot that was actually built in.
                    hotspots[role] = hotspot;
                }
                catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
                {
                    problem = what + " could not be converted to a cursor: " + ex.Message;
                    return false;
                }
                // An empty result counts as a failure even when the builder did not throw.
                if (built == null || built.Length == 0)
                {
                    problem = what + " could not be converted to a cursor: the builder produced no data.";
                    return false;
                }
                cursors[role] = built;
            }
            problem = "";
            return true;
        }

        // The files are written to a staging folder that is moved into place
        // as a whole, so a half-written apply folder never appears.
        private static bool TryWriteApplyFolder(SchemeStoragePaths storage, string applyId,
            IReadOnlyDictionary<CursorRole, byte[]> cursors,
            out Dictionary<CursorRole, string> files, out string problem)
        {
            // files stays empty unless the move succeeds.
            files = new Dictionary<CursorRole, string>();
            string staging = storage.StagingFolderFor(applyId);
            string folder = storage.FolderFor(applyId);
            try
            {
                // A folder, or a file with that name, for this id is never overwritten.
                if (Directory.Exists(folder) || File.Exists(folder))
                {
                    problem = "The folder for this apply already exists: " + folder;
                    return false;
                }
                Directory.CreateDirectory(storage.ActiveDir);
                // A staging folder left by an earlier failed attempt with the same id is removed
                // first.
                if (Directory.Exists(staging))
                    Directory.Delete(staging, true);
                Directory.CreateDirectory(staging);
                foreach (var cursor in cursors)
                {
                    // CreateNew fails if the file already exists, and Flush(true) asks the OS to
                    // write the data to disk before the folder is moved into place.
                    using (var stream = new FileStream(
                        Path.Combine(staging, SchemeStoragePaths.FileName(cursor.Key)),
                        FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(cursor.Value, 0, cursor.Value.Length);
                        stream.Flush(true);
                    }
                }
                // The move makes every file appear under the final folder name at the same moment.
                Directory.Move(staging, folder);
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex) || ex is ArgumentException)
            {
                // Only the staging folder is removed; the final folder was either never created or
                // is the one that already existed.
                DeleteFolderQuietly(staging);
                problem = "The cursor files could not be written to " + storage.ActiveDir + ": " + ex.Message;
                return false;
            }
            // The paths are built after the move, so they point at the final folder rather than at
            // staging.
            foreach (var role in cursors.Keys)
                files[role] = Path.Combine(folder, SchemeStoragePaths.FileName(role));
            problem = "";
            return true;
        }

        private List<FileCheckReport> SelfCheck(IReadOnlyDictionary<CursorRole, GridHotspot> hotspots,
            IReadOnlyDictionary<CursorRole, string> files, CursorBuildOptions options)
        {
            var reports = new List<FileCheckReport>();
            // Ordered by role, so the first failing report, which ApplyLocked shows, is the same
            // on every run.
            foreach (var file in files.OrderBy(f => f.Key))
                reports.AddRange(CursorFileSelfCheck.Run(_dependencies.Verifier, file.Key, file.Value,
                    hotspots[file.Key], options, VerifySizes));
            return reports;
        }

        private string NewApplyId(DateTimeOffset now)
        {
            // The suffix source can be injected so that ids can be predicted.
            string suffix = _dependencies.RandomSuffix != null ? _dependencies.RandomSuffix() : ApplyIds.RandomSuffix();
            return ApplyIds.Create(now, suffix);
        }

        // --- uninstall clean-up -------------------------------------------

        private RestoreResult UninstallCleanupCore()
        {
            DataRootMatcher matcher;
            string storageProblem;
            // Only the matcher is needed here; the clean-up creates no folders.
            if (!SchemeStoragePaths.TryCreateMatcher(_dependencies.Paths, _dependencies.ExpandEnvironment, out matcher, out storageProblem))
                return RestoreFailure(storageProblem + " Nothing was changed.", Array.Empty<RestoredValue>(), null);

            // Captured before any write, for the same reason as in the apply.
            bool owedBefore = ReloadMarker.IsPending;
            AppliedJournalStore store;
            AppliedJournal loadedJournal;
            string problem;
            var loaded = LoadJournal(out store, out loadedJournal, out problem);
            // A corrupt journal counts as absent when values are chosen, but its problem is
            // carried in every result this method returns.
            var journal = loaded == JournalLoadStatus.Ok ? loadedJournal : null;
            string recordProblem = loaded == JournalLoadStatus.Corrupt ? problem : null;

            CursorKeyState state;
            try
            {
                state = CursorKeyState.Read(_dependencies.Registry);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                // Fails before any write, so the journal and the marker are left as they were.
                return RestoreFailure("The cursor settings could not be read (" + ex.Message + "). Nothing was changed.",
                    Array.Empty<RestoredValue>(), recordProblem);
            }

            var writer = NewWriter("uninstall-cleanup");
            var values = new List<RestoredValue>();
            string stage = "";
            // The Windows default is read only when a value needs it.
            WindowsDefaultScheme defaults = null;
            // Cached on first call, so the machine registry is read only if some role or scheme
            // slot needs a default.
            Func<WindowsDefaultScheme> lazyDefaults =
                () => defaults ?? (defaults = WindowsDefaultScheme.Read(_dependencies.MachineRegistry));
            try
            {
                foreach (var role in CursorRoles.SchemeOrder)
                {
                    // Only roles whose current text points into the data folder are changed; every
                    // other role keeps whatever the user has.
                    if (!matcher.IsInside(state.RoleText(role))) continue;
                    stage = "resetting " + CursorRoles.RegistryValueName(role);
                    values.Add(DetachRole(writer, role, journal, matcher, lazyDefaults));
                }
                // User schemes are handled in case-insensitive name order, from a sorted copy of
                // the values read earlier.
                foreach (var scheme in state.SchemeValues
                    .OrderBy(v => v.Name ?? "", StringComparer.OrdinalIgnoreCase).ToList())
                {
                    // This app's own scheme is deleted whole below instead of being rewritten slot
                    // by slot.
                    if (CursorRegistryPaths.SameName(scheme.Name, "MelleVel")) continue;
                    stage = "rewriting the user scheme '" + scheme.Name + "'";
                    var detached = DetachUserScheme(writer, scheme, journal, matcher, lazyDefaults);
                    if (detached != null) values.Add(detached);
                }
                bool hadOurScheme = state.OurSchemeEntry != null;
                if (hadOurScheme)
                {
                    stage = "removing the MelleVel scheme";
                    writer.Delete("Control Panel\\Cursors\\Schemes", "MelleVel");
                    values.Add(Handled("Control Panel\\Cursors\\Schemes", "MelleVel", "deleted"));
                }
                // When the active scheme name is this app's, the name and Scheme Source are reset
                // together; otherwise only a Scheme Source this app wrote is corrected.
                if (JournalPlanner.IsOurSchemeName(state.Get("Control Panel\\Cursors", "")))
                {
                    stage = "resetting the active scheme name";
                    DetachSchemeName(writer, state, journal, values);
                }
                else
                {
                    stage = "resetting Scheme Source";
                    DetachSchemeSource(writer, state, journal, values);
                }
                stage = "restoring the previous cursor size";
                // Throws on failure, so a size that could not be put back fails the whole clean-up
                // and keeps the journal.
                RestoreCursorSize(writer, journal, values);
                // With a journal, the Schemes key is removed only if the journal records that it
                // did not exist before. Without one, it is removed only if this app's scheme was
                // there. In both cases the key must now be empty.
                bool removeSchemesKey = journal != null ? !journal.SchemesKeyExisted : hadOurScheme;
                stage = "removing the empty Schemes key";
                if (removeSchemesKey && writer.DeleteSchemesKeyIfEmpty())
                    values.Add(Handled("Control Panel\\Cursors\\Schemes", "", "deleted",
                        "removed the empty Schemes key this app had created"));
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                // Values already written are reloaded so Windows matches the registry. The
                // reload's own failure text is dropped, because the clean-up failure is what gets
                // reported.
                if (writer.Changes > 0)
                    Reload("partially cleaned up");
                DropUnusedReloadRecord(writer, owedBefore);
                return RestoreFailure("Clean-up failed while " + stage + ": " + ex.Message
                    + ". The change journal is kept; run the clean-up again.", values, recordProblem);
            }

            // A reload runs when this run changed something or when an earlier run's reload is
            // still owed.
            if (writer.Changes > 0 || owedBefore)
            {
                string reloadFailure = Reload(writer.Changes > 0
                    ? "references to the app's files were removed"
                    : "by an earlier clean-up run");
                if (reloadFailure != null)
                    return RestoreFailure(reloadFailure, values, recordProblem);
            }
            if (writer.Changes > 0)
            {
                // The registry is read back; any reference still pointing into the data folder
                // fails the clean-up, and the journal is kept.
                string remaining = RemainingReferences(matcher);
                if (remaining != null)
                    return RestoreFailure(remaining, values, recordProblem);
            }

            // The journal is deleted only after every step above has succeeded. A failed delete is
            // added to the message but does not fail the clean-up.
            string deleted = store == null || store.Delete() ? "" : " (the change journal file could not be deleted)";
            string message = writer.Changes > 0
                ? "Removed every registry reference to the app's cursor files."
                : owedBefore
                    ? "No registry value refers to the app's cursor files; Windows has now reloaded the cursors an earlier run had written back."
                    : "No registry value refers to the app's cursor files.";
            return new RestoreResult
            {
                Status = writer.Changes > 0 || owedBefore ? RestoreStatus.Restored : RestoreStatus.NothingToRestore,
                Message = message + deleted,
                Values = values,
                JournalProblem = recordProblem
            };
        }

        private static RestoredValue DetachRole(GuardedRegistryWriter writer, CursorRole role,
            AppliedJournal journal, DataRootMatcher matcher, Func<WindowsDefaultScheme> defaults)
        {
            string name = CursorRoles.RegistryValueName(role);
            var journaled = journal?.Find("Control Panel\\Cursors", name);
            // A journaled previous of null means the value did not exist before this app wrote it,
            // so it is deleted.
            if (journaled != null && journaled.Previous == null)
            {
                writer.Delete("Control Panel\\Cursors", name);
                return Handled("Control Panel\\Cursors", name, "deleted", "did not exist before this app");
            }
            // A journaled previous value is restored only if it does not itself point into the
            // data folder. Otherwise, or with no journal entry, the role falls through to the
            // Windows default.
            if (journaled != null && !matcher.IsInside(RegValues.TextOf(journaled.Previous)))
            {
                writer.Set("Control Panel\\Cursors", journaled.Previous);
                return Handled("Control Panel\\Cursors", name, "restored");
            }
            writer.Set("Control Panel\\Cursors", defaults().ValueFor(role));
            return Handled("Control Panel\\Cursors", name, "reset-to-default");
        }

        // A user-saved scheme is kept; only its slots that point into the
        // app's data folder are replaced, by the previous cursor where one is
        // usable and by the Windows default otherwise.
        private RestoredValue DetachUserScheme(GuardedRegistryWriter writer, RegValue scheme,
            AppliedJournal journal, DataRootMatcher matcher, Func<WindowsDefaultScheme> defaults)
        {
            string text = RegValues.TextOf(scheme);
            // When the scheme value gives no text, there is nothing to rewrite and the scheme is
            // not reported.
            if (text == null) return null;

            // Slots are positional: slot i belongs to SchemeOrder[i]. A part beyond SchemeOrder
            // that points into the data folder has no role, so it is emptied; for example, the
            // third part of a scheme that is two parts longer than SchemeOrder becomes "part 3
            // (emptied)" only if that part is inside the folder.
            string[] parts = text.Split(',');
            var replaced = new List<string>();
            bool usedDefault = false;
            for (int i = 0; i < parts.Length; i++)
            {
                if (!matcher.IsInside(parts[i])) continue;
                if (i >= CursorRoles.SchemeOrder.Count)
                {
                    parts[i] = "";
                    replaced.Add("part " + (i + 1) + " (emptied)");
                    continue;
                }
                var role = CursorRoles.SchemeOrder[i];
                string name = CursorRoles.RegistryValueName(role);
                // The previous value journaled for this role is used when it is usable. Otherwise
                // the Windows default is used, and if that is not usable either, the slot is left
                // empty.
                string slot = UsableSchemeSlot(
                    RegValues.TextOf(journal?.Find("Control Panel\\Cursors", name)?.Previous), scheme.Kind, matcher);
                if (slot != null)
                {
                    replaced.Add(name + " (previous cursor)");
                }
                else
                {
                    slot = UsableSchemeSlot(RegValues.TextOf(defaults().ValueFor(role)), scheme.Kind, matcher) ?? "";
                    usedDefault = true;
                    replaced.Add(name + " (Windows default)");
                }
                parts[i] = slot;
            }
            // A scheme with no slot inside the data folder is not rewritten.
            if (replaced.Count == 0) return null;

            string schemeName = scheme.Name ?? "";
            // The scheme keeps its name and value kind; only the slot texts change.
            writer.RewriteUserScheme(new RegValue
            {
                Name = schemeName,
                Kind = scheme.Kind,
                Text = string.Join(",", parts)
            });
            // Reported as reset-to-default if any slot fell back to the default, and as restored
            // only when every replaced slot took a previous cursor.
            return Handled("Control Panel\\Cursors\\Schemes", schemeName,
                usedDefault ? "reset-to-default" : "restored",
                "user-saved scheme kept; slots that pointed into the app's data folder were replaced: "
                + string.Join(", ", replaced));
        }

        private string UsableSchemeSlot(string text, RegValueKind kind, DataRootMatcher matcher)
        {
            if (text == null) return null;
            // Returns text fit for one slot of a comma-separated scheme string, or null when it is
            // not.
            string slot = text.Trim();
            // A REG_SZ value is not expanded by Windows, so a text containing % is expanded before
            // it goes into a plain-string scheme; expandable schemes keep the variables.
            if (kind == RegValueKind.String && slot.IndexOf('%') >= 0)
                slot = Expand(slot) ?? slot;
            // A comma would split the text into two slots; text longer than MaxForeignSlotLength,
            // or text pointing into the data folder, is refused as well.
            if (slot.IndexOf(',') >= 0 || slot.Length > JournalPlanner.MaxForeignSlotLength || matcher.IsInside(slot))
                return null;
            return slot;
        }

        private static void DetachSchemeName(GuardedRegistryWriter writer, CursorKeyState state,
            AppliedJournal journal, List<RestoredValue> values)
        {
            var journaled = journal?.Find("Control Panel\\Cursors", "");
            // The journaled previous name is used unless it is missing or is itself this app's
            // scheme name; in those cases "Windows Default" is used.
            bool usePrevious = journaled != null && !JournalPlanner.IsOurSchemeName(journaled.Previous);
            RegValue schemeName = usePrevious ? journaled.Previous : RegValue.Sz("", "Windows Default");
            // Scheme Source is derived from the chosen name and written first, so the two values
            // agree; for example, "Windows Default" with no user scheme of that name gives the
            // system source.
            long source = SchemeSourceFor(RegValues.TextOf(schemeName), state);
            writer.Set("Control Panel\\Cursors", RegValue.DWord("Scheme Source", source));
            values.Add(Handled("Control Panel\\Cursors", "Scheme Source", "restored",
                "set to " + source + " to match the active scheme name"));
            // A null previous name, which is journaled as absent, leads to the name being deleted
            // instead of written.
            if (schemeName == null) writer.Delete("Control Panel\\Cursors", "");
            else writer.Set("Control Panel\\Cursors", schemeName);
            values.Add(Handled("Control Panel\\Cursors", "",
                !usePrevious ? "reset-to-default" : schemeName == null ? "deleted" : "restored"));
        }

        private static void DetachSchemeSource(GuardedRegistryWriter writer, CursorKeyState state,
            AppliedJournal journal, List<RestoredValue> values)
        {
            var current = state.Get("Control Panel\\Cursors", "Scheme Source");
            var journaled = journal?.Find("Control Panel\\Cursors", "Scheme Source");
            // Acts only when the journal shows that this app wrote the current Scheme Source; a
            // value the user changed since is left alone.
            if (current == null || journaled == null || !journaled.IsOurs(current)) return;

            long source = SchemeSourceFor(state.ActiveSchemeName, state);
            // No write happens when the value is already a DWORD equal to the derived source.
            if (current.Kind == RegValueKind.DWord && current.Number == source) return;
            writer.Set("Control Panel\\Cursors", RegValue.DWord("Scheme Source", source));
            values.Add(Handled("Control Panel\\Cursors", "Scheme Source", "restored",
                "set to " + source + " to match the active scheme name"));
        }

        // 0: no named scheme, 1: a user scheme, 2: a system scheme.
        private static long SchemeSourceFor(string schemeName, CursorKeyState state)
        {
            // An empty or null name gives the no-scheme source; HasOtherUserScheme then decides
            // between user and system.
            if (string.IsNullOrEmpty(schemeName)) return CursorRegistryPaths.SchemeSourceNone;
            return state.HasOtherUserScheme(schemeName) ? CursorRegistryPaths.SchemeSourceUser : CursorRegistryPaths.SchemeSourceSystem;
        }

        private string RemainingReferences(DataRootMatcher matcher)
        {
            CursorKeyState state;
            try
            {
                state = CursorKeyState.Read(_dependencies.Registry);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                return "The cursor settings could not be read back to confirm the clean-up (" + ex.Message
                    + "). The change journal is kept; run the clean-up again.";
            }
            // Duplicates are compared case-insensitively, the way Windows compares paths; the
            // message shows the count and at most three of them.
            var leftovers = state.ReferencedTexts()
                .Where(t => matcher.IsInside(t))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (leftovers.Count == 0) return null;
            return leftovers.Count + " registry reference(s) into the app's data folder are still there ("
                + string.Join("; ", leftovers.Take(3)) + "). The change journal is kept; run the clean-up again.";
        }

        // --- restore -------------------------------------------------------

        private RestoreResult RestoreWindowsDefaultCore()
        {
            // The Windows Aero scheme, read once: every role resets to it.
            var defaults = WindowsDefaultScheme.Read(_dependencies.MachineRegistry);

            // The journal is consulted only for SchemesKeyExisted and the previous cursor size; a
            // corrupt one is reported but does not stop the reset.
            AppliedJournalStore store;
            AppliedJournal journal;
            string problem;
            var loaded = LoadJournal(out store, out journal, out problem);
            string recordProblem = loaded == JournalLoadStatus.Corrupt ? problem : null;

            bool owedBefore = ReloadMarker.IsPending;
            var writer = NewWriter("restore-default");
            var values = new List<RestoredValue>();
            string stage = "";
            bool reloadAttempted = false;
            try
            {
                // Every role is overwritten whatever it holds now, unlike the clean-up, which only
                // touches roles that point into the data folder.
                foreach (var role in CursorRoles.SchemeOrder)
                {
                    var value = defaults.ValueFor(role);
                    stage = "writing " + value.Name;
                    writer.Set("Control Panel\\Cursors", value);
                    values.Add(Handled("Control Panel\\Cursors", value.Name, "reset-to-default"));
                }
                stage = "writing (Default)";
                writer.Set("Control Panel\\Cursors", RegValue.Sz("", "Windows Default"));
                values.Add(Handled("Control Panel\\Cursors", "", "reset-to-default"));
                stage = "writing Scheme Source";
                writer.Set("Control Panel\\Cursors", RegValue.DWord("Scheme Source", CursorRegistryPaths.SchemeSourceSystem));
                values.Add(Handled("Control Panel\\Cursors", "Scheme Source", "reset-to-default"));
                stage = "removing the MelleVel scheme";
                // Checked directly in the registry, because this method reads no state snapshot.
                if (_dependencies.Registry.ReadValue("Control Panel\\Cursors\\Schemes", "MelleVel") != null)
                {
                    writer.Delete("Control Panel\\Cursors\\Schemes", "MelleVel");
                    values.Add(Handled("Control Panel\\Cursors\\Schemes", "MelleVel", "deleted"));
                }
                stage = "removing the empty Schemes key";
                // The Schemes key is removed only when a trusted journal records that it did not
                // exist before the apply.
                if (journal != null && !journal.SchemesKeyExisted && writer.DeleteSchemesKeyIfEmpty())
                    values.Add(Handled("Control Panel\\Cursors\\Schemes", "", "deleted",
                        "removed the empty Schemes key this app had created"));
                stage = "asking Windows to reload the cursors";
                // Throws on failure, which is caught below with the current stage text.
                RestoreCursorSize(writer, journal, values);
                // Set just before the reload, so the catch can tell a failed reload apart from a
                // failed write and avoid asking for a second reload.
                reloadAttempted = true;
                _dependencies.Reloader.ReloadSystemCursors();
                ReloadMarker.Clear();
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                if (writer.Changes > 0 && !reloadAttempted)
                    Reload("partially reset");
                DropUnusedReloadRecord(writer, owedBefore);
                return RestoreFailure("Failed while " + stage + ": " + ex.Message
                    + ". The change journal is kept; try again.", values, recordProblem);
            }

            // The journal is deleted after the reset, because its previous values no longer
            // describe what restore-previous should put back.
            string deleted = store == null || store.Delete() ? "" : " (the change journal file could not be deleted)";
            string basisDescription = defaults.FromRegistry
                ? "the system's Windows Aero scheme"
                : "the built-in Windows Aero table";
            return new RestoreResult
            {
                Status = RestoreStatus.Restored,
                Message = "Windows default cursors restored from " + basisDescription + "." + deleted,
                Values = values,
                JournalProblem = recordProblem
            };
        }

        private RestoreResult RestorePreviousCore()
        {
            bool owedBefore = ReloadMarker.IsPending;
            AppliedJournalStore store;
            AppliedJournal journal;
            string problem;
            var loaded = LoadJournal(out store, out journal, out problem);
            // With no journal there is nothing to replay, and a missing journal is not treated as
            // an error.
            if (loaded == JournalLoadStatus.Missing)
            {
                // Nothing to replay, but an earlier action may still owe Windows
                // a reload of the cursors it wrote back.
                if (!owedBefore)
                    return new RestoreResult
                    {
                        Status = RestoreStatus.NothingToRestore,
                        Message = "Nothing to restore: no cursors applied by this app are recorded."
                    };
                // Pays off the debt: on success the marker is cleared and OwedReloadDone is
                // returned.
                string reloadFailure = Reload("by an earlier action");
                return reloadFailure == null
                    ? new RestoreResult { Status = RestoreStatus.Restored, Message = OwedReloadDone }
                    : RestoreFailure(reloadFailure + " Try again.", Array.Empty<RestoredValue>(), null);
            }
            // A corrupt journal is never replayed; the user is sent to the default restore, which
            // does not need it.
            if (loaded == JournalLoadStatus.Corrupt || journal == null || store == null)
                return RestoreFailure("The change journal cannot be trusted, so nothing was changed. "
                    + "Use 'Restore Windows default cursors' instead.", Array.Empty<RestoredValue>(), problem);

            var writer = NewWriter("restore-previous");
            var values = new List<RestoredValue>();
            int restored = 0;
            int kept = 0;
            string failure = null;
            // Every journaled value is tried even after one fails, so as much as possible is put
            // back; only the first failure text is kept.
            foreach (var entry in journal.Values)
            {
                string detail = RestoreOne(writer, entry, values, ref restored, ref kept);
                if (detail != null && failure == null) failure = detail;
            }
            // The Schemes key is removed only when every value succeeded and the journal records
            // that the key did not exist before.
            if (failure == null && !journal.SchemesKeyExisted)
                failure = DeleteCreatedSchemesKey(writer, values);
            if (writer.Changes > 0 || owedBefore)
            {
                string reloadFailure = Reload(writer.Changes > 0
                    ? "the previous cursors were written back"
                    : "by an earlier action");
                // A value failure takes precedence over a reload failure in the message.
                failure = failure ?? reloadFailure;
            }

            if (failure != null)
            {
                // The journal is kept, so a retry replays it; values already written back no
                // longer hold this app's data and are then reported as already restored.
                DropUnusedReloadRecord(writer, owedBefore);
                return RestoreFailure(failure + " The change journal is kept so the restore can be retried.",
                    values, null);
            }

            string deleted = store.Delete() ? "" : " (the change journal file could not be deleted)";
            // With nothing written back, a reload owed by an earlier action is
            // the only thing this run did.
            bool reloadOnly = restored == 0 && owedBefore;
            // For example, restored 0 with no owed reload gives NothingToRestore; restored 3 and
            // kept 1 gives PartiallyRestored; restored 0 with an owed reload gives Restored with
            // OwedReloadDone.
            var status = restored == 0 && !reloadOnly
                ? RestoreStatus.NothingToRestore
                : kept > 0 && !reloadOnly
                    ? RestoreStatus.PartiallyRestored
                    : RestoreStatus.Restored;
            string note = reloadOnly
                ? OwedReloadDone
                : status == RestoreStatus.PartiallyRestored
                    ? "Previous cursors restored; " + kept + " value(s) changed since then by you or Windows were kept."
                    : status == RestoreStatus.NothingToRestore
                        ? "Nothing to restore: none of the values this app wrote are still in effect."
                        : "Previous cursors restored.";
            return new RestoreResult
            {
                Status = status,
                Message = note + deleted,
                Values = values
            };
        }

        // --- cursor size ---------------------------------------------------

        // The apply journals the previous CursorBaseSize only when it changed
        // it; that value is put back here, and a failure aborts the caller.
        private void RestoreCursorSize(GuardedRegistryWriter writer, AppliedJournal journal,
            List<RestoredValue> values)
        {
            // No journal, or no journaled size, means the apply did not change the size, and
            // nothing is written.
            var value = journal?.Find("Control Panel\\Cursors", "CursorBaseSize");
            if (value == null) return;
            // Local counters keep the size out of the caller's restored and kept counts.
            int restoredAtStart = 0, keptAtStart = 0;
            string failure = RestoreOne(writer, value, values, ref restoredAtStart, ref keptAtStart);
            if (failure != null) throw new InvalidOperationException(failure);
        }

        // --- per-value restore logic ----------------------------------------

        private string RestoreOne(GuardedRegistryWriter writer, JournaledValue value,
            List<RestoredValue> values, ref int restored, ref int kept)
        {
            string name = Describe(value.SubKey, value.Name);
            // Checked before any read, so a journal can direct writes only to values this app
            // manages.
            if (!CursorRegistryPaths.IsWritableTarget(value.SubKey, value.Name))
            {
                values.Add(Handled(value.SubKey, value.Name, "failed",
                    "refused: not a value this app manages"));
                return "The journal names a registry value this app never writes (" + name + ").";
            }

            RegValue current;
            try
            {
                current = _dependencies.Registry.ReadValue(value.SubKey, value.Name);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                values.Add(Handled(value.SubKey, value.Name, "failed", "read failed: " + ex.Message));
                return "Reading " + name + " failed: " + ex.Message + ".";
            }

            // A previous value that was absent is put back by deleting the value.
            string action = value.PreviousWasAbsent ? "deleted" : "restored";
            // IsOurs compares the current value with what this app wrote.
            if (!value.IsOurs(current))
            {
                // It no longer holds this app's value: leave it alone, and count
                // it as a kept change unless it already holds the previous value.
                bool backAlready = RegValues.DataEquals(current, value.Previous);
                // A value the user or Windows already set back to its previous data counts neither
                // as restored nor as kept.
                if (backAlready)
                    values.Add(Handled(value.SubKey, value.Name, action,
                        "already had its previous value"));
                else
                {
                    kept++;
                    values.Add(Handled(value.SubKey, value.Name, "kept-user-change",
                        "changed after this app wrote it; left as is"));
                }
                return null;
            }

            try
            {
                // A null previous value is put back by deleting the value; anything else is
                // written back as it was.
                if (value.Previous == null) writer.Delete(value.SubKey, value.Name);
                else writer.Set(value.SubKey, value.Previous);
                restored++;
                values.Add(Handled(value.SubKey, value.Name, action));
                return null;
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                values.Add(Handled(value.SubKey, value.Name, "failed", ex.Message));
                return "Writing " + name + " failed: " + ex.Message + ".";
            }
        }

        private static string DeleteCreatedSchemesKey(GuardedRegistryWriter writer, List<RestoredValue> values)
        {
            try
            {
                // Returns null on success, including when the key still holds values and is
                // therefore left in place.
                if (writer.DeleteSchemesKeyIfEmpty())
                    values.Add(Handled("Control Panel\\Cursors\\Schemes", "", "deleted",
                        "removed the empty Schemes key this app had created"));
                return null;
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                values.Add(Handled("Control Panel\\Cursors\\Schemes", "", "failed", ex.Message));
                return "Removing the empty Schemes key failed: " + ex.Message + ".";
            }
        }

        // Asks Windows to reload the cursors, remembering the obligation if it fails
        // to be fulfilled, returning null on success and an explanation on failure.
        private string Reload(string whatHappened)
        {
            // On failure the marker is set with the clock time, so GetStatus reports ReloadPending
            // and the next action retries the reload; on success it is cleared.
            var marker = ReloadMarker;
            try
            {
                _dependencies.Reloader.ReloadSystemCursors();
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                marker.TrySet(_dependencies.Clock.UtcNow, "reload");
                return "The registry was updated (" + whatHappened
                    + ") but Windows could not be asked to reload the cursors: " + ex.Message
                    + ". Run the same action again to retry the reload.";
            }
            marker.Clear();
            return null;
        }

        // --- status --------------------------------------------------------

        private SchemeStatus GetStatusCore()
        {
            // No lock is taken; the store is not needed for a status report.
            var loaded = LoadJournal(out AppliedJournalStore _, out AppliedJournal journal, out string problem);
            string recordProblem = loaded == JournalLoadStatus.Corrupt ? problem : null;
            bool reloadPending = ReloadMarker.IsPending;
            CursorKeyState state;
            try
            {
                state = CursorKeyState.Read(_dependencies.Registry);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                // When the registry cannot be read, the report says NotApplied and carries the
                // read error, joined after any journal problem.
                return new SchemeStatus
                {
                    State = SchemeState.NotApplied,
                    JournalProblem = JoinProblems(recordProblem,
                        "the cursor settings could not be read: " + ex.Message),
                    ReloadPending = reloadPending
                };
            }

            // Journal-based status needs a cleanly loaded journal; anything else falls back to
            // reading the registry alone.
            var result = loaded == JournalLoadStatus.Ok && journal != null
                ? StatusFromJournal(journal, state)
                : StatusWithoutJournal(state, recordProblem);
            // A pending reload means an earlier action changed the cursors
            // without finishing; unless the journal is unreadable, offer to
            // restore.
            if (reloadPending)
            {
                result.ReloadPending = true;
                // With a corrupt journal, State is left as computed and CanRestorePrevious stays
                // false, because restore-previous would refuse that journal.
                if (loaded != JournalLoadStatus.Corrupt)
                {
                    result.State = SchemeState.Interrupted;
                    result.CanRestorePrevious = true;
                }
            }
            return result;
        }

        private SchemeStatus StatusFromJournal(AppliedJournal journal, CursorKeyState state)
        {
            var roles = new List<RoleStatus>();
            // Roles that an apply recorded are tracked; the next line adds any role the journal
            // holds a value for.
            var trackedRoles = new HashSet<CursorRole>(
                journal.AppliedRoles.Select(r => r.Role));
            // The journal can hold role values without an applied role; those
            // roles are reported too, without a pair.
            trackedRoles.UnionWith(journal.RoleValues().Select(v => v.Key));
            // Iterating SchemeOrder keeps the roles in scheme order, whatever order the journal
            // stored them in.
            foreach (var role in CursorRoles.SchemeOrder.Where(trackedRoles.Contains))
            {
                var value = state.Role(role);
                var recorded = journal.Find("Control Panel\\Cursors",
                    CursorRoles.RegistryValueName(role));
                var applied = journal.AppliedRoles.FirstOrDefault(r => r.Role == role);
                // Ours only if the journal holds a record for this role and the registry still
                // holds the value that was written.
                bool isOurs = recorded != null && recorded.IsOurs(value);
                // A role still holding this app's value is located by the
                // registry's own text; otherwise the recorded file is the only
                // lead.
                string current = isOurs ? RegValues.TextOf(value) : applied?.File;
                roles.Add(new RoleStatus
                {
                    Role = role,
                    IsOurs = isOurs,
                    FileExists = RegistryFileExists(current),
                    PairId = applied?.PairId,
                    PairName = applied?.PairName,
                    File = current
                });
            }
            // Restore-previous is offered only when at least one journaled value still holds this
            // app's data.
            bool changed = journal.Values.Any(v => v.IsOurs(state.Get(v.SubKey, v.Name)));
            // Interrupted = an apply began and has not been declared finished.
            if (journal.State == JournalState.Pending)
                return new SchemeStatus
                {
                    State = SchemeState.Interrupted,
                    Roles = roles,
                    CanRestorePrevious = true
                };
            // A completed journal is classified from the role statuses.
            return new SchemeStatus
            {
                State = Classify(roles),
                Roles = roles,
                CanRestorePrevious = changed
            };
        }

        private SchemeStatus StatusWithoutJournal(CursorKeyState state, string journalProblem)
        {
            // No journal means no pair names and nothing that can be restored, but
            // the registry may still point into this application's own folder:
            // read those roles back and report files that are missing, so a
            // deleted folder is shown rather than hidden.
            var roles = new List<RoleStatus>();
            // If the matcher cannot be built, no roles are listed, and the storage problem is
            // added to the report.
            if (SchemeStoragePaths.TryCreateMatcher(_dependencies.Paths, _dependencies.ExpandEnvironment, out var matcher, out var storageProblem))
            {
                foreach (var role in CursorRoles.SchemeOrder)
                {
                    // Every role that points into the data folder is reported as ours, with no
                    // pair, and with whether its file still exists.
                    var value = state.RoleText(role);
                    if (!matcher.IsInside(value)) continue;
                    roles.Add(new RoleStatus
                    {
                        Role = role,
                        IsOurs = true,
                        FileExists = RegistryFileExists(value),
                        File = value
                    });
                }
            }
            else
            {
                journalProblem = JoinProblems(journalProblem, storageProblem);
            }
            // With no roles inside the folder, the result is NotApplied rather than Replaced.
            var schemeState = roles.Count == 0 ? SchemeState.NotApplied : Classify(roles);
            return new SchemeStatus
            {
                State = schemeState,
                Roles = roles,
                JournalProblem = journalProblem,
                CanRestorePrevious = false
            };
        }

        // FilesMissing - a role is still ours but its file is gone: the cursor
        // files can be deleted while the registry keeps the references.
        // Replaced - none of the applied roles is still this app's.
        // PartiallyReplaced - some are, some are not.
        // Ours - every applied role is still this app's and its file exists.
        private static SchemeState Classify(IReadOnlyList<RoleStatus> roles)
        {
            // FilesMissing is checked first, so it wins over the other states. For example, three
            // roles with two ours whose files exist give PartiallyReplaced; an empty list gives
            // Replaced.
            var ours = roles.Where(r => r.IsOurs).ToList();
            if (ours.Any(r => !r.FileExists)) return SchemeState.FilesMissing;
            if (ours.Count == 0) return SchemeState.Replaced;
            if (ours.Count != roles.Count) return SchemeState.PartiallyReplaced;
            return SchemeState.Ours;
        }

        private static string JoinProblems(string first, string second)
        {
            // For example, null and "b" give "b", while "a" and "b" give "a; b".
            return string.IsNullOrEmpty(first) ? second : first + "; " + second;
        }

        // --- shared helpers ------------------------------------------------

        private Func<string, string> Expand
        {
            // The injected expansion is used when present, otherwise the process environment.
            get { return _dependencies.ExpandEnvironment ?? new Func<string, string>(Environment.ExpandEnvironmentVariables); }
        }

        private ReloadPendingMarker ReloadMarker
        {
            // A new marker is built from Paths on every access.
            get { return new ReloadPendingMarker(_dependencies.Paths); }
        }

        private IDisposable EnterMutation(out string problem)
        {
            IDisposable mutation;
            try
            {
                // A null return is taken to mean that the lock was not acquired within the
                // timeout; an exception means it could not be opened.
                mutation = _dependencies.MutationLock.TryAcquire(MutationLockTimeout);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                problem = "The lock that stops MelleVel processes from changing the cursors at the same time could not be opened ("
                    + ex.Message + "). Nothing was changed.";
                return null;
            }
            // With the 15-second timeout, the busy message reads "within 15 seconds".
            problem = mutation != null
                ? ""
                : "Another MelleVel process (the app, the command-line tool or the uninstaller) is changing the cursors and did not finish within "
                  + (int)MutationLockTimeout.TotalSeconds + " seconds. Nothing was changed; try again.";
            return mutation;
        }

        private RestoreResult Exclusive(Func<RestoreResult> operation)
        {
            string problem;
            var mutation = EnterMutation(out problem);
            // A busy result carries no values or journal problem; the operation itself never ran.
            if (mutation == null)
                return new RestoreResult { Status = RestoreStatus.Busy, Message = problem };
            using (mutation)
            {
                return operation();
            }
        }

        private void DropUnusedReloadRecord(GuardedRegistryWriter writer, bool owedBefore)
        {
            // The marker is cleared only when this operation wrote nothing and no reload was owed
            // before; otherwise a reload is still outstanding and the marker must stay.
            if (writer.Changes == 0 && !owedBefore)
                ReloadMarker.Clear();
        }

        // Every write first records that Windows owes a reload.
        private GuardedRegistryWriter NewWriter(string operation)
        {
            // The marker is captured once, and each write's callback records the operation name
            // with the current clock time.
            var marker = ReloadMarker;
            return new GuardedRegistryWriter(_dependencies.Registry, () => marker.TrySet(_dependencies.Clock.UtcNow, operation));
        }

        private JournalLoadStatus LoadJournal(out AppliedJournalStore store, out AppliedJournal journal,
            out string problem)
        {
            journal = null;
            try
            {
                // If the store cannot be constructed, the journal is reported as Corrupt with a
                // null store, which the callers treat as "cannot trust".
                store = new AppliedJournalStore(_dependencies.Paths);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                store = null;
                problem = "The state folder is not usable: " + ex.Message;
                return JournalLoadStatus.Corrupt;
            }
            // A missing file or a corrupt journal still returns with a usable store.
            return store.TryLoad(out journal, out problem);
        }

        private bool RegistryFileExists(string registryText)
        {
            if (string.IsNullOrWhiteSpace(registryText)) return false;
            try
            {
                // Quotes are stripped and % variables expanded before the check; for example, a
                // quoted "%X%\a.cur" becomes %X%\a.cur and is then expanded.
                string path = registryText.Replace("\"", "").Trim();
                if (path.IndexOf('%') >= 0)
                    path = Expand(path) ?? path;
                return File.Exists(path);
            }
            catch (Exception ex) when (SchemeErrors.IsRecoverable(ex))
            {
                // A path that cannot be checked counts as missing.
                return false;
            }
        }

        private static void DeleteFolderQuietly(string folder)
        {
            try
            {
                // Errors are swallowed; a folder left behind is removed later by pruning once
                // nothing refers to it.
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
            catch (Exception ex) when (SchemeErrors.IsIo(ex))
            {
            }
        }

        private static RestoredValue Handled(string subKey, string name, string action, string detail = null)
        {
            // Builds one line of the per-value report that the restore and clean-up results
            // return.
            return new RestoredValue { SubKey = subKey, Name = name, Action = action, Detail = detail };
        }

        private static RestoreResult RestoreFailure(string message, IReadOnlyList<RestoredValue> values,
            string journalProblem)
        {
            return new RestoreResult
            {
                Status = RestoreStatus.Failed,
                Message = message,
                Values = values,
                JournalProblem = journalProblem
            };
        }

        private static string Describe(string subKey, string name)
        {
            // For example, a value "Mine" under Schemes gives "Schemes\Mine", the unnamed value
            // gives "(Default)", and "Arrow" stays "Arrow".
            if (CursorRegistryPaths.SameName(subKey, "Control Panel\\Cursors\\Schemes"))
                return "Schemes\\" + name;
            return name.Length != 0 ? name : "(Default)";
        }
    }
}
