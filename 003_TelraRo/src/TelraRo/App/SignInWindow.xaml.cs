/*
 * Drives a borderless dialog that takes a user through signing in, signing up, confirming a code,
 * resetting a password and accepting consent, all against one License object. Show sets the
 * current step and lays out panels, texts and button states for it. The Check methods validate the
 * fields and mark errors inline. Requests run through Busy, which locks the buttons and then hands
 * them back. Results flow through After, PassConsentAsync and ContinueToCheckout, and Finish
 * settles consent, runs BeforeHandOff, fades out and closes with success, optionally behind a
 * splash window; the flags _busy, _googleCts, _finishing and _closed are checked after each await
 * so overlapping actions and late results stay inert.
 */
using System.Linq;
using System.Windows;
using System.Windows.Input;
using App.Strings;
using Input;
using TelraRo.App.Overlay;
using TelraRo.Core.Licensing;

namespace TelraRo.App;

public partial class SignInWindow : Window
{
    /// <summary>
    /// Every request, status message, device list and cooldown in this window is read from this
    /// licence object; the window never replaces it.
    /// </summary>
    private readonly License _license;
    /// <summary>
    /// The current layout; only Show assigns it, and validation, cooldowns, Escape handling and the
    /// request dispatch in Primary_Click all branch on it.
    /// </summary>
    private SignInStep _step;
    /// <summary>
    /// True while Busy runs a request; it drops a second request and keeps RefreshCooldown and
    /// ApplyAgreement from re-enabling buttons mid-request.
    /// </summary>
    private bool _busy;
    private bool _agreed;        // the sign-up form's tick answers the consent question
    private bool _consentDone;   // the consent question is settled for this session
    /// <summary>
    /// Non-null only while a browser sign-in is waiting; while it is set, the Google button and
    /// Escape cancel that wait instead of starting anything.
    /// </summary>
    private System.Threading.CancellationTokenSource _googleCts;
    /// <summary>
    /// Set once Finish starts, so a second Finish, Escape and Buy are ignored; it is cleared again
    /// only when consent sends the user back to the form.
    /// </summary>
    private bool _finishing;
    /// <summary>
    /// Set in OnClosed; code after each await checks it so nothing is shown, opened or closed on a
    /// window that is already gone.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Remembers a Buy press made before there was an account, so ContinueToCheckout can open the
    /// plan page after the next sign-up or sign-in.
    /// </summary>
    private bool _wantsPlan;
    /// <summary>
    /// Set when a plan page was opened; ContinueToCheckout passes it to
    /// AccountStateMapper.IsEntitled as one of its inputs.
    /// </summary>
    private bool _planOpened;
    /// <summary>
    /// Keeps overlapping ShowUpdateState calls, which every ShowDevices call triggers, from
    /// applying the staged update twice.
    /// </summary>
    private bool _updating;

    internal SignInWindow(License license, string notice = null)
    {
        _license = license;

        InitializeComponent();

        // The throttle is looked up per address, so typing a new address hides its error and
        // recomputes the cooldown at once.
        EmailBox.TextChanged += (_, _) => { Clear(EmailError); RefreshCooldown(); };
        // Ticks once a second while a cooldown runs so the countdown text updates; RefreshCooldown
        // stops the timer when no time remains.
        _cooldownTimer.Tick  += (_, _) => RefreshCooldown();
        // Stopping on close means no further tick reaches this window's controls.
        Closed               += (_, _) => _cooldownTimer.Stop();

        // Round the corners once the window has its native handle.
        SourceInitialized += (_, _) => WindowCorners.Round(this);

        CodeBox.TextChanged       += (_, _) => Clear(CodeError);
        PasswordBox.PasswordChanged  += (_, _) => Clear(PasswordError);
        ConfirmBox.PasswordChanged   += (_, _) => Clear(ConfirmError);

        // An explicit notice wins; without one, the licence's own status detail is shown first.
        var initialNotice = notice ?? license.GetStatusDetail();
        // The opening layout is sign-in when a licence is stored, when there is a notice to show
        // or when offline; otherwise sign-up. Example: first run, online, empty status detail
        // gives SignUp.
        Show(license.HasStoredLicense || !string.IsNullOrEmpty(initialNotice)
            || !Connection.IsOnline(true) ? SignInStep.SignIn2 : SignInStep.SignUp,
             initialNotice);
        // Fills the device list, the buy line and the update state right away, before any request
        // has run.
        ShowDevices();
    }

    // --- Centred on another window ------------------------------------------

    public void CenterOn(Window other)
    {
        // Manual placement makes the Left and Top set below take effect instead of a startup rule.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Uses this window's declared Width against the other's rendered size. Example: other at
        // Left 100 and 800 wide, this 400 wide, gives Left 300.
        Left = other.Left + (other.ActualWidth - Width) / 2;
        Top = other.Top + (other.ActualHeight - Height) / 2;
    }

    // --- Dragging without a title bar --------------------------------------

