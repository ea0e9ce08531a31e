/*
 * Builds a trip fuel and expense report page: filter controls feed LoadFuelReportAsync, which asks
 * the API client for report rows and puts them in a collection bound to the result list. A shared
 * load counter makes sure only the newest request, and none that finishes after logout, reaches
 * the list. The CSV and PDF exports reload with the current filters, ask for a date order, and
 * sort a copy of the rows. They then write header, data and total lines whose columns follow the
 * Fuel/Expense/Both choice. ResetStateForLogout, hooked to AppSession.Clearing, puts every filter
 * back to its starting value and empties the results.
 */
using System.Collections.ObjectModel;

namespace VEHICLELOGAPP;

public sealed class TripFuelReportPage : ContentPage, ISilentRefreshPage
{
    /// <summary>
    /// The selected strings from these arrays are sent to the API as they are and shown in the
    /// export headers, so changing a label changes what the server receives.
    /// </summary>
    private static readonly string[] TripStatuses = ["All", "Open", "Closed"];
    private static readonly string[] ReportViews = ["Vehicle + Bilty + Transporter", "Vehicle Only"];
    private static readonly string[] AmountViews = ["Fuel", "Expense", "Both"];

    private readonly Label _statusText = new() { Text = "All", FontSize = 14, TextColor = Color.FromArgb("#172033"), VerticalTextAlignment = TextAlignment.Center };
    private readonly Label _reportViewText = new() { Text = ReportViews[0], FontSize = 14, TextColor = Color.FromArgb("#172033"), VerticalTextAlignment = TextAlignment.Center };
    private readonly Label _amountViewText = new() { Text = "Both", FontSize = 14, TextColor = Color.FromArgb("#172033"), VerticalTextAlignment = TextAlignment.Center };
    private string _selectedStatus = TripStatuses[0];
    private string _selectedReportView = ReportViews[0];
    private string _selectedAmountView = "Both";
    private readonly SearchableSelector<Vehicle> _vehicleFilter = new("Filter vehicle", includeAll: true);
    private readonly SearchableSelector<AppUser> _userFilter = new("Filter user", includeAll: true);
    private readonly Entry _biltyFilter = UiKit.Entry("Filter Bilty No.");
    private readonly Entry _transporterFilter = UiKit.Entry("Filter transporter");
    private readonly DatePicker _fromDate = new() { Date = DateTime.Today.AddDays(-30), HeightRequest = 48 };
    private readonly DatePicker _toDate = new() { Date = DateTime.Today, HeightRequest = 48 };
    private readonly CheckBox _useDateRange = new();
    private readonly ObservableCollection<TripFuelReportRow> _fuelRows = [];
    private readonly Border _resultCard;
    private readonly CollectionView _resultList;
    private View? _userFilterHost;
    /// <summary>
    /// Each load takes the next value of this counter and keeps its results only if the counter has
    /// not moved by the time the API answers; ResetStateForLogout also bumps it.
    /// </summary>
    private int _loadVersion;

