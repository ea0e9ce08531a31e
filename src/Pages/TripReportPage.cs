/*
 * Shows a filterable trip report in which trips are fetched from the API into the shared
 * AppData.Trips collection and narrowed on the device by minimum running days, with each trip's
 * entries shown in the shared AppData.TripLogs collection. Filter controls feed LoadTripsAsync,
 * which every reload path calls: appearing, Show Trips, deletions and exports. Per-trip actions
 * open the history popup, export one trip, or delete it, and each log row can be edited or deleted
 * when permission helpers allow it. Exports fetch each trip's logs into the same shared log
 * collection and then reload the logs of _selectedTrip so the log list shows that trip again.
 * Logging out clears every filter and both shared collections.
 */
using System.Collections;
using System.Text;
using Color = Microsoft.Maui.Graphics.Color;
using Grid = Microsoft.Maui.Controls.Grid;
using Shape = Microsoft.Maui.Controls.Shapes.Shape;

namespace VEHICLELOGAPP;

public sealed class TripReportPage : ContentPage, ISilentRefreshPage
{
    /// <summary>
    /// Holds the three status names; the action sheet in SelectStatusAsync lists its own literals.
    /// </summary>
    private static readonly string[] TripStatuses = ["Open", "Closed", "All"];
    /// <summary>
    /// Displays the chosen status inside the tapped selector. It is always set together with
    /// _selectedStatus, which is the value actually sent to the API.
    /// </summary>
    private readonly Label _statusText = new()
    {
        Text = "All",
        FontSize = 14,
        TextColor = Color.FromArgb("#172033"),
        VerticalTextAlignment = TextAlignment.Center
    };
    private string _selectedStatus = "All";
    private readonly SearchableSelector<Vehicle> _vehicleFilter = new("Filter vehicle", true);
    private readonly SearchableSelector<AppUser> _userFilter = new("Filter user", true);
    private readonly Entry _biltyFilter = UiKit.Entry("Filter Bilty No.");
    private readonly Entry _transporterFilter = UiKit.Entry("Filter transporter");
    private readonly Entry _runningDaysFilter = UiKit.Entry("Running days >=");
    /// <summary>
    /// Defaults to 30 days before today. The date is only sent when _useDateRange is checked.
    /// </summary>
    private readonly DatePicker _fromDate = new()
    {
        Date = DateTime.Today.AddDays(-30),
        HeightRequest = 48
    };
    private readonly DatePicker _toDate = new()
    {
        Date = DateTime.Today,
        HeightRequest = 48
    };
    /// <summary>
    /// When unchecked, LoadTripsAsync passes null for both dates, so the pickers are ignored.
    /// </summary>
    private readonly CheckBox _useDateRange = new();
    private readonly ScrollView _scrollView;
    /// <summary>
    /// Wrapper views returned by ResettableFilter. RefreshSilentlyAsync hides or shows the whole
    /// wrapper, not just the inner control, so the reset button disappears along with the field.
    /// </summary>
    private View? _userFilterHost;
    private View? _runningDaysFilterHost;
    /// <summary>
    /// The trip whose history was last opened. The log list buttons check permissions against it,
    /// and exports reload its logs after borrowing AppData.TripLogs.
    /// </summary>
    private Trip? _selectedTrip;

