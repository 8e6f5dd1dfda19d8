using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace MelleVel.App.Controls;

/// <summary>
/// A decorative glyph: an image that is neither a control nor a content element for
/// UI Automation; the enclosing Button carries the name.
/// </summary>
internal sealed class Glyph : TextBlock
{
    public Glyph()
    {
        // Not focusable, so keyboard focus passes to the enclosing control.
        Focusable = false;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DecorativePeer(this);

    private sealed class DecorativePeer : FrameworkElementAutomationPeer
    {
        public DecorativePeer(FrameworkElement owner) : base(owner) { }

        /// <summary>
        /// Hidden from both the control and content views so screen readers announce only the
        /// enclosing Button.
        /// </summary>
        protected override bool IsControlElementCore() => false;

        protected override bool IsContentElementCore() => false;

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Image;
    }
}
