using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using MelleVel.Core.Links;
using MelleVel.Core.Scheme;

namespace MelleVel.App.Logic;

/// <summary>
/// The outcome of reading the command line; built only inside this assembly, by the parser.
/// </summary>
public sealed class StartupRequest
{
    internal StartupRequest(StartupAction action, MelleVelLink? link, string? screenshotPath,
        bool ignoredArguments)
    {
        Action = action;
        Link = link;
        ScreenshotPath = screenshotPath;
        IgnoredArguments = ignoredArguments;
    }

    /// <summary>What the launch means.</summary>
    public StartupAction Action { get; }

    /// <summary>Set when <see cref="Action"/> is <c>HandleLink</c>; otherwise <c>null</c>.</summary>
    public MelleVelLink? Link { get; }

    /// <summary>
    /// Where to write the window as a PNG, when a development build was asked to — a debugging
    /// aid for checking the interface without looking at the screen.
    /// </summary>
    public string? ScreenshotPath { get; }

    /// <summary>
    /// Whether arguments we do not understand were present. Ignored rather than fatal: an older
    /// copy of the app should still open.
    /// </summary>
    public bool IgnoredArguments { get; }

    /// <summary>
    /// The arguments that restart the work this launch was doing: the link it was handling, or
    /// a plain open.
    /// </summary>
    public string[] ForwardArguments()
    {
        // Any launch other than a link handler, including cleanup and the trail host, is forwarded
        // as a plain open link.
        MelleVelLink link = Action == StartupAction.HandleLink && Link != null
            ? Link
            : MelleVelLink.Open;
        return new[] { "--uri", link.ToString() };
    }
}

/// <summary>
/// Turns the raw command line into a StartupRequest; arguments that are not understood are never an
/// error.
/// </summary>
public static class StartupArguments
{
    /// <summary>The sole argument that runs the uninstall cleanup.</summary>
    public const string UninstallCleanupSwitch = "--uninstall-cleanup";

    /// <summary>The sole argument that runs this process as the trail host.</summary>
    public const string TrailHostSwitch = "--trail-host";

    /// <summary>The ordinary launch, or a link.</summary>
    public static StartupRequest Parse(string[]? args, bool developmentMode)
    {
        string[] arguments = args ?? new string[0];

        // The cleanup and the trail host are each selected only by their switch standing alone,
        // checked before anything else is stripped.
        if (arguments.Length == 1 && string.Equals(arguments[0], UninstallCleanupSwitch, StringComparison.Ordinal))
            return new StartupRequest(StartupAction.UninstallCleanup, null, null, false);

        if (arguments.Length == 1 && string.Equals(arguments[0], TrailHostSwitch, StringComparison.Ordinal))
            return new StartupRequest(StartupAction.TrailHost, null, null, false);

        string? screenshotPath = null;

        // Stripped before anything else is read, and only in a development build: pass the
        // switch to a release build and the whole thing counts as unrecognised arguments.
        if (developmentMode && TryStripScreenshot(arguments, out string[] rest, out string path))
        {
            arguments = rest;
            screenshotPath = path;
        }

        // An empty list here can also mean the screenshot pair was the only thing given.
        if (arguments.Length == 0)
            return new StartupRequest(StartupAction.ShowMainWindow, null, screenshotPath, false);

        // A link that only opens the app is an ordinary launch.
        if (MelleVelLinkParser.TryParseCommandLine(arguments, out MelleVelLink? link, out _))
        {
            // The parser reported success, so the link is taken to be set here.
            if (link!.Kind != MelleVelLinkKind.Open)
                return new StartupRequest(StartupAction.HandleLink, link, screenshotPath, false);

            // The open link is not kept, so Link stays null whenever the action is not HandleLink.
            return new StartupRequest(StartupAction.ShowMainWindow, null, screenshotPath, false);
        }

        // Unknown arguments: open anyway, and say they were ignored.
        return new StartupRequest(StartupAction.ShowMainWindow, null, screenshotPath, true);
    }

    /// <summary>
    /// Splits <c>--screenshot &lt;path&gt;</c> off the end of the arguments, only for a path
    /// that is plainly a .png file.
    /// </summary>
    private static bool TryStripScreenshot(string[] args, out string[] rest, out string path)
    {
        rest = args;
        path = null!;

        // The pair must sit at the very end: with three arguments i is 1, so args[1] has to be the
        // switch and args[2] the path.
        int i = args.Length - 2;
        if (i < 0 || !string.Equals(args[i], ScreenshotSwitch, StringComparison.Ordinal) || !IsAcceptableScreenshotPath(args[i + 1]))
            return false;

        path = args[i + 1];
        // A copy is made so the caller's array is left untouched.
        var remaining = new List<string>(args);
        remaining.RemoveRange(i, 2);
        rest = remaining.ToArray();
        return true;
    }

