/*
 * A MAUI page where an admin picks a vehicle, ticks active drivers and saves one mapping per
 * ticked driver, above a list of existing mappings that can be set Active, set Inactive or
 * deleted. A refresh pulls vehicles, drivers and mappings through the shared API client, rebuilds
 * the driver checkbox list and then applies ticks for the selected vehicle. Those ticks come from
 * an unsaved per-vehicle selection if one exists, otherwise from that vehicle's active mappings.
 * Two flags make the checkbox handler ignore changes the code makes itself, so only user clicks
 * are recorded as pending.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using Microsoft.Maui.Layouts;

namespace VEHICLELOGAPP;

public sealed class VehicleDriverMappingPage : ContentPage, ISilentRefreshPage
{
    /// <summary>
    /// Vehicle whose ticks are on screen, or null when none is selected. It keys the
    /// pending-selection capture and lets RefreshSilentlyAsync skip a refresh.
    /// </summary>
    private int? _lastVehicleId;
    /// <summary>
    /// True while ApplySelectedVehicleDriverChecks writes IsSelected, so those writes are not
    /// recorded as user choices.
    /// </summary>
    private bool _applyingDriverChecks;
    /// <summary>
    /// True while ConfigureDriverSelections clears and refills the list, for the same reason.
    /// </summary>
    private bool _rebuildingDriverSelections;
    /// <summary>
    /// Checkbox row model for one driver; it raises PropertyChanged only when the value actually
    /// changes.
    /// </summary>
    private sealed class DriverSelection(Driver driver) : INotifyPropertyChanged
    {
        private bool _isSelected;
        public Driver Driver { get; } = driver;

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public string Display => $"{Driver.Name} ({Driver.Mobile})";
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    private readonly SearchableSelector<Vehicle> _vehicle = new("Search vehicle", true);
    private readonly ObservableCollection<DriverSelection> _driverSelections = [];
    /// <summary>
    /// Driver IDs the user ticked but has not saved, per vehicle ID. An entry outlives switching
    /// vehicles, is removed on a successful save and stops silent refresh while its vehicle is
    /// selected.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> _pendingDriverSelectionsByVehicleId = [];
    private readonly Entry _route = UiKit.Entry("Route");
    private readonly DatePicker _assignedOn = new() { Date = DateTime.Today, HeightRequest = 48 };

    public VehicleDriverMappingPage()
    {
        Title = "Vehicle Driver Mapping";
        // A session clear wipes pending ticks and the form through ClearPendingSelections.
        AppSession.Clearing += ClearPendingSelections;
        _vehicle.UsePopupOnWindows = true;
        _vehicle.SelectionChanged += OnVehicleSelected;
        UiKit.EnforceUppercase(_route);
        var saveButton = UiKit.PrimaryButton("Map Selected Drivers");
        saveButton.Clicked += OnSaveClicked;
        var root = UiKit.PageRoot();
        var content = UiKit.PageStack("Vehicle Driver Mapping", "Assign drivers to vehicles by date and route.");
        root.Children.Add(new ScrollView { Content = content });
        content.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UiKit.SectionTitle("Mapping Details"),
                _vehicle, UiKit.Muted("Select one or more active drivers"), BuildDriverSelectionList(), _route, UiKit.DateField(this, _assignedOn, "Assigned On"), saveButton
            }
        }));
        content.Children.Add(UiKit.Card(BuildMappingList()));
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Users without the VehicleMapping permission are sent back to the main page before any
        // API call.
        if (!AppSession.Can("VehicleMapping")) { await Shell.Current.GoToAsync("//MainPage"); return; }
        try { await RefreshSilentlyAsync(); }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK"); }
    }

    public async Task RefreshSilentlyAsync()
    {
        // Let the admin complete an unsaved driver selection before new API data would rebuild the checkbox list.
        if (_lastVehicleId is int vehicleId && _pendingDriverSelectionsByVehicleId.ContainsKey(vehicleId))
        {
            return;
        }

        // The three refreshes run one after another; if any throws, the rest are skipped and the
        // caller handles the exception.
        await VehicleLogApiClient.Shared.RefreshVehiclesAsync();
        await VehicleLogApiClient.Shared.RefreshDriversAsync();
        await VehicleLogApiClient.Shared.RefreshMappingsAsync();
        // The selector label is the number and type, e.g. a vehicle "KA01" of type "Truck" shows
        // as "KA01 - Truck".
        _vehicle.Configure(AppData.Vehicles, vehicle => vehicle.Number + " - " + vehicle.Type);
        // Rebuilding must come before applying ticks, because ApplySelectedVehicleDriverChecks
        // walks the rebuilt collection; a fresh rebuild leaves every box unticked.
        ConfigureDriverSelections();
        ApplySelectedVehicleDriverChecks();
    }

    private CollectionView BuildMappingList()
    {
        // The list binds straight to AppData.Mappings; the row actions change data only through
        // the API and then call RefreshMappingsAsync.
        var list = new CollectionView { ItemsSource = AppData.Mappings, HeightRequest = UiKit.LargeListHeight, ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem };
        list.ItemTemplate = new DataTemplate(() =>
        {
            var title = new Label { FontFamily = "OpenSansSemibold", FontSize = 15, TextColor = Color.FromArgb("#172033") };
            title.SetBinding(Label.TextProperty, nameof(VehicleDriverMapping.Summary));
            var details = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
            details.SetBinding(Label.TextProperty, nameof(VehicleDriverMapping.AssignedOn), stringFormat: "Assigned: {0:dd-MMM-yyyy}");
            var status = new Label { FontSize = 12, TextColor = Color.FromArgb("#0F766E") };
            status.SetBinding(Label.TextProperty, nameof(VehicleDriverMapping.Status));
            var active = new Button { Text = "Active", BackgroundColor = Color.FromArgb("#16A34A"), TextColor = Colors.White, CornerRadius = 14, HeightRequest = 38, FontSize = 13 };
            // Each button passes itself as sender so the handler can read the row's mapping from
            // its BindingContext.
            active.Clicked += async (sender, _) => await SetMappingStatusAsync(sender, "Active");
            var inactive = new Button { Text = "Inactive", BackgroundColor = Color.FromArgb("#64748B"), TextColor = Colors.White, CornerRadius = 14, HeightRequest = 38, FontSize = 13 };
            inactive.Clicked += async (sender, _) => await SetMappingStatusAsync(sender, "Inactive");
            var delete = new Button { Text = "Delete", BackgroundColor = Color.FromArgb("#DC2626"), TextColor = Colors.White, CornerRadius = 14, HeightRequest = 38, FontSize = 13 };
            delete.Clicked += OnDeleteMappingClicked;
            var actions = UiKit.CompactButtonRow(active, inactive, delete);
            return new Border { Padding = 12, Margin = new Thickness(0, 0, 0, 8), Stroke = Color.FromArgb("#E2E8F0"), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 }, Content = new VerticalStackLayout { Spacing = 8, Children = { title, details, status, actions } } };
        });
        return list;
    }

    /// <summary>
    /// Checks that a vehicle and at least one driver are chosen, saves each driver in turn, then
    /// reloads mappings and logs one activity entry. If a save throws partway, earlier saves stay
    /// stored, the pending selection is kept and an alert is shown.
    /// </summary>
    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        var selectedVehicle = _vehicle.SelectedItem;
        if (selectedVehicle is null) { await UiKit.AlertAsync(this, "Missing mapping", "Select vehicle.", "OK"); return; }
        var selectedDrivers = _driverSelections.Where(item => item.IsSelected).Select(item => item.Driver).ToList();
        if (selectedDrivers.Count == 0) { await UiKit.AlertAsync(this, "Missing mapping", "Select at least one driver.", "OK"); return; }
        try
        {
            // Reuse the existing single-driver API for each checked driver.
            foreach (var driver in selectedDrivers)
            {
                // A null route becomes an empty string after trimming, and a missing date falls
                // back to today.
                await VehicleLogApiClient.Shared.SaveMappingAsync(selectedVehicle, driver, _route.Text?.Trim() ?? "", _assignedOn.Date ?? DateTime.Today);
            }
            await VehicleLogApiClient.Shared.RefreshMappingsAsync();
            await VehicleLogApiClient.Shared.LogActivityAsync("Vehicle Driver Mapping", "Saved", nameof(Vehicle), selectedVehicle.VehicleId, $"{selectedVehicle.Number} mapped to {selectedDrivers.Count} driver(s)");
            // The pending entry must go before the ticks are reapplied, or the old unsaved set
            // would still win over the fresh mappings.
            _pendingDriverSelectionsByVehicleId.Remove(selectedVehicle.VehicleId);
            // Persisted mappings are now authoritative, so rebuild the checkbox list from them.
            ConfigureDriverSelections();
            ApplySelectedVehicleDriverChecks();
            // Only the route is reset; the vehicle and date stay for the next save.
            _route.Text = "";
            await UiKit.AlertAsync(this, "Saved", "Vehicle-driver mapping completed.", "OK");
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
        }
    }

    private CollectionView BuildDriverSelectionList()
    {
        var list = new CollectionView { ItemsSource = _driverSelections, HeightRequest = 220 };
        list.ItemTemplate = new DataTemplate(() =>
        {
            var checkBox = new CheckBox { VerticalOptions = LayoutOptions.Center };
            // Two-way binding keeps IsChecked and IsSelected in step. Code that sets IsSelected
            // also raises CheckedChanged through the binding, which the two flags filter out.
            checkBox.SetBinding(CheckBox.IsCheckedProperty, nameof(DriverSelection.IsSelected), BindingMode.TwoWay);
            checkBox.CheckedChanged += OnDriverSelectionChanged;
            var label = new Label { TextColor = Color.FromArgb("#172033"), FontSize = 14, VerticalTextAlignment = TextAlignment.Center };
            label.SetBinding(Label.TextProperty, nameof(DriverSelection.Display));
            var grid = new Grid { Padding = new Thickness(4, 2), ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = GridLength.Star } } };
            grid.Add(checkBox, 0, 0);
            grid.Add(label, 1, 0);
            return grid;
        });
        return list;
    }

    /// <summary>
    /// Refills the list with drivers whose status is "Available" or "Active", in any letter case,
    /// ordered by name. The flag is reset in finally so a failure cannot leave the handler muted.
    /// </summary>
    private void ConfigureDriverSelections()
    {
        try
        {
            _rebuildingDriverSelections = true;
            _driverSelections.Clear();
            foreach (var driver in AppData.Drivers
                .Where(driver => driver.Status.Equals("Available", StringComparison.OrdinalIgnoreCase)
                    || driver.Status.Equals("Active", StringComparison.OrdinalIgnoreCase))
                .OrderBy(driver => driver.Name))
            {
                _driverSelections.Add(new DriverSelection(driver));
            }
        }
        finally
        {
            _rebuildingDriverSelections = false;
        }
    }

    private void ApplySelectedVehicleDriverChecks()
    {
        var selectedVehicle = _vehicle.SelectedItem;
        _lastVehicleId = selectedVehicle?.VehicleId;
        // Example: mappings (vehicle 5, driver 1, active), (vehicle 5, driver 2, inactive) and
        // (vehicle 7, driver 3, active) give {1} for vehicle 5. Mappings with no driver are
        // skipped.
        var selectedDriverIds = selectedVehicle is null
            ? []
            : AppData.Mappings
                .Where(mapping => mapping.IsActive && mapping.Vehicle?.VehicleId == selectedVehicle.VehicleId && mapping.Driver is not null)
                .Select(mapping => mapping.Driver!.DriverId)
                .ToHashSet();

        // Completed but unsaved checkbox state wins over old persisted mappings. This preserves the current
        // session while the admin switches vehicles to complete another selection.
        var selectedIds = selectedVehicle is not null && _pendingDriverSelectionsByVehicleId.TryGetValue(selectedVehicle.VehicleId, out var pendingSelection)
            ? pendingSelection
            : selectedDriverIds;

        try
        {
            _applyingDriverChecks = true;
            foreach (var selection in _driverSelections)
            {
                // IDs in the set whose driver is not in the list, such as inactive drivers, have
                // no effect.
                selection.IsSelected = selectedIds.Contains(selection.Driver.DriverId);
            }
        }
        finally
        {
            _applyingDriverChecks = false;
        }
    }

    private void OnVehicleSelected(Vehicle? selectedVehicle)
    {
        // ApplySelectedVehicleDriverChecks sets the same value again from the selector; both read
        // the selected vehicle.
        _lastVehicleId = selectedVehicle?.VehicleId;
        ApplySelectedVehicleDriverChecks();
    }

    private void OnDriverSelectionChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Ignores events caused by the code's own writes or by the rebuild, so only user clicks
        // reach the capture step.
        if (_applyingDriverChecks || _rebuildingDriverSelections)
        {
            return;
        }

        // SetBinding updates the model before this unbound event runs. Capture after that update so the
        // in-memory map can be restored when the user switches away before pressing save.
        if (sender is CheckBox { BindingContext: DriverSelection selection })
        {
            // Re-assigning is harmless: the setter returns at once when the value already matches.
            selection.IsSelected = e.Value;
            CapturePendingDriverSelection();
        }
    }

    private void CapturePendingDriverSelection()
    {
        // Ticks made before any vehicle is chosen are not stored, because there is no key for
        // them.
        if (_lastVehicleId is not int vehicleId || _driverSelections.Count == 0)
        {
            return;
        }

        CapturePendingDriverSelection(vehicleId);
    }

    private void CapturePendingDriverSelection(int vehicleId)
    {
        if (_driverSelections.Count == 0)
        {
            return;
        }

        // Replaces the whole set for the vehicle. Unticking every box stores an empty set, which
        // still counts as pending and overrides the vehicle's saved mappings until a save.
        _pendingDriverSelectionsByVehicleId[vehicleId] = _driverSelections
            .Where(selection => selection.IsSelected)
            .Select(selection => selection.Driver.DriverId)
            .ToHashSet();
    }

    private void ClearPendingSelections()
    {
        // Clearing can be raised off the UI thread, so the work is re-posted to the main thread,
        // which owns these controls and collections.
        if (!MainThread.IsMainThread)
        {
            MainThread.BeginInvokeOnMainThread(ClearPendingSelections);
            return;
        }

        _pendingDriverSelectionsByVehicleId.Clear();
        _lastVehicleId = null;
        _vehicle.ClearSelectionSilently();
        // The driver list stays empty until the next refresh rebuilds it.
        _driverSelections.Clear();
        _route.Text = "";
    }

    private async Task SetMappingStatusAsync(object? sender, string status)
    {
        // Updates the status through the API, logs the change and then reloads mappings so the row
        // shows the new status; any failure becomes an alert.
        if (sender is not Button { BindingContext: VehicleDriverMapping mapping }) return;
        try
        {
            await VehicleLogApiClient.Shared.UpdateMappingStatusAsync(mapping, status);
            await VehicleLogApiClient.Shared.LogActivityAsync("Vehicle Driver Mapping", status, "Mapping", mapping.MappingId, mapping.Summary);
            await VehicleLogApiClient.Shared.RefreshMappingsAsync();
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK"); }
    }

    private async void OnDeleteMappingClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: VehicleDriverMapping mapping }) return;
        // Nothing is deleted unless the user confirms; a delete is followed by the same
        // log-then-reload steps as a status change.
        if (!await UiKit.ConfirmAsync(this, "Delete mapping", "Remove this driver from vehicle mapping?", "Delete")) return;
        try
        {
            await VehicleLogApiClient.Shared.DeleteMappingAsync(mapping);
            await VehicleLogApiClient.Shared.LogActivityAsync("Vehicle Driver Mapping", "Delete", "Mapping", mapping.MappingId, mapping.Summary);
            await VehicleLogApiClient.Shared.RefreshMappingsAsync();
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK"); }
    }
}
