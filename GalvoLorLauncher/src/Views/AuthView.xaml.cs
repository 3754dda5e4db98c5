/*
 * Runs the sign-in screen through four panels (login, registration, email verification and
 * password reset), with Show keeping exactly one visible. Each button handler wraps its server
 * call in Run, which disables the view while the call runs and maps server and network errors to
 * the message banner. A successful login stores the token, the user, the last email and possibly
 * the user's language in AppState, then hands over to the main shell. _pendingEmail carries the
 * address from registration or an unverified login to the resend handler.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalvoLor.Launcher.Services;
using GalvoLor.Shared;

namespace GalvoLor.Launcher.Views;

public partial class AuthView : UserControl
{
    /// <summary>
    /// Empty means no address is pending, and Resend_Click falls back to the login email field.
    /// </summary>
    string _pendingEmail = "";

    public AuthView()
    {
        InitializeComponent();
        LoginEmail.Text = AppState.Settings.LastEmail ?? "";
        (Loc.I.Lang == "en" ? LangEn : LangDe).IsChecked = true;
        // Focus goes to the password box when the last email was prefilled, otherwise to the email
        // box.
        Loaded += (_, _) => (string.IsNullOrEmpty(LoginEmail.Text) ? (UIElement)LoginEmail : LoginPw).Focus();
    }

    void Show(Panel p)
    {
        foreach (var x in new Panel[] { LoginPanel, RegisterPanel, VerifyPanel, ForgotPanel })
            x.Visibility = ReferenceEquals(x, p) ? Visibility.Visible : Visibility.Collapsed;
        // Switching panels hides any banner, so a message meant to survive a switch must be set
        // after Show.
        HideMsg();
    }

    void ShowLogin(object? s = null, RoutedEventArgs? e = null) => Show(LoginPanel);
    void ShowRegister(object s, RoutedEventArgs e) => Show(RegisterPanel);
    void ShowForgot(object s, RoutedEventArgs e) { ForgotEmail.Text = LoginEmail.Text; Show(ForgotPanel); }

    void Message(string text, bool ok)
    {
        Msg.Visibility = Visibility.Visible;
        MsgText.Text = text;
        Msg.Background = (System.Windows.Media.Brush)FindResource(ok ? "LimeSoft" : "DangerSoft");
        Msg.BorderBrush = (System.Windows.Media.Brush)FindResource(ok ? "Lime" : "Danger");
        // Success text uses the lime resource; failure text uses a fixed colour brush built here.
        MsgText.Foreground = ok ? (System.Windows.Media.Brush)FindResource("Lime") : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 194, 196));
    }

    void HideMsg() => Msg.Visibility = Visibility.Collapsed;

    async Task Run(Func<Task> f)
    {
        // Disabling the whole control blocks repeated submits while a request is pending; finally
        // re-enables it whether the call succeeds, is caught or throws something else.
        IsEnabled = false;
        // Server errors show their own message, HttpRequestException and TaskCanceledException
        // both show the offline text, and any other exception is not caught here.
        try { await f(); }
        catch (HubApiException e) { Message(e.Message, false); }
        catch (HttpRequestException) { Message(Loc.S("server.offline"), false); }
        catch (TaskCanceledException) { Message(Loc.S("server.offline"), false); }
        finally { IsEnabled = true; }
    }

    /// <summary>
    /// Enter in the password box takes the same path as the login button.
    /// </summary>
    void LoginPw_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Enter) Login_Click(s, e); }

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Event handler.")]
    async void Login_Click(object s, RoutedEventArgs e) => await Run(async () =>
    {
        try
        {
            // The TOTP code is sent only once its panel is visible, so the first attempt sends
            // null and the retry after the server asks for it includes the code.
            var r = await AppState.Client.LoginAsync(LoginEmail.Text.Trim(), LoginPw.Password,
                TotpPanel.Visibility == Visibility.Visible ? LoginTotp.Text.Trim() : null);
            // Nothing is saved on this path; the user enters the code and submits again.
            if (r.Requires2fa)
            {
                TotpPanel.Visibility = Visibility.Visible;
                LoginTotp.Focus();
                HideMsg();
                return;
            }
            AppState.SaveToken(r.Token);
            AppState.User = r.User;
            AppState.Settings.LastEmail = LoginEmail.Text.Trim();
            // The user's stored language is adopted only when it is "de" or "en" and differs from
            // the current setting; AppState.Save below persists it with the rest.
            if (r.User?.Language is "de" or "en" && r.User.Language != AppState.Settings.Language)
            {
                AppState.Settings.Language = r.User.Language;
                Loc.I.Set(r.User.Language);
            }
            AppState.Save();
            MainWindow.Instance.ShowShell();
        }
        catch (HubApiException ex) when (ex.Code == "unverified")
        {
            // The unverified case is caught inside the lambda, so Run never sees it; the email is
            // kept for resending, and Message follows Show so the banner stays visible.
            _pendingEmail = LoginEmail.Text.Trim();
            Show(VerifyPanel);
            Message(ex.Message, false);
        }
    });

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Event handler.")]
    async void Register_Click(object s, RoutedEventArgs e) => await Run(async () =>
    {
        // Consent and matching passwords are checked locally before any request is sent.
        if (RegPrivacy.IsChecked != true || RegTerms.IsChecked != true)
        {
            Message(Loc.S("consent.required"), false);
            return;
        }
        if (RegPw.Password != RegPw2.Password)
        {
            Message(Loc.S("auth.pwMismatch"), false);
            return;
        }
        await AppState.Client.RegisterAsync(RegEmail.Text.Trim(), RegPw.Password, RegName.Text.Trim(), Loc.I.Lang);
        _pendingEmail = RegEmail.Text.Trim();
        // The address is copied into the login field so it is prefilled when verification returns
        // to login.
        LoginEmail.Text = _pendingEmail;
        Show(VerifyPanel);
        VerifyCode.Focus();
    });

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Event handler.")]
    async void Verify_Click(object s, RoutedEventArgs e) => await Run(async () =>
    {
        await AppState.Client.VerifyEmailAsync(VerifyCode.Text.Trim());
        Show(LoginPanel);
        Message(Loc.S("auth.verified"), true);
        LoginPw.Focus();
    });

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Event handler.")]
    async void Resend_Click(object s, RoutedEventArgs e) => await Run(async () =>
    {
        await AppState.Client.ResendVerificationAsync(_pendingEmail.Length > 0 ? _pendingEmail : LoginEmail.Text.Trim());
        Message(Loc.S("auth.codeSent"), true);
    });

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Event handler.")]
    async void Forgot_Click(object s, RoutedEventArgs e) => await Run(async () =>
    {
        await AppState.Client.ForgotPasswordAsync(ForgotEmail.Text.Trim());
        Message(Loc.S("auth.codeSent"), true);
        ResetCode.Focus();
    });

    [SuppressMessage("Usage", "VSTHRD100:Avoid async void methods", Justification = "Event handler.")]
    async void Reset_Click(object s, RoutedEventArgs e) => await Run(async () =>
    {
        await AppState.Client.ResetPasswordAsync(ResetCode.Text.Trim(), ResetPw.Password);
        // The reset email is copied to the login field so the user can sign in right away.
        LoginEmail.Text = ForgotEmail.Text.Trim();
        Show(LoginPanel);
        Message(Loc.S("auth.pwChanged"), true);
    });

    void Lang_Checked(object s, RoutedEventArgs e)
    {
        // Setting IsChecked in the constructor can raise this handler; the early return skips the
        // change and save when the language is unchanged.
        var lang = LangEn.IsChecked == true ? "en" : "de";
        if (lang == Loc.I.Lang) return;
        Loc.I.Set(lang);
        AppState.Settings.Language = lang;
        AppState.Save();
    }
}