    /// <summary>
    /// The switch that asks a development build to write its window out as a PNG.
    /// </summary>
    public const string ScreenshotSwitch = "--screenshot";

    /// <summary>
    /// Longest path a screenshot will be written to; a longer argument is dismissed before it
    /// reaches the filesystem.
    /// </summary>
    public const int MaxScreenshotPathLength = 260;

    /// <summary>
    /// Whether <paramref name="path"/> is something a development screenshot can go to: a
    /// .png path of bounded length with no control or reserved characters.
    /// </summary>
    internal static bool IsAcceptableScreenshotPath(string? path)
    {
        // Whitespace-only text counts as absent. The length limit is checked before the character
        // scan.
        if (string.IsNullOrWhiteSpace(path) || path!.Length > MaxScreenshotPathLength)
            return false;

        if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            return false;

        foreach (char c in path)
        {
            // Path separators and ':' are allowed, so absolute and drive-qualified paths pass.
            if (c < 0x20 || c == '"' || c == '<' || c == '>' || c == '|' || c == '*' || c == '?')
                return false;
        }

        return true;
    }


}

/// <summary>
/// One step of a repair: the folder pair to re-lay and the roles to put into it — only the
/// ones that are no longer ours or whose file is gone.
/// </summary>
public sealed class ReapplyStep
{
    /// <summary>Which folder pair this step lays out again.</summary>
    public long PairId { get; }

    /// <summary>Its roles still to put back — only the ones that are actually wrong.</summary>
    public IReadOnlyList<CursorRole> Roles { get; }

    /// <summary>Builds one repair step over the roles still to put back.</summary>
    public ReapplyStep(long pairId, IReadOnlyList<CursorRole> roles)
    {
        PairId = pairId;
        Roles = roles ?? throw new ArgumentNullException(nameof(roles));
    }
}

/// <summary>
/// Turns a SchemeStatus into the main window's banner, and works out what a repair would redo.
/// </summary>
public static class StatusPresenter
{
    private const int MaxNameLength = 60;

    /// <summary>The one-line banner to put on the main window for this status.</summary>
    public static Banner Present(SchemeStatus status, UiStrings s)
    {
        // Both arguments are checked here, before the repair plan is built from the status.
        if (status == null) throw new ArgumentNullException(nameof(status));
        if (s == null) throw new ArgumentNullException(nameof(s));

        // An empty plan has nothing safe to repair, so its banner offers no action.
        bool canReapply = PlanReapply(status).Count > 0;

        switch (status.State)
        {
            case SchemeState.Ours:
                return new Banner(
                    Tone.Success,
                    s.Format(s.StatusAppliedFormat, DescribeApplied(status.Roles, s)),
                    s.StatusAppliedDetail, BannerAction.None, "");

            case SchemeState.Replaced:
                return new Banner(Tone.Warning, s.StatusReplacedTitle, s.StatusReplacedDetail,
                    ReapplyAction(canReapply), ReapplyText(canReapply, s));

            case SchemeState.PartiallyReplaced:
                return new Banner(Tone.Warning, s.StatusPartiallyReplacedTitle, s.StatusReplacedDetail,
                    ReapplyAction(canReapply), ReapplyText(canReapply, s));

            case SchemeState.FilesMissing:
                return new Banner(Tone.Warning, s.StatusFilesMissingTitle, s.StatusFilesMissingDetail,
                    ReapplyAction(canReapply), ReapplyText(canReapply, s));

            // A recommended rollback always offers restoring the previous cursors and never a
            // reapply.
            case SchemeState.Interrupted:
                return new Banner(Tone.Error, s.StatusInterruptedTitle, s.StatusInterruptedDetail,
                    BannerAction.RestorePrevious, s.ActionRestorePrevious);

            default:
                return new Banner(Tone.Neutral, s.StatusNotAppliedTitle, s.StatusNotAppliedDetail,
                    BannerAction.None, "");
        }
    }

