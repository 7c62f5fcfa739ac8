/*
 * Composes LayoutFactory pieces into the workspace's recurring blocks: section headers, rounded
 * icon tiles, button labels and metric cards. WorkspaceSectionHeader places a WorkspaceIcon tile
 * beside its text. Accent variants switch to the AccentSoftBrush and AccentTextBrush keys that
 * ApplyTheme sets.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;

namespace CalroTor.Windows;

internal static class WorkspaceStyle
{
    public static Grid WorkspaceSectionHeader(string glyph, string title, string? description = null, UIElement? action = null)
    {
        var heading = LayoutFactory.Text(title, 17, "TextBrush", true);
        // Marks the title as a level-two heading so screen reader users can jump between sections.
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        var textStack = LayoutFactory.Stack(heading);
        if (!string.IsNullOrEmpty(description))
            textStack.Children.Add(LayoutFactory.Gap(LayoutFactory.Text(description, 12, "MutedBrush"), top: 4));
        textStack.VerticalAlignment = VerticalAlignment.Center;

        var header = new Grid();
        // The columns are icon (auto), text (star, taking the remaining width) and, only when an
        // action is given, a third auto column. The text gets a 12 right margin only in that case.
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        LayoutFactory.Put(header, WorkspaceIcon(glyph, true, 34), 0);
        LayoutFactory.Put(header, LayoutFactory.Gap(textStack, left: 10, right: action == null ? 0 : 12), 1);
        if (action != null)
        {
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            LayoutFactory.Put(header, action, 2);
        }
        return header;
    }

    public static Border WorkspaceIcon(string glyph, bool accent = false, int size = 34)
    {
        // The glyph is half the tile size, divided as a double so odd sizes keep the half: 35
        // gives 17.5.
        var icon = LayoutFactory.Icon(glyph, size / 2d, accent ? "AccentTextBrush" : "MutedBrush");
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var border = LayoutFactory.Card(icon, 0, accent ? "AccentSoftBrush" : "SurfaceAltBrush", 10);
        border.BorderThickness = new Thickness(0);
        border.Width = border.Height = size;
        border.VerticalAlignment = VerticalAlignment.Center;
        return border;
    }

    public static StackPanel WorkspaceActionLabel(string glyph, string label)
    {
        var icon = LayoutFactory.Icon(glyph, 14, "AccentBrush");
        var text = LayoutFactory.Text(label, 13, "TextBrush", true);
        // Binds both foregrounds to the nearest ancestor Button, replacing the resource references
        // set by Icon and Text, so the label follows the colours that the button's style gives it.
        var foreground = new Binding(nameof(System.Windows.Controls.Control.Foreground))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1)
        };
        icon.SetBinding(TextBlock.ForegroundProperty, foreground);
        text.SetBinding(TextBlock.ForegroundProperty, foreground);
        return LayoutFactory.Row(icon, LayoutFactory.Gap(text, left: 7));
    }

    public static Border WorkspaceMetric(string glyph, string label, string value, bool emphasized = false)
    {
        var labelRow = new DockPanel();
        var icon = LayoutFactory.Gap(LayoutFactory.Icon(glyph, 14, "AccentBrush"), right: 7);
        // The icon is docked left, and the label, added last, fills the rest of the row.
        DockPanel.SetDock(icon, Dock.Left);
        labelRow.Children.Add(icon);
        labelRow.Children.Add(LayoutFactory.Text(label, 12, "MutedBrush"));

        var stack = LayoutFactory.Stack(labelRow, LayoutFactory.Gap(LayoutFactory.Text(value, 21, emphasized ? "AccentTextBrush" : "TextBrush", true), top: 7));
        stack.VerticalAlignment = VerticalAlignment.Center;
        var card = LayoutFactory.Card(stack, 12, emphasized ? "AccentSoftBrush" : "SurfaceAltBrush", 10);
        card.Margin = new Thickness(4);
        card.MinHeight = 76;
        return card;
    }
}
