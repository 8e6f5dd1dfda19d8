/*
 * Tests the WPF-free app logic: startup argument parsing, LinkRouter routing with its repeat
 * debounce and decline hold, StatusPresenter and StatusCard for each scheme state, undo plans and
 * the QuickUndo countdown, apply outcome messages, and site link checks. Helpers build parsed
 * links and scheme statuses, so each test names only the roles it needs. Elapsed time is passed in
 * as a TimeSpan, which lets each timing case be traced with exact numbers.
 */
using System;
using System.Collections.Generic;
using MelleVel;
using MelleVel.App.Logic;
using MelleVel.Core.Links;
using MelleVel.Core.Scheme;
using Xunit;

namespace MelleVel.Tests;

public class AppLogicTests
{
    /// <summary>
    /// English strings shared by all tests. Message checks compare against its members rather than
    /// literal text.
    /// </summary>
    private static readonly UiStrings S = UiStrings.For(UiLanguage.English);

    /// <summary>
    /// Parses a link, or fails the test with the parser's error as the message.
    /// </summary>
    private static MelleVelLink Link(string raw)
    {
        Assert.True(MelleVelLinkParser.TryParse(raw, out MelleVelLink link, out string error), error);
        return link;
    }

    /// <summary>
    /// Builds a status from a state and any number of roles.
    /// </summary>
    private static SchemeStatus Status(SchemeState state, params RoleStatus[] roles) =>
        new SchemeStatus { State = state, Roles = roles };

    /// <summary>
    /// Pair names follow "Pair N". A role counts as ours with its file present unless the caller
    /// says otherwise.
    /// </summary>
    private static RoleStatus Role(CursorRole role, long pairId, bool ours = true, bool fileExists = true) =>
        new RoleStatus { Role = role, PairId = pairId, PairName = "Pair " + pairId, IsOurs = ours, FileExists = fileExists };

    // --- startup arguments ---

    [Theory]
    [InlineData(new string[0], StartupAction.ShowMainWindow)]
    [InlineData(new[] { "--uninstall-cleanup" }, StartupAction.UninstallCleanup)]
    [InlineData(new[] { "--trail-host" }, StartupAction.TrailHost)]
    [InlineData(new[] { "--uri", "mellevel://apply/pair/42" }, StartupAction.HandleLink)]
    [InlineData(new[] { "--uri", "mellevel://open" }, StartupAction.ShowMainWindow)]
    public void StartupArguments_PickTheActionOfEachSwitch(string[] args, StartupAction expected)
    {
        // Without development mode: no arguments show the main window, and an open link also shows
        // it. Only rows routed to HandleLink carry a Link, as the last assertion checks.
        StartupRequest request = StartupArguments.Parse(args, developmentMode: false);

        Assert.Equal(expected, request.Action);
        Assert.False(request.IgnoredArguments);
        Assert.Equal(expected == StartupAction.HandleLink, request.Link != null);
    }

    [Fact]
    public void StartupArguments_TakeTheScreenshotSwitchOnlyInDevelopmentAndOpenAnywayOnWhatTheyDoNotKnow()
    {
        string[] args = { "--uri", "mellevel://restore", "--screenshot", "shot.png" };

        // The same arguments are parsed both ways. Development mode keeps the restore link and the
        // screenshot path.
        StartupRequest dev = StartupArguments.Parse(args, developmentMode: true);
        StartupRequest release = StartupArguments.Parse(args, developmentMode: false);

        Assert.Equal(StartupAction.HandleLink, dev.Action);
        Assert.Equal("shot.png", dev.ScreenshotPath);
        // Release mode does not know --screenshot, so it drops the whole request. It shows the
        // main window, flags IgnoredArguments, and forwards an open link in place of the restore
        // link.
        Assert.Equal(StartupAction.ShowMainWindow, release.Action);
        Assert.True(release.IgnoredArguments);
        Assert.Null(release.ScreenshotPath);
        Assert.Equal(new[] { "--uri", "mellevel://open" }, release.ForwardArguments());
    }

