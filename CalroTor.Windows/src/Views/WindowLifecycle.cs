/*
 * Static builders that the checkout window uses while it lives, imported with "using static".
 * CheckoutHint is the icon-and-text line above the checkout actions.
 */
using System.Windows;

namespace CalroTor.Windows.Views;

internal static class WindowLifecycle
{
    public static UIElement CheckoutHint(string glyph, string text)
        => LayoutFactory.Row(LayoutFactory.Icon(glyph, 14), LayoutFactory.Text(text, 13, "MutedBrush").Gap(left: 8));
}
