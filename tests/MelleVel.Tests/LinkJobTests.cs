using MelleVel.App.Logic;
using Xunit;

namespace MelleVel.Tests;

public class LinkJobTests
{
    [Fact]
    public void ForwardedLink_IsHandledOnlyWhenTheUiTakesItInTime()
    {
        int handled = 0;
        var running = new LinkHandoff(work => PostedWork.Run(work));
        var stuck = new LinkHandoff(work => new PostedWork(), TimeSpan.FromMilliseconds(20));

        Assert.Equal(HandoffResult.Accepted, running.Offer(() => true, () => handled++));
        Assert.Equal(HandoffResult.Declined, running.Offer(() => false, () => handled++));
        Assert.Equal(HandoffResult.TimedOut, stuck.Offer(() => true, () => handled++));
        Assert.Equal(1, handled);
    }

    /// <summary>Work posted to a UI thread that either runs it at once or never gets to it.</summary>
    private sealed class PostedWork : IPostedWork
    {
        private bool _started;

        public static PostedWork Run(Action work)
        {
            var posted = new PostedWork { _started = true };
            work();
            return posted;
        }

        public void WhenSettled(Action continuation)
        {
            if (_started) continuation();
        }

        public bool TryCancel() => !_started;
    }
}
