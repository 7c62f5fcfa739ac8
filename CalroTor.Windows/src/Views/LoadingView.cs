/*
 * Builds a centred loading card: a small indeterminate progress bar above a status message. The
 * message is exposed to UI Automation as the bar's name and as a polite live region.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CalroTor.Windows.Views;

/// <summary>
/// Startup uses this orientation-neutral loading indicator until the user's language is known.
/// </summary>
internal static class LoadingView
{
    public static Border Create(string message)
    {
        var card = LayoutFactory.Card(CreateContent(message), 20, "SurfaceBrush", 14);
        card.MinHeight = 160;
        return card;
    }

    public static StackPanel CreateContent(string message)
    {
        // When the system turns client-area animations off, the bar is collapsed and the status
        // loses its top gap, leaving only the message.
        var animate = SystemParameters.ClientAreaAnimation;
        var progress = new ProgressBar
        {
            Width = 56,
            Height = 5,
            IsIndeterminate = true,
            Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            // The language has not loaded yet, so do not introduce English text here.
            // Its visible setup status is the accessible LabeledBy element.
            Visibility = animate ? Visibility.Visible : Visibility.Collapsed
        };
        progress.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "AccentSoftBrush");
        progress.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "AccentBrush");

        var status = LayoutFactory.Text(message, 13, "MutedBrush");
        status.TextAlignment = TextAlignment.Center;
        // Gives the bar its accessible name from the status text.
        AutomationProperties.SetLabeledBy(progress, status);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        status.Loaded += (_, _) =>
        {
            // Announces the message once the element is in the tree. The check avoids building a
            // peer when no client listens, and the ?. covers elements without a peer.
            if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
                UIElementAutomationPeer.CreatePeerForElement(status)?
                    .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        };

        var panel = LayoutFactory.Stack(progress, LayoutFactory.Gap(status, top: animate ? 8 : 0));
        panel.VerticalAlignment = VerticalAlignment.Center;
        return panel;
    }
}