    // --- link routing ---

    [Theory]
    [InlineData("mellevel://open", LinkRoute.ShowHome)]
    [InlineData("mellevel://restore", LinkRoute.Restore)]
    [InlineData("mellevel://trail/off", LinkRoute.TrailOff)]
    [InlineData("mellevel://add/pair/7", LinkRoute.SavePair)]
    [InlineData("mellevel://apply/pair/7", LinkRoute.ApplyPair)]
    [InlineData("mellevel://apply/trail/2", LinkRoute.ConfirmTrail)]
    [InlineData("mellevel://dance/now", LinkRoute.NewerVersion)]
    public void LinkRouter_RoutesEachLinkKind(string raw, LinkRoute expected)
    {
        // A new router for each row, with apply links allowed and no time passed, so no debounce
        // or hold can interfere. dance/now is an unknown verb and routes to NewerVersion.
        Assert.Equal(expected, new LinkRouter().Route(Link(raw), applyLinksAllowed: true, TimeSpan.Zero));
    }

    [Fact]
    public void LinkRouter_DebouncesRepeatsAndSendsApplyLinksHomeWhenNotAllowed()
    {
        var router = new LinkRouter();
        MelleVelLink apply = Link("mellevel://apply/pair/7");

        // At 0 s apply links are not allowed, so the link goes home. At 10 s it is applied. At
        // 10.5 s the same link is ignored, while pair 8 at that same moment is applied, so repeats
        // are matched per link. At 11.5 s the first link passes again.
        Assert.Equal(LinkRoute.ShowHome, router.Route(apply, applyLinksAllowed: false, TimeSpan.Zero));
        Assert.Equal(LinkRoute.ApplyPair, router.Route(apply, true, TimeSpan.FromSeconds(10)));
        Assert.Equal(LinkRoute.Ignore, router.Route(apply, true, TimeSpan.FromSeconds(10.5)));
        Assert.Equal(LinkRoute.ApplyPair, router.Route(Link("mellevel://apply/pair/8"), true, TimeSpan.FromSeconds(10.5)));
        Assert.Equal(LinkRoute.ApplyPair, router.Route(apply, true, TimeSpan.FromSeconds(11.5)));
    }

    [Fact]
    public void LinkRouter_HoldsUnsolicitedLinksAfterThreeDeclines()
    {
        var router = new LinkRouter();
        MelleVelLink trail = Link("mellevel://apply/trail/2");
        // Declines at 0, 30 and 59 s. A trail link at 100 s is held as Ignore. By 120 s, 61 s
        // after the last decline, the hold is over and it asks for confirmation.
        router.RecordDecline(TimeSpan.FromSeconds(0));
        router.RecordDecline(TimeSpan.FromSeconds(30));
        router.RecordDecline(TimeSpan.FromSeconds(59));

        Assert.Equal(LinkRoute.Ignore, router.Route(trail, true, TimeSpan.FromSeconds(100)));
        Assert.Equal(LinkRoute.ConfirmTrail, router.Route(trail, true, TimeSpan.FromSeconds(120)));
    }

    // --- status banner and card ---

