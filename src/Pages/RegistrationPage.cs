/*
 * Collects a new user's details, keeps the mobile field to digits, and checks whether the user id
 * is free while it is typed. Each keystroke cancels the previous check through _userIdCheckCts,
 * and a new check waits 450 ms before querying the API. Saving first requires all text fields,
 * checks availability again, then registers the user through the shared API client, refreshes the
 * user list and clears the text fields. API failures appear as alerts.
 */
namespace VEHICLELOGAPP;

public sealed class RegistrationPage : ContentPage
{
    private readonly Entry _name;
    private readonly Entry _mobile;
    private readonly Entry _userLoginId;
    private readonly Entry _password;
    private readonly DatePicker _dateOfBirth;
    private readonly Label _userIdStatus;
    private CancellationTokenSource? _userIdCheckCts;

    public RegistrationPage()
    {
        _name = UiKit.Entry("Full name");
        _mobile = UiKit.Entry("Mobile number");
        _userLoginId = UiKit.Entry("User ID");
        _password = UiKit.Entry("Password");
        _dateOfBirth = new DatePicker
        {
            Date = DateTime.Today.AddYears(-18),
            HeightRequest = 48
        };
        _userIdStatus = UiKit.Muted("Enter a unique user id.");
        Title = "User Registration";
        _name.MaxLength = 48;
        _mobile.MaxLength = 10;
        _userLoginId.MaxLength = 15;
        _password.MaxLength = 15;
        _password.IsPassword = true;
        _mobile.Keyboard = Keyboard.Telephone;
        _mobile.TextChanged += OnMobileTextChanged;
        _userLoginId.TextChanged += OnUserLoginIdTextChanged;
        var save = UiKit.PrimaryButton("Register User");
        save.Clicked += OnSaveClicked;

        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView
        {
            Content = UiKit.PageStack("User Registration", "Create users for company, branch, department, and role-based access.")
        });
        var stack = (VerticalStackLayout)((ScrollView)root.Children[0]).Content;
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("User Details"),
                _name,
                _mobile,
                _userLoginId,
                _userIdStatus,
                _password,
                new Label { Text = "DOB", FontSize = 14, TextColor = Color.FromArgb("#172033") },
                UiKit.DateField(this, _dateOfBirth, "DOB"),
                save
            }
        }));
        Content = root;
    }

    private void OnMobileTextChanged(object? sender, TextChangedEventArgs e)
    {
        // Drops every non-digit and keeps the first 10 digits, so "98-76 54" becomes "987654".
        // Writing Text raises TextChanged again, but the second pass finds nothing to change and
        // stops.
        var digits = new string((e.NewTextValue ?? "").Where(char.IsDigit).Take(10).ToArray());
        if (digits != e.NewTextValue)
        {
            _mobile.Text = digits;
        }
    }

    private async void OnUserLoginIdTextChanged(object? sender, TextChangedEventArgs e)
    {
        // The previous check is cancelled before the length test, so a result for an earlier,
        // longer id cannot overwrite the "at least 3 characters" message.
        _userIdCheckCts?.Cancel();
        var userLoginId = e.NewTextValue?.Trim() ?? "";
        if (userLoginId.Length < 3)
        {
            _userIdStatus.Text = "Use at least 3 characters.";
            return;
        }

        var cts = new CancellationTokenSource();
        _userIdCheckCts = cts;
        try
        {
            // This is the debounce. A keystroke within 450 ms cancels the delay, and the resulting
            // OperationCanceledException is ignored. Typing "abc" then quickly "abcd" queries only
            // "abcd".
            await Task.Delay(450, cts.Token);
            var available = await VehicleLogApiClient.Shared.IsUserLoginIdAvailableAsync(userLoginId);
            // The availability call does not take the token, so it can finish after a newer
            // keystroke; this check discards that stale result.
            if (!cts.IsCancellationRequested)
            {
                _userIdStatus.Text = available ? "User ID is available." : "User ID already exists.";
                _userIdStatus.TextColor = available ? Color.FromArgb("#16A34A") : Color.FromArgb("#DC2626");
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _userIdStatus.Text = "Could not check user id: " + ex.Message;
            _userIdStatus.TextColor = Color.FromArgb("#DC2626");
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Whitespace-only text counts as missing. The date of birth always has a value and is not
        // checked.
        if (string.IsNullOrWhiteSpace(_name.Text) ||
            string.IsNullOrWhiteSpace(_mobile.Text) ||
            string.IsNullOrWhiteSpace(_userLoginId.Text) ||
            string.IsNullOrWhiteSpace(_password.Text))
        {
            await UiKit.AlertAsync(this, "Missing details", "Name, mobile, user id, and password are required.");
            return;
        }

        try
        {
            // Availability is checked again because the result shown while typing may be stale or
            // still pending.
            if (!await VehicleLogApiClient.Shared.IsUserLoginIdAvailableAsync(_userLoginId.Text.Trim()))
            {
                await UiKit.AlertAsync(this, "User ID exists", "Please choose another user id.");
                return;
            }

            await VehicleLogApiClient.Shared.RegisterUserAsync(
                _name.Text.Trim(),
                _mobile.Text.Trim(),
                _userLoginId.Text.Trim(),
                _password.Text,
                _dateOfBirth.Date);
            await VehicleLogApiClient.Shared.RefreshUsersAsync();
            // Clearing the user id raises its TextChanged, which cancels any pending check and
            // resets the status text. The date of birth keeps its chosen value.
            _name.Text = "";
            _mobile.Text = "";
            _userLoginId.Text = "";
            _password.Text = "";
            await UiKit.AlertAsync(this, "Saved", "Registration submitted. Admin approval is required before login.");
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message);
        }
    }
}
