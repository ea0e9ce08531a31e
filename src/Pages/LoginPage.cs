/*
 * Builds the sign-in screen, tests whether the API is reachable each time the page appears, and
 * sends the typed credentials to the shared API client. A successful sign-in stores the user in
 * AppSession, starts an activity log without awaiting it, applies the shell's permissions, clears
 * the fields and navigates to the main page. Rejected credentials, timeouts and other errors
 * appear as alerts. While a request runs, SetLoginBusy disables the inputs and the button, and
 * SubmitLoginAsync reads the button's enabled state to ignore repeat submissions. Both the user id
 * and the password start masked, and each has an eye button that reveals it.
 */
namespace VEHICLELOGAPP;

public sealed class LoginPage : ContentPage
{
    private readonly Entry _userLoginId = UiKit.Entry("User ID");
    private readonly Entry _password = UiKit.Entry("Password");
    private readonly Label _apiStatus = UiKit.Muted("Checking API...");
    private readonly Label _loginStatus = UiKit.Muted("");
    private readonly ActivityIndicator _loginActivity = new()
    {
        IsVisible = false,
        IsRunning = false,
        Color = Color.FromArgb("#1A8FE3")
    };
    private readonly Button _loginButton = UiKit.PrimaryButton("Login");
    private readonly ImageButton _userEye = IconButton("icon_eye.png");
    private readonly ImageButton _passwordEye = IconButton("icon_eye.png");
    private readonly CheckBox _remember = new();
    private bool _autoLoginAttempted;