    [Theory]
    [InlineData(SchemeState.NotApplied, Tone.Neutral, StatusCardKind.None, BannerAction.None)]
    [InlineData(SchemeState.Ours, Tone.Success, StatusCardKind.None, BannerAction.None)]
    [InlineData(SchemeState.PartiallyReplaced, Tone.Warning, StatusCardKind.Replaced, BannerAction.ApplyAgain)]
    [InlineData(SchemeState.Replaced, Tone.Warning, StatusCardKind.Replaced, BannerAction.ApplyAgain)]
    [InlineData(SchemeState.FilesMissing, Tone.Warning, StatusCardKind.FilesMissing, BannerAction.ApplyAgain)]
    [InlineData(SchemeState.Interrupted, Tone.Error, StatusCardKind.Interrupted, BannerAction.RestorePrevious)]
    public void StatusPresenterAndCard_ShowEachSchemeState(SchemeState state, Tone tone, StatusCardKind kind, BannerAction action)
    {
        // Arrow is ours only in the Ours row, and Hand is always ours. So every other row has
        // exactly one role that is no longer ours. The card repeats the banner's action unless it
        // has no kind to show.
        SchemeStatus status = Status(state,
            Role(CursorRole.Arrow, 5, ours: state == SchemeState.Ours),
            Role(CursorRole.Hand, 5));

        Banner banner = StatusPresenter.Present(status, S);
        StatusCard card = StatusCard.From(status, elevated: false, S);

        Assert.Equal(tone, banner.Tone);
        Assert.Equal(action, banner.Action);
        Assert.Equal(kind, card.Kind);
        Assert.Equal(kind == StatusCardKind.None ? BannerAction.None : action, card.Action);
    }

    [Fact]
    public void StatusPresenter_PlansTheRepairOnlyForTheRolesNoLongerOurs()
    {
        SchemeStatus status = Status(SchemeState.Replaced,
            Role(CursorRole.Arrow, 5, ours: false),
            Role(CursorRole.Hand, 6, fileExists: false),
            Role(CursorRole.Wait, 9, ours: false));

        // Arrow (pair 5) is not ours, Hand (pair 6) is ours but its file is missing, and Wait
        // (pair 9) is not ours. The plan still holds only pairs 5 and 6, in that order, one role
        // each.
        IReadOnlyList<ReapplyStep> plan = StatusPresenter.PlanReapply(status);

        Assert.Equal(new long[] { 5, 6 }, new[] { plan[0].PairId, plan[1].PairId });
        Assert.Equal(new[] { CursorRole.Arrow }, plan[0].Roles);
        Assert.Equal(new[] { CursorRole.Hand }, plan[1].Roles);
        // An Interrupted scheme reports no applied pair ids, even though its role is ours.
        Assert.Empty(StatusPresenter.AppliedPairIds(Status(SchemeState.Interrupted, Role(CursorRole.Arrow, 5))));
    }

    // --- undo ---

    [Fact]
    public void UndoPlan_ForAnApplyGoesBackToTheEarlierPairOrScheme()
    {
        var arrowOnly = new[] { CursorRole.Arrow };
        SchemeStatus ours = Status(SchemeState.Ours, Role(CursorRole.Arrow, 5), Role(CursorRole.Hand, 6));

        // Arrow was on pair 5 before the apply. With pair 5 still in the library, undo reapplies
        // it and restores nothing.
        UndoPlan backToPair = UndoPlan.ForApply(ours, arrowOnly, new List<long> { 5, 6 });
        UndoPlan pairGone = UndoPlan.ForApply(ours, arrowOnly, new List<long> { 6 });
        UndoPlan notOurs = UndoPlan.ForApply(Status(SchemeState.NotApplied), arrowOnly, new List<long>());

        Assert.False(backToPair.RestorePrevious);
        Assert.Equal(5, Assert.Single(backToPair.Reapply).PairId);
        // With pair 5 gone from the library, undo restores the earlier scheme, marks itself
        // inexact, and still reapplies pair 6. When no scheme of ours was set, undo only restores.
        Assert.True(pairGone.RestorePrevious);
        Assert.False(pairGone.IsExact);
        Assert.Equal(6, Assert.Single(pairGone.Reapply).PairId);
        Assert.True(notOurs.RestorePrevious);
        Assert.Empty(notOurs.Reapply);
    }