    public TripFuelReportPage()
    {
        Title = "Trip Fuel/Expenses Report";
        // Runs ResetStateForLogout whenever the session is cleared, so the next user does not see
        // the previous user's filters or rows.
        AppSession.Clearing += ResetStateForLogout;

        UiKit.EnforceUppercase(_biltyFilter, _transporterFilter);
        // The date range is on by default, so the first report covers the last 30 days up to
        // today.
        _useDateRange.IsChecked = true;
        _resultList = BuildFuelList();
        _resultCard = UiKit.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UiKit.SectionTitle("Fuel / Expenses Summary"),
                _resultList,
            },
        });
        // Stays hidden until a load returns at least one row.
        _resultCard.IsVisible = false;

        var page = UiKit.PageRoot();
        var stack = UiKit.PageStack("Trip Fuel/Expenses Report", "Search daily diesel, fuel amount, and expenses by trip or by vehicle.");
        page.Children.Add(new ScrollView { Content = stack });

        var show = UiKit.PrimaryButton("Show Report");
        show.Clicked += async (_, _) => await LoadFuelReportWithAlertAsync();
        var excel = new Button { Text = UiKit.IconText("Export Excel"), BackgroundColor = Color.FromArgb("#16A34A"), TextColor = Colors.White, CornerRadius = 18 };
        excel.Clicked += async (_, _) => await ExportExcelAsync();
        var pdf = new Button { Text = UiKit.IconText("Export PDF"), BackgroundColor = Color.FromArgb("#DC2626"), TextColor = Colors.White, CornerRadius = 18 };
        pdf.Clicked += async (_, _) => await ExportPdfAsync();

        // Each resettable wrapper gets its own clear action: text entries are set to empty, and
        // selectors are cleared through ClearSelectionSilently.
        var biltyFilterField = UiKit.ResettableFilter(_biltyFilter, () => _biltyFilter.Text = "");
        var transporterFilterField = UiKit.ResettableFilter(_transporterFilter, () => _transporterFilter.Text = "");
        var vehicleFilterField = UiKit.ResettableFilter(_vehicleFilter, () => _vehicleFilter.ClearSelectionSilently());
        // Kept in a field so RefreshSilentlyAsync can hide the whole user filter, wrapper
        // included, when user filtering is not allowed.
        _userFilterHost = UiKit.ResettableFilter(_userFilter, () => _userFilter.ClearSelectionSilently());
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UiKit.SectionTitle("Trip Fuel/Expenses Report Filters"),
                UiKit.ResponsiveRow(TripStatusSelector(), ReportViewSelector(), AmountViewSelector()),
                UiKit.ResponsiveRow(biltyFilterField, transporterFilterField),
                UseDateRangeRow(),
                UiKit.ResponsiveRow(UiKit.FieldWithLabel("From Date", UiKit.DateField(this, _fromDate, "From Date")),
                    UiKit.FieldWithLabel("To Date", UiKit.DateField(this, _toDate, "To Date"))),
                UiKit.ResponsiveRow(vehicleFilterField, _userFilterHost),
                show,
                ExportButtonGrid(excel, pdf),
            },
        }));
        stack.Children.Add(_resultCard);

        Content = page;
    }

    /// <summary>
    /// Puts every filter back to the defaults set in the field initialisers and the constructor.
    /// Bumping _loadVersion makes any report request still in flight discard its rows when it
    /// returns.
    /// </summary>
    private void ResetStateForLogout()
    {
        _selectedStatus = TripStatuses[0];
        _statusText.Text = TripStatuses[0];
        _selectedReportView = ReportViews[0];
        _reportViewText.Text = ReportViews[0];
        _selectedAmountView = AmountViews[2];
        _amountViewText.Text = AmountViews[2];
        _biltyFilter.Text = "";
        _transporterFilter.Text = "";
        _vehicleFilter.ClearSelectionSilently();
        _userFilter.ClearSelectionSilently();
        _fromDate.Date = DateTime.Today.AddDays(-30);
        _toDate.Date = DateTime.Today;
        _useDateRange.IsChecked = true;
        _loadVersion++;
        AppData.Replace(_fuelRows, Array.Empty<TripFuelReportRow>());
        _resultCard.IsVisible = false;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // If the access check fails, the method returns before any data is refreshed.
        if (!await MainPage.EnsureDashboardPageAccessAsync(this, "TripFuelReport"))
        {
            return;
        }

        try
        {
            // Errors from the refresh become an alert, because an exception from an async void
            // method would not reach a caller.
            await RefreshSilentlyAsync();
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Reloads vehicles, and users only when user filtering is allowed, then refills both
    /// selectors. The user selection is cleared before Configure is called again. That happens when
    /// filtering is off, or when a non-admin session still has an admin user selected.
    /// </summary>
    public async Task RefreshSilentlyAsync()
    {
        await VehicleLogApiClient.Shared.RefreshVehiclesAsync();
        if (TripRuntime.CanFilterByUser)
        {
            await VehicleLogApiClient.Shared.RefreshUsersAsync();
        }

        // Vehicle entries are shown as "Number - Type", for example a vehicle numbered 101 of type
        // Truck shows as "101 - Truck".
        _vehicleFilter.Configure(AppData.Vehicles, vehicle => $"{vehicle.Number} - {vehicle.Type}");
        var canFilterUser = TripRuntime.CanFilterByUser;
        _userFilter.IsVisible = canFilterUser;
        if (_userFilterHost is not null)
        {
            _userFilterHost.IsVisible = canFilterUser;
        }

        if (!canFilterUser)
        {
            _userFilter.ClearSelectionSilently();
        }
        else if (!AppSession.IsAdmin && (_userFilter.SelectedItem?.IsAdmin ?? false))
        {
            _userFilter.ClearSelectionSilently();
        }

        _userFilter.Configure(TripRuntime.VisibleFilterUsers(), user => $"{user.UserLoginId} - {user.FullName}");
    }

    private View TripStatusSelector() => SelectorField(_statusText, SelectStatusAsync);
    private View ReportViewSelector() => SelectorField(_reportViewText, SelectReportViewAsync);
    private View AmountViewSelector() => SelectorField(_amountViewText, SelectAmountViewAsync);

    /// <summary>
    /// A tappable box with the current value on the left and a "v" marker on the right. A tap runs
    /// the given async picker through a Command.
    /// </summary>
    private static View SelectorField(Label text, Func<Task> action)
    {
        var grid = new Grid { Padding = new Thickness(12, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Add(text, 0, 0);
        grid.Add(new Label { Text = "v", FontSize = 14, TextColor = Color.FromArgb("#64748B"), VerticalTextAlignment = TextAlignment.Center }, 1, 0);
        var border = new Border
        {
            HeightRequest = 48,
            MinimumHeightRequest = 48,
            Margin = new Thickness(0, 4, 0, 0),
            Padding = new Thickness(0),
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            Stroke = Color.FromArgb("#D1D5DB"),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 4 },
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Content = grid,
        };
        border.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await action()),
        });
        return border;
    }

    private async Task SelectStatusAsync()
    {
        var selected = await DisplayActionSheetAsync("Trip status", "Cancel", null, TripStatuses);
        // A dismissed sheet or the Cancel button leaves the earlier selection unchanged.
        if (string.IsNullOrWhiteSpace(selected) || selected == "Cancel")
        {
            return;
        }

        _selectedStatus = selected;
        _statusText.Text = selected;
    }

    private async Task SelectReportViewAsync()
    {
        var selected = await DisplayActionSheetAsync("Report view", "Cancel", null, ReportViews);
        if (string.IsNullOrWhiteSpace(selected) || selected == "Cancel")
        {
            return;
        }

        _selectedReportView = selected;
        _reportViewText.Text = selected;
    }

    private async Task SelectAmountViewAsync()
    {
        var selected = await DisplayActionSheetAsync("Show", "Cancel", null, AmountViews);
        if (string.IsNullOrWhiteSpace(selected) || selected == "Cancel")
        {
            return;
        }

        _selectedAmountView = selected;
        _amountViewText.Text = selected;
    }

    private CollectionView BuildFuelList()
    {
        // MeasureFirstItem sizes every row from the first one. All rows use the same three-label
        // template, so their heights stay close.
        var list = new CollectionView
        {
            ItemsSource = _fuelRows,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
        };
        list.ItemTemplate = new DataTemplate(() =>
        {
            var title = new Label { FontFamily = "OpenSansSemibold", FontSize = 15, TextColor = Color.FromArgb("#172033") };
            // The bindings use string paths, so they depend on TripFuelReportRow keeping
            // properties named Title, Subtitle and TotalSummary; a rename shows empty labels
            // rather than a build error.
            title.SetBinding(Label.TextProperty, "Title");
            var subtitle = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
            subtitle.SetBinding(Label.TextProperty, "Subtitle");
            var summary = new Label { FontFamily = "OpenSansSemibold", FontSize = 14, TextColor = Color.FromArgb("#0F766E") };
            summary.SetBinding(Label.TextProperty, "TotalSummary");
            return new Border
            {
                Padding = 12,
                Margin = new Thickness(0, 0, 0, 8),
                Stroke = Color.FromArgb("#E2E8F0"),
                StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                Content = new VerticalStackLayout { Spacing = 4, Children = { title, subtitle, summary } },
            };
        });
        return list;
    }

    private async Task LoadFuelReportWithAlertAsync()
    {
        try
        {
            await LoadFuelReportAsync();
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
        }
    }

    private async Task LoadFuelReportAsync()
    {
        // The version is taken before the await. If the user taps Show twice, the first call holds
        // 5 and the second 6. When the first call returns, 5 does not equal 6 and its rows are
        // dropped.
        var loadVersion = ++_loadVersion;
        var rows = await VehicleLogApiClient.Shared.GetTripFuelExpenseReportAsync(
            _selectedStatus,
            _useDateRange.IsChecked ? _fromDate.Date : null,
            _useDateRange.IsChecked ? _toDate.Date : null,
            _vehicleFilter.SelectedItem,
            _transporterFilter.Text,
            _biltyFilter.Text,
            AppSession.HasOperationalAdminAccess ? _userFilter.SelectedItem : null,
            _selectedReportView,
            _selectedAmountView);
        if (loadVersion != _loadVersion)
        {
            return;
        }

        AppData.Replace(_fuelRows, rows);
        // The card's visibility follows the row count after the replace, so an empty result hides
        // an earlier table.
        _resultCard.IsVisible = _fuelRows.Count > 0;
    }

    private async Task ExportExcelAsync()
    {
        try
        {
            // A null result means there was no data or the user cancelled the order prompt, so
            // nothing is written.
            var rows = await GetFuelRowsForExportAsync();
            if (rows is null)
            {
                return;
            }

            // The "Excel" export is a CSV file. The timestamp goes down to the second, so a second
            // export in the same second would get the same file name.
            var path = Path.Combine(FileSystem.AppDataDirectory, $"TripFuelExpensesReport_{DateTime.Now:yyyyMMddHHmmss}.csv");
            var csv = new System.Text.StringBuilder();
            csv.AppendLine("Trip Fuel/Expenses Report");
            csv.AppendLine($"Status,{Csv(_selectedStatus)}");
            csv.AppendLine($"View,{Csv(_selectedReportView)}");
            csv.AppendLine($"Show,{Csv(_selectedAmountView)}");
            // The metadata lines quote their values through Csv, so a date range such as
            // "dd-MMM-yyyy to dd-MMM-yyyy" stays in one cell.
            csv.AppendLine($"Date Range,{Csv(_useDateRange.IsChecked ? $"{_fromDate.Date:dd-MMM-yyyy} to {_toDate.Date:dd-MMM-yyyy}" : "All")}");
            // The blank line separates the filter summary from the table that follows.
            csv.AppendLine();
            csv.AppendLine(BuildFuelReportCsvHeader());
            foreach (var row in rows)
            {
                csv.AppendLine(BuildFuelReportCsvRow(row));
            }
            csv.AppendLine(BuildFuelReportCsvTotalRow(rows));
            await File.WriteAllTextAsync(path, csv.ToString());
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open Excel Export", new ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Export failed", ex.Message, "OK");
        }
    }

    private async Task ExportPdfAsync()
    {
        try
        {
            var rows = await GetFuelRowsForExportAsync();
            if (rows is null)
            {
                return;
            }

            var path = Path.Combine(FileSystem.AppDataDirectory, $"TripFuelExpensesReport_{DateTime.Now:yyyyMMddHHmmss}.pdf");
            var lines = new List<string>
            {
                "Trip Fuel/Expenses Report",
                $"Status: {_selectedStatus}",
                $"View: {_selectedReportView}",
                $"Show: {_selectedAmountView}",
                $"Date: {(_useDateRange.IsChecked ? $"{_fromDate.Date:dd-MMM-yyyy} to {_toDate.Date:dd-MMM-yyyy}" : "All")}",
                "",
                BuildFuelReportPdfHeader(),
            };
            // The separator is a sequence with one line, so AddRange puts a single dashed line
            // before and after the data rows.
            lines.AddRange(BuildFuelReportPdfSeparator());
            lines.AddRange(rows.Select(BuildFuelReportPdfRow));
            lines.AddRange(BuildFuelReportPdfSeparator());
            lines.Add(BuildFuelReportPdfTotalRow(rows));
            // Landscape is requested because the widest layout, with all columns, is 113
            // characters wide.
            await File.WriteAllBytesAsync(path, TripExportPdf.Build(lines, landscape: true, showAppHeader: false));
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open PDF Export", new ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Export failed", ex.Message, "OK");
        }
    }

    private async Task<IReadOnlyList<TripFuelReportRow>?> GetFuelRowsForExportAsync()
    {
        // Reloads with the current filters, so the export matches what is set on screen rather
        // than what was last shown.
        await LoadFuelReportAsync();

        if (_fuelRows.Count == 0)
        {
            await UiKit.AlertAsync(this, "No data", "No Trip Fuel/Expenses data available to export.", "OK");
            return null;
        }

        var order = await DisplayActionSheet(
            "Export data order",
            "Cancel",
            null,
            "ASC - Oldest date first",
            "DESC - Newest date first");
        // A null result, from a dismissed sheet, is treated the same as Cancel.
        if (order is null || order.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only the "DESC" prefix is checked, so any answer not starting with it sorts oldest
        // first.
        var descending = order.StartsWith("DESC", StringComparison.OrdinalIgnoreCase);
        // ToList takes a sorted copy, so the exporters work on a fixed list while _fuelRows may be
        // replaced by a later load.
        return SortFuelRowsForExport(_fuelRows, descending).ToList();
    }

    private static IEnumerable<TripFuelReportRow> SortFuelRowsForExport(IEnumerable<TripFuelReportRow> rows, bool descending)
    {
        // Only the date direction changes. Ties are broken by vehicle, bilty and transporter in
        // ascending order in both modes.
        return descending
            ? rows.OrderByDescending(row => row.EntryDate)
                .ThenBy(row => row.VehicleNo)
                .ThenBy(row => row.BiltyNo)
                .ThenBy(row => row.TransporterName)
            : rows.OrderBy(row => row.EntryDate)
                .ThenBy(row => row.VehicleNo)
                .ThenBy(row => row.BiltyNo)
                .ThenBy(row => row.TransporterName);
    }

    /// <summary>
    /// "Both" turns on the fuel and the expense columns. The header, row and total builders all
    /// read these two flags, so their column counts always match.
    /// </summary>
    private bool ShowFuelColumns => _selectedAmountView.Equals("Fuel", StringComparison.OrdinalIgnoreCase) ||
                                    _selectedAmountView.Equals("Both", StringComparison.OrdinalIgnoreCase);
    private bool ShowExpenseColumns => _selectedAmountView.Equals("Expense", StringComparison.OrdinalIgnoreCase) ||
                                       _selectedAmountView.Equals("Both", StringComparison.OrdinalIgnoreCase);

    private string BuildFuelReportCsvHeader()
    {
        var columns = new List<string> { "Date", "Vehicle No", "Bilty No", "Transporter" };
        if (ShowFuelColumns)
        {
            // Fuel adds two columns, quantity and amount, while Expense adds one.
            columns.Add("Fuel Qty");
            columns.Add("Fuel Amount");
        }
        if (ShowExpenseColumns)
        {
            columns.Add("Expenses");
        }
        return string.Join(",", columns);
    }

    private string BuildFuelReportCsvRow(TripFuelReportRow row)
    {
        var columns = new List<string>
        {
            row.EntryDate.ToString("dd-MMM-yyyy"), Csv(row.VehicleNo), Csv(row.BiltyNo), Csv(row.TransporterName)
        };
        if (ShowFuelColumns)
        {
            // Invariant culture keeps '.' as the decimal mark. A culture that writes decimals with
            // a comma would split the number across two CSV cells.
            columns.Add(row.TotalQty.ToString(System.Globalization.CultureInfo.InvariantCulture));
            columns.Add(row.TotalFuelAmount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (ShowExpenseColumns)
        {
            columns.Add(row.TotalExpenses.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        return string.Join(",", columns);
    }

    private string BuildFuelReportCsvTotalRow(IReadOnlyList<TripFuelReportRow> rows)
    {
        // The three blanks line the total up under the numeric columns: Date holds "Total", and
        // Vehicle No, Bilty No and Transporter stay empty.
        var columns = new List<string> { "Total", "", "", "" };
        if (ShowFuelColumns)
        {
            columns.Add(rows.Sum(row => row.TotalQty).ToString(System.Globalization.CultureInfo.InvariantCulture));
            columns.Add(rows.Sum(row => row.TotalFuelAmount).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (ShowExpenseColumns)
        {
            columns.Add(rows.Sum(row => row.TotalExpenses).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        // Unlike the data rows, every cell here, numbers included, is passed through Csv and
        // quoted.
        return string.Join(",", columns.Select(Csv));
    }

    private string BuildFuelReportPdfHeader()
    {
        var columns = new List<(string Value, int Width)>
        {
            ("Date", 11), ("Vehicle No", 12), ("Bilty No", 10), ("Transporter", 32)
        };
        if (ShowFuelColumns)
        {
            columns.Add(("Fuel Qty", 11));
            columns.Add(("Fuel Amt", 13));
        }
        if (ShowExpenseColumns)
        {
            columns.Add(("Expenses", 12));
        }
        return BuildFixedPdfColumns(columns);
    }

    private string BuildFuelReportPdfRow(TripFuelReportRow row)
    {
        var columns = new List<(string Value, int Width)>
        {
            (row.EntryDate.ToString("dd-MMM-yy"), 11),
            (row.VehicleNo, 12),
            (row.BiltyNo, 10),
            (string.IsNullOrWhiteSpace(row.TransporterName) ? "-" : row.TransporterName, 32),
        };
        if (ShowFuelColumns)
        {
            // "n2" uses the current culture, so under en-US the value 1234.5 prints as "1,234.50";
            // wider values are cut down by FitPdfColumn.
            columns.Add((row.TotalQty.ToString("n2"), 11));
            columns.Add((row.TotalFuelAmount.ToString("n2"), 13));
        }
        if (ShowExpenseColumns)
        {
            columns.Add((row.TotalExpenses.ToString("n2"), 12));
        }
        return BuildFixedPdfColumns(columns);
    }

    private string BuildFuelReportPdfTotalRow(IReadOnlyList<TripFuelReportRow> rows)
    {
        var columns = new List<(string Value, int Width)> { ("Total", 11), ("", 12), ("", 10), ("", 32) };
        if (ShowFuelColumns)
        {
            columns.Add((rows.Sum(row => row.TotalQty).ToString("n2"), 11));
            columns.Add((rows.Sum(row => row.TotalFuelAmount).ToString("n2"), 13));
        }
        if (ShowExpenseColumns)
        {
            columns.Add((rows.Sum(row => row.TotalExpenses).ToString("n2"), 12));
        }
        return BuildFixedPdfColumns(columns);
    }

    private IEnumerable<string> BuildFuelReportPdfSeparator()
    {
        // The line is as wide as the current header: 113 for Both, 99 for Fuel and 85 for Expense.
        // It is capped at 132 characters.
        var width = BuildFuelReportPdfHeader().Length;
        yield return new string('-', Math.Min(width, 132));
    }

    private static string BuildFixedPdfColumns(IEnumerable<(string Value, int Width)> columns)
        => string.Join("  ", columns.Select(column => FitPdfColumn(column.Value, column.Width)));

    private static string FitPdfColumn(string? value, int width)
    {
        // Line breaks become spaces so a value cannot break the fixed-width line in two.
        var normalized = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (normalized.Length > width)
        {
            // A value that is too long keeps width−1 characters plus ".". For example,
            // "ABCDEFGHIJKL" in a column 10 wide becomes "ABCDEFGHI.". PadRight then fills shorter
            // values with spaces up to the width.
            normalized = normalized[..Math.Max(0, width - 1)] + ".";
        }
        return normalized.PadRight(width);
    }

    /// <summary>
    /// Always quotes and doubles inner quotes: `say "hi"` becomes `"say ""hi"""`, and null becomes
    /// an empty quoted cell.
    /// </summary>
    private static string Csv(string? value) => $"\"{(value ?? "").Replace("\"", "\"\"")}\"";

    private static Grid ExportButtonGrid(Button excelButton, Button pdfButton)
    {
        // Two equal star columns give the Excel and PDF buttons half the width each.
        var grid = new Grid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
        grid.Add(excelButton, 0, 0);
        grid.Add(pdfButton, 1, 0);
        return grid;
    }

    /// <summary>
    /// The checkbox is the shared _useDateRange field, so ticking it here controls whether the load
    /// and the export headers use the From/To dates.
    /// </summary>
    private HorizontalStackLayout UseDateRangeRow() => new()
    {
        Spacing = 8,
        VerticalOptions = LayoutOptions.Center,
        Children =
        {
            _useDateRange,
            new Label
            {
                Text = "Use date range",
                FontSize = 13,
                TextColor = Color.FromArgb("#475569"),
                VerticalTextAlignment = TextAlignment.Center,
            },
        },
    };
}
