/*
 * Shows a modal form that records diesel, expenses, odometer and location against a trip, edits an
 * existing trip log, or ends the trip. The constructor chooses a mode, builds the fields and wires
 * the buttons to handlers. Save goes to OnSaveClicked, which adds or edits an entry through the
 * shared API client. End Trip goes to OnCloseTripClicked. Both handlers check the odometer with
 * IsWholeNumber, record an activity after the API call, show an alert and close the modal. Call
 * Driver asks the API for a call URI and falls back to a tel: link.
 */
using Microsoft.Maui.ApplicationModel;

namespace VEHICLELOGAPP;

public sealed class TripEntryPopupPage : ContentPage
{
    private readonly Trip _trip;
    private readonly TripLog? _log;
    private readonly TripEntryMode _mode;
    private readonly Entry _dieselQty;
    private readonly Entry _dieselAmount;
    private readonly Entry _expenses;
    private readonly Entry _odometer;
    private readonly Entry _currentLocation;
    private readonly Entry _endLocation;
    private readonly Editor _remark;
    private readonly Button _saveButton;

    public TripEntryPopupPage(Trip trip, TripEntryMode mode = TripEntryMode.Entry, TripLog? log = null)
    {
        _trip = trip;
        _log = log;
        // Passing a log always forces Edit mode, whatever mode was asked for; for example, mode
        // Close together with a log becomes Edit, so the end-trip layout is not built.
        _mode = log is null ? mode : TripEntryMode.Edit;
        Title = _mode == TripEntryMode.Close ? "End Trip" : log is null ? "Trip Entry" : "Edit Trip Entry";
        _dieselQty = UiKit.Entry("Diesel Qty");
        _dieselAmount = UiKit.Entry("Diesel Amount");
        _expenses = UiKit.Entry("Expenses");
        _odometer = UiKit.Entry("Odometer Reading");
        _currentLocation = UiKit.Entry("Current Location");
        _endLocation = UiKit.Entry("End Location");
        _remark = new Editor { Placeholder = "Remark", AutoSize = EditorAutoSizeOption.TextChanges, HeightRequest = 86 };
        _saveButton = UiKit.PrimaryButton("Save Entry");

        // Numeric fields are capped at 8 characters, the two location fields at 88 and the remark
        // at 500.
        _dieselQty.MaxLength = 8; _dieselAmount.MaxLength = 8; _expenses.MaxLength = 8; _odometer.MaxLength = 8; _currentLocation.MaxLength = 88; _endLocation.MaxLength = 88; _remark.MaxLength = 500;
        UiKit.EnforceUppercase(_currentLocation, _endLocation, _remark);
        NumericInput.Attach(_dieselQty);
        NumericInput.Attach(_dieselAmount);
        NumericInput.Attach(_expenses);
        // The odometer accepts no decimal point, while diesel and expense fields do.
        NumericInput.Attach(_odometer, allowDecimal: false);
        if (log is not null)
        {
            // The "0.##" format prints at most two decimals and drops trailing zeros, so 40 shows
            // as "40" and 12.345 shows as "12.35".
            _dieselQty.Text = log.DieselQty.ToString("0.##");
            _dieselAmount.Text = log.DieselAmount.ToString("0.##");
            _expenses.Text = log.Expenses.ToString("0.##");
            _odometer.Text = log.OdometerReading.ToString("0.##");
            // Only the current location is prefilled, because the edit layout shows the
            // current-location field and not the end-location field.
            _currentLocation.Text = log.CurrentLocation;
            _remark.Text = log.Remark;
            _saveButton.Text = UiKit.IconText("Save Edited Entry");
        }

        _saveButton.Clicked += OnSaveClicked;
        // The End Trip and Call Driver buttons are always created here, but the button row built
        // below decides which of them is shown.
        var closeButton = new Button { Text = UiKit.IconText("End Trip"), BackgroundColor = Color.FromArgb("#DC2626"), TextColor = Colors.White, CornerRadius = 18 };
        closeButton.Clicked += OnCloseTripClicked;
        var callButton = new Button { Text = UiKit.IconText("Call Driver"), BackgroundColor = Color.FromArgb("#16A34A"), TextColor = Colors.White, CornerRadius = 18 };
        callButton.Clicked += async (_, _) => await CallDriverAsync();
        var cancelButton = new Button { Text = "Cancel", BackgroundColor = Color.FromArgb("#E2E8F0"), TextColor = Color.FromArgb("#172033"), CornerRadius = 18 };
        cancelButton.Clicked += async (_, _) => await Navigation.PopModalAsync();
        var root = UiKit.PageRoot();
        var stack = UiKit.PageStack("Trip Activity", $"{trip.BiltyNo} | {trip.Vehicle?.Number} | {trip.TransporterName}");
        root.Children.Add(new ScrollView { Content = stack });
        var form = new VerticalStackLayout { Spacing = 12 };
        form.Children.Add(UiKit.SectionTitle(_mode == TripEntryMode.Close ? "End Details" : "Entry Details"));
        form.Children.Add(_dieselQty);
        form.Children.Add(_dieselAmount);
        form.Children.Add(_expenses);
        form.Children.Add(_odometer);
        if (_mode == TripEntryMode.Close)
            form.Children.Add(_endLocation);
        else
            form.Children.Add(_currentLocation);
        form.Children.Add(_remark);
        // In Close mode the row holds End Trip in place of Save, so _saveButton is never shown and
        // OnSaveClicked cannot fire from this page.
        form.Children.Add(_mode == TripEntryMode.Close ? UiKit.CompactButtonRow(closeButton, callButton, cancelButton) : UiKit.CompactButtonRow(_saveButton, callButton, cancelButton));
        var cardContent = new VerticalStackLayout { Spacing = 12 };
        cardContent.Children.Add(form);
        stack.Children.Add(UiKit.Card(cardContent));
        Content = root;
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        try
        {
            // A blank odometer passes this check, so the save goes ahead with an empty reading.
            if (!IsWholeNumber(_odometer.Text))
            {
                await UiKit.AlertAsync(this, "Invalid odometer", "Odometer reading must be a whole number.", "OK");
                return;
            }
            // Disabling the button blocks repeated taps while the API calls run; the finally block
            // re-enables it on every exit path, including the early return above.
            _saveButton.IsEnabled = false;
            if (_log is null)
            {
                // Null texts become empty strings and the location and remark are trimmed; the
                // numeric fields are passed as raw strings for the API client to interpret.
                await VehicleLogApiClient.Shared.AddTripEntryAsync(_trip, _dieselQty.Text ?? "", _dieselAmount.Text ?? "", _expenses.Text ?? "", _odometer.Text ?? "", _currentLocation.Text?.Trim() ?? "", _remark.Text?.Trim() ?? "");
                await VehicleLogApiClient.Shared.LogActivityAsync("Trip Log Entry", "Add Entry", "Trip", _trip.TripId, $"{_trip.BiltyNo} / {_trip.Vehicle?.Number}");
                await Task.Delay(120);
                await UiKit.AlertAsync(this, "Entry saved", "Trip entry saved successfully.", "OK");
            }
            else
            {
                await VehicleLogApiClient.Shared.EditTripEntryAsync(_trip, _log, _dieselQty.Text ?? "", _dieselAmount.Text ?? "", _expenses.Text ?? "", _odometer.Text ?? "", _currentLocation.Text?.Trim() ?? "", _remark.Text?.Trim() ?? "");
                // An edit is logged against the log's LogId under "Trip Log", whereas a new entry
                // is logged against the trip's TripId under "Trip".
                await VehicleLogApiClient.Shared.LogActivityAsync("Trip Log Entry", "Modified Entry", "Trip Log", _log.LogId, $"{_trip.BiltyNo} / {_trip.Vehicle?.Number}");
                await Task.Delay(120);
                await UiKit.AlertAsync(this, "Edited entry saved", "Trip edited entry saved successfully.", "OK");
            }
            // This is reached only when every call succeeds; on an exception the page stays open
            // with the values still entered.
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            // Any exception lands here, including one from LogActivityAsync after the entry itself
            // was already stored.
            await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
        }
        finally
        {
            _saveButton.IsEnabled = true;
        }
    }

