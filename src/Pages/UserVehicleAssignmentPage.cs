/*
 * Lets an operator pick an eligible user, tick vehicles to assign to that user, and see that
 * user's active assignments, each with a de-assign button. LoadAsync refreshes users, vehicles and
 * assignments through the shared API client. RefreshVehicleOptions then rebuilds the tick list and
 * the assignment list from AppData for the selected user. Tick edits are kept per user id as
 * pending selections. These survive reloads, take precedence over saved assignments when the ticks
 * are rebuilt, and stop silent refreshes until a save succeeds or the session is cleared. A
 * session clear discards pending edits and the selection on the main thread.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;

namespace VEHICLELOGAPP;

/// <summary>
/// Page that maps one user to many vehicles and also implements ISilentRefreshPage, so it can be
/// refreshed without error alerts.
/// </summary>
public sealed class UserVehicleAssignmentPage : ContentPage, ISilentRefreshPage
{
    private readonly SearchableSelector<AppUser> _user = new("Search user id / name");
    private readonly ObservableCollection<VehicleAssignmentOption> _vehicleOptions = new();
    private readonly ObservableCollection<UserVehicleAssignment> _selectedUserAssignments = new();
    private readonly Label _selectionSummary = UiKit.Muted("Select a user to manage vehicle assignments.");
    /// <summary>
    /// Keyed by UserId, each value is the set of VehicleIds ticked for that user but not yet saved.
    /// The presence of a key is what marks the user as having unsaved edits.
    /// </summary>
    private readonly Dictionary<int, HashSet<int>> _pendingVehicleSelectionsByUserId = new();
    private AppUser? _selectedUser;
    /// <summary>
    /// True only while RefreshVehicleOptions repopulates the rows, so CheckedChanged events raised
    /// as new rows bind are not recorded as user edits.
    /// </summary>
    private bool _refreshingVehicleOptions;

    public UserVehicleAssignmentPage()
    {
        Title = "User Vehicle Assignment";
        // When the session is cleared, pending edits, the selected user and both lists are
        // discarded.
        AppSession.Clearing += ClearPendingSelections;
        _user.UsePopupOnWindows = true;
        _user.UseWindowsButtonRows = true;
        _user.SelectionChanged += OnUserSelected;
        var save = UiKit.PrimaryButton("Save Selected Vehicles");
        save.Clicked += OnSaveClicked;
        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView
        {
            Content = UiKit.PageStack("User Vehicle Assignment", "Map one user id to multiple vehicle numbers and control vehicle visibility.")
        });
        // The cast depends on the ScrollView added just above being child 0, and on PageStack
        // returning a VerticalStackLayout. Otherwise it throws InvalidCastException.
        var stack = (VerticalStackLayout)((ScrollView)root.Children[0]).Content;
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Assignment Details"),
                _user,
                _selectionSummary,
                UiKit.SectionTitle("Select Vehicles"),
                BuildVehicleOptionList(),
                save
            }
        }));
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                UiKit.SectionTitle("Assigned Vehicle List"),
                BuildAssignmentList()
            }
        }));
        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Without the "UserVehicleMap" permission the page navigates back to the main page and
        // never loads data.
        if (!AppSession.Can("UserVehicleMap"))
        {
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }

        await LoadAsync();
    }

    public async Task RefreshSilentlyAsync()
    {
        // Skipped while the selected user has unsaved ticks, so a background refresh does not
        // rebuild the list under an in-progress edit.
        if (HasPendingVehicleSelection())
        {
            return;
        }

        await LoadAsync(showErrors: false);
    }

    private async Task LoadAsync(bool showErrors = true)
    {
        try
        {
            // The three refreshes run in sequence, and the first failure skips the rest. Silent
            // refreshes swallow the error, while normal loads show it as an alert.
            await VehicleLogApiClient.Shared.RefreshUsersAsync();
            await VehicleLogApiClient.Shared.RefreshVehiclesAsync();
            await VehicleLogApiClient.Shared.RefreshUserVehicleAssignmentsAsync();
            // Only active, approved users who are neither admin nor sub-admin can be picked. Each
            // is shown as "login id - full name".
            _user.Configure(
                AppData.Users.Where(user => user.IsActive && user.IsApproved && !user.IsAdmin && !user.IsSubAdmin),
                user => $"{user.UserLoginId} - {user.FullName}");
            RefreshVehicleOptions();
        }
        catch (Exception ex)
        {
            if (showErrors) await UiKit.AlertAsync(this, "API unavailable", ex.Message);
        }
    }

    private CollectionView BuildVehicleOptionList()
    {
        return new CollectionView
        {
            ItemsSource = _vehicleOptions,
            HeightRequest = 280,
            ItemTemplate = new DataTemplate(() =>
            {
                var check = new CheckBox();
                // The two-way binding writes the checkbox state back into the option's IsSelected.
                check.SetBinding(CheckBox.IsCheckedProperty, nameof(VehicleAssignmentOption.IsSelected), BindingMode.TwoWay);
                // Each tick change snapshots the whole selection into the pending dictionary.
                check.CheckedChanged += OnVehicleOptionCheckedChanged;

                var vehicle = new Label { FontFamily = "OpenSansSemibold", FontSize = 14, TextColor = Color.FromArgb("#172033") };
                vehicle.SetBinding(Label.TextProperty, nameof(VehicleAssignmentOption.VehicleNo));

                var detail = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                detail.SetBinding(Label.TextProperty, nameof(VehicleAssignmentOption.Detail));

                var text = new VerticalStackLayout { Spacing = 1, Children = { vehicle, detail } };
                var grid = new Grid
                {
                    Padding = new Thickness(4, 8),
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Auto },
                        new ColumnDefinition { Width = GridLength.Star }
                    },
                    ColumnSpacing = 8
                };
                grid.Add(check, 0, 0);
                grid.Add(text, 1, 0);
                return grid;
            })
        };
    }

    private CollectionView BuildAssignmentList()
    {
        return new CollectionView
        {
            ItemsSource = _selectedUserAssignments,
            HeightRequest = 240,
            ItemTemplate = new DataTemplate(() =>
            {
                var vehicle = new Label
                {
                    FontFamily = "OpenSansSemibold",
                    FontSize = 15,
                    TextColor = Color.FromArgb("#172033")
                };
                vehicle.SetBinding(Label.TextProperty, nameof(UserVehicleAssignment.Summary));

                var assignedOn = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#64748B")
                };
                // Shows the assignment time in day-month-year form on a 12-hour clock with AM/PM.
                assignedOn.SetBinding(Label.TextProperty, new Binding(
                    nameof(UserVehicleAssignment.AssignedOn),
                    stringFormat: "Assigned: {0:dd-MMM-yyyy hh:mm tt}"));

                var deassign = new Button
                {
                    Text = "De-assign",
                    BackgroundColor = Color.FromArgb("#DC2626"),
                    TextColor = Colors.White,
                    CornerRadius = 14,
                    HeightRequest = 38
                };
                // The handler finds its assignment through the button's BindingContext, which it
                // inherits from the row.
                deassign.Clicked += OnDeassignClicked;

                var text = new VerticalStackLayout { Spacing = 5, Children = { vehicle, assignedOn } };
                var grid = new Grid
                {
                    ColumnDefinitions =
                    {
                        new ColumnDefinition { Width = GridLength.Star },
                        new ColumnDefinition { Width = GridLength.Auto }
                    },
                    ColumnSpacing = 8
                };
                grid.Add(text, 0, 0);
                grid.Add(deassign, 1, 0);

                return new Border
                {
                    Padding = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = Color.FromArgb("#E2E8F0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                    Content = grid
                };
            })
        };
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        if (_selectedUser is null)
        {
            await UiKit.AlertAsync(this, "Missing user", "Select a user id first.");
            return;
        }

        // Only ticked vehicles are sent, and always as assigned. Unticking a saved vehicle here
        // does not de-assign it; that is done through the list's De-assign button.
        var selectedVehicles = _vehicleOptions.Where(option => option.IsSelected).ToList();
        if (selectedVehicles.Count == 0)
        {
            await UiKit.AlertAsync(this, "No vehicle selected", "Tick one or more vehicles to assign.");
            return;
        }

        // The user is captured before the awaits, so every save and the log entry use the same
        // user even if the selection changes meanwhile.
        var user = _selectedUser;
        try
        {
            foreach (var option in selectedVehicles)
            {
                // Saves run one call per vehicle. If one fails, earlier ones stay saved, the
                // pending entry is kept and the error is shown.
                await VehicleLogApiClient.Shared.SaveUserVehicleAssignmentAsync(user, option.Vehicle, true);
            }

            // The pending entry is dropped only after all saves succeed, so the rebuild that
            // follows ticks from saved assignments again and silent refreshes resume.
            _pendingVehicleSelectionsByUserId.Remove(user.UserId);
            await ReloadAssignmentsAsync();
            await VehicleLogApiClient.Shared.LogActivityAsync("User Vehicle Assignment", "Saved", "User", user.UserId, $"{user.UserLoginId}: {selectedVehicles.Count} vehicle(s)");
            await UiKit.AlertAsync(this, "Saved", $"{selectedVehicles.Count} vehicle assignment(s) updated.");
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Save failed", ex.Message);
        }
    }

    private async void OnDeassignClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not UserVehicleAssignment assignment ||
            assignment.User is null ||
            assignment.Vehicle is null)
        {
            return;
        }

        try
        {
            await VehicleLogApiClient.Shared.SaveUserVehicleAssignmentAsync(assignment.User, assignment.Vehicle, false);
            // Drops the vehicle from any pending set so the rebuild does not re-tick it. The key
            // stays, so silent refreshes stay blocked for that user.
            if (_pendingVehicleSelectionsByUserId.TryGetValue(assignment.User.UserId, out var pendingVehicleIds))
            {
                pendingVehicleIds.Remove(assignment.Vehicle.VehicleId);
            }

            await ReloadAssignmentsAsync();
            await VehicleLogApiClient.Shared.LogActivityAsync("User Vehicle Assignment", "De-assigned", "Vehicle", assignment.Vehicle.VehicleId, $"{assignment.User.UserLoginId} / {assignment.Vehicle.Number}");
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "De-assign failed", ex.Message);
        }
    }

    /// <summary>
    /// A null user clears the selection, and the rebuild then shows every vehicle unticked.
    /// </summary>
    private async void OnUserSelected(AppUser? user)
    {
        _selectedUser = user;
        try
        {
            await ReloadAssignmentsAsync();
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message);
        }
    }

    /// <summary>
    /// Only assignments are re-fetched here; the user and vehicle lists keep their last loaded
    /// state.
    /// </summary>
    private async Task ReloadAssignmentsAsync()
    {
        await VehicleLogApiClient.Shared.RefreshUserVehicleAssignmentsAsync();
        RefreshVehicleOptions();
    }

    private void RefreshVehicleOptions()
    {
        try
        {
            // The flag is set before Clear so that no CheckedChanged from removed or re-added rows
            // is captured.
            _refreshingVehicleOptions = true;
            _vehicleOptions.Clear();
            _selectedUserAssignments.Clear();

            if (_selectedUser is null)
            {
                _selectionSummary.Text = "Select a user to manage vehicle assignments.";
                foreach (var vehicle in AppData.Vehicles)
                {
                    _vehicleOptions.Add(new VehicleAssignmentOption(vehicle, false));
                }
                return;
            }

            // Assignments whose User is null, or that are inactive, never match, so they are
            // neither listed nor ticked.
            var activeAssignments = AppData.UserVehicleAssignments
                .Where(assignment => assignment.User?.UserId == _selectedUser.UserId && assignment.IsActive)
                .ToList();
            foreach (var assignment in activeAssignments)
            {
                _selectedUserAssignments.Add(assignment);
            }

            var savedVehicleIds = activeAssignments
                .Where(assignment => assignment.Vehicle is not null)
                .Select(assignment => assignment.Vehicle!.VehicleId)
                .ToHashSet();
            // Pending ticks win over saved ones. For example, with saved vehicles {3, 7} and
            // pending {7, 9}, vehicles 7 and 9 are ticked and 3 is not.
            var activeVehicleIds = _pendingVehicleSelectionsByUserId.TryGetValue(_selectedUser.UserId, out var pendingVehicleIds)
                ? pendingVehicleIds
                : savedVehicleIds;
            foreach (var vehicle in AppData.Vehicles)
            {
                _vehicleOptions.Add(new VehicleAssignmentOption(vehicle, activeVehicleIds.Contains(vehicle.VehicleId)));
            }

            // The count comes from saved active assignments, not from the current ticks. In the
            // example above it still reads 2.
            _selectionSummary.Text = $"{_selectedUser.UserLoginId} - {_selectedUser.FullName}: {activeAssignments.Count} active vehicle(s)";
        }
        finally
        {
            _refreshingVehicleOptions = false;
        }
    }

    private void OnVehicleOptionCheckedChanged(object? sender, CheckedChangedEventArgs e)
    {
        // Rebuild-time events and ticks made with no user selected are ignored, so nothing pending
        // is stored for them.
        if (_refreshingVehicleOptions || _selectedUser is null)
        {
            return;
        }

        if ((sender as CheckBox)?.BindingContext is VehicleAssignmentOption option)
        {
            // Setting the value again is harmless, because the setter returns early when
            // unchanged. It guarantees the option holds the new state before the snapshot is
            // taken.
            option.IsSelected = e.Value;
            CapturePendingVehicleSelection();
        }
    }

    private void CapturePendingVehicleSelection()
    {
        CapturePendingVehicleSelection(_selectedUser);
    }

    private void CapturePendingVehicleSelection(AppUser? user)
    {
        // With no rows there is nothing to snapshot, so no key is written and no pending state is
        // recorded.
        if (user is null || _vehicleOptions.Count == 0)
        {
            return;
        }

        // Each call replaces the user's whole pending set with the current ticks instead of adding
        // or removing one id.
        _pendingVehicleSelectionsByUserId[user.UserId] = _vehicleOptions
            .Where(option => option.IsSelected)
            .Select(option => option.Vehicle.VehicleId)
            .ToHashSet();
    }

    private bool HasPendingVehicleSelection()
    {
        // True only when a user is selected and that user's id has a pending entry, even an empty
        // one.
        return _selectedUser is not null && _pendingVehicleSelectionsByUserId.ContainsKey(_selectedUser.UserId);
    }

    private void ClearPendingSelections()
    {
        // Clearing may be raised off the UI thread. The work is reposted to the main thread
        // because it touches bound collections and controls.
        if (!MainThread.IsMainThread)
        {
            MainThread.BeginInvokeOnMainThread(ClearPendingSelections);
            return;
        }

        _pendingVehicleSelectionsByUserId.Clear();
        _selectedUser = null;
        _user.ClearSelectionSilently();
        // The vehicle list is left empty, not refilled with unticked vehicles, until the next load
        // or user selection.
        _vehicleOptions.Clear();
        _selectedUserAssignments.Clear();
        _selectionSummary.Text = "Select a user to manage vehicle assignments.";
    }

    /// <summary>
    /// Row model for one vehicle checkbox, raising change notifications so the checkbox binding can
    /// follow IsSelected.
    /// </summary>
    private sealed class VehicleAssignmentOption : INotifyPropertyChanged
    {
        private bool _isSelected;

        public VehicleAssignmentOption(Vehicle vehicle, bool isSelected)
        {
            Vehicle = vehicle;
            _isSelected = isSelected;
        }

        public Vehicle Vehicle { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // PropertyChanged is raised only on a real change, so writing the same value back
                // from the handler or the binding fires nothing.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public string VehicleNo => Vehicle.Number;

        /// <summary>
        /// Shown under the vehicle number as "type / fuel / status".
        /// </summary>
        public string Detail => $"{Vehicle.Type} / {Vehicle.FuelType} / {Vehicle.Status}";

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
