/*
 * Builds the account workspace's pages, cards, fields and dialogs, and the invite-code page. A
 * page starts its load when WPF raises Loaded, under a token linked to the view's lifetime, and
 * cancels that load when the page is unloaded. ShowLoad shows a loading card while a load runs and
 * turns each kind of failure into a message card with a sign-in or retry button. The static
 * helpers build the styled parts and bind their brushes to theme resources. Other helpers open
 * only absolute https links, reduce markup to plain text, and cancel pending payment checks when
 * the signed-in account changes.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using CalroTor.Core.Services;
using Binding = System.Windows.Data.Binding;

namespace CalroTor.Windows.Views;

/// <summary>
/// Shared page, card, field and dialog helpers for the workspace views, and
/// the invite-code card.
/// </summary>
internal sealed partial class WorkspaceViews : IDisposable
{
    /// <summary>
    /// Wraps content in a scroll view and runs load on Loaded, at most once while a request is
    /// live; Page itself never clears the content, so load must fill or replace it.
    /// </summary>
    private FrameworkElement Page(Func<StackPanel, CancellationToken, Task> load)
    {
        StackPanel content = new() { Margin = new Thickness(0, 0, 2, 8) };
        FrameworkElement page = Scroll(content);
        CancellationTokenSource? request = null;
        page.Loaded += async (_, _) =>
        {
            // Loaded can fire again without an Unloaded in between, so an existing request means a
            // load has already started; after Dispose no new load starts.
            if (request != null || lifetime.IsCancellationRequested)
            {
                return;
            }

            // Linking to lifetime means both Unloaded and Dispose cancel the same token that load
            // receives.
            CancellationTokenSource source = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            request = source;
            CancellationToken token = source.Token;
            try
            {
                await load(content, token);
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception error)
            {
                // A failure after cancellation may belong to a page that is gone, so it is not
                // shown.
                if (!token.IsCancellationRequested)
                {
                    Failure(content, Localize("加载失败", "Couldn't load"), ApiMessage(error));
                }
            }
        };
        // Clearing request here lets the next Loaded, for example after switching tabs and back,
        // start a fresh load.
        page.Unloaded += (_, _) =>
        {
            request?.Cancel();
            request?.Dispose();
            request = null;
        };
        return page;
    }

    /// <summary>
    /// Clears content, shows a loading card, runs load, and maps its failures to message cards; the
    /// loading card is removed in finally whether load succeeded or failed.
    /// </summary>
    private async Task ShowLoad(StackPanel content, CancellationToken token, string title, Func<Task> load, string? glyph = null)
    {
        Border loading = LoadingView.Create(title);
        content.Children.Clear();
        content.Children.Add(loading);
        try
        {
            await load();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            // Cancellation that did not come from this page's token is shown as a changed sign-in
            // state rather than passed to ApiMessage.
            if (!token.IsCancellationRequested)
            {
                Failure(content, Localize("登录状态已更改", "Sign-in status changed"), Localize("请重新打开此页面。", "Open this page again."), null, glyph);
            }
        }
        catch (PanelException error) when (error.Kind == PanelErrorKind.Unauthorized)
        {
            if (!token.IsCancellationRequested)
            {
                Failure(content, Localize("登录已过期", "Session expired"), ApiMessage(error), SignInButton(), glyph);
            }
        }
        catch (Exception error)
        {
            if (!token.IsCancellationRequested)
            {
                // Retry reruns ShowLoad with the same token and delegate, which clears the failure
                // card and shows the loading card again.
                Failure(content, Localize("加载失败", "Couldn't load"), ApiMessage(error), ActionButton(Localize("重试", "Try Again"), () => ShowLoad(content, token, title, load, glyph), true), glyph);
            }
        }
        finally
        {
            // Remove does nothing if Failure has already cleared the loading card, so this is safe
            // after every path.
            content.Children.Remove(loading);
        }
    }

    /// <summary>
    /// With no client, shows a service notice whose retry button appears only when
    /// RefreshConfiguration is set; otherwise shows a sign-in prompt.
    /// </summary>
    private void MissingAccount(StackPanel content, string signInDetail, Window? dialog = null, string? icon = null)
    {
        content.Children.Clear();
        if (ClientProvider() is null)
        {
            content.Children.Add(Message(Localize("服务暂不可用", "Service unavailable"), Localize("请稍后重试。", "Try again shortly."), RefreshConfiguration == null ? null : ActionButton(Localize("重试", "Try Again"), RefreshConfiguration), icon));
            return;
        }

        content.Children.Add(Message(Localize("请先登录", "Sign in to continue"), signInDetail, SignInButton(dialog), icon));
    }

    /// <summary>
    /// Closes the given dialog before navigating, so the account page is not left behind a modal
    /// window.
    /// </summary>
    private Button SignInButton(Window? dialog = null) => ButtonFor(Localize("登录账号", "Sign In"), () =>
    {
        dialog?.Close();
        Navigate("account");
    }, true);

    /// <summary>
    /// The first arm that matches wins, so an Unauthorized PanelException gets the session text
    /// instead of its own localized message.
    /// </summary>
    private string ApiMessage(Exception error) => error switch
    {
        PanelException { Kind: PanelErrorKind.Unauthorized } => Localize("登录已过期，请重新登录。", "Your session expired. Sign in again."),
        PanelException panel => panel.LocalizedMessage(PreferEnglishMessages()),
        HttpRequestException => Localize("暂时无法连接服务，请稍后重试。", "Couldn't reach the service. Try again shortly."),
        TimeoutException or TaskCanceledException => Localize("请求超时，请稍后重试。", "The request timed out. Try again shortly."),
        _ => error.Message
    };

    /// <summary>
    /// A resource reference follows theme changes; elements that are not FrameworkElements are left
    /// unchanged.
    /// </summary>
    private static void SetBrush(DependencyObject element, DependencyProperty property, string key)
    {
        if (element is FrameworkElement framework)
        {
            framework.SetResourceReference(property, key);
        }
    }

    private static TextBlock Text(string text, double size = 14, string brush = "TextBrush", bool strong = false) => LayoutFactory.Text(text, size, brush, strong, false);

    private static TextBlock Heading(string title, double size = 17)
    {
        TextBlock heading = Text(title, size, "TextBrush", true);
        AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
        return heading;
    }

    private static TextBlock Note(string text) => Text(text, 13, "MutedBrush");

    /// <summary>
    /// Starts empty and collapsed; its polite live setting lets screen readers announce later
    /// reports without interrupting.
    /// </summary>
    private static TextBlock Feedback()
    {
        TextBlock feedback = Note("");
        feedback.Visibility = Visibility.Collapsed;
        AutomationProperties.SetLiveSetting(feedback, AutomationLiveSetting.Polite);
        return feedback;
    }

    /// <summary>
    /// A null or whitespace message hides the block, so Report(feedback, null) clears earlier
    /// errors; a visible message raises LiveRegionChanged when an automation peer exists.
    /// </summary>
    private static void Report(TextBlock feedback, string? message, bool isError = false)
    {
        feedback.Text = message ?? "";
        feedback.Visibility = string.IsNullOrWhiteSpace(message) ? Visibility.Collapsed : Visibility.Visible;
        SetBrush(feedback, TextBlock.ForegroundProperty, isError ? "DangerBrush" : "MutedBrush");
        if (feedback.Visibility == Visibility.Visible)
        {
            UIElementAutomationPeer.FromElement(feedback)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    private static StackPanel Column(params UIElement[] children)
    {
        StackPanel column = new();
        foreach (UIElement child in children)
        {
            Add(column, child);
        }

        return column;
    }

    /// <summary>
    /// The gap becomes the top margin only when the parent already has children, so the first child
    /// keeps its own spacing; the other margin sides are kept.
    /// </summary>
    private static void Add(StackPanel parent, UIElement child, double gap = 10)
    {
        if (child is FrameworkElement element && parent.Children.Count > 0)
        {
            element.Margin = new Thickness(element.Margin.Left, gap, element.Margin.Right, element.Margin.Bottom);
        }

        parent.Children.Add(child);
    }

    /// <summary>
    /// Replaces each child's margin with 8 right and 4 bottom, so buttons stay spaced when the
    /// panel wraps them onto new lines.
    /// </summary>
    private static WrapPanel Actions(params UIElement[] children)
    {
        WrapPanel actions = new();
        foreach (UIElement child in children)
        {
            if (child is FrameworkElement element)
            {
                element.Margin = new Thickness(0, 0, 8, 4);
            }

            actions.Children.Add(child);
        }

        return actions;
    }

    /// <summary>
    /// The 12 bottom margin separates stacked cards.
    /// </summary>
    private static Border Card(UIElement child, double padding = 20)
    {
        Border card = LayoutFactory.Card(child, padding, "SurfaceBrush", 14);
        card.Margin = new Thickness(0, 0, 0, 12);
        return card;
    }

    private static ScrollViewer Scroll(UIElement content) => LayoutFactory.Scroll(content);

    /// <summary>
    /// A glyph switches the body to the workspace section header; an action button is left-aligned
    /// below with a 14 gap.
    /// </summary>
    private static Border Message(string title, string detail, Button? action = null, string? glyph = null)
    {
        StackPanel body = glyph == null
            ? Column(Heading(title), Note(detail))
            : Column(WorkspaceStyle.WorkspaceSectionHeader(glyph, title, detail, null));
        if (action != null)
        {
            action.HorizontalAlignment = HorizontalAlignment.Left;
            Add(body, action, 14);
        }

        return Card(body, 22);
    }

    private static void Failure(StackPanel content, string title, string detail, Button? action = null, string? glyph = null)
    {
        content.Children.Clear();
        content.Children.Add(Message(title, detail, action, glyph));
    }

    private static Button MakeButton(string title, bool primary = false)
    {
        Button button = new() { Content = title, Padding = new Thickness(14, 7, 14, 7), MinHeight = 34 };
        if (primary)
        {
            button.SetResourceReference(FrameworkElement.StyleProperty, "PrimaryButton");
        }

        return button;
    }

    private static Button ButtonFor(string title, Action action, bool isPrimary = false)
    {
        Button button = MakeButton(title, isPrimary);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Disables the button for the whole async action so repeated clicks cannot start overlapping
    /// runs; the button is enabled again even when the action throws.
    /// </summary>
    private static Button ActionButton(string title, Func<Task> action, bool isPrimary = false)
    {
        Button button = MakeButton(title, isPrimary);
        button.Click += async (_, _) =>
        {
            if (!button.IsEnabled)
            {
                return;
            }

            button.IsEnabled = false;
            try
            {
                await action();
            }
            finally
            {
                button.IsEnabled = true;
            }
        };
        return button;
    }

    /// <summary>
    /// An element can have only one parent panel, so the input is detached first and can be reused;
    /// the label's Target routes its access key to the input.
    /// </summary>
    private static FrameworkElement Field(string title, Control input, string? placeholder = null)
    {
        if (input.Parent is Panel previous)
        {
            previous.Children.Remove(input);
        }

        Label label = new() { Content = title, Target = input, Padding = new Thickness(0, 0, 0, 6) };
        SetBrush(label, Control.ForegroundProperty, "MutedBrush");
        AutomationProperties.SetName(input, title);
        input.MinHeight = 38;
        // The placeholder overlay is built only for a TextBox with placeholder text; any other
        // control gets a plain label and input.
        if (input is not TextBox box || placeholder == null)
        {
            StackPanel plain = new();
            plain.Children.Add(label);
            plain.Children.Add(input);
            return plain;
        }

        // The hint's style keeps it collapsed and this trigger shows it only while the box's Text
        // is exactly empty.
        DataTrigger empty = new() { Binding = new Binding("Text") { Source = box }, Value = "" };
        empty.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Visible));
        Style hintStyle = new(typeof(TextBlock));
        hintStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
        hintStyle.Triggers.Add(empty);
        TextBlock hint = new()
        {
            Text = placeholder,
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Style = hintStyle
        };
        // Binding the hint's margin to the box padding lines it up with typed text; because it
        // ignores hit tests, clicks reach the box underneath.
        hint.SetBinding(FrameworkElement.MarginProperty, new Binding("Padding") { Source = box });
        SetBrush(hint, TextBlock.ForegroundProperty, "MutedBrush");
        AutomationProperties.SetHelpText(box, placeholder);

        Grid overlay = new();
        overlay.Children.Add(box);
        overlay.Children.Add(hint);
        StackPanel field = new();
        field.Children.Add(label);
        field.Children.Add(overlay);
        return field;
    }

    /// <summary>
    /// Places the input in a stretching column and the trailing button in a content-sized column 8
    /// units to its right.
    /// </summary>
    private static FrameworkElement FieldRow(string title, Control input, Button trailing)
    {
        if (input.Parent is Panel previous)
        {
            previous.Children.Remove(input);
        }

        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(input);
        Grid.SetColumn(trailing, 1);
        trailing.Margin = new Thickness(8, 0, 0, 0);
        row.Children.Add(trailing);

        Label label = new() { Content = title, Target = input, Padding = new Thickness(0, 0, 0, 6) };
        SetBrush(label, Control.ForegroundProperty, "MutedBrush");
        AutomationProperties.SetName(input, title);
        input.MinHeight = 38;
        StackPanel field = new();
        field.Children.Add(label);
        field.Children.Add(row);
        return field;
    }

    /// <summary>
    /// The left element fills the spare width; the right one is sized to its content, centered
    /// vertically and 12 units from the left.
    /// </summary>
    private static Grid Across(UIElement left, UIElement right)
    {
        Grid row = new();
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(left);
        Grid.SetColumn(right, 1);
        if (right is FrameworkElement element)
        {
            element.VerticalAlignment = VerticalAlignment.Center;
            element.Margin = new Thickness(12, 0, 0, 0);
        }

        row.Children.Add(right);
        return row;
    }

    /// <summary>
    /// MinWidth is capped at the requested width, so width 400 gives MinWidth 400 and width 600
    /// gives 470; a dialog without an owner appears in the taskbar and is centered on screen.
    /// </summary>
    private static (Window, StackPanel) Dialog(Window? owner, string title, double width = 600, double height = 540)
    {
        StackPanel content = new() { Margin = new Thickness(24, 18, 24, 20) };
        Window window = new()
        {
            Title = title,
            Width = width,
            Height = height,
            MinWidth = Math.Min(470, width),
            MinHeight = 300,
            Owner = owner,
            ShowInTaskbar = owner == null,
            ResizeMode = ResizeMode.CanResize,
            WindowStartupLocation = owner == null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
            Content = Scroll(content)
        };
        SetBrush(window, Control.BackgroundProperty, "WindowBrush");
        window.KeyDown += (_, args) =>
        {
            if (args.Key != Key.Escape)
            {
                return;
            }

            // Marking Escape handled stops it from also reaching the owner window.
            window.Close();
            args.Handled = true;
        };
        return (window, content);
    }

    private static Window? Owner(DependencyObject element) => Window.GetWindow(element) ?? System.Windows.Application.Current?.MainWindow;

    private bool OpenUrl(Uri? uri, TextBlock feedback)
    {
        if (uri == null || !uri.IsAbsoluteUri || uri.UserInfo.Length != 0 || uri.Scheme != Uri.UriSchemeHttps)
        {
            Report(feedback, Localize("链接不可用。", "The link is unavailable."), true);
            return false;
        }

        try
        {
            // The shell opens the URL in the default browser; the returned Process is disposed at
            // once because it is not needed.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
            Report(feedback, null);
            return true;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            Report(feedback, Localize("无法打开网页，请重试。", "Couldn't open the web page. Try again."), true);
            return false;
        }
    }

    /// <summary>
    /// Converts to local time and formats as a short date in UiCulture; null gives an em dash.
    /// </summary>
    private string DateText(DateTimeOffset? date) => date?.ToLocalTime().ToString("d", UiCulture) ?? "—";

    /// <summary>
    /// Amounts are in cents: 123456 gives "¥1,234.56" and 1000 gives "¥10", because "#,0.##" drops
    /// a zero fraction; an unlisted currency gives its code plus a space, as "JPY 10".
    /// </summary>
    private string Money(decimal cents, string currency = "CNY")
    {
        string amount = (cents / 100m).ToString("#,0.##", UiCulture);
        return currency switch
        {
            "CNY" => "¥" + amount,
            "USD" => "$" + amount,
            "EUR" => "€" + amount,
            _ => currency + " " + amount
        };
    }

    /// <summary>
    /// The order matters: comments and blocked elements go first with their content, block tags
    /// become newlines, other tags are stripped, links keep their label, entities are decoded, and
    /// runs of blank lines collapse. "&lt;p&gt;Hi&lt;/p&gt;&lt;p&gt;[docs](x)&lt;/p&gt;" becomes
    /// "Hi\n\ndocs".
    /// </summary>
    private static string PlainText(string source)
    {
        try
        {
            string text = BlockedMarkup().Replace(source, "");
            text = BlockBreaks().Replace(text, "\n");
            text = Tags().Replace(text, "");
            text = MarkdownLinks().Replace(text, "$1");
            return EmptyLines().Replace(System.Net.WebUtility.HtmlDecode(text).Replace('\u00A0', ' '), "\n\n").Trim();
        }
        catch (RegexMatchTimeoutException)
        {
            return source.Trim();
        }
    }

    /// <summary>
    /// \1 requires the closing tag to name the same element, and \z lets an unclosed comment or
    /// element remove everything up to the end of the input.
    /// </summary>
    [GeneratedRegex(@"<!--.*?(?:-->|\z)|<(script|style|iframe|object|svg|template|noscript)\b[^<>]*>.*?(?:</\1\s*>|\z)", RegexOptions.IgnoreCase | RegexOptions.Singleline, 100)]
    private static partial Regex BlockedMarkup();

    [GeneratedRegex(@"</?(?:br|p|div|li|ul|ol|h[1-6]|blockquote|pre|tr)\b[^<>]*>", RegexOptions.IgnoreCase, 100)]
    private static partial Regex BlockBreaks();

    /// <summary>
    /// A tag must start with a letter after "&lt;", so text such as "1 &lt; 2" or "a &lt;3"
    /// survives.
    /// </summary>
    [GeneratedRegex(@"</?[A-Za-z][^<>]*>", RegexOptions.None, 100)]
    private static partial Regex Tags();

    /// <summary>
    /// The optional "!" turns images into their alt text as well; nested brackets, parentheses and
    /// line breaks inside a link are not matched.
    /// </summary>
    [GeneratedRegex(@"!?\[([^\[\]\r\n]*)\]\([^()\[\]\r\n]*\)", RegexOptions.None, 100)]
    private static partial Regex MarkdownLinks();

    /// <summary>
    /// Matches two newlines with only whitespace between them, so "\n \n\n" becomes one blank line.
    /// </summary>
    [GeneratedRegex(@"\n[ \t\r\n]*\n", RegexOptions.None, 100)]
    private static partial Regex EmptyLines();

    /// <summary>
    /// Compares the account by reference; for a new account it cancels every pending payment check
    /// before clearing the map, then stores the account and raises AccountScopeChanged.
    /// </summary>
    public void SessionChanged()
    {
        AccountSession? account = AccountProvider();
        if (monitoredAccount == account)
        {
            return;
        }

        foreach (OrderCheck check in paymentChecks.Values)
        {
            check.Cancellation?.Cancel();
        }

        paymentChecks.Clear();
        monitoredAccount = account;
        AccountScopeChanged?.Invoke();
    }

    /// <summary>
    /// Cancelling lifetime also cancels every page request linked to it.
    /// </summary>
    public void Dispose()
    {
        lifetime.Cancel();
        lifetime.Dispose();
    }

    /// <summary>
    /// Each load creates a new InvitePage bound to this view, the page token and the content panel.
    /// </summary>
    public FrameworkElement Invitations() => Page(async (root, token) =>
    {
        InvitePage page = new() { views = this, token = token, root = root };
        await page.LoadAsync(null);
    });

    /// <summary>
    /// Codes are sorted newest first; the featured code is the newest one with a share link, or
    /// else the newest one. The generate button is primary only when there are no codes.
    /// </summary>
    private Border BuildInviteCard(IReadOnlyList<PanelInviteCode> codes, Button refresh, Button generate, TextBlock feedback)
    {
        WrapPanel actions = Actions(InvitationButton(refresh, "\uE72C", false, null), InvitationButton(generate, "\uE710", codes.Count == 0, null));
        StackPanel body = Column(Across(InvitationHeading("\uE8FA", Localize("邀请码", "Invite codes")), actions));
        // For a nullable date, descending order places codes with no creation date last.
        PanelInviteCode[] ordered = codes.OrderByDescending(code => code.CreatedAt).ToArray();
        PanelInviteCode? featured = ordered.FirstOrDefault(code => code.ShareUrl is not null) ?? ordered.FirstOrDefault();
        if (featured == null)
        {
            Add(body, LayoutFactory.Card(Note(Localize("暂无邀请码。生成后即可分享给好友。", "Generate a code to start inviting friends.")), 14, "SurfaceAltBrush", 11), 12);
        }
        else
        {
            Add(body, LayoutFactory.Card(InviteCodeRow(featured, feedback, true), 14, "AccentSoftBrush", 11), 12);
        }

        // One feedback block below the featured card serves the copy buttons of every row.
        Add(body, feedback);
        if (featured != null)
        {
            // All the other codes follow in the same newest-first order, separated by dividers.
            foreach (PanelInviteCode other in ordered.Where(code => code != featured))
            {
                Add(body, LayoutFactory.Divider(1), 12);
                Add(body, LayoutFactory.Gap(InviteCodeRow(other, feedback, false), 0, 14, 14, 0), 10);
            }
        }

        return Card(body);
    }

    /// <summary>
    /// The featured row uses larger text and is the only row that shows the share URL; the date
    /// appears only when CreatedAt has a value.
    /// </summary>
    private Grid InviteCodeRow(PanelInviteCode code, TextBlock feedback, bool featured)
    {
        TextBlock value = LayoutFactory.Text(code.Code, featured ? 19 : 15, "TextBrush", true, true);
        value.ToolTip = code.Code;
        StackPanel details = LayoutFactory.Stack(value);
        if (featured && code.ShareUrl is { } share)
        {
            TextBlock shareText = LayoutFactory.Text(share.AbsoluteUri, 12, "MutedBrush", false, true);
            shareText.ToolTip = share.AbsoluteUri;
            details.Children.Add(LayoutFactory.Gap(shareText, 4, 0, 0, 0));
        }

        if (code.CreatedAt is { } created)
        {
            details.Children.Add(LayoutFactory.Gap(LayoutFactory.Text(DateText(created), 12, "MutedBrush", false, false), 3, 0, 0, 0));
        }

        // Copy Code is primary only on a featured code without a link; otherwise the link button
        // carries the emphasis.
        bool copyCodePrimary = featured && code.ShareUrl is null;
        Button copyCode = InvitationButton(
            ButtonFor(Localize("复制邀请码", "Copy Code"), () => Copy(code.Code, feedback, Localize("邀请码已复制。", "Invite code copied.")), copyCodePrimary),
            "\uE8C8",
            copyCodePrimary,
            Localize("复制邀请码 " + code.Code, "Copy code " + code.Code));
        // Copying the link into a non-null local lets the click handler use it without a null
        // check.
        Uri? link = code.ShareUrl;
        if (link is null)
        {
            return Across(details, Actions(copyCode));
        }

        string linkTitle = featured ? Localize("复制邀请链接", "Copy Invite Link") : Localize("复制链接", "Copy Link");
        Button copyLink = InvitationButton(
            ButtonFor(linkTitle, () => Copy(link.AbsoluteUri, feedback, Localize("邀请链接已复制。", "Invite link copied.")), featured),
            "\uE71B",
            featured,
            featured ? linkTitle : Localize("复制链接 " + code.Code, "Copy link for " + code.Code));
        return Across(details, Actions(copyCode, copyLink));
    }
}