    /// <summary>
    /// A short plain-language name for what is currently in use, built from the owned roles'
    /// pair names. Arrow and Hand from different pairs get an explicit two-pair wording. A pair
    /// with no usable name reads by its id, or as unknown.
    /// </summary>
    public static string DescribeApplied(IReadOnlyList<RoleStatus> roles, UiStrings s)
    {
        if (roles == null) throw new ArgumentNullException(nameof(roles));

        // Only roles still ours count. The first matching entry wins; null entries are skipped.
        RoleStatus? arrow = roles.FirstOrDefault(r => r != null && r.IsOurs && r.Role == CursorRole.Arrow);
        RoleStatus? hand = roles.FirstOrDefault(r => r != null && r.IsOurs && r.Role == CursorRole.Hand);

        if (arrow != null && hand != null)
        {
            // Two roles from one pair read as that pair's name alone.
            if (!SamePair(arrow, hand))
                return s.Format(s.StatusMixedPairsFormat, NameOf(arrow, s), NameOf(hand, s));

            return NameOf(arrow, s);
        }
        if (arrow != null) return s.Format(s.StatusArrowOnlyFormat, NameOf(arrow, s));
        if (hand != null) return s.Format(s.StatusHandOnlyFormat, NameOf(hand, s));

        // Also reached when neither role is still ours.
        return s.StatusUnknownPair;
    }

    /// <summary>
    /// The folder-pair ids of the roles that are ours and whose files exist; none while a
    /// rollback is recommended.
    /// </summary>
    public static ISet<long> AppliedPairIds(SchemeStatus status)
    {
        if (status == null) throw new ArgumentNullException(nameof(status));

        var ids = new HashSet<long>();
        // Empty on purpose while a rollback is recommended, so nothing reads as applied in the
        // middle of an interrupted change.
        if (status.State == SchemeState.Interrupted) return ids;

        foreach (RoleStatus? role in status.Roles)
        {
            if (role == null || !role.IsOurs || !role.FileExists) continue;
            // A role without a pair id is left out, even when it is ours and its file exists.
            if (role.PairId.HasValue) ids.Add(role.PairId.Value);
        }

        return ids;
    }

    /// <summary>
    /// Which folder pairs to re-lay out, and the roles still to put into each. Only the Arrow
    /// and Hand roles that are no longer ours or whose file is gone are re-laid, so there are at
    /// most two pairs.
    /// </summary>
    public static IReadOnlyList<ReapplyStep> PlanReapply(SchemeStatus status)
    {
        if (status == null) throw new ArgumentNullException(nameof(status));

        // Only the replaced and missing states have anything to repair.
        if (status.State != SchemeState.Replaced
            && status.State != SchemeState.PartiallyReplaced
            && status.State != SchemeState.FilesMissing)
            return Array.Empty<ReapplyStep>();

        var steps = new List<ReapplyStep>();
        var byPair = new Dictionary<long, List<CursorRole>>();

        // Walking SchemeOrder fixes the order of the steps and of the roles in each. When Arrow
        // and Hand share a pair they make one step with both roles.
        foreach (CursorRole role in CursorRoles.SchemeOrder)
        {
            if (role != CursorRole.Arrow && role != CursorRole.Hand) continue;

            // The first status entry for the role is the one used; any later duplicate is ignored.
            RoleStatus? s = status.Roles.FirstOrDefault(r => r != null && r.Role == role);
            if (s == null) continue;

            // A role with no pair id, or an id of zero or below, cannot be re-laid and is skipped
            // without a step.
            if (!s.PairId.HasValue || s.PairId.Value <= 0) continue;
            if (s.IsOurs && s.FileExists) continue;

            if (!byPair.TryGetValue(s.PairId.Value, out List<CursorRole>? roles))
            {
                roles = new List<CursorRole>();
                byPair[s.PairId.Value] = roles;
                // The step is given the same list that later roles are added to, so a second role
                // joins the step already created.
                steps.Add(new ReapplyStep(s.PairId.Value, roles));
            }

            roles.Add(role);
        }

        return steps;
    }

    private static BannerAction ReapplyAction(bool canReapply)
        => canReapply ? BannerAction.ApplyAgain : BannerAction.None;

    private static string ReapplyText(bool canReapply, UiStrings s)
        => canReapply ? s.ActionApplyAgain : "";

    private static bool SamePair(RoleStatus a, RoleStatus b)
    {
        // With either id unset, the pairs are told apart by an ordinal comparison of their names
        // instead; two null names count as the same pair.
        if (!a.PairId.HasValue || !b.PairId.HasValue)
            return string.Equals(a.PairName, b.PairName, StringComparison.Ordinal);

        return a.PairId.Value == b.PairId.Value;
    }

