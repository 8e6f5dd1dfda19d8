using System;
using System.Collections.Generic;
using System.Linq;
using MelleVel.Core.Library;

namespace MelleVel.Core.Scheme;

/// <summary>
/// The only component that changes user registry state. Every value written here is
/// confined to the fixed app-owned key set (<see cref="CursorRegistryPaths.IsWritableTarget"/>);
/// the one other legal target, a user scheme this process rewrites, is the guarded
/// <see cref="RewriteUserScheme"/>.
/// </summary>
internal sealed class GuardedRegistryWriter
{
    private readonly IUserRegistry _registry;

    // Runs once, just before the first change.
    private Action? _beforeFirstChange;

    public GuardedRegistryWriter(IUserRegistry registry, Action? beforeFirstChange = null)
    {
        _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        _beforeFirstChange = beforeFirstChange;
    }

    /// <summary>State changes written so far.</summary>
    public int Changes { get; private set; }

    public void Set(string subKey, RegValue value)
    {
        if (value is null)
            throw new ArgumentNullException(nameof(value));
        Guard(subKey, value.Name);
        BeforeChange();
        // Stores a clone so later changes to the caller's RegValue cannot alter what was written.
        _registry.SetValue(subKey, RegValues.Clone(value));
        // Counts only after the registry call returns; a throwing write is not counted.
        Changes++;
    }

    public void Delete(string subKey, string name)
    {
        Guard(subKey, name);
        BeforeChange();
        _registry.DeleteValue(subKey, name);
        Changes++;
    }

    /// <summary>
    /// Rewrites an existing user scheme. Refuses a value that is not a string, and one
    /// whose scheme no longer exists or would change its kind or slot count.
    /// </summary>
    public void RewriteUserScheme(RegValue value)
    {
        if (value is null)
            throw new ArgumentNullException(nameof(value));
        var refusal = $"Refusing to rewrite user scheme '{value.Name}': ";
        if (!RegValues.IsText(value))
            throw new InvalidOperationException(refusal + "it is not a string value.");
        // Rewrite is allowed only over a value that already exists, with the same kind and
        // comma-separated slot count, so it cannot create a scheme or reshape one.
        var current = _registry.ReadValue("Control Panel\\Cursors\\Schemes", value.Name ?? "");
        if (current is null || current.Kind != value.Kind
            || PartCount(current.Text) != PartCount(value.Text))
            throw new InvalidOperationException(refusal + "it no longer exists or the rewrite would change its kind or slot count.");
        BeforeChange();
        _registry.SetValue("Control Panel\\Cursors\\Schemes", RegValues.Clone(value));
        Changes++;
    }

    /// <summary>Removes the Schemes key only when it is empty.</summary>
    public bool DeleteSchemesKeyIfEmpty()
    {
        if (!_registry.KeyExists("Control Panel\\Cursors\\Schemes"))
            return false;
        if (_registry.ReadValues("Control Panel\\Cursors\\Schemes").Count > 0)
            return false;
        // The callback runs only once the key is known to exist and be empty, so a no-op call
        // never triggers it.
        BeforeChange();
        _registry.DeleteKeyTree("Control Panel\\Cursors\\Schemes");
        Changes++;
        return true;
    }

    private void BeforeChange()
    {
        // Read and cleared before invoking, so a callback that itself changes registry state does
        // not run again.
        var callback = _beforeFirstChange;
        _beforeFirstChange = null;
        callback?.Invoke();
    }

    /// <summary>
    /// Null counts as empty text, one part; "a,b,,c" counts four.
    /// </summary>
    private static int PartCount(string? text) => (text ?? "").Split(',').Length;

    private static void Guard(string subKey, string? name)
    {
        if (!CursorRegistryPaths.IsWritableTarget(subKey, name))
            throw new InvalidOperationException(
                $"Refusing to change registry value '{subKey}\\{name}': it is not a value this app manages.");
    }
}

