/*
 * Builds WPF elements in code and returns each one, so calls can nest into a single expression.
 * Colours are attached by resource key with SetResourceReference, so elements follow ApplyTheme,
 * which replaces the brushes in the application's resources. Stack, Row, Columns and Put assemble
 * layouts, and Gap sets margins before nesting.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;
using System.Windows.Automation.Peers;

namespace CalroTor.Windows;

internal static class LayoutFactory
{
    /// <summary>
    /// Reports no automation peer, so screen readers skip the icon glyph and read only the text or
    /// name beside it.
    /// </summary>
    private sealed class DecorativeGlyph : TextBlock
    {
        protected override AutomationPeer? OnCreateAutomationPeer() => null;
    }

    /// <summary>
    /// With trim set, text stays on one line and ends in an ellipsis; otherwise it wraps. Bold
    /// means SemiBold.
    /// </summary>
    public static TextBlock Text(string value, double size = 13, string brush = "TextBrush", bool bold = false, bool trim = false)
    {
        var text = new TextBlock
        {
            Text = value,
            FontSize = size,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            TextWrapping = trim ? TextWrapping.NoWrap : TextWrapping.Wrap,
            TextTrimming = trim ? TextTrimming.CharacterEllipsis : TextTrimming.None,
            VerticalAlignment = VerticalAlignment.Center
        };
        // A dynamic reference to the key in brush, so a theme change repaints the text.
        text.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return text;
    }

    public static TextBlock Icon(string glyph, double size = 16, string brush = "AccentBrush")
    {
        var icon = new DecorativeGlyph
        {
            Text = glyph,
            FontSize = size,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            VerticalAlignment = VerticalAlignment.Center,
            Focusable = false
        };
        icon.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return icon;
    }

    public static Border Card(UIElement item, double paddingValue = 16, string brush = "SurfaceBrush", double radius = 16)
    {
        var border = new Border
        {
            Child = item,
            Padding = new Thickness(paddingValue),
            CornerRadius = new CornerRadius(radius),
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true
        };
        border.SetResourceReference(Border.BackgroundProperty, brush);
        border.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
        return border;
    }

    public static Button Button(object content, Action action, string? style = null, string? automationName = null)
    {
        var button = new Button { Content = content };
        if (style != null) button.SetResourceReference(FrameworkElement.StyleProperty, style);
        // Gives the button an accessible name, which is needed when its content is only an icon.
        if (automationName != null) AutomationProperties.SetName(button, automationName);
        button.Click += (_, _) => action();
        return button;
    }

    public static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children) panel.Children.Add(child);
        return panel;
    }

    public static StackPanel Row(params UIElement[] children)
    {
        // Reuses Stack and only flips the orientation.
        var panel = Stack(children);
        panel.Orientation = Orientation.Horizontal;
        return panel;
    }

    /// <summary>
    /// Arguments are named top, left, right, bottom, but Thickness takes left, top, right, bottom,
    /// so Gap(x, left: 8) yields Thickness(8, 0, 0, 0). The whole margin is replaced, so an earlier
    /// Gap on the same element is lost.
    /// </summary>
    public static T Gap<T>(this T item, double top = 0, double left = 0, double right = 0, double bottom = 0) where T : FrameworkElement
    {
        item.Margin = new Thickness(left, top, right, bottom);
        return item;
    }

    public static ScrollViewer Scroll(UIElement content) => new()
    {
        Content = content,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        Focusable = false
    };

    /// <summary>
    /// Each value is a star weight: Columns(1, 2) gives the first column one third of the width and
    /// the second two thirds.
    /// </summary>
    public static Grid Columns(params double[] proportions)
    {
        var grid = new Grid();
        foreach (var value in proportions) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(value, GridUnitType.Star) });
        return grid;
    }

    public static T Put<T>(Grid grid, T element, int column = 0, int row = 0) where T : UIElement
    {
        Grid.SetColumn(element, column);
        Grid.SetRow(element, row);
        grid.Children.Add(element);
        return element;
    }

    public static UIElement LabeledIcon(string glyph, string value, string brush = "TextBrush") => Row(Icon(glyph, 15, "AccentBrush"), Gap(Text(value, 13, brush, true), left: 8));

    public static Ellipse Dot(string brush, double size = 7)
    {
        var dot = new Ellipse
        {
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center
        };
        dot.SetResourceReference(Shape.FillProperty, brush);
        return dot;
    }

    public static Ellipse UnreadDot() => Dot("DangerBrush");

    public static Border Divider(double height = 1)
    {
        var divider = new Border
        {
            Height = height
        };
        divider.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
        return divider;
    }

    public static SolidColorBrush Color(string value) => new((Color)ColorConverter.ConvertFromString(value));

    /// <summary>
    /// A one-time lookup: the brush returned is the one current now and does not follow later
    /// ApplyTheme calls. FindResource throws if the key is absent.
    /// </summary>
    public static Brush Brush(string key) => (Brush)Application.Current.FindResource(key);

    /// <summary>
    /// Each palette holds 13 colours. The first ten fill the brush keys below in order, and the
    /// last three are the hero gradient stops. Any theme other than "blue" or "violet", including
    /// null, gets the third palette.
    /// </summary>
    public static void ApplyTheme(string theme)
    {
        string[] palette = theme switch
        {
            "blue" => ["#F1F6FB", "#E7F0F9", "#F4F8FC", "#DCE7F2", "#142B40", "#485F76", "#DDEBF8", "#25557D", "#3976A4", "#D3E5F6", "#EFF7FE", "#DDECF9", "#E6F1FB"],
            "violet" => ["#F7F3FA", "#F1EAF7", "#F8F5FB", "#E9DFF0", "#2C1C3E", "#645475", "#EDE2F6", "#573D7D", "#7956A2", "#E8DBF3", "#F8F2FC", "#EFE1F8", "#F3EAF9"],
            _ => ["#F2F6EF", "#E8F0E5", "#F4F7F2", "#DFE9DF", "#162C23", "#50685B", "#DDEDE2", "#254D3B", "#4C8C65", "#D2E7D6", "#EEF6EB", "#DDEEDF", "#E8F1E3"]
        };
        var names = new[] { "Window", "Sidebar", "SurfaceAlt", "Border", "Text", "Muted", "AccentSoft", "Accent", "Signal", "Selection" };
        var resources = Application.Current.Resources;
        // Index i pairs names[i] with palette[i], so i = 0 stores palette[0] as WindowBrush. Replacing
        // entries repaints every dynamic reference.
        for (var i = 0; i < names.Length; i++) resources[names[i] + "Brush"] = Color(palette[i]);
        // AccentTextBrush is the same brush object as AccentBrush. It is set after the loop so it
        // picks up the new accent.
        resources["AccentTextBrush"] = resources["AccentBrush"];
        // A diagonal gradient from top left to bottom right, with the middle stop 56 percent of
        // the way along.
        resources["HeroBrush"] = new LinearGradientBrush(new GradientStopCollection { new GradientStop(Color(palette[10]).Color, 0), new GradientStop(Color(palette[11]).Color, 0.56), new GradientStop(Color(palette[12]).Color, 1) }, new Point(0, 0), new Point(1, 1));
    }
}
