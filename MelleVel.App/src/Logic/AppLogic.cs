using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using MelleVel.Core.Links;
using MelleVel.Core.Scheme;

namespace MelleVel.App.Logic;

/// <summary>
/// Decides which roles a click would actually change, and explains what is about to happen
/// before a click that changes the cursor for the whole computer. Windows-free: the shell only
/// renders what these return.
/// </summary>
public static class RoleSelection
{
    /// <summary>
    /// Resolves the roles a click would change. <c>false</c> when this pair cannot fill what
    /// was asked for — <c>problem</c> says why, in a form fit to show the person.
    /// </summary>
    public static bool TrySelect(MelleVel.Core.Library.LibraryEntry entry, ApplyMode mode, UiStrings s,
        out IReadOnlyList<CursorRole> roles, out string problem)
    {
        if (entry == null) throw new ArgumentNullException(nameof(entry));
        if (s == null) throw new ArgumentNullException(nameof(s));

        // Both flags are read before the mode is examined, so the default branch can take
        // whichever of the two the pair has.
        bool hasArrow = entry.Cursors.ContainsKey(CursorRole.Arrow);
        bool hasHand = entry.Cursors.ContainsKey(CursorRole.Hand);
        // Capacity two: at most Arrow and Hand can be chosen.
        var chosen = new List<CursorRole>(2);
        // Stays empty on success, so a caller that reads it only on failure never sees stale text.
        problem = "";

        switch (mode)
        {
            case ApplyMode.Arrow:
                if (hasArrow) chosen.Add(CursorRole.Arrow); else problem = s.MissingArrow;
                break;
            case ApplyMode.Hand:
                if (hasHand) chosen.Add(CursorRole.Hand); else problem = s.MissingHand;
                break;
            // Any mode other than Arrow or Hand takes what the pair has and fails only when it has
            // neither; a pair with just one role still succeeds here.
            default:
                if (hasArrow) chosen.Add(CursorRole.Arrow);
                if (hasHand) chosen.Add(CursorRole.Hand);
                if (chosen.Count == 0) problem = s.NothingToApply;
                break;
        }

        roles = chosen;
        return chosen.Count > 0;
    }

    /// <summary>How a role set reads as the <see cref="ApplyMode"/> that produced it.</summary>
    public static ApplyMode ModeFor(IReadOnlyList<CursorRole> roles)
    {
        if (roles == null) throw new ArgumentNullException(nameof(roles));
        bool arrow = false, hand = false;
        foreach (CursorRole role in roles)
        {
            if (role == CursorRole.Arrow) arrow = true;
            else if (role == CursorRole.Hand) hand = true;
        }
        // An empty list, or one with neither role, reads as Both, as does one with both.
        if (arrow && !hand) return ApplyMode.Arrow;
        if (hand && !arrow) return ApplyMode.Hand;
        return ApplyMode.Both;
    }

    /// <summary>The sentence put on the window before a change to <paramref name="roles"/>.</summary>
    public static string DescribeChange(IReadOnlyList<CursorRole> roles, UiStrings s)
    {
        // Relies on ModeFor, so an empty role list gets the two-role sentence.
        switch (ModeFor(roles))
        {
            case ApplyMode.Hand: return s.ConfirmChangesHand;
            case ApplyMode.Arrow: return s.ConfirmChangesArrow;
            default: return s.ConfirmChangesBoth;
        }
    }
}

/// <summary>
/// The web addresses the app is willing to open itself. An address is checked here before it
/// is handed to a browser.
/// </summary>
public static class SiteLinks
{
    /// <summary>The website's home page.</summary>
    public const string Home = "https://pointer-gallery.example/";

    /// <summary>
    /// The home page with the Windows destination in its fragment — the one address with a
    /// fragment that is admitted.
    /// </summary>
    public const string HomeWithWindowsDestination = "https://pointer-gallery.example/#mellevel=windows";

    /// <summary>The Windows download page.</summary>
    public const string DownloadPage = "https://pointer-gallery.example/windows";

    private const string SiteHost = "pointer-gallery.example";
    private const int MaxLength = 2048;

    /// <summary>
    /// Whether <paramref name="pageUrl"/> is an address worth opening: either exactly
    /// <see cref="HomeWithWindowsDestination"/>, or an HTTPS address under <see cref="Home"/> on
    /// our host with no userinfo, no non-default port, no fragment, and nothing but printable
    /// ASCII. Anything malformed is dropped here rather than handed to the shell.
    /// </summary>
    public static bool TryGetPageUrl(string? pageUrl, [NotNullWhen(true)] out Uri? uri)
    {
        uri = null;
        // Matched exactly and ordinally before the general checks, because the general rules
        // reject any fragment and this address carries one.
        if (string.Equals(pageUrl, HomeWithWindowsDestination, StringComparison.Ordinal))
        {
            uri = new Uri(HomeWithWindowsDestination, UriKind.Absolute);
            return true;
        }
        // The exact match above has already handled the one admitted address, so null and empty
        // are turned away only after it.
        if (string.IsNullOrEmpty(pageUrl) || pageUrl!.Length > MaxLength)
            return false;

        foreach (char c in pageUrl)
        {
            // Space and control characters, anything outside printable ASCII, and the listed
            // delimiters are rejected outright before parsing, so Uri never gets a chance to
            // normalise or escape them into an address that passes.
            if (c <= ' ' || c >= 0x7F || c == '"' || c == '\\'
                || c == '<' || c == '>' || c == '`' || c == '^' || c == '|'
                || c == '{' || c == '}')
                return false;
        }
        // An ordinal prefix check on the raw text, done before parsing so the checks after it
        // apply to what was actually written.
        if (!pageUrl!.StartsWith(Home, StringComparison.Ordinal))
        {
            return false;
        }
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out Uri? admitted))
        {
            return false;
        }
        // Checked again on the parsed form: a string that passes the prefix test can still parse
        // to a different scheme, host, port or userinfo.
        if (!string.Equals(admitted.Scheme, "https", StringComparison.Ordinal))
            return false;
        if (!string.Equals(admitted.Host, SiteHost, StringComparison.Ordinal))
            return false;
        // An explicit default port such as :443 still counts as default and is admitted; any other
        // port, any userinfo and any fragment are refused.
        if (!admitted.IsDefaultPort || admitted.UserInfo.Length > 0 || admitted.Fragment.Length > 0)
            return false;

        uri = admitted;
        return true;
    }
}