    private static string NameOf(RoleStatus role, UiStrings s)
    {
        // The name is cut to 60 characters. When nothing usable is left, the id is written as
        // "#42", and with no id the unknown-pair text is used.
        string name = DisplayText.Clean(role.PairName, MaxNameLength);
        if (name.Length > 0) return name;

        return role.PairId.HasValue
            ? "#" + role.PairId.Value.ToString(CultureInfo.InvariantCulture)
            : s.StatusUnknownPair;
    }
}

/// <summary>
/// The app's text scale: one factor from which every font size and line height on the page is
/// derived, so that they all move together.
/// </summary>
public static class TextScale
{
    /// <summary>Smallest factor.</summary>
    public const double Min = 1.0;

    /// <summary>Largest factor.</summary>
    public const double Max = 2.25;

    /// <summary>The lowest value the slider offers, in percent.</summary>
    public const int MinPercent = 100;

    /// <summary>The highest value the slider offers, in percent.</summary>
    public const int MaxPercent = 225;

    /// <summary>
    /// Boundary between the two ways a value can be written: "150" means 150%, "1.5" also
    /// means 150%; a value at or above this is read as a percentage.
    /// </summary>
    public const int PercentThreshold = 10;

    /// <summary>Where Windows keeps its text scale, per user.</summary>
    public const string RegistryKey = @"Software\Microsoft\Accessibility";

    /// <summary>Value name under <see cref="RegistryKey"/>.</summary>
    public const string RegistryValue = "TextScaleFactor";

    /// <summary>Closeness under which two factors count as the same.</summary>
    public const double Epsilon = 0.001;

    /// <summary>
    /// Keeps a factor between <see cref="Min"/> and <see cref="Max"/>; anything that is not a
    /// positive number means 1.
    /// </summary>
    public static double Clamp(double factor)
    {
        // NaN, infinities, zero and negatives all become 1, the default, rather than the lower
        // bound.
        if (double.IsNaN(factor) || double.IsInfinity(factor) || factor <= 0)
            return 1;
        if (factor < Min)
            return Min;
        if (factor > Max)
            return Max;
        return factor;
    }

    /// <summary>
    /// A factor from a percentage. Unset, zero, or negative all mean 100%.
    /// </summary>
    public static double FromPercent(long? percent)
    {
        // A percentage clamps like a factor: 300 gives 3.0, clamped to 2.25; 50 gives 0.5, clamped
        // to 1.0.
        if (percent == null || percent.Value <= 0)
            return 1;

        return Clamp(percent.Value / 100.0);
    }

    /// <summary>
    /// Reads what the slider's own text box accepted: a percentage ("150" or "150%") or the
    /// factor itself ("1.5"). A value with a percent sign, or at or above
    /// <see cref="PercentThreshold"/>, is a percentage. Null when the text is not a number.
    /// </summary>
    public static double? Parse(string? text)
    {
        // A comma is read as a decimal point, so "1,5" gives 1.5. Because NumberStyles only allows
        // a decimal point, "1,500" reads as 1.5 rather than 1500.
        string source = (text ?? "").Trim().Replace(',', '.');
        if (source.Length == 0)
            return null;

        bool isPercent = source.EndsWith("%", StringComparison.Ordinal);
        if (isPercent)
            source = source.Substring(0, source.Length - 1).TrimEnd();

        // Signs and thousands separators are refused, so "-1.5" returns null instead of clamping.
        if (!double.TryParse(source, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out double value))
            return null;
        if (double.IsNaN(value) || double.IsInfinity(value))
            return null;
        // "9" stays a factor and clamps to 2.25, "10" means 10% and clamps to 1.0, and "150" or
        // "150%" gives 1.5.
        if (isPercent || value >= PercentThreshold)
            value /= 100.0;

        return Clamp(value);
    }

    /// <summary>
    /// One raw measurement scaled by the clamped factor, rounded to whole pixels and never
    /// below 1; a size that is not positive gives 0.
    /// </summary>
    public static double Size(double baseSize, double factor)
    {
        // NaN and sizes of zero or below give 0. The factor is clamped, so the result stays
        // between the base size and 2.25 times it.
        if (baseSize <= 0 || double.IsNaN(baseSize))
            return 0;

        // 18 at 1.25 gives 22.5, which rounds away from zero to 23; banker's rounding would give
        // 22.
        double size = Math.Round(baseSize * Clamp(factor), MidpointRounding.AwayFromZero);
        return size < 1 ? 1 : size;
    }