/// <summary>
/// What the journal remembers about one registry value: what was there before this app
/// wrote (or <see cref="Previous"/> is null when the value did not exist) and what this
/// app wrote.
/// </summary>
public sealed class JournaledValue
{
    public JournaledValue(string subKey, string name, RegValue? previous, RegValue written,
        RegValue? supersededWritten = null)
    {
        if (written is null)
            throw new ArgumentNullException(nameof(written));
        SubKey = subKey ?? throw new ArgumentNullException(nameof(subKey));
        Name = name ?? throw new ArgumentNullException(nameof(name));
        // Previous and the written values are cloned under this entry's name, so Targets and the
        // stored values keep the same name.
        Previous = previous is null ? null : RegValues.Clone(previous, name);
        // Defensive copies, like `Previous`: a caller mutating the `RegValue` it passed
        // in must not be able to move the comparison values after the fact.
        Written = RegValues.Clone(written, name);
        SupersededWritten = supersededWritten is null ? null : RegValues.Clone(supersededWritten, name);
    }

    public string SubKey { get; }
    public string Name { get; }
    public RegValue? Previous { get; }
    public bool PreviousWasAbsent => Previous is null;
    public RegValue Written { get; }

    /// <summary>
    /// What this same value held, as written by the previous apply, when a newer apply
    /// journals it again. <see cref="IsOurs"/> also accepts this.
    /// </summary>
    public RegValue? SupersededWritten { get; }

    /// <summary>
    /// True when <paramref name="current"/> is what this app wrote there — or what the
    /// superseded apply (see <see cref="SupersededWritten"/>) wrote.
    /// </summary>
    public bool IsOurs(RegValue? current)
        => current is not null
           && (RegValues.DataEquals(current, Written)
               || (SupersededWritten is not null && RegValues.DataEquals(current, SupersededWritten)));

    internal bool Targets(string subKey, string name)
        => CursorRegistryPaths.SameName(SubKey, subKey) && CursorRegistryPaths.SameName(Name, name);

    /// <summary>
    /// A copy with <see cref="SupersededWritten"/> dropped.
    /// </summary>
    internal JournaledValue WithoutSuperseded()
        => SupersededWritten is null ? this : new JournaledValue(SubKey, Name, Previous, Written);
}

/// <summary>What one apply is about to do to the registry, and the journal it commits once done.</summary>
internal sealed class ApplyPlan
{
    public ApplyPlan(AppliedJournal journal, IReadOnlyList<JournaledValue> writes)
    {
        Journal = journal;
        Writes = writes;
    }

    public AppliedJournal Journal { get; }
    public IReadOnlyList<JournaledValue> Writes { get; }
}

/// <summary>
/// Decides, per registry value this apply will write, what its journal entry records as
/// the value a rollback restores.
///
///  * A value that still matches what the previous apply wrote keeps that apply's
///    recorded original in <see cref="JournaledValue.Previous"/>.
///
///  * A value changed out of band but still pointing into the shared data root is one
///    of this app's cursors: the previous apply's recorded original is carried forward
///    when it is not itself this app's, otherwise the Windows default is used.
///
///  * A value changed out of band onto something else entirely was made by someone
///    else: it becomes the rollback target.
/// </summary>
internal sealed class JournalPlanner
{
    private readonly CursorKeyState _state;
    private readonly AppliedJournal? _old;
    private readonly DataRootMatcher _matcher;
    private readonly Func<CursorRole, RegValue?> _windowsDefault;

    public JournalPlanner(
        CursorKeyState state,
        AppliedJournal? previousJournal,
        DataRootMatcher matcher,
        Func<CursorRole, RegValue?> windowsDefault)
    {
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _old = previousJournal;
        _matcher = matcher ?? throw new ArgumentNullException(nameof(matcher));
        _windowsDefault = windowsDefault ?? throw new ArgumentNullException(nameof(windowsDefault));
    }

