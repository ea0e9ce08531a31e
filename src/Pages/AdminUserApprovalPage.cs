/*
 * Lets a user who holds the UserApproval permission review registered accounts, approve,
 * disapprove or delete them, and edit each account's role, company, branch, department, expiry
 * date and permission flags. OnAppearing checks that permission, locks the sensitive checkboxes
 * for non-admins, then reloads users and organization data through the shared API client and
 * filters them into the collection the card list is bound to. Load copies one user's settings into
 * the form and remembers their login ID. Approve and Update Selected read the form back into a
 * comma-separated permission string. Each changing action reloads the list before it logs the
 * activity.
 */
using System.Collections.ObjectModel;
using Microsoft.Maui.Controls;

namespace VEHICLELOGAPP;

public sealed class AdminUserApprovalPage : ContentPage, ISilentRefreshPage
{
    /// <summary>
    /// Roles the role selector offers; Roles[0] is selected at construction and whenever
    /// ConfigureSelectors runs with nothing chosen.
    /// </summary>
    private static readonly string[] Roles = ["Operator", "SubAdmin", "Manager", "Viewer"];
    /// <summary>
    /// Defaults to one year after the day the page is built, for example 2 March gives 2 March of
    /// the next year; OnLoadClicked applies the same rule from the load day when a user has no
    /// expiry.
    /// </summary>
    private readonly DatePicker _expiryDate = new() { Date = DateTime.Today.AddYears(1), HeightRequest = 48 };
    private readonly SearchableSelector<string> _role = new("Search role / user type");
    private readonly SearchableSelector<Company> _company = new("Search company");
    private readonly SearchableSelector<Branch> _branch = new("Search branch");
    private readonly SearchableSelector<Department> _department = new("Search department");
    /// <summary>
    /// Each of the 18 checkboxes maps to one permission token in BuildPermissionCsv and
    /// SetPermissionChecks; nine of them are the sensitive flags that only admins may change.
    /// </summary>
    private readonly CheckBox _orgMasters = new();
    private readonly CheckBox _userApproval = new();
    private readonly CheckBox _vehicleMaster = new();
    private readonly CheckBox _driverMaster = new();
    private readonly CheckBox _vehicleMapping = new();
    private readonly CheckBox _vehicleLog = new();
    private readonly CheckBox _tripLog = new();
    private readonly CheckBox _tripReport = new();
    private readonly CheckBox _tripFuelReport = new();
    private readonly CheckBox _tripRunningTimer = new();
    private readonly CheckBox _userLogReport = new();
    private readonly CheckBox _deleteOpenTrip = new();
    private readonly CheckBox _editOpenTripEntries = new();
    private readonly CheckBox _editClosedTripEntries = new();
    private readonly CheckBox _deleteOpenTripEntries = new();
    private readonly CheckBox _deleteClosedTripEntries = new();
    private readonly CheckBox _userVehicleMap = new();
    private readonly CheckBox _reports = new();
    /// <summary>
    /// ItemsSource of the user list; the readonly instance is refilled through AppData.Replace and
    /// never reassigned, so the list stays bound to it.
    /// </summary>
    private readonly ObservableCollection<AppUser> _visibleUsers = [];
    private readonly ScrollView _scrollView;
    /// <summary>
    /// Assigned by BuildUserList during construction and used to restore the scroll position after
    /// a silent refresh.
    /// </summary>
    private CollectionView? _userList;
    /// <summary>
    /// Written by the list's Scrolled event, read by RefreshSilentlyAsync and reset to 0 when a
    /// user is loaded into the form.
    /// </summary>
    private int _userListFirstVisibleIndex;
    /// <summary>
    /// Empty until Load is tapped; Update Selected looks the user up again by this ID, so it finds
    /// the fresh copy after a reload.
    /// </summary>
    private string _selectedUserLoginId = "";

