/*
 * Lets a user create, edit and delete vehicle records held in AppData.Vehicles, working through
 * VehicleLogApiClient.Shared. Picking a vehicle in the search selector or pressing Edit on a list
 * row calls BeginEdit. BeginEdit records _editingVehicleId and fills the form, so Save passes the
 * existing record instead of creating one; ResetForm clears that id and returns the form to create
 * mode. After every refresh, save or delete, the selector is reconfigured and
 * ApplyVehicleListFilter rebuilds the visible list. The list's first visible index is tracked
 * while scrolling so a silent refresh can put the list back where it was.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Graphics;

namespace VEHICLELOGAPP;

public sealed class VehicleMasterPage : ContentPage, ISilentRefreshPage
{
    /// <summary>
    /// Fixed choices for the type, fuel and status selectors; BeginEdit maps a stored value onto
    /// these through SelectExisting.
    /// </summary>
    private static readonly string[] VehicleTypes = ["TRUCK", "VAN", "CAR", "BUS", "TWO WHEELER"];
    private static readonly string[] FuelTypes = ["DIESEL", "PETROL", "CNG", "ELECTRIC"];
    private static readonly string[] VehicleStatuses = ["AVAILABLE", "RUNNING", "MAINTENANCE", "INACTIVE"];
    private readonly Entry _number = UiKit.Entry("Vehicle number");
    private readonly SearchableSelector<Vehicle> _vehicleSearch = new("Search existing vehicle", true) { MaxLength = 25 };
    private readonly SearchableSelector<string> _type = new("Select vehicle type", false);
    private readonly SearchableSelector<string> _fuel = new("Select fuel type", false);
    private readonly SearchableSelector<string> _status = new("Select status", false);
    private readonly ScrollView _scrollView;
    private readonly Entry _vehicleListSearch = UiKit.Entry("Search list by vehicle no");
    private readonly ObservableCollection<Vehicle> _visibleVehicles = [];
    /// <summary>
    /// Assigned by BuildVehicleList, which the constructor calls, so it is set before any refresh
    /// reads it.
    /// </summary>
    private CollectionView _vehicleList = null!;
    /// <summary>
    /// Written by the list's Scrolled handler, read by RefreshSilentlyAsync and set to zero by
    /// BeginEdit.
    /// </summary>
    private int _vehicleListFirstVisibleIndex;
    /// <summary>
    /// Null while the form creates a new vehicle; otherwise the id of the vehicle being edited,
    /// which also decides Update versus Create in OnSaveClicked.
    /// </summary>
    private int? _editingVehicleId;
    private readonly Button _saveButton = UiKit.PrimaryButton("Save Vehicle");
    private readonly Button _resetButton = ResetButton();

    public VehicleMasterPage()
    {
        Title = "Vehicle Master";
        _number.MaxLength = 15;
        _vehicleListSearch.MaxLength = 15;
        UiKit.EnforceUppercase(_vehicleListSearch);
        _vehicleListSearch.TextChanged += (_, _) => ApplyVehicleListFilter();
        _number.TextChanged += OnVehicleNumberChanged;
        UiKit.EnforceUppercase(_number);
        // A null selection is ignored, so clearing the selector never starts an edit.
        _vehicleSearch.SelectionChanged += vehicle => { if (vehicle is not null) BeginEdit(vehicle); };
        _type.Configure(VehicleTypes, x => x);
        _fuel.Configure(FuelTypes, x => x);
        _status.Configure(VehicleStatuses, x => x);
        // Puts the buttons into create-mode text and hides Reset before the page is shown.
        ResetForm();
        _saveButton.Clicked += OnSaveClicked;
        _resetButton.Clicked += (_, _) => ResetForm();

        var root = UiKit.PageRoot();
        _scrollView = new ScrollView { Content = UiKit.PageStack("Vehicle Master", "Maintain vehicle details, fuel type, type, and operating status.") };
        root.Children.Add(_scrollView);
        // Relies on PageStack returning a VerticalStackLayout; any other content type would throw
        // here.
        var stack = (VerticalStackLayout)_scrollView.Content;
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UiKit.SectionTitle("Vehicle Details"),
                UiKit.ResponsiveRow(_vehicleSearch),
                UiKit.ResponsiveRow(_number, _type),
                UiKit.ResponsiveRow(_fuel, _status),
                UiKit.CompactButtonRow(_saveButton, _resetButton)
            }
        }));
        stack.Children.Add(UiKit.Card(new VerticalStackLayout { Spacing = 10, Children = { _vehicleListSearch, BuildVehicleList() } }));
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loads nothing when the access check fails.
        if (!await MainPage.EnsureDashboardPageAccessAsync(this, "VehicleMaster")) return;
        // Load failures are shown as an alert so the exception does not escape the async void
        // handler.
        try { await RefreshSilentlyAsync(); }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK"); }
    }

    public async Task RefreshSilentlyAsync()
    {
        // Captured before the reload so the position restored afterwards is the one from before
        // the list was rebuilt.
        var firstVisibleIndex = _vehicleListFirstVisibleIndex;
        await UiKit.PreserveScrollAsync(_scrollView, async () =>
        {
            await VehicleLogApiClient.Shared.RefreshVehiclesAsync();
            // Each selector entry reads "number - type - status".
            _vehicleSearch.Configure(AppData.Vehicles, vehicle => $"{vehicle.Number} - {vehicle.Type} - {vehicle.Status}");
            ApplyVehicleListFilter();
        });
        // Runs after PreserveScrollAsync finishes, once the list items have been replaced.
        await UiKit.RestoreCollectionPositionAsync(_vehicleList, firstVisibleIndex);
    }

    private CollectionView BuildVehicleList()
    {
        var list = new CollectionView
        {
            ItemsSource = _visibleVehicles,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            ItemTemplate = new DataTemplate(() =>
            {
                var number = new Label { FontSize = 15, FontFamily = "OpenSansSemibold", TextColor = Color.FromArgb("#172033") };
                number.SetBinding(Label.TextProperty, "Number");
                var type = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                type.SetBinding(Label.TextProperty, new Binding("Type", stringFormat: "Type: {0}"));
                var fuel = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                fuel.SetBinding(Label.TextProperty, new Binding("FuelType", stringFormat: "Fuel: {0}"));
                var status = new Label { FontSize = 12, TextColor = Color.FromArgb("#16A34A") };
                status.SetBinding(Label.TextProperty, "Status");
                var assigned = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                assigned.SetBinding(Label.TextProperty, new Binding("AssignedUserNames", stringFormat: "Assigned to: {0}"));
                var edit = new Button { Text = UiKit.IconText("Edit"), HeightRequest = 38, CornerRadius = 14, BackgroundColor = Color.FromArgb("#0F766E"), TextColor = Colors.White, FontSize = 13 };
                // The button inherits the row's Vehicle as BindingContext; a click without one
                // does nothing.
                edit.Clicked += (sender, _) => { if ((sender as Button)?.BindingContext is Vehicle vehicle) BeginEdit(vehicle); };
                var delete = new Button { Text = UiKit.IconText("Delete"), HeightRequest = 38, CornerRadius = 14, BackgroundColor = Color.FromArgb("#DC2626"), TextColor = Colors.White, FontSize = 13 };
                delete.Clicked += OnDeleteClicked;
                var content = new VerticalStackLayout { Spacing = 1, Children = { number, type, fuel, status, assigned } };
                return new Border
                {
                    Padding = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = Color.FromArgb("#E2E8F0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                    Content = new VerticalStackLayout { Spacing = 8, Children = { content, UiKit.CompactButtonRow(edit, delete) } }
                };
            })
        };
        list.Scrolled += (_, e) => _vehicleListFirstVisibleIndex = e.FirstVisibleItemIndex;
        _vehicleList = list;
        return list;
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        // The Vehicle comes from the row the button sits in.
        if ((sender as Button)?.BindingContext is not Vehicle vehicle) return;
        // Choosing Cancel leaves the vehicle untouched.
        if (!await DisplayAlertAsync("Delete vehicle", $"Delete {vehicle.Number} and remove its user assignments and driver mappings?", "Delete", "Cancel")) return;
        try
        {
            await VehicleLogApiClient.Shared.DeleteVehicleAsync(vehicle);
            await VehicleLogApiClient.Shared.LogActivityAsync("Vehicle Master", "Delete", "Vehicle", vehicle.VehicleId, vehicle.Number);
            // If the deleted vehicle was open in the form, the form is cleared so a later Save
            // does not carry the removed id.
            if (_editingVehicleId == vehicle.VehicleId) ResetForm();
            _vehicleSearch.Configure(AppData.Vehicles, item => $"{item.Number} - {item.Type} - {item.Status}");
            ApplyVehicleListFilter();
            await DisplayAlertAsync("Deleted", "Vehicle deleted.", "OK");
        }
        catch (Exception ex) { await DisplayAlertAsync("Delete failed", ex.Message, "OK"); }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_number.Text))
        {
            await DisplayAlertAsync("Vehicle Master", "Enter a vehicle number.", "OK");
            return;
        }

        var number = _number.Text.Trim();
        // Duplicate check, ignoring case. GetValueOrDefault gives 0 while creating, so every
        // vehicle is compared. While editing, the vehicle's own record is skipped: editing id 7
        // without changing its number does not count as a duplicate.
        if (AppData.Vehicles.Any(vehicle => vehicle.VehicleId != _editingVehicleId.GetValueOrDefault() && vehicle.Number.Equals(number, StringComparison.OrdinalIgnoreCase)))
        {
            await DisplayAlertAsync("Vehicle Master", "This vehicle number already exists.", "OK");
            return;
        }

        try
        {
            var typeName = _type.SelectedItem?.Trim() ?? "";
            var fuelName = _fuel.SelectedItem?.Trim() ?? "";
            var statusName = _status.SelectedItem?.Trim() ?? "";
            // Captured before ResetForm clears _editingVehicleId, so the final message still
            // reflects an update.
            var isUpdate = _editingVehicleId.HasValue;
            var existing = _editingVehicleId.HasValue ? AppData.Vehicles.FirstOrDefault(v => v.VehicleId == _editingVehicleId.Value) : null;
            // True only when the record's status was "ACTIVE" before saving; used to detect a
            // change into active.
            var wasActive = string.Equals(existing?.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase);
            // A blank type or fuel is sent as "UNKNOWN" and a blank status as "ACTIVE"; the
            // existing driver name is carried through unchanged.
            var savedVehicle = await VehicleLogApiClient.Shared.SaveVehicleAsync(existing, number, string.IsNullOrWhiteSpace(typeName) ? "UNKNOWN" : typeName, string.IsNullOrWhiteSpace(fuelName) ? "UNKNOWN" : fuelName, string.IsNullOrWhiteSpace(statusName) ? "ACTIVE" : statusName, existing?.DriverName);
            await VehicleLogApiClient.Shared.LogActivityAsync("Vehicle Master", _editingVehicleId.HasValue ? "Update" : "Create", "Vehicle", savedVehicle.VehicleId, number);
            // Notifies when a new vehicle is saved active, or when an edited vehicle that was not
            // "ACTIVE" becomes active.
            if (!_editingVehicleId.HasValue && savedVehicle.IsActive) MainPage.NotifyFirstActiveEntity("vehicle", savedVehicle.Number);
            else if (_editingVehicleId.HasValue && !wasActive && savedVehicle.IsActive) MainPage.NotifyFirstActiveEntity("vehicle", savedVehicle.Number);
            // Only an update clears the form; after a create the entered values stay in the
            // fields.
            if (_editingVehicleId.HasValue) ResetForm();
            _vehicleSearch.Configure(AppData.Vehicles, vehicle => $"{vehicle.Number} - {vehicle.Type} - {vehicle.Status}");
            // Applies the saved number as the selector's search text.
            _vehicleSearch.ApplySearch(number);
            ApplyVehicleListFilter();
            await DisplayAlertAsync("Vehicle Master", isUpdate ? "Vehicle updated." : "Vehicle saved.", "OK");
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("Vehicle Master", ex.Message, "OK");
        }
    }

    private void BeginEdit(Vehicle vehicle)
    {
        _editingVehicleId = vehicle.VehicleId;
        // Clears the remembered list position, so a refresh that runs before the list scrolls
        // again restores the first item.
        _vehicleListFirstVisibleIndex = 0;
        _number.Text = vehicle.Number;
        _type.Select(SelectExisting(VehicleTypes, vehicle.Type));
        _fuel.Select(SelectExisting(FuelTypes, vehicle.FuelType));
        _status.Select(SelectExisting(VehicleStatuses, vehicle.Status));
        _saveButton.Text = UiKit.IconText("Update Vehicle");
        _resetButton.Text = UiKit.IconText("Reset");
        _resetButton.IsVisible = true;
        // Started without awaiting, so BeginEdit returns at once while the page scrolls up to the
        // form.
        _ = UiKit.ScrollToTopAsync(_scrollView);
    }

    private void ResetForm()
    {
        _editingVehicleId = null;
        _number.Text = "";
        _vehicleSearch.Select(null);
        _type.Select(null);
        _fuel.Select(null);
        _status.Select(null);
        _saveButton.Text = UiKit.IconText("Save Vehicle");
        _resetButton.Text = UiKit.IconText("Reset");
        // Reset is shown only in edit mode.
        _resetButton.IsVisible = false;
    }

    /// <summary>
    /// Returns the list's own spelling of a value matched regardless of case, so "diesel" gives
    /// "DIESEL". A value missing from the list is returned unchanged, so "HYBRID" stays "HYBRID".
    /// </summary>
    private static string SelectExisting(IEnumerable<string> values, string current) => values.FirstOrDefault(value => value.Equals(current, StringComparison.OrdinalIgnoreCase)) ?? current;

    private void ApplyVehicleListFilter()
    {
        // Null search text is treated as empty, which shows every vehicle.
        var search = (_vehicleListSearch.Text ?? "").Trim();
        IEnumerable<Vehicle> filtered = AppData.Vehicles;
        if (!string.IsNullOrWhiteSpace(search))
            filtered = filtered.Where(vehicle => vehicle.Number.Contains(search, StringComparison.OrdinalIgnoreCase));

        // The readonly bound collection is filled through AppData.Replace, so the CollectionView
        // keeps the same ItemsSource instance.
        AppData.Replace(_visibleVehicles, filtered);
    }

    /// <summary>
    /// Secondary-style button that ResetForm hides and BeginEdit shows.
    /// </summary>
    private static Button ResetButton() => new()
    {
        Text = UiKit.IconText("Reset"),
        HeightRequest = 38,
        CornerRadius = 18,
        Padding = new Thickness(18, 10),
        MinimumWidthRequest = 150,
        BackgroundColor = Color.FromArgb("#E0F2F1"),
        TextColor = Color.FromArgb("#0F766E"),
        FontSize = 15,
        FontFamily = "OpenSansSemibold"
    };

    private void OnVehicleNumberChanged(object? sender, TextChangedEventArgs e)
    {
        // Uppercases the text, then keeps only letters and digits, so "ka-01 ab" becomes "KA01AB".
        var normalized = new string((e.NewTextValue ?? "").ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        // Setting Text raises TextChanged again, but by then the text is already normalized, so
        // the second pass makes no change and stops.
        if (normalized != e.NewTextValue)
            _number.Text = normalized;
    }
}