    public ApplyPlan Plan(
        LibraryEntry entry,
        IReadOnlyList<CursorRole> roles,
        double artScale,
        string applyId,
        DateTimeOffset now,
        string activeFolder,
        IReadOnlyDictionary<CursorRole, string> files,
        int? cursorBaseSize = null)
    {
        // The entry's name, falling back to its English name.
        var schemeName = entry.Name.Length > 0 ? entry.Name : entry.NameEn;
        var writes = new List<JournaledValue>();
        var applied = new List<AppliedRole>();
        // The set this apply owns exactly — the roles it writes plus the published
        // scheme itself. Deliberately NOT the journal's recorded set, which also
        // carries values this apply merely carries over.
        var owned = new List<JournaledValue>();
        foreach (var role in CursorRoles.SchemeOrder)
        {
            var valueName = CursorRoles.RegistryValueName(role);
            // A role with a file is written; a role without one keeps the previous apply's value
            // only while it is still untouched, otherwise it is dropped.
            if (files.TryGetValue(role, out var file))
            {
                var journaled = Track("Control Panel\\Cursors", valueName, RegValue.Sz(valueName, file));
                writes.Add(journaled);
                owned.Add(journaled);
                applied.Add(new AppliedRole(role, entry.Id, entry.Version, schemeName, artScale, applyId, file, now));
            }
            else if (TryCarryOver(role, out var carried, out var carriedRole))
            {
                writes.Add(carried!);
                // A carried value with no recorded applied role still stays in the journal.
                if (carriedRole is not null)
                    applied.Add(carriedRole);
            }
        }

        var scheme = Track(
            "Control Panel\\Cursors\\Schemes",
            "MelleVel",
            RegValue.ExpandSz("MelleVel", SchemeText(files)));
        var activation = Track("Control Panel\\Cursors", "", RegValue.Sz("", "MelleVel"));
        var source = Track("Control Panel\\Cursors", "Scheme Source", RegValue.DWord("Scheme Source", CursorRegistryPaths.SchemeSourceUser));
        owned.Add(scheme);
        owned.Add(activation);
        owned.Add(source);

        // The scheme level is written after the per-file values, so other apps observe
        // the change only once the files behind it are already what this scheme names.
        var order = new List<JournaledValue>(writes) { activation, source, scheme };

        // The cursor base size is part of the set when one is given, recorded by the
        // same rules as any other value.
        if (cursorBaseSize is { } baseSize)
        {
            var baseSizeWrite = Track(
                "Control Panel\\Cursors",
                "CursorBaseSize",
                RegValue.DWord("CursorBaseSize", baseSize));
            order.Add(baseSizeWrite);
            owned.Add(baseSizeWrite);
        }
        else
        {
            // Without a size of its own, a size the previous apply wrote that is still
            // in place stays recorded in the journal.
            var ownSize = _old?.Find("Control Panel\\Cursors", "CursorBaseSize");
            var current = _state.Get("Control Panel\\Cursors", "CursorBaseSize");
            // Kept only while still unchanged; a size someone else changed leaves the journal.
            if (ownSize is not null && ownSize.IsOurs(current))
                order.Add(new JournaledValue("Control Panel\\Cursors", "CursorBaseSize",
                    ownSize.Previous, current!));
        }

        return new ApplyPlan(new AppliedJournal(
            JournalState.Pending,
            applyId,
            now,
            entry.Id,
            entry.Version,
            schemeName,
            roles,
            artScale,
            activeFolder,
            SchemesKeyExisted(),
            applied,
            order), owned);
    }

    /// <summary>
    /// The scheme string: this apply's file for each role it writes, and the role's
    /// current value for the rest.
    /// </summary>
    internal string SchemeText(IReadOnlyDictionary<CursorRole, string> files)
    {
        var slots = new Dictionary<CursorRole, string>();
        foreach (var role in CursorRoles.SchemeOrder)
        {
            // Roles without a file take their current registry text, so the published scheme
            // reflects what is actually live.
            var value = files.TryGetValue(role, out var file) ? file : _state.RoleText(role) ?? "";
            // A comma would split the slot and an over-length entry is not kept:
            // both leave the slot empty.
            if (value.IndexOf(',') >= 0 || value.Length > MaxForeignSlotLength)
                value = "";
            slots[role] = value;
        }

        return SchemeString.Join(slots);
    }

    internal const int MaxForeignSlotLength = 1024;

    /// <summary>
    /// How one registry value is journaled, when this apply writes it — decided by what
    /// is there now rather than by what the value once held.
    /// </summary>
    private JournaledValue Track(string subKey, string name, RegValue written)
    {
        var current = _state.Get(subKey, name);
        var old = _old?.Find(subKey, name);
        // Still ours: keep the original previous value from the first apply and also accept the
        // last apply's data, so a change in between is not mistaken for someone else's.
        if (old is not null && old.IsOurs(current))
            return new JournaledValue(subKey, name, old.Previous, written, current);
        return new JournaledValue(subKey, name, PreviousOfUnjournaled(subKey, name, current, old), written);
    }