    public TripReportPage()
    {
        Title = "Trip Report";
        // Clears page state and shared collections whenever the session is cleared, so the next
        // user starts with default filters and no data.
        AppSession.Clearing += ResetStateForLogout;
        // Three digits with integer-only input limits the running-days filter to 0–999.
        // ApplyRunningDaysFilter then ignores values of zero or less.
        _runningDaysFilter.MaxLength = 3;
        NumericInput.Attach(_runningDaysFilter, allowDecimal: false);
        UiKit.EnforceUppercase(_biltyFilter, _transporterFilter);

        var showButton = UiKit.PrimaryButton("Show Trips");
        showButton.Clicked += async (_, _) => await LoadTripsWithAlertAsync();

        var exportExcelButton = new Button
        {
            Text = UiKit.IconText("Export Excel"),
            CornerRadius = 18,
            BackgroundColor = Color.FromArgb("#16A34A"),
            TextColor = Colors.White
        };
        exportExcelButton.Clicked += async (_, _) => await ExportFilteredExcelAsync();

        var exportPdfButton = new Button
        {
            Text = UiKit.IconText("Export PDF"),
            CornerRadius = 18,
            BackgroundColor = Color.FromArgb("#DC2626"),
            TextColor = Colors.White
        };
        exportPdfButton.Clicked += async (_, _) => await ExportFilteredPdfAsync();

        var root = UiKit.PageRoot();
        var stack = UiKit.PageStack("Trip Report", "Search open, closed or all trips and drill into complete activity history.");
        _scrollView = new ScrollView { Content = stack };
        root.Children.Add(_scrollView);

        // Each reset action clears only its own field. Selectors are cleared silently, and none of
        // the resets reloads trips.
        var biltyFilter = ResettableFilter(_biltyFilter, () => _biltyFilter.Text = "");
        var vehicleFilter = ResettableFilter(_vehicleFilter, () => _vehicleFilter.ClearSelectionSilently());
        _userFilterHost = ResettableFilter(_userFilter, () => _userFilter.ClearSelectionSilently());
        var transporterFilter = ResettableFilter(_transporterFilter, () => _transporterFilter.Text = "");
        _runningDaysFilterHost = ResettableFilter(_runningDaysFilter, () => _runningDaysFilter.Text = "");
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UiKit.SectionTitle("Trip Report Filters"),
                UiKit.ResponsiveRow(TripStatusSelector(), biltyFilter),
                UseDateRangeRow(),
                UiKit.ResponsiveRow(
                    UiKit.FieldWithLabel("From Date", UiKit.DateField(this, _fromDate, "From Date")),
                    UiKit.FieldWithLabel("To Date", UiKit.DateField(this, _toDate, "To Date"))),
                UiKit.ResponsiveRow(vehicleFilter, _userFilterHost),
                UiKit.ResponsiveRow(transporterFilter, _runningDaysFilterHost),
                showButton,
                ExportButtonGrid(exportExcelButton, exportPdfButton)
            }
        }));
        // Both lists bind directly to the shared AppData collections. They update whenever those
        // collections are replaced, with no rebinding here.
        stack.Children.Add(UiKit.Card(BuildTripList()));
        stack.Children.Add(UiKit.Card(BuildTripLogList()));
        Content = root;
    }

    /// <summary>
    /// Restores every filter to its constructor default and empties Trips and TripLogs through
    /// AppData.Replace, so the bound lists clear at once.
    /// </summary>
    private void ResetStateForLogout()
    {
        _selectedStatus = "All";
        _statusText.Text = "All";
        _biltyFilter.Text = "";
        _transporterFilter.Text = "";
        _runningDaysFilter.Text = "";
        _vehicleFilter.ClearSelectionSilently();
        _userFilter.ClearSelectionSilently();
        _fromDate.Date = DateTime.Today.AddDays(-30);
        _toDate.Date = DateTime.Today;
        _useDateRange.IsChecked = false;
        _selectedTrip = null;
        AppData.Replace(AppData.Trips, []);
        AppData.Replace(AppData.TripLogs, []);
    }

    /// <summary>
    /// Checks page access first and stops without loading anything if it is denied. API failures
    /// during the refresh are shown as an alert, because an async void method cannot pass them to a
    /// caller.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!await MainPage.EnsureDashboardPageAccessAsync(this, "TripReport")) return;
        try
        {
            await RefreshSilentlyAsync();
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message);
        }
    }

    /// <summary>
    /// Reloads the lookup data and trips inside PreserveScrollAsync so the user keeps their scroll
    /// position. Users are fetched only when user filtering is allowed. A non-admin who still has
    /// an admin user selected has that selection cleared before the selector is given
    /// TripRuntime.VisibleFilterUsers(). The running-days filter is hidden and emptied when
    /// TripRuntime.CanView is false. LoadTripsAsync runs last, so it sees the corrected selections.
    /// </summary>
    public async Task RefreshSilentlyAsync()
    {
        await UiKit.PreserveScrollAsync(_scrollView, async () =>
        {
            await VehicleLogApiClient.Shared.RefreshVehiclesAsync();
            if (TripRuntime.CanFilterByUser) await VehicleLogApiClient.Shared.RefreshUsersAsync();
            _vehicleFilter.Configure(AppData.Vehicles, v => $"{v.Number} - {v.Type}");
            var canFilterUsers = TripRuntime.CanFilterByUser;
            _userFilter.IsVisible = canFilterUsers;
            if (_userFilterHost is not null) _userFilterHost.IsVisible = canFilterUsers;
            if (!canFilterUsers) _userFilter.ClearSelectionSilently();
            else if (!AppSession.IsAdmin && _userFilter.SelectedItem?.IsAdmin == true) _userFilter.ClearSelectionSilently();
            var canSeeRunningDays = TripRuntime.CanView;
            _runningDaysFilter.IsVisible = canSeeRunningDays;
            if (_runningDaysFilterHost is not null) _runningDaysFilterHost.IsVisible = canSeeRunningDays;
            if (!canSeeRunningDays) _runningDaysFilter.Text = "";
            _userFilter.Configure(TripRuntime.VisibleFilterUsers(), u => $"{u.UserLoginId} - {u.FullName}");
            await LoadTripsAsync();
        });
    }

    /// <summary>
    /// Builds a bordered, tappable box showing the current status with a "v" marker. Tapping it
    /// opens SelectStatusAsync.
    /// </summary>
    private View TripStatusSelector()
    {
        var content = new Grid
        {
            Padding = new Thickness(12, 0),
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            }
        };
        content.Add(_statusText, 0, 0);
        content.Add(new Label { Text = "v", FontSize = 14, TextColor = Color.FromArgb("#64748B"), VerticalTextAlignment = TextAlignment.Center }, 1, 0);
        var border = new Border
        {
            HeightRequest = 48,
            MinimumHeightRequest = 48,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(0),
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeShape = new RoundRectangle { CornerRadius = 4 },
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Content = content
        };
        border.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await SelectStatusAsync()) });
        return border;
    }

    /// <summary>
    /// A dismissed sheet (null or blank) or "Cancel" leaves the status unchanged. A valid choice
    /// only updates state; trips reload on the next Show Trips or refresh.
    /// </summary>
    private async Task SelectStatusAsync()
    {
        var answer = await DisplayActionSheetAsync("Trip status", "Cancel", null, "All", "Open", "Closed");
        if (string.IsNullOrWhiteSpace(answer) || answer == "Cancel") return;
        _selectedStatus = answer;
        _statusText.Text = answer;
    }
    private static View ResettableFilter(View field, Action reset) => UiKit.ResettableFilter(field, reset);

    /// <summary>
    /// MeasureFirstItem sizes every card like the first one. Each card shows the summary, the
    /// totals, and a running-time line whose visibility a converter decides.
    /// </summary>
    private CollectionView BuildTripList()
    {
        var collectionView = new CollectionView
        {
            ItemsSource = AppData.Trips,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem
        };
        collectionView.ItemTemplate = new DataTemplate(() =>
        {
            var summary = new Label { FontFamily = "OpenSansSemibold", FontSize = 15, TextColor = Color.FromArgb("#172033") };
            summary.SetBinding(Label.TextProperty, "Summary");
            var totals = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
            // Binding to "." hands the whole Trip to the converter, which builds the text from
            // several properties.
            totals.SetBinding(Label.TextProperty, new Binding(".", converter: new TripTotalsConverter()));
            var running = new Label
            {
                FontSize = 12,
                TextColor = Color.FromArgb("#0F766E"),
                FontFamily = "OpenSansSemibold"
            };
            running.SetBinding(Label.TextProperty, new Binding(".", converter: new TripRunningDurationConverter()));
            running.SetBinding(VisualElement.IsVisibleProperty, new Binding(".", converter: new TripRunningVisibleConverter()));
            var history = new Button { Text = UiKit.IconText("View History"), CornerRadius = 14, BackgroundColor = Color.FromArgb("#0F766E"), TextColor = Colors.White, HeightRequest = 38 };
            history.Clicked += async (sender, _) =>
            {
                if ((sender as Button)?.BindingContext is Trip trip) await OpenTripHistoryAsync(trip);
            };
            var excel = TripReportActionButton("Excel", "#16A34A");
            excel.Clicked += async (sender, _) =>
            {
                if ((sender as Button)?.BindingContext is Trip trip) await ExportSingleTripExcelAsync(trip);
            };
            var pdf = TripReportActionButton("PDF", "#DC2626");
            pdf.Clicked += async (sender, _) =>
            {
                if ((sender as Button)?.BindingContext is Trip trip) await ExportSingleTripPdfAsync(trip);
            };
            var deleteTrip = TripReportActionButton("Delete Trip", "#B91C1C");
            // Visibility is recomputed every time the card is bound to another trip. A reused
            // template therefore never keeps the previous trip's delete state.
            deleteTrip.BindingContextChanged += (_, _) =>
            {
                if (deleteTrip.BindingContext is Trip trip)
                    deleteTrip.IsVisible = CanDeleteTrip(trip);
            };
            deleteTrip.Clicked += OnDeleteTripClicked;
            var card = new Border
            {
                Padding = 12,
                Margin = new Thickness(0, 0, 0, 8),
                Stroke = Color.FromArgb("#E2E8F0"),
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Content = new VerticalStackLayout
                {
                    Spacing = 6,
                    Children =
                    {
                        summary,
                        totals,
                        running,
                        TripActionRow(history, excel, pdf, deleteTrip)
                    }
                }
            };
            // Pushes the card's trip into each button, so the click handlers can read the Trip
            // from the sender's BindingContext.
            card.BindingContextChanged += (_, _) =>
            {
                history.BindingContext = card.BindingContext;
                excel.BindingContext = card.BindingContext;
                pdf.BindingContext = card.BindingContext;
                deleteTrip.BindingContext = card.BindingContext;
            };
            return card;
        });
        return collectionView;
    }

    /// <summary>
    /// Records the trip for the log list's permission checks and empties the shared log collection
    /// before the popup opens, so old entries are not shown under the new trip.
    /// </summary>
    private async Task OpenTripHistoryAsync(Trip trip)
    {
        try
        {
            _selectedTrip = trip;
            AppData.Replace(AppData.TripLogs, []);
            await Navigation.PushModalAsync(new TripHistoryPopupPage(trip));
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Trip history", ex.Message);
        }
    }

    /// <summary>
    /// Checks permission before asking for confirmation. After the delete succeeds, it records the
    /// activity using the bilty and vehicle number, then reloads trips with the current filters so
    /// the deleted trip disappears. Any API error is shown as an alert.
    /// </summary>
    private async void OnDeleteTripClicked(object? sender, EventArgs e)
    {
        var trip = (sender as Button)?.BindingContext as Trip;
        if (trip is null || !CanDeleteTrip(trip))
        {
            await UiKit.AlertAsync(this, "Not allowed", "Administrator can delete any trip. Other users need permission and open trip status.");
            return;
        }
        if (!await UiKit.ConfirmAsync(this, "Delete trip", "Delete this trip and all its entries permanently?", "Delete", "Cancel")) return;
        try
        {
            await VehicleLogApiClient.Shared.DeleteTripAsync(trip);
            await VehicleLogApiClient.Shared.LogActivityAsync("Trip Report", "Delete Trip", "Trip", trip.TripId, $"{trip.BiltyNo} / {trip.Vehicle?.Number}");
            await LoadTripsAsync();
            await UiKit.AlertAsync(this, "Deleted", "Trip deleted successfully.");
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message); }
    }

    /// <summary>
    /// Lists the entries in AppData.TripLogs. Edit and delete buttons are enabled per entry against
    /// _selectedTrip.
    /// </summary>
    private CollectionView BuildTripLogList()
    {
        var collectionView = new CollectionView
        {
            ItemsSource = AppData.TripLogs,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem
        };
        collectionView.ItemTemplate = new DataTemplate(() =>
        {
            var summary = new Label { FontFamily = "OpenSansSemibold", FontSize = 14, TextColor = Color.FromArgb("#172033") };
            summary.SetBinding(Label.TextProperty, "Summary");
            var details = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
            details.SetBinding(Label.TextProperty, new Binding(".", converter: new TripLogDetailConverter()));
            var edit = new Button { Text = UiKit.IconText("Edit"), CornerRadius = 14, BackgroundColor = Color.FromArgb("#1A8FE3"), TextColor = Colors.White, HeightRequest = 38 };
            // When no trip is selected at bind time, IsEnabled keeps its previous value. The click
            // handler checks again before acting.
            edit.BindingContextChanged += (_, _) =>
            {
                if (_selectedTrip is not null && edit.BindingContext is TripLog log)
                    edit.IsEnabled = CanModify(_selectedTrip, log);
            };
            edit.Clicked += async (sender, _) =>
            {
                if (_selectedTrip is null || (sender as Button)?.BindingContext is not TripLog log || !CanModify(_selectedTrip, log)) return;
                // Opens the entry popup in edit mode for this log within the selected trip.
                await Navigation.PushModalAsync(new TripEntryPopupPage(_selectedTrip, TripEntryMode.Edit, log));
            };
            var delete = new Button { Text = UiKit.IconText("Delete"), CornerRadius = 14, BackgroundColor = Color.FromArgb("#DC2626"), TextColor = Colors.White, HeightRequest = 38 };
            delete.BindingContextChanged += (_, _) =>
            {
                if (_selectedTrip is not null && delete.BindingContext is TripLog log)
                    delete.IsEnabled = CanDeleteEntry(_selectedTrip, log);
            };
            delete.Clicked += OnDeleteLogClicked;
            return new Border
            {
                Padding = 12,
                Margin = new Thickness(0, 0, 0, 8),
                Stroke = Color.FromArgb("#E2E8F0"),
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Content = new VerticalStackLayout
                {
                    Spacing = 6,
                    Children =
                    {
                        summary,
                        details,
                        new HorizontalStackLayout { Spacing = 8, Children = { edit, delete } }
                    }
                }
            };
        });
        return collectionView;
    }

    /// <summary>
    /// After deleting the entry, it records the activity, reloads the selected trip's logs so the
    /// entry list updates, and then reloads trips so their totals reflect the change.
    /// </summary>
    private async void OnDeleteLogClicked(object? sender, EventArgs e)
    {
        if (_selectedTrip is null || (sender as Button)?.BindingContext is not TripLog log || !CanDeleteEntry(_selectedTrip, log))
        {
            await UiKit.AlertAsync(this, "Not allowed", "This entry cannot be deleted.");
            return;
        }
        if (!await UiKit.ConfirmAsync(this, "Delete entry", "Delete this trip entry permanently?", "Delete", "Cancel")) return;
        try
        {
            await VehicleLogApiClient.Shared.DeleteTripEntryAsync(_selectedTrip, log, "Deleted from report");
            await VehicleLogApiClient.Shared.LogActivityAsync("Trip Report", "Delete Entry", "Trip Log", log.LogId, $"{_selectedTrip.BiltyNo} / {_selectedTrip.Vehicle?.Number}");
            await VehicleLogApiClient.Shared.RefreshTripLogsAsync(_selectedTrip);
            await LoadTripsAsync();
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message);
        }
    }

    private async Task LoadTripsWithAlertAsync()
    {
        try { await LoadTripsAsync(); }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message); }
    }

    /// <summary>
    /// Sends the status, the optional date range, the vehicle, transporter and bilty filters, and
    /// the user filter (only when user filtering is allowed) to the API. The running-days filter
    /// has no API parameter, so it is applied afterwards on the device.
    /// </summary>
    private async Task LoadTripsAsync()
    {
        await VehicleLogApiClient.Shared.RefreshTripsAsync(
            _selectedStatus,
            _useDateRange.IsChecked ? _fromDate.Date : null,
            _useDateRange.IsChecked ? _toDate.Date : null,
            _vehicleFilter.SelectedItem,
            _transporterFilter.Text,
            _biltyFilter.Text,
            TripRuntime.CanFilterByUser ? _userFilter.SelectedItem : null);
        ApplyRunningDaysFilter();
    }

    /// <summary>
    /// Runs only when TripRuntime.CanView is true and the text parses to a positive integer. For
    /// example, "5" keeps trips with at least 5 elapsed running days, while blank, "abc" or "0"
    /// leaves the list unchanged. The kept trips replace the contents of AppData.Trips.
    /// </summary>
    private void ApplyRunningDaysFilter()
    {
        if (!TripRuntime.CanView || !int.TryParse(_runningDaysFilter.Text?.Trim(), out var minimumDays) || minimumDays <= 0) return;
        var filtered = AppData.Trips.Where(trip => TripRuntime.ElapsedRunningDays(trip) >= minimumDays).ToList();
        AppData.Replace(AppData.Trips, filtered);
    }

    /// <summary>
    /// Writes a CSV file (offered as the Excel export) with a "Group" row before each
    /// status/vehicle group. Each trip's logs are fetched into the shared collection and written as
    /// that trip's detail block, followed by a blank line. A grand-total row comes last. The
    /// timestamp in the file name is to the second.
    /// </summary>
    private async Task ExportFilteredExcelAsync()
    {
        try
        {
            var selection = await GetTripsForExportAsync();
            if (selection is null) return;
            var trips = selection.Trips;
            var path = Path.Combine(FileSystem.AppDataDirectory, $"TripReport_{DateTime.Now:yyyyMMddHHmmss}.csv");
            var csv = new StringBuilder();
            foreach (var group in GroupTripsForExport(selection))
            {
                csv.AppendLine($"Group,{Csv(group.Key)}");
                foreach (var trip in group)
                {
                    // Overwrites AppData.TripLogs with this trip's logs, so the log list briefly
                    // shows exported trips until the restore below.
                    await VehicleLogApiClient.Shared.RefreshTripLogsAsync(trip);
                    csv.Append(BuildTripDetailCsv(trip, SortTripLogsForExport(AppData.TripLogs, selection.Descending)));
                    csv.AppendLine();
                }
            }
            csv.AppendLine(BuildTripReportCsvTotalRow(trips));
            // Reloads the logs of the trip whose history was opened, so the on-screen log list
            // matches it again after the loop.
            if (_selectedTrip is not null) await VehicleLogApiClient.Shared.RefreshTripLogsAsync(_selectedTrip);
            await File.WriteAllTextAsync(path, csv.ToString());
            // The file is written to app data storage and then handed to the platform launcher to
            // open.
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open Excel Export", new ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Export failed", ex.Message);
        }
    }

    /// <summary>
    /// Asks for the entry order first, and does nothing on cancel. The file name uses the bilty
    /// number with invalid characters replaced, plus the trip id, so each trip overwrites its own
    /// earlier export.
    /// </summary>
    private async Task ExportSingleTripExcelAsync(Trip trip)
    {
        try
        {
            var descending = await AskTripExportDescendingAsync();
            if (descending is null) return;
            await VehicleLogApiClient.Shared.RefreshTripLogsAsync(trip);
            var path = Path.Combine(FileSystem.AppDataDirectory, $"Trip_{SafeFileName(trip.BiltyNo)}_{trip.TripId}.csv");
            var csv = BuildTripDetailCsv(trip, SortTripLogsForExport(AppData.TripLogs, descending.Value));
            if (_selectedTrip is not null) await VehicleLogApiClient.Shared.RefreshTripLogsAsync(_selectedTrip);
            await File.WriteAllTextAsync(path, csv);
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open Excel Export", new ReadOnlyFile(path)));
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "Export failed", ex.Message); }
    }

    /// <summary>
    /// Same flow as the single-trip CSV export, but the detail is built as text lines and rendered
    /// to PDF bytes by TripExportPdf.Build.
    /// </summary>
    private async Task ExportSingleTripPdfAsync(Trip trip)
    {
        try
        {
            var descending = await AskTripExportDescendingAsync();
            if (descending is null) return;
            await VehicleLogApiClient.Shared.RefreshTripLogsAsync(trip);
            var path = Path.Combine(FileSystem.AppDataDirectory, $"Trip_{SafeFileName(trip.BiltyNo)}_{trip.TripId}.pdf");
            var lines = BuildTripDetailLines(trip, SortTripLogsForExport(AppData.TripLogs, descending.Value));
            if (_selectedTrip is not null) await VehicleLogApiClient.Shared.RefreshTripLogsAsync(_selectedTrip);
            await File.WriteAllBytesAsync(path, TripExportPdf.Build(lines, true, true));
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open PDF Export", new ReadOnlyFile(path)));
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "Export failed", ex.Message); }
    }

    /// <summary>
    /// The PDF starts with a heading showing the status, bilty, transporter and user filters ("All"
    /// when no user is selected). It then lists each group key followed by its trips' detail
    /// blocks, and ends with the grand-total lines.
    /// </summary>
    private async Task ExportFilteredPdfAsync()
    {
        try
        {
            var selection = await GetTripsForExportAsync();
            if (selection is null) return;
            var trips = selection.Trips;
            var path = Path.Combine(FileSystem.AppDataDirectory, $"TripReport_{DateTime.Now:yyyyMMddHHmmss}.pdf");
            var lines = new List<string>
            {
                $"Trip Report: {_selectedStatus}",
                $"Bilty: {_biltyFilter.Text}   Transporter: {_transporterFilter.Text}   User: {_userFilter.SelectedItem?.FullName ?? "All"}",
                ""
            };
            foreach (var group in GroupTripsForExport(selection))
            {
                lines.Add(group.Key);
                foreach (var trip in group)
                {
                    await VehicleLogApiClient.Shared.RefreshTripLogsAsync(trip);
                    lines.AddRange(BuildTripDetailLines(trip, SortTripLogsForExport(AppData.TripLogs, selection.Descending)));
                    lines.Add("");
                }
            }
            lines.AddRange(BuildTripReportTotalLines(trips));
            if (_selectedTrip is not null) await VehicleLogApiClient.Shared.RefreshTripLogsAsync(_selectedTrip);
            await File.WriteAllBytesAsync(path, TripExportPdf.Build(lines, true, true));
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open PDF Export", new ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Export failed", ex.Message);
        }
    }

    /// <summary>
    /// Reloads trips with the current filters first, so the export matches the visible controls
    /// even if Show Trips was not pressed. It returns null when there are no trips (after an alert)
    /// or when the order prompt is cancelled. Otherwise it returns a sorted copy of the trips, so
    /// later changes to AppData.Trips cannot alter the export.
    /// </summary>
    private async Task<TripExportSelection?> GetTripsForExportAsync()
    {
        await LoadTripsAsync();
        if (AppData.Trips.Count == 0)
        {
            await UiKit.AlertAsync(this, "No data", "No trip data available to export.");
            return null;
        }
        var descending = await AskTripExportDescendingAsync();
        if (descending is null) return null;
        return new TripExportSelection([.. SortTripsForExport(AppData.Trips, descending.Value)], descending.Value);
    }

    /// <summary>
    /// Returns null for dismissal or Cancel, true for the DESC choice, and false for ASC. Callers
    /// treat null as "stop".
    /// </summary>
    private async Task<bool?> AskTripExportDescendingAsync()
    {
        var answer = await DisplayActionSheet("Export data order", "Cancel", null, "ASC - Oldest trip first", "DESC - Newest trip first");
        if (answer is null || answer.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return null;
        return answer.StartsWith("DESC", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Sorts by start time, with TripId as a tiebreaker so trips with equal start times keep a
    /// fixed order.
    /// </summary>
    private static IEnumerable<Trip> SortTripsForExport(IEnumerable<Trip> trips, bool descending) =>
        descending
            ? trips.OrderByDescending(trip => trip.StartDateTime).ThenByDescending(trip => trip.TripId)
            : trips.OrderBy(trip => trip.StartDateTime).ThenBy(trip => trip.TripId);

    /// <summary>
    /// Sorts by entry time with LogId as the tiebreaker, matching the direction chosen for trips.
    /// </summary>
    private static IEnumerable<TripLog> SortTripLogsForExport(IEnumerable<TripLog> logs, bool descending) =>
        descending
            ? logs.OrderByDescending(log => log.EntryDateTime).ThenByDescending(log => log.LogId)
            : logs.OrderBy(log => log.EntryDateTime).ThenBy(log => log.LogId);

    /// <summary>
    /// Groups by status and vehicle number, e.g. "Open - MH12AB1234". GroupBy keeps each group's
    /// trips in their already-sorted order. Groups are ordered by their latest start when
    /// descending and their earliest start when ascending, so the group with the newest or oldest
    /// trip comes first.
    /// </summary>
    private static IEnumerable<IGrouping<string, Trip>> GroupTripsForExport(TripExportSelection selection)
    {
        var trips = selection.Trips;
        var descending = selection.Descending;
        var groups = trips.GroupBy(trip => $"{trip.Status} - {trip.Vehicle?.Number}");
        return descending
            ? groups.OrderByDescending(group => group.Max(trip => trip.StartDateTime))
            : groups.OrderBy(group => group.Min(trip => trip.StartDateTime));
    }

    /// <summary>
    /// An entry can be edited if it is neither deleted nor a "Delete" action (case-sensitive
    /// match), and the user either owns a trip that is not Closed (admins count as owners) or holds
    /// the edit permission that matches the trip's status.
    /// </summary>
    private static bool CanModify(Trip trip, TripLog log) => !log.IsDeleted && log.ActionType != "Delete" && (CanModifyOwnOpenTrip(trip) || HasTripEntryPermission(trip, "EditOpenTripEntries", "EditClosedTripEntries"));

    /// <summary>
    /// Same as CanModify, but uses the delete permissions and also rejects entries whose action is
    /// "Open", in any letter case.
    /// </summary>
    private static bool CanDeleteEntry(Trip trip, TripLog log) => !log.IsDeleted && log.ActionType != "Delete" && !log.ActionType.Equals("Open", StringComparison.OrdinalIgnoreCase) && (CanModifyOwnOpenTrip(trip) || HasTripEntryPermission(trip, "DeleteOpenTripEntries", "DeleteClosedTripEntries"));

    /// <summary>
    /// Admins can always delete. Anyone else must be the creator, the trip must be "Open" (any
    /// letter case), and they need the DeleteOpenTrip permission.
    /// </summary>
    private static bool CanDeleteTrip(Trip trip) =>
        AppSession.IsAdmin || (IsTripOwnerOrAdmin(trip) && trip.Status.Equals("Open", StringComparison.OrdinalIgnoreCase) && AppSession.Can("DeleteOpenTrip"));

    /// <summary>
    /// Returns false when no user is signed in, unless the session is admin.
    /// </summary>
    private static bool IsTripOwnerOrAdmin(Trip trip) => AppSession.IsAdmin || (AppSession.CurrentUser is not null && trip.CreatedByUserId == AppSession.CurrentUser.UserId);

    /// <summary>
    /// Any status other than "Closed" counts here, not only "Open".
    /// </summary>
    private static bool CanModifyOwnOpenTrip(Trip trip) => IsTripOwnerOrAdmin(trip) && !trip.Status.Equals("Closed", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the closed-trip permission when the status is "Closed" and the open-trip permission
    /// for every other status. Admins pass without a check.
    /// </summary>
    private static bool HasTripEntryPermission(Trip trip, string openPermission, string closedPermission) => AppSession.IsAdmin || AppSession.Can(trip.Status.Equals("Closed", StringComparison.OrdinalIgnoreCase) ? closedPermission : openPermission);

    /// <summary>
    /// Quotes a CSV field and doubles embedded quotes, e.g. He said "hi" becomes "He said ""hi""".
    /// Numeric columns are written unquoted by the callers.
    /// </summary>
    private static string Csv(string value) => $"\"{value.Replace("\"", "\"\"")}\"";
    /// <summary>
    /// Splits on characters that are invalid in file names, drops empty pieces, and joins the rest
    /// with underscores. For example, "AB/12" becomes "AB_12" and "A//B" becomes "A_B".
    /// </summary>
    private static string SafeFileName(string value) => string.Join("_", value.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));

    private HorizontalStackLayout UseDateRangeRow() => new()
    {
        Spacing = 8,
        VerticalOptions = LayoutOptions.Center,
        Children =
        {
            _useDateRange,
            new Label { Text = "Use date range", FontSize = 13, TextColor = Color.FromArgb("#475569"), VerticalTextAlignment = TextAlignment.Center }
        }
    };

    private static Button TripReportActionButton(string text, string color) => new()
    {
        Text = UiKit.IconText(text),
        CornerRadius = 14,
        BackgroundColor = Color.FromArgb(color),
        TextColor = Colors.White,
        HeightRequest = 38,
        FontSize = 13
    };

    private static FlexLayout TripActionRow(Button history, Button excel, Button pdf, Button deleteTrip) =>
        UiKit.CompactButtonRow(history, excel, pdf, deleteTrip);

    /// <summary>
    /// Produces a summary header and row, a blank line, then an entries header with one row per log
    /// in the given order. Text fields pass through Csv, and totals and amounts are written as
    /// plain numbers.
    /// </summary>
    private static string BuildTripDetailCsv(Trip trip, IEnumerable<TripLog> logs)
    {
        var csv = new StringBuilder();
        csv.AppendLine("Trip Summary");
        csv.AppendLine("Bilty No,Vehicle No,Transporter,Driver,Start Location,End Location,Total KM,Total Diesel Qty,Total Diesel Amount,Total Expenses,Trip Status,Running Time");
        csv.AppendLine($"{Csv(trip.BiltyNo)},{Csv(trip.Vehicle?.Number ?? "")},{Csv(trip.TransporterName)},{Csv(trip.Driver?.Name ?? "")},{Csv(trip.StartLocation)},{Csv(trip.EndLocation)},{trip.TotalKmRunning},{trip.TotalDieselQty},{trip.TotalDieselAmount},{trip.TotalExpenses},{Csv(trip.Status)},{Csv(TripRuntime.Describe(trip))}");
        csv.AppendLine();
        csv.AppendLine("Trip Entries");
        csv.AppendLine("Entry Date Time,Action,Diesel Qty,Diesel Amount,Expenses,Odometer,Current Location,Remark,User,Deleted");
        foreach (var log in logs)
            csv.AppendLine($"{Csv(log.EntryDateTime.ToString("dd-MMM-yyyy hh:mm tt"))},{Csv(log.ActionType)},{log.DieselQty},{log.DieselAmount},{log.Expenses},{log.OdometerReading},{Csv(log.CurrentLocation)},{Csv(log.Remark)},{Csv(log.UserName)},{log.IsDeleted}");
        return csv.ToString();
    }

    /// <summary>
    /// Lines up with the twelve-column summary header: "Grand Total" sits under Bilty No, five
    /// blanks cover the text columns up to End Location, the four sums fill the KM, diesel and
    /// expense columns, and two blanks cover status and running time.
    /// </summary>
    private static string BuildTripReportCsvTotalRow(IEnumerable<Trip> trips)
    {
        var list = trips.ToList();
        return string.Join(",",
            "Grand Total",
            "",
            "",
            "",
            "",
            "",
            list.Sum(trip => trip.TotalKmRunning),
            list.Sum(trip => trip.TotalDieselQty),
            list.Sum(trip => trip.TotalDieselAmount),
            list.Sum(trip => trip.TotalExpenses),
            "",
            "");
    }

    /// <summary>
    /// Builds a fixed-width text block for the PDF. The column headings use the same PadClip widths
    /// as BuildTripLogPdfRows so headings and rows line up. The running time shows "N/A" when
    /// TripRuntime.Describe returns blank.
    /// </summary>
    private static List<string> BuildTripDetailLines(Trip trip, IEnumerable<TripLog> logs)
    {
        var lines = new List<string>
        {
            "Trip Summary",
            $"Bilty No     : {trip.BiltyNo}",
            $"Vehicle No   : {trip.Vehicle?.Number}",
            $"Transporter  : {trip.TransporterName}",
            $"Driver       : {trip.Driver?.Name}",
            $"Status       : {trip.Status}",
            $"Start        : {trip.StartLocation}",
            $"End          : {trip.EndLocation}",
            $"Total KM     : {trip.TotalKmRunning:n2}",
            $"Diesel Qty   : {trip.TotalDieselQty:n2}",
            $"Diesel Amount: {trip.TotalDieselAmount:n2}",
            $"Expenses     : {trip.TotalExpenses:n2}",
            $"Running      : {(string.IsNullOrWhiteSpace(TripRuntime.Describe(trip)) ? "N/A" : TripRuntime.Describe(trip))}",
            "",
            "Trip Entries",
            new('-', 160),
            $"{PadClip("Date Time", 16)} {PadClip("Action", 6)} {PadClip("Qty", 8)} {PadClip("Amount", 10)} {PadClip("Expense", 10)} {PadClip("Odo", 8)} {PadClip("Location", 16)} {PadClip("User", 14)} Remark",
            new('-', 160)
        };
        lines.AddRange(logs.SelectMany(BuildTripLogPdfRows));
        lines.Add(new('-', 160));
        return lines;
    }

    /// <summary>
    /// Counts the trips and sums the four totals over the same list passed to the CSV total row.
    /// Each value is formatted with thousands separators.
    /// </summary>
    private static IEnumerable<string> BuildTripReportTotalLines(IEnumerable<Trip> trips)
    {
        var list = trips.ToList();
        return
        [
            "Grand Total",
            $"Trips: {list.Count:n0}",
            $"Total KM: {list.Sum(trip => trip.TotalKmRunning):n2}",
            $"Total Diesel Qty: {list.Sum(trip => trip.TotalDieselQty):n2}",
            $"Total Diesel Amount: {list.Sum(trip => trip.TotalDieselAmount):n2}",
            $"Total Expenses: {list.Sum(trip => trip.TotalExpenses):n2}"
        ];
    }

    /// <summary>
    /// The fixed columns add up to 96 characters (eight padded fields plus their trailing spaces).
    /// With a 160-character limit, that leaves 64 characters per row for the remark.
    /// </summary>
    private static IEnumerable<string> BuildTripLogPdfRows(TripLog log) =>
        BuildWrappedPdfRows($"{PadClip(log.EntryDateTime.ToString("dd-MMM hh:mm tt"), 16)} {PadClip(log.ActionType, 6)} {PadClip(log.DieselQty.ToString("n2"), 8)} {PadClip(log.DieselAmount.ToString("n2"), 10)} {PadClip(log.Expenses.ToString("n2"), 10)} {PadClip(log.OdometerReading.ToString("n0"), 8)} {PadClip(log.CurrentLocation, 16)} {PadClip(log.UserName, 14)} ", log.Remark, 160);

    /// <summary>
    /// Puts as much of the remark as fits after the prefix, then indents continuation rows with
    /// spaces the width of the prefix. For example, with a 96-character prefix a 150-character
    /// remark yields rows of 64, 64 and 22 characters. Math.Max keeps at least 20 remark characters
    /// per row even if the prefix is very long. A blank remark returns the prefix alone.
    /// </summary>
    private static IEnumerable<string> BuildWrappedPdfRows(string prefix, string? detail, int maxLength)
    {
        var text = string.IsNullOrWhiteSpace(detail) ? "" : detail.Trim();
        var available = Math.Max(20, maxLength - prefix.Length);
        if (text.Length <= available)
        {
            yield return prefix + text;
            yield break;
        }

        yield return prefix + text[..available];
        // TrimStart drops spaces at the break, so a continuation row never starts with whitespace.
        text = text[available..].TrimStart();
        var continuation = new string(' ', prefix.Length);
        available = Math.Max(20, maxLength - continuation.Length);
        while (text.Length > available)
        {
            yield return continuation + text[..available];
            text = text[available..].TrimStart();
        }
        if (text.Length > 0) yield return continuation + text;
    }

    /// <summary>
    /// Pads short text with spaces and cuts long text to exactly the given width. For example,
    /// PadClip("Qty", 8) gives "Qty" plus five spaces. Null becomes an all-space field.
    /// </summary>
    private static string PadClip(string? value, int width)
    {
        var text = value ?? "";
        return text.Length <= width ? text.PadRight(width) : text[..width];
    }

    /// <summary>
    /// Places the two export buttons in equal-width columns side by side.
    /// </summary>
    private static Grid ExportButtonGrid(Button excelButton, Button pdfButton)
    {
        var grid = new Grid
        {
            ColumnSpacing = 8,
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Star }
            }
        };
        grid.Add(excelButton, 0, 0);
        grid.Add(pdfButton, 1, 0);
        return grid;
    }

    /// <summary>
    /// Carries the sorted trip snapshot together with the chosen direction, so groups and each
    /// trip's log rows follow the same order as the trips.
    /// </summary>
    private sealed record TripExportSelection(IReadOnlyList<Trip> Trips, bool Descending);
}
