/*
 * Lets the user enter the API base URL, tests it against the server, and saves it only when the
 * test succeeds, then moves to the login page. A second button goes straight to login without
 * testing.
 */
using System;

namespace VEHICLELOGAPP;

public sealed class ApiSettingsPage : ContentPage
{
    private readonly Entry _apiUrl = UiKit.Entry("API URL");
    private readonly Label _status = UiKit.Muted("Set the API URL before login.");

    public ApiSettingsPage()
    {
        Title = "API Settings";
        _apiUrl.Keyboard = Keyboard.Url;
        // The field is prefilled with the previously saved URL.
        _apiUrl.Text = VehicleLogApiClient.GetSavedBaseUrl();
        var saveButton = UiKit.PrimaryButton("Test and Save");
        saveButton.Clicked += OnTestAndSaveClicked;
        var loginButton = new Button { Text = "Continue to Login", CornerRadius = 18, BackgroundColor = Color.FromArgb("#22C55E"), TextColor = Colors.White };
        loginButton.Clicked += async (_, _) => await Shell.Current.GoToAsync("//LoginPage");

        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView { Content = UiKit.PageStack("API Settings", "Connect this app to the Vehicle Log API before signing in.") });
        // Casts the ScrollView content back so the card can be appended; if PageStack returned
        // another layout type, this cast would throw.
        var content = (VerticalStackLayout)((ScrollView)root.Children[0]).Content;
        content.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Vehicle Log API"),
                _apiUrl,
                UiKit.Muted("sample: http://localhost:5015"),
                saveButton,
                loginButton,
                _status
            }
        }));
        Content = root;
    }

    private async void OnTestAndSaveClicked(object sender, EventArgs e)
    {
        // Null text becomes empty, so the check below rejects both missing and whitespace-only
        // input.
        var apiUrl = _apiUrl.Text?.Trim() ?? "";
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            await UiKit.AlertAsync(this, "Missing API URL", "Enter the API URL.");
            return;
        }

        try
        {
            _status.Text = "Testing API connection...";
            // A false result leaves the previously saved URL in place.
            var ok = await VehicleLogApiClient.Shared.TestConnectionAsync(apiUrl);
            if (!ok)
            {
                _status.Text = "API did not return a successful response.";
                await UiKit.AlertAsync(this, "Connection failed", "API URL responded, but not successfully.");
                return;
            }

            VehicleLogApiClient.Shared.SetBaseUrl(apiUrl);
            // Shows the URL as the client now holds it, not the typed text.
            _apiUrl.Text = VehicleLogApiClient.Shared.BaseUrl;
            _status.Text = "Connected: " + VehicleLogApiClient.Shared.BaseUrl;
            await UiKit.AlertAsync(this, "Saved", "API URL saved successfully.");
            await Shell.Current.GoToAsync("//LoginPage");
        }
        catch (Exception ex)
        {
            // Any failure ends here and its message is shown, including one from the alert or the
            // navigation after saving.
            _status.Text = "Could not connect to API.";
            await UiKit.AlertAsync(this, "Connection failed", ex.Message);
        }
    }
}