    public AdminUserApprovalPage()
    {
        Title = "User Approval";
        _role.Configure(Roles, role => role);
        // Chooses a default role before the organization selectors have any data.
        _role.Select(Roles[0]);

        var refreshButton = UiKit.PrimaryButton("Refresh Users");
        // Goes through the default showErrors = true, so a manual refresh reports API failures,
        // unlike the silent refresh.
        refreshButton.Clicked += async (_, _) => await LoadUsersAsync();
        var updateSelectedButton = UiKit.PrimaryButton("Update Selected Access");
        updateSelectedButton.Clicked += OnUpdateSelectedClicked;

        var root = UiKit.PageRoot();
        _scrollView = new ScrollView { Content = UiKit.PageStack("User Approval", "Approve, disapprove, or delete registered users.") };
        root.Children.Add(_scrollView);
        // Depends on UiKit.PageStack returning a VerticalStackLayout; any other type makes this
        // cast throw.
        var rootStack = (VerticalStackLayout)_scrollView.Content;
        rootStack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Approval Settings"),
                UiKit.Muted("These values are used for approving or updating a selected user."),
                _role,
                _company,
                _branch,
                _department,
                new Label { Text = "Expiry Date", FontSize = 14, TextColor = Color.FromArgb("#172033") },
                UiKit.DateField(this, _expiryDate, "Expiry Date"),
                PermissionRow("Org masters", _orgMasters),
                PermissionRow("User approval", _userApproval),
                PermissionRow("Vehicle master", _vehicleMaster),
                PermissionRow("Driver master", _driverMaster),
                PermissionRow("Vehicle mapping", _vehicleMapping),
                PermissionRow("User vehicle assignment", _userVehicleMap),
                PermissionRow("Vehicle log", _vehicleLog),
                PermissionRow("Trip log", _tripLog),
                PermissionRow("Trip log report", _tripReport),
                PermissionRow("Trip Fuel log report", _tripFuelReport),
                PermissionRow("Vehicle wise log report", _reports),
                PermissionRow("Trip running timer", _tripRunningTimer),
                PermissionRow("User log report", _userLogReport),
                PermissionRow("Delete open trip", _deleteOpenTrip),
                PermissionRow("Edit open trip entries", _editOpenTripEntries),
                PermissionRow("Edit closed trip entries", _editClosedTripEntries),
                PermissionRow("Delete open trip entries", _deleteOpenTripEntries),
                PermissionRow("Delete closed trip entries", _deleteClosedTripEntries),
                updateSelectedButton,
                refreshButton
            }
        }));
        // BuildUserList also stores the list in _userList, which RefreshSilentlyAsync uses later.
        rootStack.Children.Add(UiKit.Card(BuildUserList()));
        Content = root;
    }

    /// <summary>
    /// Runs on every appearance: a caller without UserApproval is sent to the main page before any
    /// data loads, and otherwise the lock follows the current AppSession.IsAdmin before the
    /// refresh.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!AppSession.Can("UserApproval"))
        {
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }
        ApplySensitivePermissionLock();
        await RefreshSilentlyAsync();
    }

    public async Task RefreshSilentlyAsync()
    {
        // Captured before the reload because Scrolled can overwrite the field while the list is
        // refilled; errors stay silent here.
        var firstVisibleIndex = _userListFirstVisibleIndex;
        await UiKit.PreserveScrollAsync(_scrollView, async () => await LoadUsersAsync(showErrors: false));
        await UiKit.RestoreCollectionPositionAsync(_userList, firstVisibleIndex);
    }

    /// <summary>
    /// The checkbox becomes a child of the returned row, so its Parent is this row, which
    /// SetSensitivePermissionVisibility hides whole, label included.
    /// </summary>
    private static HorizontalStackLayout PermissionRow(string text, CheckBox checkBox)
    {
        return new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                checkBox,
                new Label { Text = text, VerticalTextAlignment = TextAlignment.Center, TextColor = Color.FromArgb("#172033") }
            }
        };
    }

    private CollectionView BuildUserList()
    {
        // Every templated view gets an AppUser as BindingContext, which the button handlers below
        // match on to know which user was tapped.
        var list = new CollectionView
        {
            ItemsSource = _visibleUsers,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { FontFamily = "OpenSansSemibold", FontSize = 15, TextColor = Color.FromArgb("#172033") };
                name.SetBinding(Label.TextProperty, "FullName");
                var login = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                login.SetBinding(Label.TextProperty, new Binding("UserLoginId", stringFormat: "User ID: {0}"));
                var mobile = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                mobile.SetBinding(Label.TextProperty, new Binding("MobileNo", stringFormat: "Mobile: {0}"));
                var dob = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                // A date such as 5 March 1990 shows as "DOB: 05-Mar-1990"; the month abbreviation
                // follows the current culture.
                dob.SetBinding(Label.TextProperty, new Binding("DateOfBirth", stringFormat: "DOB: {0:dd-MMM-yyyy}"));
                var status = new Label { FontSize = 12, TextColor = Color.FromArgb("#16A34A") };
                status.SetBinding(Label.TextProperty, "ApprovalStatus");
                var company = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                company.SetBinding(Label.TextProperty, new Binding("CompanyName", stringFormat: "Company: {0}"));
                var role = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                role.SetBinding(Label.TextProperty, new Binding("Role", stringFormat: "Role: {0}"));
                // Each card gets its own password row, with its own show/hide state.
                var passwordRow = BuildPasswordRow();
                var approveButton = new Button { Text = "Approve", BackgroundColor = Color.FromArgb("#16A34A"), TextColor = Colors.White, CornerRadius = 16 };
                approveButton.Clicked += OnApproveClicked;
                var loadButton = new Button { Text = "Load", BackgroundColor = Color.FromArgb("#1A8FE3"), TextColor = Colors.White, CornerRadius = 16 };
                loadButton.Clicked += OnLoadClicked;
                var disapproveButton = new Button { Text = "Disapprove", BackgroundColor = Color.FromArgb("#D97706"), TextColor = Colors.White, CornerRadius = 16 };
                disapproveButton.Clicked += OnDisapproveClicked;
                var deleteButton = new Button { Text = "Delete", BackgroundColor = Color.FromArgb("#DC2626"), TextColor = Colors.White, CornerRadius = 16 };
                deleteButton.Clicked += OnDeleteClicked;
                return new Border
                {
                    Padding = 12,
                    Margin = new Thickness(0, 0, 0, 10),
                    Stroke = Color.FromArgb("#E2E8F0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                    Content = new VerticalStackLayout
                    {
                        Spacing = 7,
                        Children =
                        {
                            name,
                            login,
                            mobile,
                            dob,
                            company,
                            role,
                            passwordRow,
                            status,
                            UiKit.CompactButtonRow(loadButton, approveButton, disapproveButton, deleteButton)
                        }
                    }
                };
            })
        };
        // Keeps the first visible index current so a silent refresh can return to it.
        list.Scrolled += (_, e) => _userListFirstVisibleIndex = e.FirstVisibleItemIndex;
        _userList = list;
        return list;
    }

    /// <summary>
    /// The local visible flag is captured by the handlers below, so every row toggles on its own
    /// and starts masked.
    /// </summary>
    private View BuildPasswordRow()
    {
        var password = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B"), VerticalTextAlignment = TextAlignment.Center, HorizontalOptions = LayoutOptions.FillAndExpand };
        var show = new Button
        {
            Text = "👁",
            FontSize = 13,
            HeightRequest = 34,
            WidthRequest = 48,
            Padding = new Thickness(0),
            CornerRadius = 14,
            BackgroundColor = Color.FromArgb("#EAF4FF"),
            TextColor = Color.FromArgb("#0F766E")
        };
		var row = new HorizontalStackLayout { Spacing = 8, Children = { password, show } };
		// Only admins see the row; it is set again whenever the bound user changes.
		row.IsVisible = AppSession.IsAdmin;
        var visible = false;
        // Shows the real text only when the row is toggled on and the stored password is not
        // blank; a null user or a blank password always shows the mask.
        void UpdatePasswordText(AppUser? user)
        {
            if (user is null)
            {
                password.Text = "Password: *****";
                return;
            }

            password.Text = visible && !string.IsNullOrWhiteSpace(user.Password)
                ? $"Password: {user.Password}"
                : "Password: *****";
        }
        // When this row is bound to a different user it resets to masked, so a password shown for
        // one user is not carried over to another.
        row.BindingContextChanged += (_, _) =>
        {
            visible = false;
            show.Text = "👁";
            row.IsVisible = AppSession.IsAdmin;
            UpdatePasswordText(row.BindingContext as AppUser);
        };
        show.Clicked += async (_, _) =>
        {
			// The admin check is repeated at click time, and a non-admin's click hides the row
			// instead of revealing anything.
			if (!AppSession.IsAdmin)
			{
				row.IsVisible = false;
				return;
			}

            if (row.BindingContext is not AppUser user)
            {
                return;
            }
            // A blank password cannot be shown, so the user gets an alert and the toggle state
            // stays unchanged.
            if (string.IsNullOrWhiteSpace(user.Password))
            {
                await UiKit.AlertAsync(this, "Password protected", "This user's password is stored as a secure hash and cannot be decrypted. Use Change Password or reset the password instead.", "OK");
                return;
            }
            // Flips the state, redraws the text and swaps the icon to match.
            visible = !visible;
            UpdatePasswordText(user);
            show.Text = visible ? "🙈" : "👁";
        };
        return row;
    }

    /// <summary>
    /// Users are refreshed first, then organization data, and only after both succeed are the
    /// selectors rebuilt and the list refilled. An exception from either call skips both steps and
    /// is shown only when showErrors is true.
    /// </summary>
    private async Task LoadUsersAsync(bool showErrors = true)
    {
        try
        {
            await VehicleLogApiClient.Shared.RefreshUsersAsync();
            await VehicleLogApiClient.Shared.RefreshOrganizationAsync();
            // Rebuilt here so the selectors reflect the company, branch and department lists the
            // call above just fetched.
            ConfigureSelectors();
            ApplyUserVisibility();
        }
        catch (Exception ex)
        {
            if (showErrors)
            {
                await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
            }
        }
    }

    /// <summary>
    /// Approval uses whatever the form holds; it is not filled from this user unless Load was
    /// tapped for them first.
    /// </summary>
    private async void OnApproveClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: AppUser user })
        {
            return;
        }

        try
        {
            // A null role falls back to "Operator", and passing the user lets a non-admin keep
            // that user's existing sensitive flags.
            await VehicleLogApiClient.Shared.ApproveUserAsync(user.UserId, _expiryDate.Date, _role.SelectedItem ?? "Operator", _company.SelectedItem, _branch.SelectedItem, _department.SelectedItem, BuildPermissionCsv(user));
            // LoadUsersAsync handles its own failures with an alert, so the log entry and success
            // message still follow a failed reload.
            await LoadUsersAsync();
            await VehicleLogApiClient.Shared.LogActivityAsync("User Approval", "Approved", "User", user.UserId, user.UserLoginId);
            await UiKit.AlertAsync(this, "Approved", $"{user.UserLoginId} can now login.", "OK");
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Approval failed", ex.Message, "OK");
        }
    }

    private async void OnUpdateSelectedClicked(object? sender, EventArgs e)
    {
        // Searches AppData.Users by the remembered login ID, ignoring case, rather than the
        // filtered visible list.
        var user = AppData.Users.FirstOrDefault(u => u.UserLoginId.Equals(_selectedUserLoginId, StringComparison.OrdinalIgnoreCase));

        // Also reached when the loaded user is gone after a reload.
        if (user is null)
        {
            await UiKit.AlertAsync(this, "No user selected", "Tap Load on a user first.", "OK");
            return;
        }

        try
        {
            // The user's current IsApproved and IsActive values are sent back unchanged, so this
            // edits access without changing approval state.
            await VehicleLogApiClient.Shared.UpdateUserAccessAsync(
                user.UserId,
                _expiryDate.Date,
                _role.SelectedItem ?? "Operator",
                _company.SelectedItem,
                _branch.SelectedItem,
                _department.SelectedItem,
                BuildPermissionCsv(user),
                user.IsApproved,
                user.IsActive);

            await LoadUsersAsync();
            await VehicleLogApiClient.Shared.LogActivityAsync("User Approval", "Updated Access", "User", user.UserId, user.UserLoginId);
            await UiKit.AlertAsync(this, "Updated", $"{user.UserLoginId} access updated.", "OK");
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Update failed", ex.Message, "OK");
        }
    }

    private void OnLoadClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: AppUser user })
        {
            return;
        }

        // Remembers the login ID rather than the object, because a reload replaces the AppUser
        // instances.
        _selectedUserLoginId = user.UserLoginId;
        _userListFirstVisibleIndex = 0;
        // Maps the stored role to its canonical spelling, for example "manager" to "Manager"; a
        // role not in Roles is selected as stored.
        _role.Select(Roles.FirstOrDefault(role => role.Equals(user.Role, StringComparison.OrdinalIgnoreCase)) ?? user.Role);
        // When no company, branch or department matches the user's IDs, null is passed to Select.
        _company.Select(AppData.Companies.FirstOrDefault(company => company.CompanyId == user.CompanyId));
        _branch.Select(AppData.Branches.FirstOrDefault(branch => branch.BranchId == user.BranchId));
        _department.Select(AppData.Departments.FirstOrDefault(department => department.DepartmentId == user.DepartmentId));
        _expiryDate.Date = user.ExpiryDate ?? DateTime.Today.AddYears(1);
        // All 18 boxes are set, including the hidden sensitive ones; for non-admins those values
        // are not read back, since BuildPermissionCsv takes them from the stored string.
        SetPermissionChecks(user.PermissionCsv);
        UiKit.ScrollToTopAsync(_scrollView);
    }

    /// <summary>
    /// Run after each reload. Branches show as "BranchName - CompanyName", and departments add " -
    /// BranchName" only when a branch name is present.
    /// </summary>
    private void ConfigureSelectors()
    {
        _role.Configure(Roles, role => role);
        _company.Configure(AppData.Companies, company => company.CompanyName);
        _branch.Configure(AppData.Branches, branch => $"{branch.BranchName} - {branch.CompanyName}");
        _department.Configure(AppData.Departments, department =>
            string.IsNullOrWhiteSpace(department.BranchName)
                ? department.DepartmentName
                : $"{department.DepartmentName} - {department.BranchName}");
        // Keeps the current role when one is chosen, otherwise falls back to Roles[0].
        _role.Select(_role.SelectedItem ?? Roles[0]);
    }

    private void ApplyUserVisibility()
    {
        // Non-admins never see admin accounts, so they cannot load, approve, disapprove or delete
        // them from this list.
        var visibleUsers = AppSession.IsAdmin
            ? AppData.Users
            : AppData.Users.Where(user => !user.IsAdmin);
        AppData.Replace(_visibleUsers, visibleUsers);
    }
    private void ApplySensitivePermissionLock()
    {
        // The same nine sensitive flags that BuildPermissionCsv handles separately are locked for
        // non-admins.
        var canManage = AppSession.IsAdmin;
        SetSensitivePermissionVisibility(_tripFuelReport, canManage);
        SetSensitivePermissionVisibility(_userApproval, canManage);
        SetSensitivePermissionVisibility(_userLogReport, canManage);
        SetSensitivePermissionVisibility(_deleteOpenTrip, canManage);
        SetSensitivePermissionVisibility(_tripRunningTimer, canManage);
        SetSensitivePermissionVisibility(_editOpenTripEntries, canManage);
        SetSensitivePermissionVisibility(_editClosedTripEntries, canManage);
        SetSensitivePermissionVisibility(_deleteOpenTripEntries, canManage);
        SetSensitivePermissionVisibility(_deleteClosedTripEntries, canManage);
    }
	
    private static void SetSensitivePermissionVisibility(CheckBox checkBox, bool visible)
	{
		// A locked box is disabled, dimmed to 0.45 opacity and its whole PermissionRow hidden; the
		// row is its parent only because PermissionRow put it there.
		checkBox.IsEnabled = visible;
		checkBox.Opacity = visible ? 1 : 0.45;

		if (checkBox.Parent is VisualElement parent)
		{
			parent.IsVisible = visible;
		}
	}
    /// <summary>
    /// Writes tokens in a fixed order and never writes "ALL". A non-admin who checks only Org
    /// masters, Trip log and Vehicle wise log report for a user stored as "ALL" produces
    /// "OrgMasters,TripLog", then all nine sensitive tokens, then "Reports".
    /// </summary>
    private string BuildPermissionCsv(AppUser targetUser)
    {
        var permissions = new List<string>();
        if (_orgMasters.IsChecked) permissions.Add("OrgMasters");
        if (_vehicleMaster.IsChecked) permissions.Add("VehicleMaster");
        if (_driverMaster.IsChecked) permissions.Add("DriverMaster");
        if (_vehicleMapping.IsChecked) permissions.Add("VehicleMapping");
        if (_vehicleLog.IsChecked) permissions.Add("VehicleLog");
        if (_tripLog.IsChecked) permissions.Add("TripLog");
        if (_tripReport.IsChecked) permissions.Add("TripReport");
		// An admin's sensitive flags come straight from the checkboxes.
		if (AppSession.IsAdmin)
		{
			if (_tripFuelReport.IsChecked) permissions.Add("TripFuelReport");
			if (_userApproval.IsChecked) permissions.Add("UserApproval");
			if (_userLogReport.IsChecked) permissions.Add("UserLogReport");
			if (_deleteOpenTrip.IsChecked) permissions.Add("DeleteOpenTrip");
			if (_tripRunningTimer.IsChecked) permissions.Add("TripRunningTimer");
			if (_editOpenTripEntries.IsChecked) permissions.Add("EditOpenTripEntries");
			if (_editClosedTripEntries.IsChecked) permissions.Add("EditClosedTripEntries");
			if (_deleteOpenTripEntries.IsChecked) permissions.Add("DeleteOpenTripEntries");
			if (_deleteClosedTripEntries.IsChecked) permissions.Add("DeleteClosedTripEntries");
		}
		else
		{
			// For a non-admin, each sensitive flag is copied from the target user's stored string,
			// whatever the hidden boxes show, so the user keeps exactly the sensitive rights they
			// already had.
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "TripFuelReport");
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "UserApproval");
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "UserLogReport");
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "DeleteOpenTrip");
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "TripRunningTimer");
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "EditOpenTripEntries");
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "EditClosedTripEntries");
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "DeleteOpenTripEntries");
			PreserveSensitivePermission(permissions, targetUser?.PermissionCsv, "DeleteClosedTripEntries");
		}
        // These two are added after the sensitive block for either kind of caller.
        if (_userVehicleMap.IsChecked) permissions.Add("UserVehicleMap");
        if (_reports.IsChecked) permissions.Add("Reports");
        // Returns an empty string when nothing is checked or kept.
        return string.Join(",", permissions);
    }
	
    private static void PreserveSensitivePermission(
        List<string> permissions,
        string? permissionCsv,
        string permission)
    {
        // A null string counts as empty. Entries are trimmed and compared ignoring case, and a
        // stored "ALL" counts as holding every sensitive permission, so " all " keeps it.
        if ((permissionCsv ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(value => value.Equals(permission, StringComparison.OrdinalIgnoreCase)
                || value.Equals("ALL", StringComparison.OrdinalIgnoreCase)))
        {
            permissions.Add(permission);
        }
    }

    private void SetPermissionChecks(string permissionCsv)
    {
        // Trimmed, case-insensitive token set, so " triplog, Reports" checks Trip log and Vehicle
        // wise log report, and "ALL" checks every box.
        var permissions = permissionCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _orgMasters.IsChecked = permissions.Contains("OrgMasters") || permissions.Contains("ALL");
        _userApproval.IsChecked = permissions.Contains("UserApproval") || permissions.Contains("ALL");
        _vehicleMaster.IsChecked = permissions.Contains("VehicleMaster") || permissions.Contains("ALL");
        _driverMaster.IsChecked = permissions.Contains("DriverMaster") || permissions.Contains("ALL");
        _vehicleMapping.IsChecked = permissions.Contains("VehicleMapping") || permissions.Contains("ALL");
        _vehicleLog.IsChecked = permissions.Contains("VehicleLog") || permissions.Contains("ALL");
        _tripLog.IsChecked = permissions.Contains("TripLog") || permissions.Contains("ALL");
        _tripReport.IsChecked = permissions.Contains("TripReport") || permissions.Contains("ALL");
        _tripFuelReport.IsChecked = permissions.Contains("TripFuelReport") || permissions.Contains("ALL");
        _tripRunningTimer.IsChecked = permissions.Contains("TripRunningTimer") || permissions.Contains("ALL");
        _userLogReport.IsChecked = permissions.Contains("UserLogReport") || permissions.Contains("ALL");
        _deleteOpenTrip.IsChecked = permissions.Contains("DeleteOpenTrip") || permissions.Contains("ALL");
        _editOpenTripEntries.IsChecked = permissions.Contains("EditOpenTripEntries") || permissions.Contains("ALL");
        _editClosedTripEntries.IsChecked = permissions.Contains("EditClosedTripEntries") || permissions.Contains("ALL");
        _deleteOpenTripEntries.IsChecked = permissions.Contains("DeleteOpenTripEntries") || permissions.Contains("ALL");
        _deleteClosedTripEntries.IsChecked = permissions.Contains("DeleteClosedTripEntries") || permissions.Contains("ALL");
        _userVehicleMap.IsChecked = permissions.Contains("UserVehicleMap") || permissions.Contains("ALL");
        _reports.IsChecked = permissions.Contains("Reports") || permissions.Contains("ALL");
    }

    /// <summary>
    /// Disapproval sends only the user ID and ignores the form settings.
    /// </summary>
    private async void OnDisapproveClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: AppUser user })
        {
            return;
        }

        try
        {
            await VehicleLogApiClient.Shared.DisapproveUserAsync(user.UserId);
            await LoadUsersAsync();
            await VehicleLogApiClient.Shared.LogActivityAsync("User Approval", "Disapproved", "User", user.UserId, user.UserLoginId);
            await UiKit.AlertAsync(this, "Disapproved", $"{user.UserLoginId} cannot login.", "OK");
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Disapprove failed", ex.Message, "OK");
        }
    }

    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if (sender is not Button { BindingContext: AppUser user })
        {
            return;
        }

        // Nothing is sent unless the user confirms; the delete path shows no success alert.
        if (!await UiKit.ConfirmAsync(this, "Delete user", $"Delete {user.UserLoginId}?", "Delete", "Cancel"))
        {
            return;
        }

        try
        {
            // The user is deleted before the list reloads, so the deleted card disappears once the
            // reload succeeds.
            await VehicleLogApiClient.Shared.DeleteUserAsync(user.UserId);
            await LoadUsersAsync();
            await VehicleLogApiClient.Shared.LogActivityAsync("User Approval", "Delete", "User", user.UserId, user.UserLoginId);
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Delete failed", ex.Message, "OK");
        }
    }
}