    private async void OnCloseTripClicked(object? sender, EventArgs e)
    {
        // Confirmation is asked before validation, so an invalid odometer is reported only after
        // the user confirms.
        if (!await UiKit.ConfirmAsync(this, "End trip", "After ending, only Administrator can modify this trip.", "End", "Cancel"))
            return;
        try
        {
            if (!IsWholeNumber(_odometer.Text))
            {
                await UiKit.AlertAsync(this, "Invalid odometer", "Odometer reading must be a whole number.", "OK");
                return;
            }
            // A blank odometer is replaced by the trip's CurrentOdometer. The "Trip ended" remark
            // is used only when the editor text is null, not when it is empty.
            await VehicleLogApiClient.Shared.CloseTripAsync(_trip, string.IsNullOrWhiteSpace(_odometer.Text) ? _trip.CurrentOdometer.ToString() : _odometer.Text, _endLocation.Text?.Trim() ?? "", _remark.Text?.Trim() ?? "Trip ended");
            await VehicleLogApiClient.Shared.LogActivityAsync("Trip Log Entry", "End Trip", "Trip", _trip.TripId, $"{_trip.BiltyNo} / {_trip.Vehicle?.Number}");
            await Task.Delay(120);
            await UiKit.AlertAsync(this, "Trip ended", "Trip ended successfully.", "OK");
            await Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
        }
    }

    private static bool IsWholeNumber(string? value)
    {
        // Empty or whitespace input counts as valid. Otherwise the trimmed text must parse as an
        // int: " 12345 " passes, while "123.4" and values beyond the int range fail.
        return string.IsNullOrWhiteSpace(value) || int.TryParse(value.Trim(), out _);
    }

    private async Task CallDriverAsync()
    {
        var driver = _trip.Driver;
        // A missing driver and a missing mobile number both give an empty string, which triggers
        // the alert below.
        var mobile = driver?.Mobile ?? "";
        if (string.IsNullOrWhiteSpace(mobile))
        {
            await UiKit.AlertAsync(this, "No driver", "Driver mobile number is not available.", "OK");
            return;
        }

        try
        {
            // The API-supplied URI is preferred; a null result falls back to dialing the mobile
            // number directly.
            var uri = driver is null ? null : await VehicleLogApiClient.Shared.GetCallUriAsync(driver.DriverId);
            await Launcher.Default.OpenAsync(new Uri(uri ?? $"tel:{mobile}"));
        }
        catch
        {
            // A failure from the API, from building the URI or from the launcher shows the number
            // so the user can dial it by hand.
            await UiKit.AlertAsync(this, "Call driver", $"Dial {mobile}", "OK");
        }
    }
}