    private void Drag(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only started while the button that raised the event is still pressed.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    // --- A code that can be asked for again: confirm account, forgot password

    private EmailKind? CooldownKind => _step switch
    {
        SignInStep.VerifyCode                                 => EmailKind.SignUpCode,
        SignInStep.ForgotPassword or SignInStep.ResetPassword => EmailKind.ResetCode,
        _                                                     => null,
    };

    /// <summary>
    /// The text the primary button returns to after a busy spell or a cooldown; Show overwrites it
    /// with each step's own button text.
    /// </summary>
    private string _primaryText = StringTable.StringAt261();
    private readonly System.Windows.Threading.DispatcherTimer _cooldownTimer =
        new() { Interval = System.TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Whether the sign-in that led to the consent step was fresh; AcceptAndContinue passes it on
    /// to ContinueToCheckout.
    /// </summary>
    private bool _consentFresh = true;

    /// <summary>
    /// Looks up how long until another code may be sent for this step's email kind and the typed
    /// address, then shows the countdown on whichever button sends codes in this step.
    /// </summary>
    private void RefreshCooldown()
    {
        var remaining = CooldownKind is { } kind
            ? _license.Throttle.GetRemainingCooldown(kind, EmailBox.Text)
            : System.TimeSpan.Zero;
        // Steps with no cooldown kind get zero here, so they never count down.
        var regetting = remaining > System.TimeSpan.Zero;
        var regetText = regetting
            ? StringTable.StringAt262() + Licensing.EmailAttemptLimiter.FormatDuration(remaining)
            : "";

        // On the forgot-password step the primary button itself sends the code, so it carries the
        // countdown and is disabled; other steps use the resend button, and only while it is
        // visible.
        if (_step is SignInStep.ForgotPassword)
        {
            // While busy, the button shows the busy text and Busy will restore it afterwards, so
            // it is left alone.
            if (!_busy)
            {
                SignInButton.Content = regetting ? regetText : _primaryText;
                SignInButton.IsEnabled = !regetting;
            }
        }
        else if (ResendButton.Visibility == Visibility.Visible)
        {
            ResendButton.Content = regetting ? regetText : StringTable.StringAt263();
            // The enabled state is not touched while busy because SetBusyLook owns it then.
            if (!_busy) ResendButton.IsEnabled = !regetting;
        }

        // The timer runs only while a cooldown remains, and each tick calls back here until it
        // reaches zero.
        if (regetting) _cooldownTimer.Start();
        else _cooldownTimer.Stop();
    }

    // --- Inline field validation -------------------------------------------

    private static void Clear(System.Windows.Controls.TextBlock t)
    {
        // Empties and collapses an error line so it takes no space in the form.
        t.Text = "";
        t.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns false so a check can show its message and report failure in one statement.
    /// </summary>
    private static bool Fail(System.Windows.Controls.TextBlock t, string msg)
    {
        t.Text = msg;
        t.Visibility = Visibility.Visible;
        return false;
    }

    private bool CheckEmail()
    {
        // Surrounding spaces are trimmed; an empty address gets one message and a malformed one
        // another.
        var e = EmailBox.Text.Trim();
        if (e.Length == 0) return Fail(EmailError, StringTable.StringAt264());
        if (!License.IsValidEmail(e)) return Fail(EmailError, StringTable.StringAt265());
        Clear(EmailError);
        return true;
    }

    private bool CheckCode()
    {
        // Only letters and digits count, so spaces or dashes pasted with a code are dropped: "12
        // 34-56" becomes six characters and passes. Only a minimum of six is checked, so longer
        // codes pass too.
        var c = new string(CodeBox.Text.Where(char.IsLetterOrDigit).ToArray());
        if (c.Length == 0) return Fail(CodeError, StringTable.StringAt266());
        if (c.Length < 6) return Fail(CodeError, StringTable.StringAt267());
        Clear(CodeError);
        return true;
    }

    private bool CheckPassword()
    {
        var p = PasswordBox.Password;
        // A password of nothing but spaces counts as empty, and the sign-in step gets its own
        // message for that.
        if (p.Trim().Length == 0)
            return Fail(PasswordError, _step == SignInStep.SignIn2 ? StringTable.StringAt269() : StringTable.StringAt268());
        // The minimum of eight applies only when a password is being set, not when signing in, and
        // spaces count toward it: "abc 1234" passes.
        if (_step != SignInStep.SignIn2 && p.Length < 8)
            return Fail(PasswordError, StringTable.StringAt270() + 8 + StringTable.StringAt271());
        Clear(PasswordError);
        return true;
    }

    private bool CheckConfirm()
    {
        if (ConfirmBox.Password.Length == 0) return Fail(ConfirmError, StringTable.StringAt272());
        // The two passwords are compared exactly, with no trimming.
        if (ConfirmBox.Password != PasswordBox.Password) return Fail(ConfirmError, StringTable.StringAt273());
        Clear(ConfirmError);
        return true;
    }

    private bool CheckStep()
    {
        // Every check for the step runs, not just the first failing one, so all fields with a
        // problem show their messages at once.
        var emailOk = true;
        var codeOk = true;
        var passOk = true;
        var confirmOk = true;

        switch (_step)
        {
            case SignInStep.SignIn2:
                emailOk = CheckEmail();
                passOk = CheckPassword();
                break;
            case SignInStep.SignUp:
                emailOk = CheckEmail();
                passOk = CheckPassword();
                confirmOk = CheckConfirm();
                break;
            case SignInStep.VerifyCode:
                codeOk = CheckCode();
                break;
            case SignInStep.ForgotPassword:
                emailOk = CheckEmail();
                break;
            case SignInStep.ResetPassword:
                codeOk = CheckCode();
                passOk = CheckPassword();
                confirmOk = CheckConfirm();
                break;
        }

        // Focus goes to the first bad field in form order: email, code, password, then
        // confirmation.
        var firstBad = emailOk && codeOk && passOk && confirmOk
            ? null
            : !emailOk ? EmailBox
            : !codeOk ? CodeBox
            : !passOk ? PasswordBox
            : (FrameworkElement)ConfirmBox;

        firstBad?.Focus();
        // True only when every check for the step passed.
        return firstBad is null;
    }

    // --- Step layouts ------------------------------------------------------

    private void Show(SignInStep step, string message = "")
    {
        // With no connection, the steps that need one fall back to signing in.
        if (!Connection.IsOnline(true) && (step is SignInStep.SignUp or SignInStep.ForgotPassword or SignInStep.ResetPassword))
            step = SignInStep.SignIn2;

        // Assigned after the offline fallback, so the stored step is always one the current
        // connection allows.
        _step = step;

        var isSignIn  = step == SignInStep.SignIn2;
        var isSignUp  = step == SignInStep.SignUp;
        var isCode    = step == SignInStep.VerifyCode;
        var isReset   = step == SignInStep.ResetPassword;
        // Trimmed address used in the code and reset subtitles to say where the code went.
        var email     = EmailBox.Text.Trim();

        (TitleText.Text, SubtitleText.Text, SignInButton.Content) = step switch
        {
            SignInStep.SignUp => (StringTable.StringAt274(),
                           StringTable.StringAt275(),
                           StringTable.StringAt276()),
            SignInStep.VerifyCode => (StringTable.StringAt277(),
                           StringTable.StringAt278() + email + StringTable.StringAt279(),
                           StringTable.StringAt280()),
            SignInStep.ForgotPassword => (StringTable.StringAt281(),
                           StringTable.StringAt282(),
                           StringTable.StringAt283()),
            SignInStep.Consent => (StringTable.StringAt284(),
                           StringTable.StringAt285(),
                           StringTable.StringAt286()),
            SignInStep.ResetPassword => (StringTable.StringAt287(),
                           StringTable.StringAt288() + email + StringTable.StringAt289(),
                           StringTable.StringAt290()),
            _           => (StringTable.StringAt291(),
                           StringTable.StringAt292(),
                           StringTable.StringAt261()),
        };
        // Remembered so Busy and RefreshCooldown can put this step's text back on the button.
        _primaryText = (string)SignInButton.Content;

        // Errors left over from the previous step are hidden.
        foreach (var err in new[] { EmailError, CodeError, PasswordError, ConfirmError })
            Clear(err);

        var isConsent = step == SignInStep.Consent;

        // The address field is hidden on the code, reset and consent steps, which take the address
        // already entered.
        EmailPanel.Visibility     = Vis(!(isCode || isReset || isConsent));
        CodePanel.Visibility      = Vis(isCode || isReset);
        PasswordPanel.Visibility  = Vis(isSignIn || isSignUp || isReset);
        PasswordCaption.Text      = isReset ? StringTable.StringAt294() : StringTable.StringAt293();
        ForgotButton.Visibility   = Vis(isSignIn && Connection.IsOnline(true));
        ConfirmPanel.Visibility   = Vis(isSignUp || isReset);
        GooglePanel.Visibility    = Vis(isSignIn || isSignUp);
        AgreePanel.Visibility     = Vis(isSignUp || isConsent);

        // The tick is cleared every time sign-up or consent is shown, so agreement must be given
        // anew; ApplyAgreement then disables the primary button until it is ticked.
        if (isSignUp || isConsent) AgreeBox.IsChecked = false;
        ResendButton.Visibility   = Vis(isCode || isReset);
        SwitchText.Text           = isSignIn ? StringTable.StringAt296() : isSignUp ? StringTable.StringAt295() : "";
        SwitchText.Visibility     = Vis(isSignIn || isSignUp);
        SwitchButton.Content      = isSignIn ? StringTable.StringAt299()
                                             : isSignUp ? StringTable.StringAt261()
                                             : isConsent ? StringTable.StringAt298()
                                             : StringTable.StringAt297();
        // On sign-in the switch line shows only when Connection.WasOnline reports true; on every
        // other step it always shows.
        SwitchLine.Visibility     = Vis(!isSignIn || Connection.WasOnline(true));
        // The buy line sits closer when the switch line is above it.
        BuyLine.Margin            = new Thickness(0, SwitchLine.Visibility == Visibility.Visible ? 4 : 16, 0, 0);
        ShowBuyLine();

        // Fields that belong to the new step's input are emptied so a previous attempt's values
        // are not resent.
        if (isReset)             PasswordBox.Clear();
        if (isSignUp || isReset) ConfirmBox.Clear();
        if (isCode || isReset)   CodeBox.Clear();

        ShowStatus(message);
        // The device panel belongs to sign-in only; ShowDevices makes it visible again there.
        if (step != SignInStep.SignIn2) DevicePanel.Visibility = Visibility.Collapsed;

        // Order matters: RefreshCooldown may then disable the button for a cooldown, and
        // ApplyAgreement for a missing tick.
        SignInButton.IsEnabled = !_busy;

        RefreshCooldown();
        ApplyAgreement();

        // Deferred to Input priority so it runs after the visibility changes above have taken
        // effect, since collapsed fields cannot take focus.
        Dispatcher.BeginInvoke(new System.Action(FocusFirst), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void FocusFirst()
    {
        // Consent focuses the tick box, code steps the code box; otherwise a filled address
        // focuses the password, and forgot-password or an empty address focuses the address.
        var target = _step == SignInStep.Consent ? (UIElement)AgreeBox
                   : _step == SignInStep.VerifyCode || _step == SignInStep.ResetPassword ? CodeBox
                   : _step != SignInStep.ForgotPassword && EmailBox.Text.Length > 0 ? PasswordBox
                   : EmailBox;
        Keyboard.Focus(target);
    }

    // --- Window controls ---------------------------------------------------

    private void Window_ContentRendered(object sender, System.EventArgs e) => FocusFirst();

    private void Minimize_Click(object sender, RoutedEventArgs e) =>
        SystemCommands.MinimizeWindow(this);

    /// <summary>
    /// Only when the code box is still empty, so a code already typed keeps its caret.
    /// </summary>
    private void Window_StateChanged(object sender, System.EventArgs e)
    {
        // Back from the taskbar while a code is awaited: put the caret in the
        // code box again.
        if (WindowState == WindowState.Normal
            && _step is SignInStep.VerifyCode or SignInStep.ResetPassword
            && CodeBox.Text.Length == 0)
            Dispatcher.BeginInvoke(new System.Action(FocusFirst),
                System.Windows.Threading.DispatcherPriority.Input);
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape does nothing while finishing or on the consent step, which has its own way back.
        if (e.Key != Key.Escape || _finishing) return;
        if (_step == SignInStep.Consent) return;
        if (_googleCts is not null) _googleCts.Cancel();   // Escape ends the wait on the browser
        else if (_busy) return;
        else if (_step != SignInStep.SignIn2) Show(SignInStep.SignIn2);
        else return;
        // Only the cases that acted mark the key handled; otherwise Escape passes on.
        e.Handled = true;
    }

    private static Visibility Vis(bool on) => on ? Visibility.Visible : Visibility.Collapsed;

    private void Switch_Click(object sender, RoutedEventArgs e)
    {
        // Leaving the consent step clears the agreement first; from sign-in the switch goes to
        // sign-up, from every other step to sign-in.
        if (_step == SignInStep.Consent) _license.ClearAgreement();
        Show(_step == SignInStep.SignIn2 ? SignInStep.SignUp : SignInStep.SignIn2);
    }

    public bool AskConsent
    {
        // Init-only: setting it true in an object initializer jumps straight to the consent step
        // after the constructor; false changes nothing.
        init { if (value) Show(SignInStep.Consent); }
    }

    private void Agree_Changed(object sender, RoutedEventArgs e) => ApplyAgreement();

    /// <summary>Follows the tick box in the states that have consent on them.</summary>
    private void ApplyAgreement()
    {
        // While a request or a browser sign-in runs, the buttons belong to those, so the tick is
        // ignored until they end and call this again.
        if (_busy || _googleCts is not null) return;
        var agreed = AgreeBox.IsChecked == true;

        // Example: sign-up unticked disables both the primary and Google buttons; on sign-in
        // Google stays enabled whatever the tick.
        if (_step is SignInStep.SignUp or SignInStep.Consent) SignInButton.IsEnabled = agreed;
        GoogleButton.IsEnabled = _step != SignInStep.SignUp || agreed;
    }

    /// <summary>
    /// Returns true when the flow may carry on and false when it has switched to the consent step;
    /// without a refresh token, or once settled, it returns true straight away.
    /// </summary>
    private async System.Threading.Tasks.Task<bool> PassConsentAsync(bool freshSignIn)
    {
        if (!_license.HasRefreshToken() || _consentDone) return true;

        // A tick on the sign-up form already answered the question.
        if (_agreed)
        {
            // The tick is used once, so a later attempt must tick again.
            _agreed = false;
            _consentDone = true;
            await _license.AcceptConsentAsync();
            return true;
        }

        // A nullable answer: false settles consent; null lets the flow continue unsettled, so it
        // is asked again next time; true shows the consent step unless the window has closed.
        var asked = await _license.NeedsConsentAsync();
        if (asked == false) _consentDone = true;
        if (asked != true || _closed) return true;

        // Kept so the checkout decision after accepting sees the same freshness as the sign-in
        // that triggered consent.
        _consentFresh = freshSignIn;
        Show(SignInStep.Consent);
        return false;
    }

    /// <summary>
    /// Accepts, then either finishes or carries on to checkout.
    /// </summary>
    private async System.Threading.Tasks.Task AcceptAndContinue()
    {
        ShowStatus(StringTable.StringAt466());

        await _license.AcceptConsentAsync();
        _consentDone = true;
        if (_closed) return;

        // A licensed account finishes; Finish asks PassConsentAsync again, which returns true at
        // once because consent is now settled.
        if (_license.Status == LicenseStatus.Licensed) Finish();
        else
        {
            Show(SignInStep.SignIn2, _license.GetStatusDetail());
            ShowDevices();
            await ContinueToCheckout(_consentFresh);
        }
    }

    private void Forgot_Click(object sender, RoutedEventArgs e)
    {
        var email = EmailBox.Text.Trim();
        // A valid address whose reset code is still on cooldown goes straight to entering that
        // code instead of asking for another.
        var alreadySent = License.IsValidEmail(email)
            && _license.Throttle.GetRemainingCooldown(EmailKind.ResetCode, EmailBox.Text) > System.TimeSpan.Zero;

        if (alreadySent) Show(SignInStep.ResetPassword, StringTable.StringAt300());
        else Show(SignInStep.ForgotPassword);
    }

    private async void Resend_Click(object sender, RoutedEventArgs e)
    {
        // The enabled check stops a click during a cooldown from sending another code.
        if (_busy || !ResendButton.IsEnabled) return;

        await Busy(StringTable.StringAt494(), async () =>
        {
            // The reset step resends a reset code; the code step resends the account confirmation.
            if (_step == SignInStep.ResetPassword) await _license.SendPasswordResetAsync(EmailBox.Text);
            else await _license.ResendVerificationAsync(EmailBox.Text);
            ShowStatus(_license.GetStatusDetail());
        });
    }

    private async void Primary_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || !SignInButton.IsEnabled) return;

        // Steps that carry the agreement need the tick even if the button was enabled by another
        // path.
        if (_step is SignInStep.SignUp or SignInStep.Consent && AgreeBox.IsChecked != true) return;

        if (_step == SignInStep.Consent)
        {
            await Busy(StringTable.StringAt491(), AcceptAndContinue);
            return;
        }

        if (_step is SignInStep.SignIn2 or SignInStep.SignUp or SignInStep.ForgotPassword)
        {
            // A new attempt from these steps starts consent afresh, and a tick on the sign-up form
            // counts as agreement.
            _agreed = _step == SignInStep.SignUp;
            _consentDone = false;
        }

        // A sign-in with an empty password rechecks the session that is
        // already there instead of validating the form.
        if (_step == SignInStep.SignIn2 && PasswordBox.Password.Length == 0
            && (_license.Status == LicenseStatus.Unauthenticated
                || (_license.Status == LicenseStatus.Unentitled && EmailBox.Text.Trim().Length == 0)))
        { /* proceed to the request */ }
        else if (!CheckStep())
        {
            // Clears the old status so only the field errors show.
            ShowStatus("");
            return;
        }

        var busyText = _step switch
        {
            SignInStep.SignIn2 => StringTable.StringAt492(),
            SignInStep.SignUp => StringTable.StringAt493(),
            SignInStep.ForgotPassword => StringTable.StringAt494(),
            _ => StringTable.StringAt491()
        };

        await Busy(busyText, async () =>
        {
            if (_step == SignInStep.SignIn2)
            {
                await SignIn();
                return;
            }

            if (_step == SignInStep.SignUp)
            {
                ShowStatus(StringTable.StringAt474());
                // Confirmation moves to the code step; any other outcome goes to After, counting a
                // direct sign-in as access.
                switch (await _license.BeginSignUpAsync(EmailBox.Text, PasswordBox.Password))
                {
                    case SignUpOutcome.NeedsConfirmation:
                        Show(SignInStep.VerifyCode, _license.GetStatusDetail());
                        break;

                    case var outcome:
                        await After(outcome == SignUpOutcome.SignedIn);
                        break;
                }
                return;
            }

            if (_step == SignInStep.VerifyCode)
            {
                ShowStatus(StringTable.StringAt475());
                // The confirmation result decides, through After, between finishing and staying on
                // the form.
                await After(await _license.ActivateAsync(
                    EmailBox.Text, CodeBox.Text));
                return;
            }

            if (_step == SignInStep.ForgotPassword)
            {
                ShowStatus(StringTable.StringAt476());
                // A sent code moves to the reset step; a failure stays here with the licence's
                // message.
                if (await _license.SendPasswordResetAsync(EmailBox.Text)) Show(SignInStep.ResetPassword, _license.GetStatusDetail());
                else ShowStatus(_license.GetStatusDetail());
                return;
            }

            // Only the reset step is left here, since consent returned earlier and every other
            // step returned above.
            ShowStatus(StringTable.StringAt477());
            await After(await _license.ResetPasswordAsync(
                EmailBox.Text, CodeBox.Text, PasswordBox.Password));
        });
    }

    /// <summary>
    /// An empty password rechecks the stored session in the background; a typed one signs in with
    /// address and password.
    /// </summary>
    private async System.Threading.Tasks.Task SignIn()
    {
        ShowStatus(StringTable.StringAt497());

        bool signedInWithAccess;
        if (PasswordBox.Password.Length == 0)
        {
            await _license.RefreshInBackgroundAsync();
            signedInWithAccess = _license.Status == LicenseStatus.Licensed;
        }
        else signedInWithAccess = await _license.ActivateLicenseAsync(EmailBox.Text.Trim(), PasswordBox.Password);

        // When sign-in gives no access and the licence reports IsBusy, the code step is shown with
        // its status detail.
        if (!signedInWithAccess && _license.IsBusy)
        {
            Show(SignInStep.VerifyCode, _license.GetStatusDetail());
            return;
        }

        // A session recheck with no password counts as a sign-in that is not fresh.
        await After(signedInWithAccess, PasswordBox.Password.Length > 0);
    }

    /// <summary>
    /// Finishes on access; otherwise settles consent, shows the licence's message, refreshes the
    /// devices and may open the plan page.
    /// </summary>
    private async System.Threading.Tasks.Task After(bool signedInWithAccess, bool freshSignIn = true)
    {
        if (signedInWithAccess)
        {
            Finish();
            return;
        }

        if (!await PassConsentAsync(freshSignIn)) return;

        var message = _license.GetStatusDetail();
        // An unauthenticated result on any other step returns to sign-in; otherwise the message
        // shows in place.
        if (_license.Status == LicenseStatus.Unauthenticated && _step != SignInStep.SignIn2) Show(SignInStep.SignIn2, message);
        else ShowStatus(message);
        ShowDevices();
        await ContinueToCheckout(freshSignIn);
    }

    // --- Waiting on a request ----------------------------------------------

    private async System.Threading.Tasks.Task Busy(string busyText, System.Func<System.Threading.Tasks.Task> work)
    {
        // A second call while busy is dropped without running its work.
        if (_busy) return;
        _busy = true;
        SetBusyLook(true);
        SignInButton.Content = busyText;

        // The finally block restores the look and the button even when the work throws; the
        // exception still reaches the caller.
        try
        {
            await work();
        }
        finally
        {
            _busy = false;
            SetBusyLook(false);
            // A finished action hands the button back to the current step.
            SignInButton.Content = _primaryText;
            // Restored in this order so a running cooldown and a missing tick can disable the
            // button again.
            RefreshCooldown();
            ApplyAgreement();
        }
    }

    private void SetBusyLook(bool busy)
    {
        // Every action button is disabled while busy so no second action starts.
        foreach (var b in new[] { SignInButton, SwitchButton, ResendButton, ForgotButton, GoogleButton, BuyButton })
        {
            b.IsEnabled = !busy;

            // The primary button, which shows what is going on, stays the most
            // visible; every other button goes quieter.
            if (busy)
                b.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(b == SignInButton ? 0.70 : 0.5, System.TimeSpan.FromMilliseconds(140)));
            else
            {
                // Removing the animation and then clearing the value lets the opacity fall back to
                // the style's value.
                b.BeginAnimation(OpacityProperty, null);
                b.ClearValue(OpacityProperty);
            }
        }
    }

    /// <summary>
    /// Signs in with Google. Pressing it again while the browser is up cancels
    /// the wait rather than piling a second one on.
    /// </summary>
    private async void Google_Click(object sender, RoutedEventArgs e)
    {
        // A second press cancels the waiting browser sign-in instead of starting another.
        if (_googleCts is not null) { _googleCts.Cancel(); return; }
        if (_busy) return;
        if (_step == SignInStep.SignUp && AgreeBox.IsChecked != true) return;

        // As with the primary button, a tick on sign-up counts as agreement and consent is asked
        // afresh.
        _agreed = _step == SignInStep.SignUp;
        _consentDone = false;
        _googleCts = new System.Threading.CancellationTokenSource();
        GoogleText.Text = StringTable.StringAt484();
        SignInButton.IsEnabled = false;
        SignInButton.Content = StringTable.StringAt485();
        ShowStatus(StringTable.StringAt467());
        try
        {
            // The token is cancelled by this button, by Escape or by closing the window.
            if (await _license.SignInWithBrowserAsync(null, _googleCts.Token))
            {
                // The window is raised before finishing because the sign-in took place in the
                // browser.
                BringForward();
                Finish();
                return;
            }

            // If the consent step was shown, the flow stops here and the finally block restores
            // the buttons.
            if (!await PassConsentAsync(freshSignIn: true)) return;

            ShowStatus(_license.GetStatusDetail());
            ShowDevices();
            GoogleText.Text = StringTable.StringAt486();
            await ContinueToCheckout(freshSignIn: true);
        }
        finally
        {
            // Clearing the source is what makes the Google button and Escape start, not cancel,
            // again.
            _googleCts.Dispose();
            _googleCts = null;
            GoogleText.Text = StringTable.StringAt486();
            SignInButton.IsEnabled = true;
            SignInButton.Content = _primaryText;
            ApplyAgreement();
        }
    }

    /// <summary>
    /// Restores a minimized window and toggles Topmost on and off to bring it in front; any failure
    /// is ignored.
    /// </summary>
    private void BringForward()
    {
        try
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Topmost = true;
            Activate();
            Topmost = false;
        }
        catch
        {
        }
    }

    protected override void OnClosed(System.EventArgs e)
    {
        // Set first, so awaits that resume after this see the window as closed.
        _closed = true;
        _googleCts?.Cancel();
        // Any close without success dismisses a splash created by Finish.
        if (DialogResult != true)
        {
            Splash?.Dismiss();
            Splash = null;
        }
        base.OnClosed(e);
    }

    private async void Buy_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while a request, the finish or a browser sign-in is running.
        if (_busy || _finishing || _googleCts is not null) return;

        if (_license.HasRefreshToken())
            await Busy(StringTable.StringAt478(), OpenPlanAsync);
        else
        {
            // Without an account the wish is remembered, and the user is sent to sign-up when
            // online.
            _wantsPlan = true;
            if (Connection.IsOnline(true))
                Show(SignInStep.SignUp, StringTable.StringAt479());
            else ShowStatus(StringTable.StringAt480());
        }
    }