    /// <summary>
    /// A value the previous apply wrote, which this apply does not write and which still
    /// holds what was written: it stays in the journal, its comparison snapshot advanced
    /// to the current value.
    /// </summary>
    private bool TryCarryOver(CursorRole role, out JournaledValue? carried, out AppliedRole? appliedRole)
    {
        carried = null;
        appliedRole = null;
        var valueName = CursorRoles.RegistryValueName(role);
        var old = _old?.Find("Control Panel\\Cursors", valueName);
        var current = _state.Get("Control Panel\\Cursors", valueName);
        if (old is null || !old.IsOurs(current))
            return false;
        carried = new JournaledValue("Control Panel\\Cursors", valueName, old.Previous, current!);
        appliedRole = _old!.AppliedRoles.FirstOrDefault(r => r.Role == role);
        return true;
    }

    private RegValue? PreviousOfUnjournaled(string subKey, string name, RegValue? current, JournaledValue? old)
    {
        if (!LooksOurs(subKey, name, current))
            return current;
        // An out-of-band value that still looks like ours restores the old journal's original only
        // if that original is foreign; otherwise a Windows default.
        return old is not null && !LooksOurs(subKey, name, old.Previous) ? old.Previous : Fallback(subKey, name);
    }

    /// <summary>
    /// True when the value at this spot could only have come from this app: pointing
    /// into the shared data root for a role or scheme slot, or `MelleVel` itself
    /// for the name and scheme-source values.
    /// </summary>
    private bool LooksOurs(string subKey, string name, RegValue? value)
    {
        if (value is null)
            return false;
        // CursorBaseSize never reads as this app's value: whatever is there is kept
        // as the previous value.
        if (CursorRegistryPaths.SameName(name, "CursorBaseSize"))
            return false;
        if (CursorRegistryPaths.SameName(subKey, "Control Panel\\Cursors\\Schemes"))
            return SchemeString.Parts(RegValues.TextOf(value)).Any(part => _matcher.IsInside(part));
        if (CursorRegistryPaths.TryGetRole(name, out _))
            return _matcher.IsInside(RegValues.TextOf(value));
        if (CursorRegistryPaths.SameName(name, ""))
            return IsOurSchemeName(value);
        // A "Scheme Source" of 1 counts as ours only while the active scheme name is also this
        // app's.
        return value.Kind == RegValueKind.DWord && value.Number == CursorRegistryPaths.SchemeSourceUser
               && IsOurSchemeName(_state.Get("Control Panel\\Cursors", ""));
    }

    /// <summary>The Windows default a value like this one reverts to when there is nothing to copy.</summary>
    private RegValue? Fallback(string subKey, string name)
    {
        if (CursorRegistryPaths.SameName(subKey, "Control Panel\\Cursors\\Schemes"))
            return null;
        if (CursorRegistryPaths.TryGetRole(name, out var role))
            return _windowsDefault(role);
        if (CursorRegistryPaths.SameName(name, ""))
            return RegValue.Sz("", "Windows Default");
        // Anything else reaching here is the scheme source value, which reverts to 2.
        return RegValue.DWord("Scheme Source", CursorRegistryPaths.SchemeSourceSystem);
    }

    /// <summary>
    /// Whether this app should remember the Schemes key as existing before it: carried over
    /// from the previous journal, or decided now — true unless the key is missing or holds
    /// nothing but this app's own `MelleVel` value.
    /// </summary>
    private bool SchemesKeyExisted()
    {
        // Once a journal exists its answer is kept across applies, so the first observation
        // decides.
        if (_old is not null)
            return _old.SchemesKeyExisted;
        if (!_state.SchemesKeyExists)
            return false;
        var values = _state.SchemeValues.ToList();
        // A key holding only this app's own scheme pointing into the data root counts as absent
        // beforehand.
        return !(values.Count == 1
                 && CursorRegistryPaths.SameName(values[0].Name, "MelleVel")
                 && LooksOurs("Control Panel\\Cursors\\Schemes", "MelleVel", values[0]));
    }

    internal static bool IsOurSchemeName(RegValue? value)
        => CursorRegistryPaths.SameName(RegValues.TextOf(value) ?? "\0", "MelleVel");
}
