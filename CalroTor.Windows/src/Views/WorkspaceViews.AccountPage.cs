/*
 * Drives an account screen: cancelling a pending order, refreshing the signed-in account with plan
 * purchase buttons, and a form that switches between sign-in, registration and password reset.
 * CancelOrderFlow and ProfileState do their work through the owning WorkspaceViews reached via
 * their Checkout and Workspace fields. AccountForm keeps the form's controls and state in public
 * fields. SetMode resets the input and calls RebuildForm, which lays the form out again from mode,
 * requirements, canUseSaved and requirementsLoading. A DispatcherTimer updates the send-code
 * countdown until codeAvailableAt passes. Saved sign-in details are read and written through
 * SavedCredentials, keyed by origin, and read or write failures are reported rather than thrown.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using CalroTor.Core;
using CalroTor.Core.Services;
using WindowsMessageBox = System.Windows.MessageBox;

namespace CalroTor.Windows.Views;

internal sealed partial class WorkspaceViews : IDisposable
{
    private sealed partial class CancelOrderFlow
    {
        /// <summary>
        /// Asks Workspace to cancel the order, then stores the returned order, updates the check from
        /// its new status and records whether the cancel succeeded. Only the Unavailable outcome
        /// shows an error here; any other outcome that isn't Cancelled leaves the feedback text
        /// unchanged.
        /// </summary>
        internal async Task RunCancelAsync()
        {
            (CancelOutcome Outcome, PanelOrder UpdatedOrder) result = await Checkout.Workspace.CancelPendingOrderAsync(Checkout.window, Checkout.activeClient, Checkout.activeSession, activeOrder.OrderNumber, Checkout.token, Checkout.CompletionCallback ??= delegate
            {
                Checkout.needsPaymentReview = true;
            });
            Checkout.order = result.UpdatedOrder;
            Checkout.SetCheck(Checkout.Workspace.GetCheck(activeOrder.OrderNumber, Checkout.activeSession, result.UpdatedOrder.Status));
            // True only for CancelOutcome.Cancelled, so Unavailable and any other outcome both
            // leave it false.
            cancelled = result.Outcome == CancelOutcome.Cancelled;
            if (result.Outcome == CancelOutcome.Unavailable)
            {
                Report(Checkout.feedback, Checkout.Workspace.Localize("此订单目前无法取消。", "This order can no longer be canceled."), isError: true);
            }
        }
    }

    /// <summary>
    /// Holds the values the profile panel's callbacks need: the owner, the view's cancellation
    /// token and the panels they write into.
    /// </summary>
    private sealed class ProfileState
    {
        public WorkspaceViews Workspace;

        public CancellationToken token;

        public StackPanel root;

        public TextBlock message;

        public StackPanel planBody;

        /// <summary>
        /// Clears the session through SessionSetter(null, false) and calls SessionChanged, then
        /// replaces root's content with the account form.
        /// </summary>
        internal async Task RefreshAccountAsync()
        {
            try
            {
                await Workspace.SessionSetter(null, false);
                Workspace.SessionChanged();
                // If the view was cancelled during the await, root is left alone rather than
                // rebuilt.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                // Root is emptied first so the account form replaces the old content instead of
                // being appended below it.
                root.Children.Clear();
                await Workspace.ShowAccountForm(root, token);
            }
            catch (Exception ex)
            {
                // Errors are shown only while the view is still active; a failure after
                // cancellation is dropped.
                if (!token.IsCancellationRequested)
                {
                    Report(message, Workspace.ApiMessage(ex), isError: true);
                }
            }
        }

        /// <summary>
        /// The title language follows PreferEnglishMessages, and a click opens the store for this
        /// action; each call appends one more button row to planBody with 12 units of spacing.
        /// </summary>
        internal void AddPurchaseButton(SubscriptionPurchaseAction action)
        {
            Add(planBody, Actions(ButtonFor(action.Title(Workspace.PreferEnglishMessages()), delegate
            {
                Workspace.OpenPlanStore(action);
            }, isPrimary: true)), 12.0);
        }
    }

    /// <summary>
    /// The account page: the profile when signed in, otherwise the sign-in form.
    /// </summary>
    public FrameworkElement Account() => Page((root, token) => AccountProvider() is { } current ? ShowProfile(root, current, token) : ShowAccountForm(root, token));

    /// <summary>
    /// Shows the signed-in account with announcements and sign-out buttons, and a plan card whose
    /// button follows the known subscription: upgrade, renew, or purchase while none is known.
    /// </summary>
    private Task ShowProfile(StackPanel root, AccountSession session, CancellationToken token)
    {
        var state = new ProfileState { Workspace = this, token = token, root = root, message = Feedback() };
        state.planBody = Column(WorkspaceStyle.WorkspaceSectionHeader("\uE719", Localize("套餐", "Plan"), Localize("购买或续费套餐后即可使用服务。", "Buy or renew a plan to use the service.")));
        state.AddPurchaseButton(SubscriptionProvider?.Invoke() is { } subscription
            ? subscription.PurchaseAction(subscription.Issue(DateTimeOffset.Now))
            : new SubscriptionPurchaseAction(SubscriptionPurchaseKind.Purchase));
        var announcements = ButtonFor(Localize("公告", "Announcements"), () => ShowAnnouncements(Owner(root)));
        var signOut = ActionButton(Localize("退出登录", "Sign Out"), state.RefreshAccountAsync);
        root.Children.Add(Card(Column(WorkspaceStyle.WorkspaceSectionHeader("\uE77B", session.Email, Localize("已登录", "Signed in"), Actions(announcements, signOut)), state.message)));
        root.Children.Add(Card(state.planBody));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the store for the purchase in its own window.
    /// </summary>
    private void OpenPlanStore(SubscriptionPurchaseAction action)
    {
        var (window, _) = Dialog(System.Windows.Application.Current?.MainWindow, action.Title(PreferEnglishMessages()), 860, 680);
        window.Content = Store(action);
        window.ShowDialog();
    }

    /// <summary>
    /// Builds the sign-in form in root, in sign-in mode. Without a client the service notice is
    /// shown instead.
    /// </summary>
    private Task ShowAccountForm(StackPanel root, CancellationToken token)
    {
        if (ClientProvider() is not { } client)
        {
            MissingAccount(root, "");
            return Task.CompletedTask;
        }
        var form = new AccountForm
        {
            Workspace = this, root = root, token = token, activeClient = client, activeOrigin = client.GatewayOrigin, mode = AccountMode.SignIn,
            email = new TextBox(), password = new PasswordBox(), clearPassword = new TextBox(), passwordSlot = new ContentControl(), verification = new TextBox(),
            invitation = new TextBox(), feedback = Feedback(), form = new StackPanel(), formFields = new StackPanel(),
            timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) }, canUseSaved = SavedCredentials.Exists(client.GatewayOrigin),
        };
        form.timer.Tick += form.OnTimerTick;
        form.email.TextChanged += form.OnEmailTextChanged;
        form.password.PasswordChanged += form.OnPasswordChanged;
        form.clearPassword.TextChanged += form.OnClearPasswordTextChanged;
        root.Unloaded += form.OnRootUnloaded;
        form.RebuildForm();
        root.Children.Add(Card(form.form));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Restyles a button as a quiet secondary action of the account form.
    /// </summary>
    private static Button AccountSecondary(Button button)
    {
        button.SetResourceReference(FrameworkElement.StyleProperty, "FlatButton");
        return button;
    }

    private sealed partial class AccountForm
    {
        /// <summary>
        /// Set only by FillSavedCredentials; any edit to the email or password text clears it, so
        /// it stays true only while the fields still hold the filled values.
        /// </summary>
        public bool credentialFilled;

        public Button sendCode;

        /// <summary>
        /// Send Code stays disabled until this moment, which is compared with UtcNow.
        /// </summary>
        public DateTimeOffset codeAvailableAt;

        public WorkspaceViews Workspace;

        public PanelRegistrationRequirements requirements;

        public DispatcherTimer timer;

        public PasswordBox password;

        public TextBox clearPassword;

        /// <summary>
        /// Chooses which control holds the live password: clearPassword when true, password when
        /// false. passwordSlot shows that control.
        /// </summary>
        public bool passwordRevealed;

        public ContentControl passwordSlot;

        public AccountMode mode;

        public TextBox verification;

        public TextBox invitation;

        public TextBlock feedback;

        public StackPanel form;

        public StackPanel formFields;

        public PanelClient activeClient;

        public bool canUseSaved;

        public Uri activeOrigin;

        public TextBox email;

        public bool requirementsLoading;

        public bool busy;

        public CancellationToken token;

        public StackPanel root;

        public bool requirementsChangedWhileBusy;

        internal void OnEmailTextChanged(object sender, TextChangedEventArgs e)
        {
            credentialFilled = false;
        }

        internal void OnPasswordChanged(object sender, RoutedEventArgs e)
        {
            credentialFilled = false;
        }

        internal void OnClearPasswordTextChanged(object sender, TextChangedEventArgs e)
        {
            credentialFilled = false;
        }

        /// <summary>
        /// Does nothing when sendCode is null, because RebuildForm leaves it null in sign-in mode
        /// and in the browser-only registration layout. For example, with codeAvailableAt 4.2 s
        /// away, Ceiling gives 5, so the button reads "Resend in 5s" and is disabled. Once the time
        /// has passed, the label returns to "Send Code", the button is enabled unless a captcha is
        /// required, and the timer stops.
        /// </summary>
        internal void UpdateSendCodeButton()
        {
            if (sendCode != null)
            {
                TimeSpan remaining = codeAvailableAt - DateTimeOffset.UtcNow;
                int secondsLeft = ((remaining > TimeSpan.Zero) ? ((int)Math.Ceiling(remaining.TotalSeconds)) : 0);
                sendCode.Content = ((secondsLeft > 0) ? Workspace.Localize($"{secondsLeft} 秒后重发", $"Resend in {secondsLeft}s") : Workspace.Localize("发送验证码", "Send Code"));
                // Null requirements count as no captcha here.
                sendCode.IsEnabled = secondsLeft == 0 && requirements?.RequiresCaptcha != true;
                if (secondsLeft == 0)
                {
                    timer.Stop();
                }
            }
        }

        /// <summary>
        /// Stops any running countdown, empties both password controls and shows the masked one.
        /// </summary>
        internal void OnRootUnloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            ClearPasswords();
            passwordSlot.Content = BuildPasswordField();
        }

        internal void OnTimerTick(object sender, EventArgs e)
        {
            UpdateSendCodeButton();
        }

        internal void ClearPasswords()
        {
            password.Clear();
            clearPassword.Clear();
            passwordRevealed = false;
        }

        /// <summary>
        /// Copying text between the two controls fires their change handlers, which clear
        /// credentialFilled. Saving the flag first and restoring it afterwards keeps the filled
        /// state across a toggle. When hiding, the plain-text box is cleared so the password is not
        /// left in it.
        /// </summary>
        internal void TogglePasswordVisibility()
        {
            bool wasFilled = credentialFilled;
            passwordRevealed = !passwordRevealed;
            if (passwordRevealed)
            {
                clearPassword.Text = password.Password;
            }
            else
            {
                password.Password = clearPassword.Text;
                clearPassword.Clear();
            }
            credentialFilled = wasFilled;
            // The field is rebuilt so the slot shows the other control and the button text
            // switches between Show and Hide.
            passwordSlot.Content = BuildPasswordField();
            if (passwordRevealed)
            {
                clearPassword.Focus();
                // Puts the caret after the last character so typing continues at the end.
                clearPassword.CaretIndex = clearPassword.Text.Length;
            }
            else
            {
                password.Focus();
            }
        }

        internal FrameworkElement BuildPasswordField()
        {
            // Reset mode labels the field "New password"; sign-in and registration use "Password".
            string label = ((mode == AccountMode.Reset) ? Workspace.Localize("新密码", "New password") : Workspace.Localize("密码", "Password"));
            Button button = AccountSecondary(ButtonFor(passwordRevealed ? Workspace.Localize("隐藏", "Hide") : Workspace.Localize("显示", "Show"), TogglePasswordVisibility));
            AutomationProperties.SetName(button, passwordRevealed ? Workspace.Localize("隐藏密码", "Hide password") : Workspace.Localize("显示密码", "Show password"));
            return FieldRow(label, passwordRevealed ? clearPassword : password, button);
        }

        /// <summary>
        /// Clears passwords, the verification code, the invitation code and feedback before
        /// rebuilding; the email text is kept across mode switches.
        /// </summary>
        internal void SetMode(AccountMode next)
        {
            mode = next;
            ClearPasswords();
            verification.Clear();
            invitation.Clear();
            Report(feedback, null);
            // Entering registration loads its requirements, which lays the form out first.
            if (next == AccountMode.Register && !requirementsLoading)
            {
                _ = LoadRequirementsAsync();
                return;
            }
            RebuildForm();
        }

        /// <summary>
        /// Loads what the panel asks of a registration and lays the form out again from it; while a
        /// submission runs, the finally block of SubmitAsync does that instead. A failed or cancelled
        /// load leaves the earlier requirements, null at first, which the form treats as unknown.
        /// </summary>
        internal async Task LoadRequirementsAsync()
        {
            requirementsLoading = true;
            RebuildForm();
            try
            {
                requirements = await activeClient.RegistrationRequirementsAsync(token);
            }
            catch (Exception)
            {
            }
            requirementsLoading = false;
            if (token.IsCancellationRequested)
            {
                return;
            }
            if (busy)
            {
                requirementsChangedWhileBusy = true;
            }
            else
            {
                RebuildForm();
            }
        }

        internal void RebuildForm()
        {
            form.Children.Clear();
            formFields.Children.Clear();
            // Reset so UpdateSendCodeButton does nothing for layouts that create no send-code
            // button.
            sendCode = null;
            string title = ((mode == AccountMode.Register) ? Workspace.Localize("注册账号", "Create Account") : ((mode == AccountMode.Reset) ? Workspace.Localize("找回密码", "Reset Password") : Workspace.Localize("登录", "Sign In")));
            Add(form, Heading(title, 24.0), 10.0);
            if (mode == AccountMode.Reset)
            {
                Add(form, Note(Workspace.Localize("输入邮箱和验证码，设置新的登录密码。", "Enter your email and verification code to set a new password.")), 6.0);
            }
            Add(form, formFields, 16.0);
            // Registration that needs a captcha is handled only in the browser, so this layout
            // returns early without any fields or a submit button.
            if (mode == AccountMode.Register && (requirements?.RequiresCaptcha ?? false))
            {
                Add(formFields, Note(Workspace.Localize("请在浏览器中完成人机验证和注册。", "Complete the security check and sign up in your browser.")), 10.0);
                Add(formFields, feedback, 8.0);
                Add(formFields, ButtonFor(Workspace.Localize("在浏览器中注册", "Sign Up in Browser"), OpenSignUpInBrowser, isPrimary: true), 10.0);
                Add(formFields, Actions(AccountSecondary(ButtonFor(Workspace.Localize("返回登录", "Back to Sign In"), delegate
                {
                    SetMode(AccountMode.SignIn);
                }))), 6.0);
                return;
            }
            if (mode == AccountMode.SignIn && canUseSaved)
            {
                Button fillButton = AccountSecondary(ButtonFor(Workspace.Localize("填充已保存登录信息", "Fill Saved Sign-In"), FillSavedCredentials));
                Add(formFields, FieldRow(Workspace.Localize("邮箱", "Email"), email, fillButton), 10.0);
            }
            else
            {
                Add(formFields, Field(Workspace.Localize("邮箱", "Email"), email), 10.0);
            }
            passwordSlot.Content = BuildPasswordField();
            Add(formFields, passwordSlot, 12.0);
            if (mode != AccountMode.SignIn)
            {
                // A reset always needs the code; registration needs it only when RequiresEmailCode
                // is set. With null requirements, the label marks the code as optional.
                bool codeRequired = mode == AccountMode.Reset || (requirements?.RequiresEmailCode ?? false);
                sendCode = ActionButton(Workspace.Localize("发送验证码", "Send Code"), SendCodeAsync);
                Add(formFields, FieldRow(codeRequired ? Workspace.Localize("邮箱验证码", "Email verification code") : Workspace.Localize("邮箱验证码（如需验证）", "Email code (if required)"), verification, sendCode), 10.0);
                // Applies the current countdown to the new button, so rebuilding during a
                // countdown still shows the seconds left.
                UpdateSendCodeButton();
                if (requirements?.RequiresCaptcha ?? false)
                {
                    Add(formFields, Note(Workspace.Localize("请在账户网站完成人机验证并发送验证码。", "Complete the security check and request a code on the account website.")), 10.0);
                    Add(formFields, ButtonFor(Workspace.Localize("前往账户网站", "Open Account Website"), OpenAccountWebsite), 10.0);
                }
            }
            if (mode == AccountMode.Register)
            {
                // The hint reads Required or Optional when requirements are known; with null
                // requirements a generic prompt is shown instead.
                Add(formFields, Field(Workspace.Localize("邀请码", "Invite code"), invitation, requirements?.RequiresInviteCode == true ? Workspace.Localize("必填", "Required") : (requirements != null ? Workspace.Localize("选填", "Optional") : Workspace.Localize("输入邀请码", "Enter invite code"))), 10.0);
            }
            Add(formFields, feedback, 8.0);
            Button submit = ActionButton(title, SubmitAsync, isPrimary: true);
            // Registration can't be submitted while its requirements are still loading.
            if (mode == AccountMode.Register && requirementsLoading)
            {
                submit.IsEnabled = false;
            }
            // IsDefault makes Enter trigger submit from any field.
            submit.IsDefault = true;
            submit.HorizontalAlignment = HorizontalAlignment.Stretch;
            Add(formFields, submit, 14.0);
            if (mode == AccountMode.SignIn)
            {
                Add(formFields, Actions(AccountSecondary(ButtonFor(Workspace.Localize("立即注册", "Create an Account"), delegate
                {
                    SetMode(AccountMode.Register);
                })), AccountSecondary(ButtonFor(Workspace.Localize("忘记密码？", "Forgot Password?"), delegate
                {
                    SetMode(AccountMode.Reset);
                }))), 6.0);
            }
            else
            {
                Add(formFields, Actions(AccountSecondary(ButtonFor(Workspace.Localize("返回登录", "Back to Sign In"), delegate
                {
                    SetMode(AccountMode.SignIn);
                }))), 6.0);
            }
        }

        internal void OpenSignUpInBrowser()
        {
            Workspace.OpenUrl(activeClient.WebsiteUrl, feedback);
        }

        internal void BackToSignIn()
        {
            SetMode(AccountMode.SignIn);
        }

        /// <summary>
        /// The password goes into whichever control is live. credentialFilled is set after the
        /// assignments because those assignments fire the change handlers that clear it. Only I/O,
        /// access, cryptographic and JSON errors are caught and shown; other exceptions propagate.
        /// </summary>
        internal void FillSavedCredentials()
        {
            try
            {
                SavedCredentials savedCredentials = SavedCredentials.Load(activeOrigin);
                email.Text = savedCredentials.Email;
                if (passwordRevealed)
                {
                    clearPassword.Text = savedCredentials.Password;
                }
                else
                {
                    password.Password = savedCredentials.Password;
                }
                credentialFilled = true;
                Report(feedback, null);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException || ex is System.Text.Json.JsonException)
            {
                Report(feedback, Workspace.Localize("无法读取已保存的登录信息。", "Couldn't read saved sign-in details."), isError: true);
            }
        }

        /// <summary>
        /// Send Code and submit both go through SubmitAsync and differ only in the action
        /// passed.
        /// </summary>
        internal Task SendCodeAsync()
        {
            return SubmitAsync(AuthenticationAction.SendCode);
        }

        internal void OpenAccountWebsite()
        {
            Workspace.OpenUrl(activeClient.WebsiteUrl, feedback);
        }

        internal Task SubmitAsync()
        {
            return SubmitAsync(AuthenticationAction.Submit);
        }

        internal void SwitchToRegister()
        {
            SetMode(AccountMode.Register);
        }

        internal void SwitchToReset()
        {
            SetMode(AccountMode.Reset);
        }

        internal void SwitchToSignIn()
        {
            SetMode(AccountMode.SignIn);
        }

        /// <summary>
        /// Asks with a Yes/No box whose default is No, so closing or dismissing the box saves
        /// nothing. The box is owned by the window holding root when one is found. Save failures
        /// are passed to Notify; if Notify is null, the failure is not shown.
        /// </summary>
        internal void OfferToSaveCredentials(Uri origin, string address, string secret)
        {
            string caption = Workspace.Localize("保存登录信息", "Save Sign-In Details");
            string prompt = Workspace.Localize("将此邮箱和密码加密保存到当前 Windows 用户账户，供下次一键填充？", "Encrypt and save this email and password for your Windows account so you can fill them next time?");
            Window owner = WorkspaceViews.Owner(root);
            MessageBoxResult answer = ((owner != null) ? WindowsMessageBox.Show(owner, prompt, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) : WindowsMessageBox.Show(prompt, caption, MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No));
            if (answer != MessageBoxResult.Yes)
            {
                return;
            }
            try
            {
                SavedCredentials.Save(origin, new SavedCredentials(address, secret));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException)
            {
                Workspace.Notify?.Invoke(Workspace.Localize("无法保存登录信息。", "Couldn't save sign-in details."));
            }
        }
    }
}