    /// <summary>
    /// One line height at a factor, scaled the same way the font sizes are.
    /// </summary>
    public static double LineHeight(double baseLineHeight, double factor)
        => Size(baseLineHeight, factor);

    /// <summary>
    /// Maps the factor to the sizes the page reads: one font size and one line height per
    /// text role.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, double>> Typography(double factor)
    {
        double value = Clamp(factor);
        // Two entries per ramp step: a font size and a line height.
        var values = new List<KeyValuePair<string, double>>(Ramp.Length * 2);

        foreach (TypeStep step in Ramp)
        {
            // The key names are what the page looks up, so renaming a step changes the resource it
            // sets.
            values.Add(new KeyValuePair<string, double>(
                "Kids.FontSize." + step.Name, Size(step.Size, value)));
            values.Add(new KeyValuePair<string, double>(
                "Kids.LineHeight." + step.Name, LineHeight(step.LineHeight, value)));
        }

        return values;
    }

    /// <summary>The app's type ramp at 100%.</summary>
    private static readonly TypeStep[] Ramp =
    {
        new TypeStep("Title",             28, 36),
        new TypeStep("Heading",           24, 32),
        new TypeStep("PairName",          20, 28),
        new TypeStep("Body",              18, 26),
        new TypeStep("ButtonPrimary",     22, 28),
        new TypeStep("ButtonSecondary",   18, 24),
        new TypeStep("Caption",           16, 24),
    };

    /// <summary>One text role's size and line height on the app's ramp.</summary>
    private readonly struct TypeStep
    {
        public TypeStep(string name, double size, double lineHeight)
        {
            Name = name;
            Size = size;
            LineHeight = lineHeight;
        }

        /// <summary>The role this is for.</summary>
        public string Name { get; }

        /// <summary>Its font size at 100%.</summary>
        public double Size { get; }

        /// <summary>Its line height at 100%.</summary>
        public double LineHeight { get; }
    }

    /// <summary>
    /// Whether two factors are the same once clamped.
    /// </summary>
    public static bool Same(double a, double b)
        => Math.Abs(Clamp(a) - Clamp(b)) < Epsilon;
}

/// <summary>
/// One toast that is on screen, or has been, with the payload needed to take back what it
/// announced.
/// </summary>
public sealed class ToastItem<TPayload>
{
    internal ToastItem(int id, ToastKind kind, TPayload payload, CountdownClock dwell)
    {
        Id = id;
        Kind = kind;
        Payload = payload;
        Dwell = dwell;
    }

    /// <summary>
    /// Identifies this toast, so an Undo or a Close goes to the toast it was built for rather
    /// than to whatever the queue has moved on to.
    /// </summary>
    public int Id { get; }

    /// <summary>Why the toast exists.</summary>
    public ToastKind Kind { get; }

    /// <summary>What taking it back means.</summary>
    public TPayload Payload { get; }

    internal CountdownClock Dwell { get; }
}

/// <summary>
/// What one <see cref="ToastQueue{TPayload}.Show"/> did: which toast is on screen now, and which
/// one it replaced. The replaced one is gone rather than returned to the queue.
/// </summary>
public sealed class ToastChange<TPayload>
{
    internal ToastChange(ToastItem<TPayload> shown, ToastItem<TPayload>? replaced)
    {
        Shown = shown;
        Replaced = replaced;
    }

    /// <summary>The toast that is on screen now.</summary>
    public ToastItem<TPayload> Shown { get; }

    /// <summary>The one it put it over, or null when the queue was empty.</summary>
    public ToastItem<TPayload>? Replaced { get; }
}

/// <summary>
/// One toast at a time. Owns no UI and no timer of its own: the dwell is a
/// <see cref="CountdownClock"/> driven by the times the shell passes in.
/// </summary>
public sealed class ToastQueue<TPayload>
{
    private readonly TimeSpan _dwell;
    private ToastPause _paused = ToastPause.None;
    private int _nextId;

