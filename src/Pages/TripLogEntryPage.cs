/*
 * Provides a form for opening a trip and a list of open trips with per-row actions. When the page
 * appears, it checks dashboard access and then reloads vehicles, drivers and vehicle-driver
 * mappings before the open trips. The scroll position is kept during this reload. Choosing a
 * vehicle rebuilds the driver choices from active mappings for that vehicle. Opening a trip checks
 * the required fields and the odometer, sends the form to the API, reloads open trips, records an
 * activity entry and clears the form. Each list row's buttons read their Trip from their
 * BindingContext and open popups or place a call.
 */
namespace VEHICLELOGAPP;

public sealed class TripLogEntryPage : ContentPage, ISilentRefreshPage
{
    private readonly Entry _biltyNo;
    private readonly SearchableSelector<Vehicle> _vehicle;
    private readonly Entry _transporter;
    private readonly SearchableSelector<Driver> _driver;
    private readonly Entry _dieselQty;
    private readonly Entry _dieselAmount;
    private readonly Entry _expenses;
    private readonly Entry _odometer;
    private readonly Entry _startLocation;
    private readonly Editor _remark;
    private readonly ScrollView _scrollView;

    public TripLogEntryPage()
    {
        _biltyNo = UiKit.Entry("Bilty No.");
        _vehicle = new SearchableSelector<Vehicle>("Search vehicle");
        _transporter = UiKit.Entry("Transporter name");
        _driver = new SearchableSelector<Driver>("Search driver");
        _dieselQty = UiKit.Entry("Diesel Qty");
        _dieselAmount = UiKit.Entry("Diesel Amount");
        _expenses = UiKit.Entry("Expenses");
        _odometer = UiKit.Entry("Odometer Reading");
        _startLocation = UiKit.Entry("Start Location");
        _remark = new Editor { Placeholder = "Remark", AutoSize = EditorAutoSizeOption.TextChanges, HeightRequest = 82 };
        Title = "Trip Log Entry";
        // These length caps bound what the user can type; the numeric fields share an 8-character
        // limit.
        _biltyNo.MaxLength = 8;
        _vehicle.MaxLength = 25;
        _driver.MaxLength = 62;
        _transporter.MaxLength = 48;
        _dieselQty.MaxLength = 8;
        _dieselAmount.MaxLength = 8;
        _expenses.MaxLength = 8;
        _odometer.MaxLength = 8;
        _startLocation.MaxLength = 88;
        _remark.MaxLength = 500;
        UiKit.EnforceUppercase(_biltyNo, _transporter, _startLocation, _remark);
        // Every vehicle change rebuilds the driver selector and clears its selection, so a driver
        // chosen for another vehicle is not carried over.
        _vehicle.SelectionChanged += ConfigureDriversForVehicle;
        NumericInput.Attach(_dieselQty);
        NumericInput.Attach(_dieselAmount);
        NumericInput.Attach(_expenses);
        NumericInput.Attach(_odometer, false);

        var openButton = UiKit.PrimaryButton("Open Trip");
        openButton.Clicked += OnOpenTripClicked;
        var driverCallButton = new Button { Text = UiKit.IconText("Call Driver"), CornerRadius = 18, BackgroundColor = Color.FromArgb("#16A34A"), TextColor = Colors.White };
        // Calls whichever driver is currently selected in the form; with none selected,
        // CallDriverAsync shows an alert.
        driverCallButton.Clicked += async (_, _) => await CallDriverAsync(_driver.SelectedItem);

        var root = UiKit.PageRoot();
        var stack = UiKit.PageStack("Trip Log Entry", "Open a trip and continue activity from the open trip list.");
        _scrollView = new ScrollView { Content = stack };
        root.Children.Add(_scrollView);
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Trip Opening"),
                UiKit.ResponsiveRow(_biltyNo, _transporter),
                UiKit.ResponsiveRow(_vehicle, _driver),
                UiKit.ResponsiveRow(_dieselQty, _dieselAmount),
                UiKit.ResponsiveRow(_expenses, _odometer),
                _startLocation,
                _remark,
                UiKit.CompactButtonRow(openButton, driverCallButton)
            }
        }));
        stack.Children.Add(UiKit.SectionTitle("Open Trips"));
        // The list is bound directly to the shared AppData.Trips collection, so it shows whatever
        // that collection holds and keeps no copy of its own.
        stack.Children.Add(UiKit.Card(BuildTripList()));
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // If the access check fails, the method returns before any data is fetched.
        if (!await MainPage.EnsureDashboardPageAccessAsync(this, "TripLog")) return;
        // Any failure during the refresh, from any of the API calls, is shown as an alert instead
        // of escaping the async void handler.
        try { await RefreshSilentlyAsync(); }
        catch (Exception e) { await UiKit.AlertAsync(this, "API unavailable", e.Message); }
    }

    public async Task RefreshSilentlyAsync()
    {
        await UiKit.PreserveScrollAsync(_scrollView, async () =>
        {
            // Mappings must be loaded before ConfigureDriversForVehicle runs, because that method
            // filters AppData.Mappings.
            await VehicleLogApiClient.Shared.RefreshVehiclesAsync();
            await VehicleLogApiClient.Shared.RefreshDriversAsync();
            await VehicleLogApiClient.Shared.RefreshMappingsAsync();
            // Items are labeled as "number - type".
            _vehicle.Configure(AppData.Vehicles, vehicle => $"{vehicle.Number} - {vehicle.Type}");
            // The driver list is reset here only when no vehicle is selected; with a vehicle still
            // selected, the current driver choices are left as they are.
            if (_vehicle.SelectedItem is null) ConfigureDriversForVehicle(null);
            await LoadTripsAsync();
        });
    }

    private void ConfigureDriversForVehicle(Vehicle? vehicle)
    {
        // A null vehicle gives no drivers. Otherwise, only active mappings for this vehicle with a
        // driver are kept, and duplicates are collapsed by DriverId, keeping the first. Two active
        // mappings to driver 7 yield one entry.
        var drivers = vehicle is null
            ? Enumerable.Empty<Driver>()
            : AppData.Mappings
                .Where(mapping => mapping.IsActive && mapping.Vehicle?.VehicleId == vehicle.VehicleId && mapping.Driver is not null)
                .Select(mapping => mapping.Driver!)
                .GroupBy(driver => driver.DriverId)
                .Select(group => group.First());
        _driver.Configure(drivers, driver => $"{driver.Name} ({driver.Mobile})");
        // Clears the selection after every rebuild, so the user must pick again from the new list.
        _driver.Select(null);
    }

    private CollectionView BuildTripList() => new()
    {
        ItemsSource = AppData.Trips,
        HeightRequest = UiKit.LargeListHeight,
        ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
        EmptyView = UiKit.Muted("No open trips."),
        ItemTemplate = new DataTemplate(() =>
        {
            var summary = new Label { FontFamily = "OpenSansSemibold", FontSize = 15, TextColor = Color.FromArgb("#172033") };
            // The first line binds to the Trip's Summary property by name.
            summary.SetBinding(Label.TextProperty, "Summary");
            var totals = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
            // The "." path hands the whole Trip to the converter rather than a single property.
            totals.SetBinding(Label.TextProperty, new Binding(".", converter: new TripTotalsConverter()));
            var running = new Label { FontSize = 12, TextColor = Color.FromArgb("#0F766E"), FontFamily = "OpenSansSemibold" };
            running.SetBinding(Label.TextProperty, new Binding(".", converter: new TripRunningDurationConverter()));
            // Hides the running-time label whenever Describe would return empty text.
            running.SetBinding(VisualElement.IsVisibleProperty, new Binding(".", converter: new TripRunningVisibleConverter()));
            var add = TripActionButton("Add Entry", "#1A8FE3");
            add.Clicked += async (sender, _) =>
            {
                // The click handlers read the Trip from the button itself; a row without a Trip
                // does nothing.
                if ((sender as Button)?.BindingContext is Trip trip)
                    await Navigation.PushModalAsync(new TripEntryPopupPage(trip, TripEntryMode.Entry));
            };
            var close = TripActionButton("End Trip", "#DC2626");
            close.Clicked += async (sender, _) =>
            {
                if ((sender as Button)?.BindingContext is Trip trip)
                    await Navigation.PushModalAsync(new TripEntryPopupPage(trip, TripEntryMode.Close));
            };
            var call = TripActionButton("Call Driver", "#16A34A");
            call.Clicked += async (sender, _) =>
            {
                if ((sender as Button)?.BindingContext is Trip trip) await CallDriverAsync(trip.Driver);
            };
            var history = TripActionButton("View History", "#0F766E");
            // Passes null when the button has no Trip, and OpenTripHistoryAsync turns that into an
            // explanatory alert.
            history.Clicked += async (sender, _) => await OpenTripHistoryAsync((sender as Button)?.BindingContext as Trip);
            var actions = UiKit.CompactButtonRow(add, close, call, history);
            var card = new Border
            {
                Padding = 12,
                Margin = new Thickness(0, 0, 0, 8),
                Stroke = Color.FromArgb("#E2E8F0"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                Content = new VerticalStackLayout { Spacing = 8, Children = { summary, totals, running, actions } }
            };
            // The handlers depend on each button's BindingContext, so all four buttons are given
            // the card's Trip every time the row is bound to a different item.
            card.BindingContextChanged += (_, _) =>
            {
                add.BindingContext = card.BindingContext;
                close.BindingContext = card.BindingContext;
                call.BindingContext = card.BindingContext;
                history.BindingContext = card.BindingContext;
            };
            return card;
        })
    };

    private async Task OpenTripHistoryAsync(Trip? trip)
    {
        if (trip is null)
        {
            await UiKit.AlertAsync(this, "Trip history", "Trip details were not available for this row. Please refresh trips and try again.");
            return;
        }

        try
        {
            // The shared TripLogs collection is emptied before the popup opens, so it does not
            // show entries left from a previously viewed trip.
            AppData.Replace(AppData.TripLogs, Enumerable.Empty<TripLog>());
            await Navigation.PushModalAsync(new TripHistoryPopupPage(trip));
        }
        catch (Exception e)
        {
            await UiKit.AlertAsync(this, "Trip history", e.Message);
        }
    }

    private static Button TripActionButton(string text, string color) => new()
    {
        Text = UiKit.IconText(text),
        CornerRadius = 14,
        BackgroundColor = Color.FromArgb(color),
        TextColor = Colors.White,
        HeightRequest = 40,
        FontSize = 13
    };
    private async void OnOpenTripClicked(object? sender, EventArgs e)
    {
        // Only bilty number, vehicle, driver and start location are required; transporter, diesel,
        // expenses and remark may be blank.
        if (string.IsNullOrWhiteSpace(_biltyNo.Text) || _vehicle.SelectedItem is null || _driver.SelectedItem is null || string.IsNullOrWhiteSpace(_startLocation.Text))
        {
            await UiKit.AlertAsync(this, "Missing trip", "Bilty No, Vehicle, Driver and Start Location are required.");
            return;
        }
        // A blank odometer passes this check; only non-blank text that is not an int is rejected.
        if (!IsWholeNumber(_odometer.Text))
        {
            await UiKit.AlertAsync(this, "Invalid odometer", "Odometer reading must be a whole number.");
            return;
        }
        try
        {
            // The numeric fields are sent as raw text, with null turned into an empty string. The
            // null-forgiving operators rely on the selection checks above.
            var trip = await VehicleLogApiClient.Shared.OpenTripAsync(_biltyNo.Text?.Trim() ?? "", _vehicle.SelectedItem!, _transporter.Text?.Trim() ?? "", _driver.SelectedItem!, _dieselQty.Text ?? "", _dieselAmount.Text ?? "", _expenses.Text ?? "", _odometer.Text ?? "", _startLocation.Text?.Trim() ?? "", _remark.Text?.Trim() ?? "");
            await LoadTripsAsync();
            // The activity is logged after the list reload, using a "bilty / vehicle number"
            // description.
            await VehicleLogApiClient.Shared.LogActivityAsync("Trip Log Entry", "Open Trip", "Trip", trip.TripId, $"{trip.BiltyNo} / {trip.Vehicle?.Number}");
            // ResetEntryFields clears the numeric fields, the remark and both selections but not
            // these three text fields, so they are cleared separately.
            ResetEntryFields(false);
            _biltyNo.Text = "";
            _transporter.Text = "";
            _startLocation.Text = "";
            await UiKit.AlertAsync(this, "Trip opened", "Trip is open and ready for diesel or expense entries.");
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message); }
    }

    /// <summary>
    /// Requests only trips with status "Open".
    /// </summary>
    private async Task LoadTripsAsync() => await VehicleLogApiClient.Shared.RefreshTripsAsync("Open");

    private void ResetEntryFields(bool keepTrip)
    {
        _dieselQty.Text = "";
        _dieselAmount.Text = "";
        _expenses.Text = "";
        _odometer.Text = "";
        _remark.Text = "";
        // When keepTrip is true, the vehicle and driver choices stay; the only call shown passes
        // false.
        if (!keepTrip) { _vehicle.Select(null); _driver.Select(null); }
    }

    /// <summary>
    /// Trims and parses as int, so "" and " 120 " pass while "12.5" fails. The 8-character limit
    /// keeps values such as 99999999 within int range.
    /// </summary>
    private static bool IsWholeNumber(string? value) => string.IsNullOrWhiteSpace(value) || int.TryParse(value.Trim(), out _);
    private async Task CallDriverAsync(Driver? driver)
    {
        // A null driver or a missing mobile number shows an alert and never reaches the API.
        var mobile = driver?.Mobile ?? "";
        if (string.IsNullOrWhiteSpace(mobile)) { await UiKit.AlertAsync(this, "No driver", "Select a driver with mobile number first."); return; }
        try
        {
            // If the API returns no call URI, a tel: URI built from the mobile number is used
            // instead.
            var uri = await VehicleLogApiClient.Shared.GetCallUriAsync(driver!.DriverId);
            await Launcher.Default.OpenAsync(new Uri(uri ?? $"tel:{mobile}"));
        }
        catch { await UiKit.AlertAsync(this, "Call driver", $"Dial {mobile}"); }
    }
}
