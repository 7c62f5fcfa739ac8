/*
 * A node's region mark: its two-letter region code drawn as bold text at the given size.
 */
using System.Windows;

namespace CalroTor.Windows;

internal static class FlagIcon
{
    public static FrameworkElement Create(string code, double size)
    {
        var text = LayoutFactory.Text(code, size * .55, "AccentTextBrush", true);
        text.ToolTip = code;
        return text;
    }
}
