/*
 * Handles two parts of the account area: submitting the sign-in, registration and password-reset
 * form (including sending emailed codes), and building the invitations page with commission
 * actions. SubmitAsync checks the input, locks the form, calls the active client, then stores the
 * new session and either navigates or shows the profile. It checks the gateway origin before and
 * after the network calls, so a result from an old configuration is not used. ShowInvitationsAsync
 * loads the invite overview, rebuilds the page from it, and wires the transfer and withdrawal
 * buttons through a CommissionActions instance whose reload callback re-runs the page load.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalroTor.Core;
using CalroTor.Core.Models;
using CalroTor.Core.Services;
using CalroTor.Windows.Localization;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WinMouseButton     = System.Windows.Input.MouseButton;
using WinMouseEventArgs  = System.Windows.Input.MouseEventArgs;
using WinKeyEventArgs    = System.Windows.Input.KeyEventArgs;
using WinKeyEventHandler = System.Windows.Input.KeyEventHandler;
using WinHTextAlignment  = System.Windows.HorizontalAlignment;
using WinCursors         = System.Windows.Input.Cursors;
using WinMessageBoxButton     = System.Windows.MessageBoxButton;
using WinMessageBoxResult     = System.Windows.MessageBoxResult;
using WinMessageBoxOptions    = System.Windows.MessageBoxOptions;
using WinMessageBoxImage      = System.Windows.MessageBoxImage;
using WinMessageBox           = System.Windows.MessageBox;
namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable {
    private sealed partial class AccountForm
    {
        private async Task SubmitAsync(AuthenticationAction action)
        {
            // A submission already in flight, or a cancelled token, ends the call here so a double
            // click cannot start a second request.
            if (busy || token.IsCancellationRequested) return;
            var email = this.email.Text.Trim();
            var at = email.IndexOf('@');
            // Needs exactly one '@' with text on both sides and no whitespace: "a@b" passes, while
            // "@b", "a@", "a@b@c" and "a @b" are rejected.
            if (at <= 0 || at == email.Length - 1 || at != email.LastIndexOf('@') || email.Any(char.IsWhiteSpace))
            {
                Report(feedback, Workspace.Localize("请输入有效的邮箱地址。", "Enter a valid email address."), true);
                this.email.Focus();
                return;
            }
            // Reads whichever password control is showing, the plain text box when the password is
            // revealed.
            var password = passwordRevealed ? clearPassword.Text : this.password.Password;
            var verification = this.verification.Text.Trim();
            var invitation = this.invitation.Text.Trim();
            // Sending a code needs only the email, so these field checks run only for the main
            // submit.
            if (action == AuthenticationAction.Submit)
            {
                // A reset always needs the emailed code; registration needs it only when the
                // loaded requirements ask for it, so null requirements do not require one.
                if ((mode == AccountMode.Reset || (mode == AccountMode.Register && requirements?.RequiresEmailCode == true))
                    && verification.Length == 0)
                {
                    Report(feedback, Workspace.Localize("请输入邮箱验证码。", "Enter the code from your email."), true);
                    this.verification.Focus();
                    return;
                }
                if (password.Length == 0)
                {
                    Report(feedback, Workspace.Localize("请输入密码。", "Enter your password."), true);
                    if (passwordRevealed) clearPassword.Focus(); else this.password.Focus();
                    return;
                }
                if (mode == AccountMode.Register
                    && requirements?.RequiresInviteCode == true
                    && invitation.Length == 0)
                {
                    Report(feedback, Workspace.Localize("请输入邀请码。", "Enter your invite code."), true);
                    this.invitation.Focus();
                    return;
                }
            }
            // Set before the first await so the guard above rejects re-entry while the request
            // runs.
            busy = true;
            formFields.IsEnabled = false;
            Report(feedback, action == AuthenticationAction.SendCode
                ? Workspace.Localize("正在发送验证码…", "Sending verification code…")
                : Workspace.Localize("正在处理…", "Working…"));
            try
            {
                // If the client configuration changed after the form was built, the request is not
                // sent; the return still runs the finally block, which unlocks the form.
                if (Workspace.ClientProvider()?.GatewayOrigin != activeOrigin)
                {
                    Report(feedback, Workspace.Localize("账户服务配置已更新，请重新打开账户页。",
                        "The account configuration changed. Open this page again."), true); return;
                }
                if (action == AuthenticationAction.SendCode)
                {
                    // Inside the cooldown nothing is sent; the finally block still re-enables the
                    // fields.
                    if (DateTimeOffset.UtcNow < codeAvailableAt) return;
                    await activeClient.SendEmailCodeAsync(email, null, token);
                    token.ThrowIfCancellationRequested();
                    // Starts a 60-second cooldown: a code sent at t allows the next one at t+60s,
                    // and the timer keeps the send button's state current.
                    codeAvailableAt = DateTimeOffset.UtcNow.AddSeconds(60); UpdateSendCodeButton(); timer.Start();
                    Report(feedback, Workspace.Localize("验证码已发送，请查收邮件。", "Check your email for the verification code."));
                    return;
                }
                if (mode == AccountMode.Reset)
                {
                    await activeClient.ResetPasswordAsync(email, password, verification, token);
                    token.ThrowIfCancellationRequested();
                    // A successful reset returns the form to sign-in mode, where the new password
                    // is used.
                    SetMode(AccountMode.SignIn);
                    Report(feedback, Workspace.Localize("密码已重置，请使用新密码登录。",
                        "Your password was reset. Sign in with your new password."));
                    return;
                }
                var accountSession = mode == AccountMode.Register
                    ? await activeClient.RegisterAsync(email, password, verification, invitation, null, token)
                    : await activeClient.LoginAsync(email, password, token);
                token.ThrowIfCancellationRequested();
                // Checked again after the awaits, so a session from an older configuration is
                // dropped without being stored.
                if (Workspace.ClientProvider()?.GatewayOrigin != activeOrigin) return;
                // Saving credentials is offered only after a plain sign-in whose fields were not
                // already filled in from saved credentials.
                if (mode == AccountMode.SignIn && !credentialFilled)
                {
                    OfferToSaveCredentials(activeOrigin, email, password);
                }
                token.ThrowIfCancellationRequested();
                // The second argument is true only for sign-in; registration passes false.
                await Workspace.SessionSetter(accountSession, mode == AccountMode.SignIn);
                Workspace.SessionChanged();
                ClearPasswords();
                // Sign-in moves to the overview page; registration replaces the form with the new
                // profile in place.
                if (mode == AccountMode.SignIn) Workspace.Navigate("overview");
                else if (!token.IsCancellationRequested)
                {
                    root.Children.Clear();
                    await Workspace.ShowProfile(root, accountSession, token);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception ex) { if (!token.IsCancellationRequested) Report(feedback, Workspace.ApiMessage(ex), true); }
            finally
            {
                // Always runs, so the form is unlocked after success, failure or cancellation.
                busy = false;
                formFields.IsEnabled = true;
                UpdateSendCodeButton();
                // A change to the requirements that arrived during the request is applied here,
                // after the request ends, and only outside sign-in mode.
                if (mode != AccountMode.SignIn && !token.IsCancellationRequested
                    && requirementsChangedWhileBusy)
                {
                    requirementsChangedWhileBusy = false;
                    RebuildForm();
                }
            }
        }
    }

    private sealed partial class CommissionActions {
        /// <summary>
        /// Filled by the object initializer in ShowInvitationsAsync; the null! defaults mean each
        /// field must be set before either action runs.
        /// </summary>
        public PanelInviteStatistics statistics = null!;
        public TextBlock feedback = null!;
        public WorkspaceViews views = null!;
        public StackPanel root = null!;
        public PanelClient client = null!;
        public AccountSession account = null!;
        public CancellationToken token;
        /// <summary>
        /// Re-renders the invitations page; the string, when not null, is shown as feedback on the
        /// new page.
        /// </summary>
        public Func<string?, Task> reload = null!;

        internal async Task TransferAsync() {
            // Returns when the available amount is null, zero or negative; the page reloads only
            // when ShowCommission returns true.
            if (statistics.AvailableCommissionCents is not > 0m) return;
            if (views.ShowCommission(Owner(root), client, account,
                    statistics.AvailableCommissionCents.Value, false))
                await reload(null);
        }

        internal async Task WithdrawAsync() {
            // Same as the transfer, except that true is passed as the last argument of
            // ShowCommission.
            if (statistics.AvailableCommissionCents is not > 0m) return;
            if (views.ShowCommission(Owner(root), client, account,
                    statistics.AvailableCommissionCents.Value, true))
                await reload(null);
        }

        internal Task GenerateCodeAsync() => views.GenerateInviteCodeAsync((client, account), root, token, feedback, reload);
    }

    /// <summary>
    /// The invitations page for one load; LoadAsync shows the given result as feedback.
    /// </summary>
    private sealed class InvitePage
    {
        public WorkspaceViews views = null!;
        public CancellationToken token;
        public StackPanel root = null!;

        internal Task LoadAsync(string? result) => views.ShowInvitationsAsync(root, token, result);
    }

    private async Task ShowInvitationsAsync(StackPanel root, CancellationToken token,
        string? result = null) {
        // A cancelled token means the page was left, so nothing is built.
        if (token.IsCancellationRequested) return;
        // Without a signed-in account the page shows a prompt to sign in instead of loading.
        var current = CurrentAccount(); if (current is not var (client, account)) {
            MissingAccount(root, Localize(
                "登录后可获取邀请码并查看佣金。",
                "Sign in to get an invite code and see your commission.")); return;
        }
        await ShowLoad(root, token, Localize("正在加载邀请信息…", "Loading invitations…"),
            async () => {
                var overview = await client.InviteOverviewAsync(account, token);
                // Runs right after the await and before the old content is cleared.
                ConfirmScope(client, account, token);
                root.Children.Clear();
                var feedback = Feedback(); Report(feedback, result);
                var statistics = overview.Statistics;
                // Falls back to "CNY" when the overview has no commission options or no currency
                // code.
                var currencyCode = overview.CommissionOptions?.CurrencyCode ?? "CNY";
                var actions = new CommissionActions {
                    statistics = statistics, feedback = feedback, views = this, root = root,
                    client = client, account = account, token = token,
                    reload = message => ShowInvitationsAsync(root, token, message)
                };
                var transfer = ActionButton(Localize("佣金划转", "Transfer Commission"),
                    actions.TransferAsync);
                var withdrawal = ActionButton(Localize("佣金提现", "Withdraw Commission"),
                    actions.WithdrawAsync);
                // Both buttons share one rule: a null balance or one of 0 leaves them disabled.
                transfer.IsEnabled = statistics.AvailableCommissionCents is > 0m;
                withdrawal.IsEnabled = transfer.IsEnabled;
                var generate = ActionButton(Localize("生成邀请码", "Generate Code"),
                    actions.GenerateCodeAsync, overview.Codes.Count == 0);
                // Refresh passes no message, so any earlier result text does not appear again.
                var refresh = ActionButton(Localize("刷新", "Refresh"),
                    () => ShowInvitationsAsync(root, token), false);
                root.Children.Add(BuildInviteCard(overview.Codes, refresh, generate, feedback));
                root.Children.Add(BuildInviteStatistics(statistics, currencyCode, transfer,
                    withdrawal));
                var commissionDetails = new StackPanel();
                root.Children.Add(Card(Column(
                    InvitationHeading("\uE8FD", Localize("佣金明细", "Commission details")),
                    commissionDetails), 20));
                // Loads page 1 of the commission details into the empty panel placed inside the
                // card.
                await LoadCommissionPage(commissionDetails, client, account, currencyCode,
                    1, token);
            });
    }
}
