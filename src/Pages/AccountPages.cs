/*
 * Builds two account pages: one changes the signed-in user's password through the shared API
 * client, and the other ends the session. Both pages build their layout the same way. A page root
 * holds a ScrollView, and the VerticalStackLayout from UiKit.PageStack is read back out of it so a
 * card can be appended. Both pages read AppSession.CurrentUser. Once a password change succeeds,
 * the session is cleared and the shell's permissions are reapplied before going to the login
 * route.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace VEHICLELOGAPP;

public sealed class ChangePasswordPage : ContentPage
{
    private readonly Entry _oldPassword = UiKit.Entry("Old password");
    private readonly Entry _newPassword = UiKit.Entry("New password");
    private readonly Entry _confirmPassword = UiKit.Entry("Confirm password");
    private readonly Label _matchStatus = UiKit.Muted("");

    public ChangePasswordPage()
    {
        Title = "Change Password";
        // Each password entry accepts at most 15 characters.
        _oldPassword.MaxLength = 15;
        _newPassword.MaxLength = 15;
        _confirmPassword.MaxLength = 15;
        _oldPassword.IsPassword = true;
        _newPassword.IsPassword = true;
        _confirmPassword.IsPassword = true;
        // Both the new and the confirm fields re-run the match check, so editing either one keeps
        // the status label current.
        _newPassword.TextChanged += (_, _) => UpdateMatchStatus();
        _confirmPassword.TextChanged += (_, _) => UpdateMatchStatus();
        var change = UiKit.PrimaryButton("Change Password");
        change.Clicked += OnChangePasswordClicked;

        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView { Content = UiKit.PageStack("Change Password", "Available for every approved user.") });
        // The stack is recovered from root.Children[0], so the ScrollView must stay the first
        // child of root, and the null-forgiving operator assumes PageStack yields a
        // VerticalStackLayout.
        var stack = ((ScrollView)root.Children[0]).Content as VerticalStackLayout;
        stack!.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Password"),
                _oldPassword,
                _newPassword,
                ConfirmPasswordRow(),
                _matchStatus,
                change
            }
        }));

        Content = root;
    }

    private Grid ConfirmPasswordRow()
    {
        var show = new Button
        {
            Text = "◉",
            WidthRequest = 56,
            HeightRequest = 48,
            CornerRadius = 14,
            BackgroundColor = Color.FromArgb("#EEF6FF"),
            TextColor = Color.FromArgb("#0F766E"),
            FontSize = 18
        };
        show.Clicked += (_, _) =>
        {
            // Only the confirm field is unmasked; the glyph shows ◉ while masked and ◎ while
            // visible.
            _confirmPassword.IsPassword = !_confirmPassword.IsPassword;
            show.Text = _confirmPassword.IsPassword ? "◉" : "◎";
        };

        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 10
        };
        grid.Add(_confirmPassword, 0, 0);
        grid.Add(show, 1, 0);
        return grid;
    }

    private void UpdateMatchStatus()
    {
        // A blank or whitespace-only confirm field clears the message, so no mismatch warning
        // appears before the user starts confirming.
        if (string.IsNullOrWhiteSpace(_confirmPassword.Text))
        {
            _matchStatus.Text = "";
            return;
        }

        // Plain string equality, so "abc" against "abc " counts as a mismatch.
        var matches = _newPassword.Text == _confirmPassword.Text;
        _matchStatus.Text = matches ? "New password and confirm password match." : "Confirm password does not match.";
        _matchStatus.TextColor = matches ? Color.FromArgb("#16A34A") : Color.FromArgb("#DC2626");
    }

    private async void OnChangePasswordClicked(object? sender, EventArgs e)
    {
        if (AppSession.CurrentUser == null)
        {
            await UiKit.AlertAsync(this, "Login required", "Please login first.", "OK");
            return;
        }

        // The confirm field is not checked for blank on its own; it must equal the new password,
        // so a blank confirm against a filled new password fails here.
        if (string.IsNullOrWhiteSpace(_oldPassword.Text)
            || string.IsNullOrWhiteSpace(_newPassword.Text)
            || _newPassword.Text != _confirmPassword.Text)
        {
            await UiKit.AlertAsync(this, "Invalid password", "Enter old password and matching new password.", "OK");
            return;
        }

        try
        {
            await VehicleLogApiClient.Shared.ChangePasswordAsync(
                AppSession.CurrentUser.UserId,
                _oldPassword.Text,
                _newPassword.Text);
            // The fields are cleared only after the API call returns without throwing, so a failed
            // attempt keeps the input for a retry.
            _oldPassword.Text = "";
            _newPassword.Text = "";
            _confirmPassword.Text = "";
            await UiKit.AlertAsync(this, "Updated", "Password changed successfully. Please login again.", "OK");
            // The session is cleared only after the alert is dismissed. Permissions are then
            // reapplied for the empty session. If the shell is not an AppShell, the session is
            // still cleared but no navigation happens.
            AppSession.Clear();
            if (Shell.Current is AppShell shell)
            {
                shell.ApplyPermissions();
                await shell.GoToAsync("//LoginPage");
            }
        }
        catch (Exception ex)
        {
            // Any exception from the API call is shown by its message, and the session is left
            // intact.
            await UiKit.AlertAsync(this, "Change failed", ex.Message, "OK");
        }
    }
}

public sealed class LogoutPage : ContentPage
{
    private readonly Label _sessionLabel = UiKit.Muted("No user is logged in.");
    /// <summary>
    /// Makes the automatic logout on appearing run once per page instance; later appearances only
    /// refresh the label.
    /// </summary>
    private bool _loggedOut;

    public LogoutPage()
    {
        Title = "Logout";
        var logout = UiKit.PrimaryButton("Logout");
        logout.Clicked += async (_, _) => await LogoutAsync();

        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView { Content = UiKit.PageStack("Logout", "End current session and return to login.") });
        var stack = ((ScrollView)root.Children[0]).Content as VerticalStackLayout;
        stack!.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Current Session"),
                _sessionLabel,
                logout
            }
        }));

        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The label is set before logging out, so it names the user who was signed in when the
        // page appeared.
        _sessionLabel.Text = AppSession.CurrentUser == null
            ? "No user is logged in."
            : "Logged in as " + AppSession.CurrentUser.FullName;

        if (!_loggedOut)
        {
            _loggedOut = true;
            await LogoutAsync();
        }
    }

    /// <summary>
    /// Delegates to AppShell.LogoutCurrentUserAsync when possible. With another shell, it clears
    /// the remembered login and the session itself, then navigates to the login route. With no
    /// shell, it does nothing.
    /// </summary>
    private static async Task LogoutAsync()
    {
        if (Shell.Current is AppShell shell)
        {
            await shell.LogoutCurrentUserAsync(true);
            return;
        }

        if (Shell.Current != null)
        {
            RememberedLogin.Clear();
            AppSession.Clear();
            await Shell.Current.GoToAsync("//LoginPage");
        }
    }
}