    /// <summary>Creates a queue whose toasts stay up for <paramref name="dwell"/>.</summary>
    public ToastQueue(TimeSpan dwell)
    {
        // A zero or negative dwell is refused here, before any toast is created.
        if (dwell <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(dwell));
        }
        _dwell = dwell;
    }

    /// <summary>Dwell a shown toast is held for.</summary>
    public TimeSpan DwellTime => _dwell;

    /// <summary>The toast on screen, or null.</summary>
    public ToastItem<TPayload>? Current { get; private set; }

    /// <summary>
    /// Puts a toast over whatever is up now. The new toast gets a full dwell of its own.
    /// </summary>
    public ToastChange<TPayload> Show(ToastKind kind, TPayload payload, TimeSpan now)
    {
        ToastItem<TPayload>? replaced = Current;

        var dwell = new CountdownClock(_dwell);
        dwell.Start(now);

        // A pointer or keyboard hold that is still in place carries over to the new toast.
        if ((_paused & ToastPause.Hover) != 0)
        {
            dwell.Pause(now);
        }
        if ((_paused & ToastPause.Focus) != 0)
        {
            dwell.Pause(now);
        }

        // The id is taken before its first use, so ids start at 1. The replaced toast is dropped,
        // not queued.
        var item = new ToastItem<TPayload>(++_nextId, kind, payload, dwell);
        Current = item;
        return new ToastChange<TPayload>(item, replaced);
    }

    /// <summary>
    /// Holds or resumes the dwell for one reason. Reasons are independent: the mouse leaving the
    /// button does not resume a dwell that is also held because the button has keyboard focus.
    /// </summary>
    public void SetPaused(ToastPause reason, bool paused, TimeSpan now)
    {
        foreach (ToastPause flag in new[] { ToastPause.Hover, ToastPause.Focus })
        {
            if ((reason & flag) == 0) continue;

            bool wasPaused = (_paused & flag) != 0;
            // Setting a reason that is already in force does nothing, so the clock is never paused
            // or resumed twice for it.
            if (paused == wasPaused) continue;

            if (paused) _paused |= flag;
            else _paused &= ~flag;

            // The flag is still recorded with nothing on screen, and the next Show picks it up.
            if (Current == null) continue;
            if (paused) Current.Dwell.Pause(now);
            else Current.Dwell.Resume(now);
        }
    }

    /// <summary>
    /// How much of the current toast's dwell is left; zero when nothing is showing.
    /// </summary>
    public TimeSpan Remaining(TimeSpan now) => Current?.Dwell.Remaining(now) ?? TimeSpan.Zero;

    /// <summary>
    /// Ends the current toast once its time is up, returning it. Null while it still has some,
    /// and while nothing is showing.
    /// </summary>
    public ToastItem<TPayload>? Tick(TimeSpan now)
    {
        ToastItem<TPayload>? current = Current;
        if (current == null || !current.Dwell.IsFinished(now))
        {
            return null;
        }

        Current = null;
        // Any hold is cleared when a toast ends, so a hover left over from it does not freeze the
        // next one.
        _paused = ToastPause.None;
        return current;
    }

    /// <summary>
    /// Ends the toast with this id and hands its payload up to be undone. An id that no longer
    /// matches the current toast does nothing.
    /// </summary>
    public bool TryUndo(int id, out TPayload payload)
    {
        ToastItem<TPayload>? current = Current;
        if (current == null || current.Id != id)
        {
            // On a mismatch the payload is only the type's default and must not be undone.
            payload = default!;
            return false;
        }

        payload = current.Payload;
        Current = null;
        _paused = ToastPause.None;
        return true;
    }

    /// <summary>Ends the toast with this id. False when it is not the current one.</summary>
    public bool Dismiss(int id)
    {
        if (Current == null || Current.Id != id)
        {
            return false;
        }

        Current = null;
        _paused = ToastPause.None;
        return true;
    }
}
/// <summary>
/// Keeps customized trail effects in their own folder under the app's data root.
/// </summary>
internal sealed class TrailCustomizationStore
{
    private readonly MelleVel.Core.Trails.TrailLibraryStore _store;

    public TrailCustomizationStore(IAppPaths paths, IClock clock)
    {
        _store = new MelleVel.Core.Trails.TrailLibraryStore(
            new MelleVel.Windows.WindowsAppPaths(Path.Combine(paths.DataRoot, "custom-effects")),
            clock, null);
    }

    public MelleVel.Core.Api.TrailManifest Get(int id) => _store.TryGet(id, out var entry)
        ? entry.Manifest
        : null;

    public void Save(MelleVel.Core.Api.TrailManifest manifest) => _store.Commit(manifest);
}