    public LoginPage()
    {
        Title = "User Login";
        

        // Both entries are capped at 15 characters and start masked, so the user id is hidden like
        // the password until its eye button is pressed.
        _userLoginId.MaxLength = 15;
        _password.MaxLength = 15;
        _userLoginId.IsPassword = true;
        _password.IsPassword = true;
        // Return on the user id moves focus to the password, and Return on the password submits.
        // The button and the keyboard both end in SubmitLoginAsync.
        _userLoginId.ReturnType = ReturnType.Next;
        _password.ReturnType = ReturnType.Go;
        _remember.IsVisible = false;
        _loginButton.Clicked += OnLoginClicked;
        _userLoginId.Completed += (_, _) => _password.Focus();
        _password.Completed += async (_, _) => await SubmitLoginAsync();
        _userEye.Clicked += (_, _) => ToggleSecret(_userLoginId, _userEye);
        _passwordEye.Clicked += (_, _) => ToggleSecret(_password, _passwordEye);
        // Keeps the eye buttons out of keyboard focus, so keyboard navigation passes between the
        // two entries.
        DisableKeyboardFocus(_userEye);
        DisableKeyboardFocus(_passwordEye);


        var registrationButton = new Button
        {
            Text = "Create Account",
            CornerRadius = 18,
            BackgroundColor = Color.FromArgb("#22C55E"),
            TextColor = Colors.White
        };
        registrationButton.Clicked += async (_, _) => await Shell.Current.GoToAsync("//RegistrationPage");

        var apiSettingsButton = new Button
        {
            Text = "Edit API URL",
            CornerRadius = 18,
            BackgroundColor = Color.FromArgb("#0F766E"),
            TextColor = Colors.White
        };
        apiSettingsButton.Clicked += async (_, _) => await Shell.Current.GoToAsync("//ApiSettingsPage");


        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView
        {
            Content = UiKit.PageStack("User Login", "Sign in to manage vehicles, drivers, logs, and reports.")
        });
        // The cast relies on the just-added ScrollView being the root's first child and on
        // PageStack returning a VerticalStackLayout; any other layout throws InvalidCastException
        // here.
        var stack = (VerticalStackLayout)((ScrollView)root.Children[0]).Content;
        stack.Children.Add(UiKit.Card(
            new VerticalStackLayout
            {
                Spacing = 10,
                Children = { UiKit.SectionTitle("API Connection"), _apiStatus, apiSettingsButton }
            }));
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {

            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Account"),
                EntryRow("icon_user.png", _userLoginId, _userEye),
                EntryRow("icon_lock.png", _password, _passwordEye),
                RememberRow(),
                _loginStatus,
                _loginButton,
                registrationButton
            }
        }));
        Content = root;
    }

    /// <summary>
    /// The connection test runs on every appearance, not only the first. After a visit to the API
    /// settings page, the status label reflects the current BaseUrl.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Typed text is wiped unless RememberedLogin.IsEnabled, but masking and the eye icons are
        // reset either way.
        ResetSecretFields(!RememberedLogin.IsEnabled);
        FocusUserIdWhenLoginIsVisible();

        try
        {
            var connected = await VehicleLogApiClient.Shared.TestConnectionAsync(VehicleLogApiClient.Shared.BaseUrl);
            _apiStatus.Text = connected ? "API Connected" : "API Not Connected";
            _apiStatus.TextColor = connected ? Color.FromArgb("#16A34A") : Color.FromArgb("#DC2626");
        }
        catch
        {
            // Any exception from the test, such as an unreachable host, is shown as not connected
            // instead of escaping this async void override.
            _apiStatus.Text = "API Not Connected";
            _apiStatus.TextColor = Color.FromArgb("#DC2626");
        }
    }

    private void FocusUserIdWhenLoginIsVisible()
    {
        // Focus is deferred 250 ms so the page has time to become current. The callback does
        // nothing if a user is already signed in, if another page is now current, or if the entry
        // is disabled by a running sign-in.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(250), () =>
        {
            if (AppSession.CurrentUser != null)
            {
                return;
            }

            if (ReferenceEquals(Shell.Current?.CurrentPage, this) && _userLoginId.IsEnabled)
            {
                _userLoginId.Focus();
            }
        });
    }

    private async void OnLoginClicked(object? sender, EventArgs e)
    {
        await SubmitLoginAsync();
    }

    private async Task SubmitLoginAsync()
    {
        // The button's enabled state works as the busy flag. SetLoginBusy(true) disables it, so a
        // second Return press during a request stops here.
        if (!_loginButton.IsEnabled)
        {
            return;
        }

        // The user id is trimmed, but the password is sent as typed, so leading and trailing
        // spaces stay part of it.
        await SignInAsync(_userLoginId.Text?.Trim() ?? "", _password.Text ?? "", autoLogin: false);
    }

    private async Task SignInAsync(string userLoginId, string password, bool autoLogin)
    {
        SetLoginBusy(true, "Signing in...");

        try
        {
            // The 70-second token bounds the login call; when it expires the call raises
            // OperationCanceledException, which gets its own timeout message below.
            using var loginTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(70));
            var user = await VehicleLogApiClient.Shared.LoginAsync(userLoginId, password, loginTimeout.Token);
            // A null user means the credentials were rejected. Transport and server failures
            // arrive as exceptions instead.
            if (user == null)
            {
                SetLoginBusy(false, "");
                await UiKit.AlertAsync(this, "Login failed", "Please check the user id and password.");
                return;
            }

            _loginStatus.Text = "Loading dashboard...";
            // The user is stored in the session before permissions are applied and navigation
            // starts, so the session already holds the new user when those steps run.
            AppSession.SetCurrentUser(user);
            // The log task is discarded so the user is not kept waiting. The helper catches its
            // own exceptions, so the discarded task never faults.
            _ = LogActivityWithoutBlockingAsync("Authentication", "Login", "User", user.UserId, user.UserLoginId);
            (Shell.Current as AppShell)?.ApplyPermissions();
            // After a successful sign-in the fields are always cleared, whatever the remember
            // setting.
            ResetSecretFields(true);
            SetLoginBusy(false, "");
            // The AppShell route method is preferred; plain Shell navigation is the fallback when
            // the shell is another type.
            if (Shell.Current is AppShell appShell)
            {
                await appShell.GoToAppRouteAsync("//MainPage");
            }
            else
            {
                await Shell.Current.GoToAsync("//MainPage");
            }
        }
        catch (OperationCanceledException)
        {
            SetLoginBusy(false, "");
            await UiKit.AlertAsync(this, "API unavailable",
                "Login is taking too long. Please check the API connection and try again.");
        }
        catch (Exception ex)
        {
            SetLoginBusy(false, "");
            await UiKit.AlertAsync(this, "API unavailable", ex.Message);
        }
        finally
        {
            // Runs on every path, including after navigation and after an alert, so the form
            // always ends enabled with an empty status.
            SetLoginBusy(false, "");
        }
    }

    private static async Task LogActivityWithoutBlockingAsync(
        string formName,
        string actionName,
        string entityName,
        int? entityId,
        string description)
    {
        try
        {
            await VehicleLogApiClient.Shared.LogActivityAsync(
                formName,
                actionName,
                entityName,
                entityId,
                description);
        }
        catch
        {
            // Activity logging must never keep the login screen spinning.
        }
    }

    /// <summary>
    /// The activity indicator is hidden whatever isBusy is, so progress is shown only through the
    /// status text.
    /// </summary>
    private void SetLoginBusy(bool isBusy, string message)
    {
        _loginActivity.IsVisible = false;
        _loginActivity.IsRunning = false;
        _loginStatus.Text = message;
        _loginButton.IsEnabled = !isBusy;
        _userLoginId.IsEnabled = !isBusy;
        _password.IsEnabled = !isBusy;
    }

    /// <summary>
    /// clearText affects only the text; masking and the closed-eye icons are always restored, so a
    /// revealed value is not left showing.
    /// </summary>
    private void ResetSecretFields(bool clearText)
    {
        if (clearText)
        {
            _userLoginId.Text = "";
            _password.Text = "";
        }

        _userLoginId.IsPassword = true;
        _password.IsPassword = true;
        _userEye.Source = "icon_eye.png";
        _passwordEye.Source = "icon_eye.png";
        _loginStatus.Text = "";
    }

    /// <summary>
    /// The row is built hidden, as is its checkbox in the constructor, so the option does not
    /// appear on screen.
    /// </summary>
    private View RememberRow() => new HorizontalStackLayout
    {
        IsVisible = false,
        Spacing = 8,
        Children =
        {
            _remember,
            new Label
            {
                Text = "Remember login on this device",
                FontSize = 13,
                TextColor = Color.FromArgb("#475569"),
                VerticalTextAlignment = TextAlignment.Center
            }
        }
    };

    /// <summary>
    /// Three columns: the icon at its natural width, the entry stretched to fill the rest, and the
    /// eye button at its natural width.
    /// </summary>
    private static Grid EntryRow(string icon, Entry entry, ImageButton eyeButton)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 8
        };
        var iconView = new Image
        {
            Source = icon,
            WidthRequest = 28,
            HeightRequest = 28,
            VerticalOptions = LayoutOptions.Center
        };
        grid.Add(iconView, 0);
        grid.Add(entry, 1);
        grid.Add(eyeButton, 2);
        return grid;
    }

    private static ImageButton IconButton(string icon) => new()
    {
        Source = icon,
        WidthRequest = 46,
        HeightRequest = 46,
        CornerRadius = 16,
        BackgroundColor = Color.FromArgb("#EEF6FF"),
        Padding = 11,
        Aspect = Aspect.AspectFit
    };

    private static void DisableKeyboardFocus(ImageButton button)
    {
        // The native view exists only after a platform handler is attached, so the flags are set
        // when the handler changes rather than at construction.
        button.HandlerChanged += (_, _) =>
        {
            if (button.Handler?.PlatformView is not { } native)
            {
                return;
            }

            TrySetNativeBool(native, "IsTabStop", false);
            TrySetNativeBool(native, "Focusable", false);
            TrySetNativeBool(native, "FocusableInTouchMode", false);
        };
    }

    private static void TrySetNativeBool(object target, string propertyName, bool value)
    {
        var property = target.GetType().GetProperty(propertyName);
        // A property is set only if the native type has it, it is writable, and it is exactly
        // bool; otherwise it is skipped silently, so one call list serves every platform.
        if (property?.CanWrite == true && property.PropertyType == typeof(bool))
        {
            property.SetValue(target, value);
        }
    }

    private static void ToggleSecret(Entry entry, ImageButton button)
    {
        entry.IsPassword = !entry.IsPassword;
        // The eye-off icon shows while the text is revealed, and the plain eye shows while it is
        // masked.
        button.Source = entry.IsPassword ? "icon_eye.png" : "icon_eye_off.png";
    }
}
