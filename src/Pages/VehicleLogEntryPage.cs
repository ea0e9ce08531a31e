/*
 * A MAUI page for recording daily vehicle movement. The user picks a date, vehicle and driver,
 * enters odometer readings, route and remarks, and saves through the shared API client. Choosing a
 * vehicle narrows the driver selector to drivers actively mapped to it. On appearing, after an
 * access check, vehicles, drivers, mappings and logs are refreshed before the selectors are
 * configured. Saved logs appear in a list whose rows, like the form's own button, can call a
 * driver through an API-supplied URI with a tel: fallback.
 */
using Microsoft.Maui.Controls;
using System.Linq;

namespace VEHICLELOGAPP;

public sealed class VehicleLogEntryPage : ContentPage, ISilentRefreshPage
{
    private readonly DatePicker _date;
    private readonly SearchableSelector<Vehicle> _vehicle;
    private readonly SearchableSelector<Driver> _driver;
    private readonly Entry _startKm;
    private readonly Entry _endKm;
    private readonly Entry _route;
    private readonly Editor _remarks;

    public VehicleLogEntryPage()
    {
        _date = new DatePicker { Date = DateTime.Today, HeightRequest = 48 };
        _vehicle = new SearchableSelector<Vehicle>("Search vehicle");
        _driver = new SearchableSelector<Driver>("Search driver");
        _startKm = UiKit.Entry("Start KM");
        _endKm = UiKit.Entry("End KM");
        _route = UiKit.Entry("Route");
        _remarks = new Editor { Placeholder = "Remarks", AutoSize = EditorAutoSizeOption.TextChanges, HeightRequest = 86 };

        Title = "Vehicle Log Entry";
        _vehicle.MaxLength = 15;
        _driver.MaxLength = 48;
        _startKm.MaxLength = 8;
        _endKm.MaxLength = 8;
        _route.MaxLength = 88;
        _remarks.MaxLength = 500;
        // The KM entries get only a numeric keyboard hint, not a text filter, so their values
        // reach the save call as trimmed strings.
        UiKit.EnforceUppercase(_route, _remarks);
        _startKm.Keyboard = Keyboard.Numeric;
        _endKm.Keyboard = Keyboard.Numeric;

        // Each vehicle change rebuilds the driver list and clears the driver choice, so a driver
        // cannot stay selected for a vehicle it is not mapped to.
        _vehicle.SelectionChanged += ConfigureDriversForVehicle;

        var save = UiKit.PrimaryButton("Save Log Entry");
        save.Clicked += OnSaveClicked;
        var callDriver = new Button
        {
            Text = UiKit.IconText("Call Driver"),
            CornerRadius = 18,
            BackgroundColor = Color.FromArgb("#16A34A"),
            TextColor = Colors.White,
        };
        callDriver.Clicked += OnCallSelectedDriverClicked;

        var root = UiKit.PageRoot();
        var content = UiKit.PageStack("Vehicle Log Entry", "Record daily vehicle movement with driver contact action.");
        root.Children.Add(new ScrollView { Content = content });

        content.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Log Details"),
                UiKit.DateField(this, _date, "Log Date"),
                _vehicle,
                _driver,
                _startKm,
                _endKm,
                _route,
                _remarks,
                new HorizontalStackLayout { Spacing = 10, Children = { save, callDriver } },
            },
        }));
        content.Children.Add(UiKit.Card(BuildLogList()));
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // When the access check fails, the page skips loading data entirely.
        if (!await MainPage.EnsureDashboardPageAccessAsync(this, "VehicleLog"))
            return;
        // Because this override is async void, refresh failures are caught and shown as an alert
        // rather than escaping.
        try { await RefreshSilentlyAsync(); }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message); }
    }

    public async Task RefreshSilentlyAsync()
    {
        // Order matters: mappings must be loaded before the driver filter reads AppData.Mappings,
        // and vehicles before the vehicle selector is configured.
        await VehicleLogApiClient.Shared.RefreshVehiclesAsync();
        await VehicleLogApiClient.Shared.RefreshDriversAsync();
        await VehicleLogApiClient.Shared.RefreshMappingsAsync();
        await VehicleLogApiClient.Shared.RefreshLogsAsync();
        _vehicle.Configure(AppData.Vehicles, vehicle => $"{vehicle.Number} - {vehicle.Type}");
        // Only with no vehicle selected is the driver list reset here; otherwise it keeps the list
        // built at the last vehicle change.
        if (_vehicle.SelectedItem is null) ConfigureDriversForVehicle(null);
    }

    private void ConfigureDriversForVehicle(Vehicle? vehicle)
    {
        // Keeps active mappings for this vehicle that have a driver, then de-duplicates by
        // DriverId, keeping the first. Two active mappings of vehicle 5 to driver 7 plus an
        // inactive one to driver 9 yield driver 7 once. A null vehicle yields no drivers.
        var drivers = vehicle is null
            ? Enumerable.Empty<Driver>()
            : AppData.Mappings.Where(mapping => mapping.IsActive && mapping.Vehicle?.VehicleId == vehicle.VehicleId && mapping.Driver is not null).Select(mapping => mapping.Driver!).GroupBy(driver => driver.DriverId).Select(group => group.First());

        _driver.Configure(drivers, driver => driver.Name + " (" + driver.Mobile + ")");
        _driver.Select(null);
    }

    private CollectionView BuildLogList()
    {
        return new CollectionView
        {
            ItemsSource = AppData.Logs,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            ItemTemplate = new DataTemplate(() =>
            {
                var vehicleDriver = new Label
                {
                    FontFamily = "OpenSansSemibold",
                    FontSize = 15,
                    TextColor = Color.FromArgb("#172033"),
                };
                vehicleDriver.SetBinding(Label.TextProperty, nameof(VehicleLogEntry.Summary));

                var route = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                route.SetBinding(Label.TextProperty, new Binding(nameof(VehicleLogEntry.Route), stringFormat: "Route: {0}"));
                var callButton = new Button
                {
                    Text = UiKit.IconText("Call"),
                    CornerRadius = 16,
                    BackgroundColor = Color.FromArgb("#22C55E"),
                    TextColor = Colors.White,
                    HorizontalOptions = LayoutOptions.Start,
                };
                // One handler serves every row; it finds the row's log entry through the button's
                // BindingContext, which is inherited from the template root.
                callButton.Clicked += OnCallLogDriverClicked;

                return new Border
                {
                    Padding = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = Color.FromArgb("#E2E8F0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                    Content = new VerticalStackLayout { Spacing = 6, Children = { vehicleDriver, route, callButton } },
                };
            }),
        };
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var selectedVehicle = _vehicle.SelectedItem;
        var selectedDriver = _driver.SelectedItem;
        // Both selectors must have a choice; the other fields may be empty and are sent as empty
        // strings.
        if (selectedVehicle is null || selectedDriver is null) { await UiKit.AlertAsync(this, "Missing log", "Select vehicle and driver."); return; }

        try
        {
            await VehicleLogApiClient.Shared.SaveLogAsync(
                selectedVehicle,
                selectedDriver,
                (_date.Date ?? DateTime.Today).Date.Add(DateTime.Now.TimeOfDay),
                _startKm.Text?.Trim() ?? "",
                _endKm.Text?.Trim() ?? "",
                _route.Text?.Trim() ?? "",
                _remarks.Text?.Trim() ?? "");
            // If the reload or the activity log throws, the entry is already saved, yet the catch
            // reports an API failure and the form is not cleared.
            await VehicleLogApiClient.Shared.RefreshLogsAsync();
            await VehicleLogApiClient.Shared.LogActivityAsync("Vehicle Log Entry", "Created", "Vehicle Log", null, selectedVehicle.Number + " / " + selectedDriver.Name);
            // Vehicle, driver and date are kept so consecutive entries for the same trip need
            // fewer picks.
            _startKm.Text = "";
            _endKm.Text = "";
            _route.Text = "";
            _remarks.Text = "";
            await UiKit.AlertAsync(this, "Saved", "Vehicle log entry saved.");
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message); }
    }

    private async void OnCallSelectedDriverClicked(object? sender, EventArgs e)
    {
        if (_driver.SelectedItem is not Driver driver)
        {
            await UiKit.AlertAsync(this, "No driver", "Select a driver to call.");
            return;
        }

        await CallDriver(driver);
    }

    private async void OnCallLogDriverClicked(object? sender, EventArgs e)
    {
        // Ignores clicks whose sender is not a button bound to a log entry.
        if (sender is Button { BindingContext: VehicleLogEntry entry })
            await CallDriver(entry.Driver);
    }

    private async Task CallDriver(Driver? driver)
    {
        var mobile = driver?.Mobile ?? "";
        if (string.IsNullOrWhiteSpace(mobile))
        {
            await UiKit.AlertAsync(this, "No mobile", "Driver mobile number is not available.");
            return;
        }

        try
        {
            // Here the driver is non-null, because a null driver gives an empty mobile and
            // returned above.
            var uri = await VehicleLogApiClient.Shared.GetCallUriAsync(driver!.DriverId);
            // A null URI from the API falls back to dialling the stored mobile number directly.
            await Launcher.Default.OpenAsync(new Uri(uri ?? $"tel:{mobile}"));
        }
        catch (Exception)
        {
            // Any failure, from the API, URI parsing or the launcher, ends with the number shown
            // for manual dialling.
            await UiKit.AlertAsync(this, "Call driver", "Dial " + mobile);
        }
    }
}