    /// <summary>
    /// Opens the plan page (checkout, or the billing portal for an account that has one) in the
    /// browser, with the link the licence server gives; its message is shown when there is none.
    /// </summary>
    private async System.Threading.Tasks.Task OpenPlanAsync()
    {
        var (link, message) = await _license.GetPlanLinkAsync(false, null);
        // The window may have closed while the link was fetched.
        if (_closed) return;
        if (link is null) ShowStatus(message);
        else if (Browser.TryOpen(link)) _planOpened = true;
        else ShowStatus(StringTable.StringAt309());
    }

    /// <summary>The agreement's links open their pages in the browser.</summary>
    private void WebLink_Click(object sender, RoutedEventArgs e)
    {
        // Only hyperlinks with a target address are opened; a failed open shows a message.
        if (sender is System.Windows.Documents.Hyperlink { NavigateUri: { } uri } && !Browser.TryOpen(uri.AbsoluteUri))
            ShowStatus(StringTable.StringAt309());
    }

    private async System.Threading.Tasks.Task ContinueToCheckout(bool freshSignIn)
    {
        // An entitled account needs no plan, so any pending wish is dropped.
        if (_license.Entitled)
        {
            _wantsPlan = false;
            return;
        }

        // The plan page opens only when AccountStateMapper.IsEntitled returns true for these
        // inputs.
        if (!AccountStateMapper.IsEntitled(_license.HasRefreshToken(), _wantsPlan, freshSignIn, _planOpened, CardFailed))
            return;

        _wantsPlan = false;
        await OpenPlanAsync();
    }

