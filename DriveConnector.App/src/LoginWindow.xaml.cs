/*
 * A sign-in dialog with two sections that open one at a time. One sends an emailed code
 * (SendCodeClicked, then VerifyCodeClicked). The other takes email and password (SignInClicked),
 * and may switch to a two-factor panel handled by VerifyClicked. _challenge and _email carry state
 * from the password step to VerifyClicked. Each email edit re-points the account at a server
 * through UseServer. Any success sets DialogResult true and closes, and errors appear in the
 * active section's status text.
 */
using System.Windows;
using System.Windows.Controls;
using DriveConnector.App.MibeVik;
using DriveConnector.Core;

namespace DriveConnector.App;

/// <summary>
/// Sign in to a DiskSpace account — either with an emailed one-time code
/// or email + password, with two-factor handled inline.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly MibeVikAccount _account;
    /// <summary>
    /// Set from the two-factor exception and passed back when the code is verified.
    /// </summary>
    private string? _challenge;
    /// <summary>
    /// Kept so two-factor completion uses the same trimmed email the password step used, even if
    /// the box changes.
    /// </summary>
    private string _email = "";

    public LoginWindow(MibeVikAccount account)
    {
        _account = account;
        InitializeComponent();
        UpdateTestMode();
    }

    private void EmailChanged(object sender, TextChangedEventArgs e) => UpdateTestMode();

    private void UpdateTestMode()
    {
        // Either login box can carry the email — OR whichever section has text.
        var typed = CodeHeader.IsChecked == true ? CodeEmailBox.Text : EmailBox.Text;
        // If the open section's box is blank, both boxes are joined, which yields the other box's
        // text.
        if (string.IsNullOrWhiteSpace(typed))
            typed = CodeEmailBox.Text + EmailBox.Text;

        // Test mode turns on when either box holds a test account, whichever section is open.
        var isTest = AppConstants.IsTestAccount(CodeEmailBox.Text) ||
                     AppConstants.IsTestAccount(EmailBox.Text);
        TestModeBanner.Visibility = isTest ? Visibility.Visible : Visibility.Collapsed;
        Title = isTest ? "Sign in to DiskSpace — TEST MODE" : "Sign in to DiskSpace";
        // In test mode the server is picked from the fixed test account email rather than the
        // typed text.
        _account.UseServer(isTest ? AppConstants.TestAccountEmail : typed);
    }

    // Only one option section may be open at a time.
    private void CodeSectionChecked(object sender, RoutedEventArgs e)
    {
        // Clearing the other header keeps only one section open.
        PasswordHeader.IsChecked = false;
        CodeBody.Visibility = Visibility.Visible;
        CodeChevron.Text = "\uE70E";          // chevron up
        PasswordChevron.Text = "\uE70D";      // chevron down
        CodeEmailBox.Focus();
    }

    private void PasswordSectionChecked(object sender, RoutedEventArgs e)
    {
        CodeHeader.IsChecked = false;
        PasswordBody.Visibility = Visibility.Visible;
        PasswordChevron.Text = "\uE70E";
        CodeChevron.Text = "\uE70D";
        EmailBox.Focus();
    }

    private void SectionUnchecked(object sender, RoutedEventArgs e)
    {
        // The sender tells which header closed, so only that section collapses and its chevron
        // points down.
        if (sender == CodeHeader) CodeBody.Visibility = Visibility.Collapsed;
        if (sender == PasswordHeader) PasswordBody.Visibility = Visibility.Collapsed;
        if (sender == CodeHeader) CodeChevron.Text = "\uE70D";
        if (sender == PasswordHeader) PasswordChevron.Text = "\uE70D";
    }

    // ---- email + password ---------------------------------------------------

    private async void SignInClicked(object sender, RoutedEventArgs e)
    {
        StatusText.Text = "Signing in…";
        _email = EmailBox.Text.Trim();
        try
        {
            // When a second factor is needed, this throws NeedsTwoFactorException instead of
            // completing.
            await _account.SignInAsync(_email, PasswordBox.Password,
                RememberCheck.IsChecked == true);
            DialogResult = true;
            Close();
        }
        catch (NeedsTwoFactorException tf)
        {
            _challenge = tf.ChallengeToken;
            // Any method other than "google-authenticator" gets the email hint.
            TwoFactorHint.Text = tf.Method == "google-authenticator"
                ? "Enter the code from your authenticator app."
                : "Enter the code sent to your email.";
            // The options are hidden while the two-factor panel is shown, and BackClicked swaps
            // them back.
            OptionsPanel.Visibility = Visibility.Collapsed;
            TwoFactorPanel.Visibility = Visibility.Visible;
            CodeBox.Focus();
        }
        catch (Exception ex)
        {
            // Other failures leave the dialog open and show the message.
            StatusText.Text = ex.Message;
        }
    }

    private async void VerifyClicked(object sender, RoutedEventArgs e)
    {
        TwoFactorStatus.Text = "Verifying…";
        try
        {
            // If no challenge was recorded, an empty token is sent.
            await _account.CompleteTwoFactorAsync(_challenge ?? "", CodeBox.Text.Trim(),
                _email, RememberCheck.IsChecked == true);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            TwoFactorStatus.Text = ex.Message;
        }
    }

    private async void SendCodeClicked(object sender, RoutedEventArgs e)
    {
        CodeStatus.Text = "Sending code…";
        try
        {
            // The entry box and verify button appear only after the request succeeds; on failure
            // the get-code button stays visible.
            await _account.RequestLoginCodeAsync(CodeEmailBox.Text.Trim());
            CodeStatus.Text = "Check your email for the 6-digit code.";
            GetCodeButton.Visibility = Visibility.Collapsed;
            CodeEntry.Visibility = Visibility.Visible;
            VerifyCodeButton.Visibility = Visibility.Visible;
            OneTimeCodeBox.Focus();
        }
        catch (Exception ex)
        {
            CodeStatus.Text = ex.Message;
        }
    }

    private async void VerifyCodeClicked(object sender, RoutedEventArgs e)
    {
        CodeStatus.Text = "Verifying…";
        // The email is read again at verify time, so it need not match the address the code was
        // sent to.
        _email = CodeEmailBox.Text.Trim();
        try
        {
            await _account.VerifyLoginCodeAsync(_email, OneTimeCodeBox.Text.Trim(),
                CodeRememberCheck.IsChecked == true);
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            CodeStatus.Text = ex.Message;
        }
    }

    /// <summary>
    /// _challenge is not cleared here, so a later Verify reuses it until a new sign-in replaces it.
    /// </summary>
    private void BackClicked(object sender, RoutedEventArgs e)
    {
        TwoFactorPanel.Visibility = Visibility.Collapsed;
        OptionsPanel.Visibility = Visibility.Visible;
    }

}