    [Fact]
    public void UndoPlan_ForARestoreAppliesTheLibraryPairsAgain()
    {
        SchemeStatus before = Status(SchemeState.Ours, Role(CursorRole.Arrow, 5), Role(CursorRole.Hand, 5));

        // Both roles were on pair 5, so undoing a restore reapplies pair 5 in one step with both
        // roles.
        UndoPlan plan = UndoPlan.ForRestore(before, new List<long> { 5 });

        Assert.False(plan.RestorePrevious);
        ReapplyStep step = Assert.Single(plan.Reapply);
        Assert.Equal(new[] { CursorRole.Arrow, CursorRole.Hand }, step.Roles);
        // The plan is empty when the pair is no longer in the library, or when nothing of ours was
        // applied before.
        Assert.True(UndoPlan.ForRestore(before, new List<long>()).IsEmpty);
        Assert.True(UndoPlan.ForRestore(Status(SchemeState.NotApplied), new List<long> { 5 }).IsEmpty);
    }

    [Fact]
    public void QuickUndo_CountsDownOnlyWhileNothingHoldsItAndIsUsedOnce()
    {
        // A 10 s countdown starts at 0 s. At 2 s, hover and focus pause it with 8 s left.
        // Releasing hover at 20 s changes nothing while focus still holds it.
        var undo = new QuickUndo(TimeSpan.FromSeconds(10));
        undo.Start(TimeSpan.Zero);
        undo.SetPaused(UndoPause.Hover | UndoPause.Focus, true, TimeSpan.FromSeconds(2));
        undo.SetPaused(UndoPause.Hover, false, TimeSpan.FromSeconds(20));

        Assert.Equal(QuickUndoState.Offered, undo.State(TimeSpan.FromSeconds(30)));
        // Focus is released at 30 s, so the 8 s left run out at 38 s: Offered at 37 s, Lingering
        // at 38 s. The first TryUse succeeds and the second fails, leaving the state Used.
        undo.SetPaused(UndoPause.Focus, false, TimeSpan.FromSeconds(30));
        Assert.Equal(QuickUndoState.Offered, undo.State(TimeSpan.FromSeconds(37)));
        Assert.Equal(QuickUndoState.Lingering, undo.State(TimeSpan.FromSeconds(38)));
        Assert.True(undo.TryUse());
        Assert.False(undo.TryUse());
        Assert.Equal(QuickUndoState.Used, undo.State(TimeSpan.FromSeconds(39)));
    }

    // --- outcomes ---

    [Fact]
    public void OutcomePresenter_TellsOfAFailedApply()
    {
        // A registry error passes the result's Message through as technical details and allows a
        // retry. An invalid request does not allow one. A successful apply gives null, since there
        // is nothing to tell.
        MessageContent registry = OutcomePresenter.ForApply(
            new ApplyResult { Status = ApplyStatus.RegistryError, Message = "Access denied" }, S);
        MessageContent invalid = OutcomePresenter.ForApply(new ApplyResult { Status = ApplyStatus.InvalidRequest }, S);

        Assert.Equal(Tone.Error, registry.Tone);
        Assert.Equal(S.ApplyIncompleteTitle, registry.Title);
        Assert.Equal(S.ApplyRegistryError, registry.Body);
        Assert.Equal("Access denied", registry.TechnicalDetails);
        Assert.True(registry.RetrySensible);
        Assert.Equal(S.ApplyInvalid, invalid.Body);
        Assert.False(invalid.RetrySensible);
        Assert.Null(OutcomePresenter.ForApply(new ApplyResult { Status = ApplyStatus.Applied }, S));
    }

    [Fact]
    public void SiteLinks_AdmitTheDownloadPageAndPairPagesOfTheSite()
    {
        // The download page and a pair page on the gallery's own host are accepted. A page on
        // another host is refused.
        Assert.True(SiteLinks.TryGetPageUrl(SiteLinks.DownloadPage, out _));
        Assert.True(SiteLinks.TryGetPageUrl("https://pointer-gallery.example/pairs/42", out _));
        Assert.False(SiteLinks.TryGetPageUrl("https://downloads.example/windows", out _));
    }
}