    /// <summary>
    /// True only for a loaded account whose server state is PaymentFailed.
    /// </summary>
    private bool CardFailed
        => _license.Account is { } a
           && a.State == ServerAccountState.PaymentFailed;

    private void ShowBuyLine()
    {
        var signedIn = _license.HasRefreshToken();

        BuyLine.Visibility = Vis(_step == SignInStep.SignIn2
            && (signedIn || !_license.HasRefreshToken()));

        // Picks one of four text pairs in priority order: failed payment, entitled, recovered
        // active account, then the default offer. Example: signed in, not failed, not entitled,
        // active server account gives the recovered pair.
        var failed = signedIn && CardFailed;
        var entitled = _license.Entitled;
        var recovered = signedIn && !failed && !entitled
            && AccountStateMapper.IsActiveServerAccount(_license.Account);

        BuyText.Text = failed ? StringTable.StringAt304()
                     : entitled ? StringTable.StringAt303()
                     : recovered ? StringTable.StringAt302()
                     : StringTable.StringAt301();
        BuyButton.Content = failed ? StringTable.StringAt308()
                          : entitled ? StringTable.StringAt307()
                          : recovered ? StringTable.StringAt306()
                          : StringTable.StringAt305();
    }

    /// <summary>
    /// Closing with false lets OnClosed dismiss any splash.
    /// </summary>
    private void Quit_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowStatus(string text)
    {
        StatusText.Text = text;
        StatusText.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Gets an offered update ready; when that fails, the Download button is
    /// the way to try it again.
    /// </summary>
    private async void ShowUpdateState()
    {
        if (!_license.HasUpdate)
        {
            DownloadButton.Visibility = Visibility.Collapsed;
            return;
        }
        if (_updating) return;

        _updating = true;
        DownloadButton.Visibility = Visibility.Collapsed;
        ShowStatus(StringTable.StringAt495());

        // Progress reports are discarded.
        var ready = await UpdateCoordinator.ApplyStagedUpdateAsync(_ => { });
        _updating = false;

        // The retry button appears only when applying failed, the window is open and the update is
        // still offered.
        if (ready || _closed || !_license.HasUpdate) return;
        ShowStatus(StringTable.StringAt496());
        DownloadButton.Visibility = Visibility.Visible;
    }

    private void Download_Click(object sender, RoutedEventArgs e)
    {
        if (!UpdateDialog.TryStart()) ShowStatus(StringTable.StringAt309());
    }

    private void ShowDevices()
    {
        ShowBuyLine();
        ShowUpdateState();
        // The panel shows only when the licence lists at least one device.
        DeviceList.ItemsSource = _license.Devices;
        DevicePanel.Visibility = _license.Devices.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void RemoveDevice_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens without a selected device.
        if (DeviceList.SelectedItem is not DeviceInfo device) return;

        ShowStatus(StringTable.StringAt461());
        await _license.RemoveDeviceAndRefreshAsync(device.Id);
        // Freeing a slot can license this device, and then the window finishes at once.
        if (_license.Status == LicenseStatus.Licensed) { Finish(); return; }

        ShowStatus(_license.GetStatusDetail());
        ShowDevices();
    }

    /// <summary>
    /// Finish reads this; a false result from BeforeHandOff turns the hand-off off for that finish.
    /// </summary>
    public bool HandOffToSplash { get; set; }

    /// <summary>
    /// Set by Finish when it hands off, and cleared by OnClosed on a close without success.
    /// </summary>
    public SplashWindow Splash { get; private set; }

    public System.Func<System.Threading.Tasks.Task<bool>> BeforeHandOff { get; set; }

    /// <summary>
    /// Settles consent, runs whatever has to happen before the hand-off, fades
    /// out and closes with success, optionally behind a splash window.
    /// </summary>
    private async void Finish()
    {
        // Only one finish runs; the form is disabled so no input arrives meanwhile.
        if (_finishing) return;
        _finishing = true;
        Form.IsEnabled = false;

        bool offer = true;
        // A failure is logged by type name only, and offer stays true so the finish still goes on.
        try { offer = await PassConsentAsync(freshSignIn: true); }
        catch (System.Exception e) { Logger.WriteLog(StringTable.StringAt481() + e.GetType().Name); }
        if (_closed) return;

        // The consent step is showing, so the form is given back and finishing is undone.
        if (!offer)
        {
            _finishing = false;
            Form.IsEnabled = true;
            return;
        }

        var handOff = HandOffToSplash;

        if (BeforeHandOff is not null)
        {
            ShowStatus(StringTable.StringAt482());
            // A thrown exception is logged and leaves the hand-off setting unchanged.
            try { handOff &= await BeforeHandOff(); }
            catch (System.Exception e) { Logger.WriteLog(StringTable.StringAt483() + e.Message); }
            if (_closed) return;
        }

        // Restore a minimized window, disable it and fade the content out live.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Root.IsEnabled = false;
        var fade = new System.Windows.Media.Animation.DoubleAnimation(0, System.TimeSpan.FromMilliseconds(220))
            { EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn } };
        Root.BeginAnimation(OpacityProperty, fade);
        // Waits just past the 220 ms fade so the close happens after it ends.
        await System.Threading.Tasks.Task.Delay(240);
        if (_closed) return;

        if (handOff)
        {
            var ready = new System.Threading.Tasks.TaskCompletionSource();
            // The splash takes this window's position without fading in, so it appears where the
            // faded window was.
            Splash = new SplashWindow { WindowStartupLocation = WindowStartupLocation.Manual, Left = Left, Top = Top, FadeIn = false };
            Splash.ContentRendered += (_, _) => ready.TrySetResult();
            Splash.Show();
            // The deadline is a backstop: a window that never renders a frame
            // must not strand the sign-in.
            await System.Threading.Tasks.Task.WhenAny(ready.Task, System.Threading.Tasks.Task.Delay(500));
            // Closed while waiting for the splash: a close without success has had OnClosed dismiss
            // it already, so only a splash still held is dismissed here.
            if (_closed) { Splash?.Dismiss(); Splash = null; return; }
        }

        // Setting DialogResult closes the dialog with success, and OnClosed then keeps the splash.
        DialogResult = true;
    }

    /// <summary>
    /// The six layouts Show can set; each maps to its own texts, panels and request.
    /// </summary>
    private enum SignInStep
    {
        SignIn2,
        SignUp,
        VerifyCode,
        ForgotPassword,
        ResetPassword,
        Consent,
    }
}
