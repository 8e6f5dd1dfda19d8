/*
 * Tests app jobs that need no WPF: handing a link from a second launch to the running copy through
 * LinkHandoff, writing uninstall-cleanup lines with UninstallLog, and reading dev switches from
 * environment-style variables. The hand-over test posts work through a fake IPostedWork whose
 * settled flag decides whether the UI thread ever runs the work.
 */
using MelleVel.App.Logic;
using MelleVel.Core.Links;
using MelleVel.Core.Scheme;
using Xunit;

namespace MelleVel.Tests;

/// <summary>The app's start, hand-over, uninstall and dev screenshot jobs, as far as they run without WPF.</summary>
public class AppHostingTests
{
    [Fact]
    public void SecondLaunchHandsItsLinkToTheUiThreadOfTheRunningCopy()
    {
        // What Program.HandOver sends is what AppSession.OnForwardedArguments reads back.
        var sent = StartupArguments.Parse(new[] { "--uri", "mellevel://apply/pair/42?mode=hand" }, false).ForwardArguments();
        Assert.True(MelleVelLinkParser.TryParseCommandLine(sent, out MelleVelLink link, out string error), error);

        // The poster runs the work at once and returns work that is already settled, so Offer sees
        // the hand-over finish without waiting.
        var handoff = new LinkHandoff(work => { work(); return new PostedWork(settled: true); });
        MelleVelLink? handled = null;
        Assert.Equal(HandoffResult.Accepted, handoff.Offer(() => true, () => handled = link));
        Assert.Equal(42, handled!.PairId);
        Assert.Equal(ApplyMode.Hand, handled.Mode);
        // A first callback that answers false must give Declined. The second callback throws to
        // mark that a declined offer has no work to run.
        Assert.Equal(HandoffResult.Declined, handoff.Offer(() => false, () => throw new InvalidOperationException()));

        // A UI thread that never gets to the work: the link is taken back, so the launch may retry.
        var stuck = new PostedWork(settled: false);
        // The 20 ms timeout keeps the wait short. The work never settles, so Offer must give up
        // and cancel it, which the fake records in Cancelled.
        var busy = new LinkHandoff(_ => stuck, TimeSpan.FromMilliseconds(20));
        Assert.Equal(HandoffResult.TimedOut, busy.Offer(() => true, () => { }));
        Assert.True(stuck.Cancelled);
    }

    [Fact]
    public void UninstallCleanupLeavesOneLineInTheLogOfTheStateFolder()
    {
        using var state = new TempFolder();
        var now = new DateTimeOffset(2026, 12, 14, 8, 0, 0, TimeSpan.Zero);
        // An empty value name is logged as (Default), and a result with no exception gives exit=0.
        var restored = new RestoreResult { Status = RestoreStatus.Restored, Values = new[] { new RestoredValue { Name = "", Action = "removed" } } };
        Assert.True(UninstallLog.TryAppend(state.Path, UninstallLog.FormatLine(now, restored, null)));
        // With no result and an IOException, the line holds exit=1, the exception's type name, and
        // its message with double quotes turned into single quotes.
        Assert.True(UninstallLog.TryAppend(state.Path, UninstallLog.FormatLine(now, null, new IOException("disk \"full\""))));

        Assert.Equal(new[]
        {
            "2026-12-14T08:00:00Z uninstall-cleanup status=Restored exit=0 values=(Default):removed",
            "2026-12-14T08:00:00Z uninstall-cleanup exit=1 error=IOException message=\"disk 'full'\"",
        }, File.ReadAllLines(Path.Combine(state.Path, UninstallLog.FileName)));
    }

    [Fact]
    public void ScreenshotSwitchesCountOnlyInDevModeAndPickTheScene()
    {
        var variables = new Dictionary<string, string>
        {
            [DevEnvironment.DataRootVariable] = " /tmp/scratch ",
            [DevEnvironment.ScreenshotViewVariable] = "Gallery",
            [DevEnvironment.ScreenshotScaleVariable] = "150%",
            [DevEnvironment.TestLinkLagVariable] = "9000",
            [HomeScreenshotOptions.PageVariable] = "Trails",
            [HomeScreenshotOptions.StateVariable] = "missing:7",
        };
        // An unset name gives null, as an unset environment variable would.
        Func<string, string> get = name => variables.TryGetValue(name, out var value) ? value : null!;

        // The second argument is an identity function, so values reach Read as written. Without
        // the dev flag only DataRoot is taken, trimmed of its spaces; the view stays Main and the
        // scale stays null.
        var plain = DevEnvironment.Read(get, text => text);
        Assert.False(plain.IsDevMode);
        Assert.Equal("/tmp/scratch", plain.DataRoot);
        Assert.Equal(ScreenshotView.Main, plain.ScreenshotView);
        Assert.Null(plain.ScreenshotScale);

        // With the dev flag set, "150%" becomes 1.5, and a lag of 9000 ms is cut down to
        // MaxTestLinkLagMs.
        variables[DevEnvironment.DevVariable] = "1";
        var dev = DevEnvironment.Read(get, text => text);
        Assert.Equal(ScreenshotView.Gallery, dev.ScreenshotView);
        Assert.Equal(1.5, dev.ScreenshotScale);
        Assert.Equal(DevEnvironment.MaxTestLinkLagMs, dev.TestLinkLagMs);

        // "missing:7" selects the simulated FilesMissing state, and "Trails" selects that page.
        var scene = HomeScreenshotOptions.Read(get);
        Assert.Equal(GrownUpsPage.Trails, scene.Page);
        Assert.Equal(SchemeState.FilesMissing, scene.SimulatedStatus.State);
    }

    /// <summary>
    /// In this fake, settled work runs its continuation at once. Unsettled work never runs it, and
    /// only unsettled work is reported as cancelled by TryCancel.
    /// </summary>
    private sealed class PostedWork : IPostedWork
    {
        private readonly bool _settled;

        public PostedWork(bool settled) => _settled = settled;

        public bool Cancelled { get; private set; }

        public void WhenSettled(Action continuation)
        {
            if (_settled) continuation();
        }

        public bool TryCancel() => Cancelled = !_settled;
    }
}
