/*
 * Shows the signed-in user's activity logs, filtered by an optional date range, a user and a form,
 * and exports them as a CSV or a fixed-width PDF. Every load asks the shared API client to refresh
 * logs for the current filters. ApplyLogVisibility then copies a role-filtered subset of
 * AppData.UserActivityLogs into _visibleLogs, which the on-screen list binds to. Both exports
 * reload first, so a file matches the filters at that moment, and then sort a copy in the order
 * the user picks. On logout, AppSession.Clearing resets the filters and empties the list.
 */
using System.Collections.ObjectModel;
using System.Text;
using Microsoft.Maui.Storage;

namespace VEHICLELOGAPP;

public sealed class UserLogReportPage : ContentPage, ISilentRefreshPage
{
    /// <summary>
    /// "All" is the reset value for the form filter, and it is passed to the API as the selected
    /// item like any other entry.
    /// </summary>
    private static readonly string[] Forms = ["All", "Authentication", "Vehicle Master", "Driver Master", "Trip Log Entry", "Trip Report", "Vehicle Log Entry", "Vehicle Driver Mapping", "User Vehicle Assignment", "User Approval", "Organization Masters"];
    private readonly SearchableSelector<AppUser> _userFilter = new("Filter user");
    private readonly SearchableSelector<string> _formFilter = new("Filter form");
    /// <summary>
    /// Defaults to the last seven days. ResetStateForLogout restores the same defaults, so change
    /// both places together.
    /// </summary>
    private readonly DatePicker _fromDate = new() { Date = DateTime.Today.AddDays(-7), HeightRequest = 48 };
    private readonly DatePicker _toDate = new() { Date = DateTime.Today, HeightRequest = 48 };
    private readonly CheckBox _useDateRange = new() { IsChecked = true };
    /// <summary>
    /// This one collection instance is both the list's ItemsSource and the source for exports. It
    /// is refilled in place rather than reassigned, so the binding keeps tracking it.
    /// </summary>
    private readonly ObservableCollection<UserActivityLog> _visibleLogs = [];

    public UserLogReportPage()
    {
        Title = "User Log Report";
        // Subscribed for the page's lifetime, so a logout returns the filters and list to their
        // defaults before the next user sees the page.
        AppSession.Clearing += ResetStateForLogout;
        _formFilter.Configure(Forms, value => value);
        _formFilter.Select("All");
        var show = UiKit.PrimaryButton("Show Logs");
        // Goes through the alert wrapper, so API failures show a message instead of leaving the
        // click handler with an exception.
        show.Clicked += async (_, _) => await LoadLogsWithAlertAsync();
        var excel = new Button { Text = UiKit.IconText("Export Excel"), CornerRadius = 18, BackgroundColor = Color.FromArgb("#16A34A"), TextColor = Colors.White };
        excel.Clicked += async (_, _) => await ExportExcelAsync();
        var pdf = new Button { Text = UiKit.IconText("Export PDF"), CornerRadius = 18, BackgroundColor = Color.FromArgb("#DC2626"), TextColor = Colors.White };
        pdf.Clicked += async (_, _) => await ExportPdfAsync();
        var root = UiKit.PageRoot();
        var stack = UiKit.PageStack("User Log Report", "Search user activity by date, user, form, and action history.");
        root.Children.Add(new ScrollView { Content = stack });
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UiKit.SectionTitle("Filters"),
                UseDateRangeRow(),
                UiKit.ResponsiveRow(
                    UiKit.FieldWithLabel("From Date", UiKit.DateField(this, _fromDate, "From Date")),
                    UiKit.FieldWithLabel("To Date", UiKit.DateField(this, _toDate, "To Date"))),
                UiKit.ResponsiveRow(
                    UiKit.ResettableFilter(_userFilter, () => _userFilter.ClearSelectionSilently()),
                    UiKit.ResettableFilter(_formFilter, () => _formFilter.Select("All"))),
                show,
                UiKit.CompactButtonRow(excel, pdf)
            }
        }));
        stack.Children.Add(UiKit.Card(BuildLogList()));
        Content = root;
    }

    private void ResetStateForLogout()
    {
        _userFilter.ClearSelectionSilently();
        _formFilter.Select("All");
        _fromDate.Date = DateTime.Today.AddDays(-7);
        _toDate.Date = DateTime.Today;
        _useDateRange.IsChecked = true;
        _visibleLogs.Clear();
    }
    /// <summary>
    /// The permission check runs before any loading. Without permission the page navigates away and
    /// never requests users or logs.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!AppSession.Can("UserLogReport"))
        {
            await UiKit.AlertAsync(this, "Not allowed", "You do not have permission to view user log report.", "OK");
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }
        try
        {
            await RefreshSilentlyAsync();
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Returns without an alert when permission is missing, and lets API exceptions reach the
    /// caller. The user list is refreshed before the user filter is reconfigured, so newly added
    /// users can be picked.
    /// </summary>
    public async Task RefreshSilentlyAsync()
    {
        if (!AppSession.Can("UserLogReport")) return;
        await VehicleLogApiClient.Shared.RefreshUsersAsync();
        _userFilter.Configure(VisibleUsers(), user => $"{user.UserLoginId} - {user.FullName}");
        await LoadLogsAsync();
    }

    private async Task LoadLogsWithAlertAsync()
    {
        try { await LoadLogsAsync(); }
        catch (Exception ex) { await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK"); }
    }
private async Task LoadLogsAsync()
    {
        // When the checkbox is unchecked, both bounds are sent as null whatever the pickers show,
        // so the request has no date limits.
        await VehicleLogApiClient.Shared.RefreshUserActivityLogsAsync(_useDateRange.IsChecked ? _fromDate.Date : null, _useDateRange.IsChecked ? _toDate.Date : null, _userFilter.SelectedItem, _formFilter.SelectedItem);

        ApplyLogVisibility();
    }

    /// <summary>
    /// The file is a quoted-value CSV that the platform launcher opens with whatever app handles
    /// it.
    /// </summary>
    private async Task ExportExcelAsync()
    {
        try
        {
            var exportData = await GetLogsForExportAsync();
            if (exportData == null) return;
            var (logs, orderText) = exportData.Value;
            // A millisecond timestamp, giving UserLogReport_ followed by 17 digits, keeps each
            // export from overwriting the previous one.
            var path = Path.Combine(FileSystem.AppDataDirectory, $"UserLogReport_{DateTime.Now:yyyyMMddHHmmssfff}.csv");
            await File.WriteAllTextAsync(path, BuildCsv(logs, orderText));
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open Excel Export", new ReadOnlyFile(path)));
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "Export failed", ex.Message, "OK"); }
    }

    private async Task ExportPdfAsync()
    {
        try
        {
            var exportData = await GetLogsForExportAsync();
            if (exportData == null) return;
            var (logs, orderText) = exportData.Value;
            var path = Path.Combine(FileSystem.AppDataDirectory, $"UserLogReport_{DateTime.Now:yyyyMMddHHmmssfff}.pdf");
            var lines = BuildPdfLines(logs, orderText);
            await File.WriteAllBytesAsync(path, TripExportPdf.Build(lines, true, false));
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open PDF Export", new ReadOnlyFile(path)));
        }
        catch (Exception ex) { await UiKit.AlertAsync(this, "Export failed", ex.Message, "OK"); }
    }

    /// <summary>
    /// Returns null when nothing is visible or the user cancels, and both exports then stop without
    /// writing a file. Sorting is by CreatedOn, and ties break by UserLoginId and then FormName,
    /// ascending in both orders. For example, two logs with the same time by users "b" and "a" list
    /// "a" first even in DESC.
    /// </summary>
    private async Task<(IReadOnlyList<UserActivityLog> Logs, string OrderText)?> GetLogsForExportAsync()
    {
        await LoadLogsAsync();
        if (_visibleLogs.Count == 0) { await UiKit.AlertAsync(this, "No data", "No user activity logs available to export.", "OK"); return null; }
        var choice = await DisplayActionSheet("Export data order", "Cancel", null, "ASC - Oldest date first", "DESC - Newest date first");
        if (choice is null || choice.Equals("Cancel", StringComparison.OrdinalIgnoreCase)) return null;
        var desc = choice.StartsWith("DESC", StringComparison.OrdinalIgnoreCase);
        var sortedLogs = desc
            ? _visibleLogs.OrderByDescending(log => log.CreatedOn).ThenBy(log => log.UserLoginId).ThenBy(log => log.FormName).ToList()
            : _visibleLogs.OrderBy(log => log.CreatedOn).ThenBy(log => log.UserLoginId).ThenBy(log => log.FormName).ToList();
        return (sortedLogs, desc ? "DESC - Newest date first" : "ASC - Oldest date first");
    }

    /// <summary>
    /// Writes the filter summary rows first, then a blank line, then the column header and one
    /// quoted row per log. Only the Total Logs count is left unquoted.
    /// </summary>
    private string BuildCsv(IReadOnlyList<UserActivityLog> logs, string orderText)
    {
        var sb = new StringBuilder();
        sb.AppendLine("User Log Report");
        sb.AppendLine($"Date,{Csv(_useDateRange.IsChecked ? $"{_fromDate.Date:dd-MMM-yyyy} to {_toDate.Date:dd-MMM-yyyy}" : "All")}");
        sb.AppendLine($"User,{Csv(SelectedUserText())}");
        sb.AppendLine($"Page,{Csv(_formFilter.SelectedItem ?? "All")}");
        sb.AppendLine($"Order,{Csv(orderText)}");
        sb.AppendLine($"Total Logs,{logs.Count}");
        sb.AppendLine();
        sb.AppendLine("Date Time,User ID,User Name,Page Name,Action,Entity,Entity ID,Description");
        // A null EntityId becomes an empty quoted field, so every row keeps eight columns.
        foreach (var log in logs)
            sb.AppendLine(string.Join(",", [Csv(log.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt")), Csv(log.UserLoginId), Csv(log.UserName), Csv(log.FormName), Csv(log.ActionName), Csv(log.EntityName), Csv(log.EntityId?.ToString() ?? ""), Csv(log.Description)]));
        return sb.ToString();
    }

    /// <summary>
    /// The report header mirrors the CSV's, followed by a fixed-width table framed by separator
    /// lines.
    /// </summary>
    private List<string> BuildPdfLines(IReadOnlyList<UserActivityLog> logs, string orderText)
    {
        var lines = new List<string> { "User Log Report" };
        lines.Add($"Date: {(_useDateRange.IsChecked ? $"{_fromDate.Date:dd-MMM-yyyy} to {_toDate.Date:dd-MMM-yyyy}" : "All")}");
        lines.Add($"User: {SelectedUserText()}");
        lines.Add($"Page: {_formFilter.SelectedItem ?? "All"}");
        lines.Add($"Order: {orderText}");
        lines.Add($"Total Logs: {logs.Count}");
        lines.Add("");
        lines.Add(BuildUserLogPdfHeader());
        lines.Add(UserLogPdfSeparator());
        lines.AddRange(logs.Select(BuildUserLogPdfRow));
        lines.Add(UserLogPdfSeparator());
        return lines;
    }

    /// <summary>
    /// The widths add up to 105, and the four two-space gaps bring each line to 113 characters. The
    /// 18-wide date column exactly fits the row format "dd-MMM-yy hh:mm tt" when month names are
    /// three letters.
    /// </summary>
    private static string BuildUserLogPdfHeader() => BuildFixedPdfColumns(
        ("Date Time", 18),
        ("User ID", 14),
        ("Page", 22),
        ("Action", 12),
        ("Description", 39));

    private static string BuildUserLogPdfRow(UserActivityLog log) => BuildFixedPdfColumns(
        (log.CreatedOn.ToString("dd-MMM-yy hh:mm tt"), 18),
        (log.UserLoginId, 14),
        (log.FormName, 22),
        (log.ActionName, 12),
        (log.Description, 39));

    /// <summary>
    /// Built from the header length. FitPdfColumn pads every cell to its exact width, so the
    /// separator matches every row.
    /// </summary>
    private static string UserLogPdfSeparator() => new('-', BuildUserLogPdfHeader().Length);

    private static string BuildFixedPdfColumns(params IEnumerable<(string Value, int Width)> columns)
        => string.Join("  ", columns.Select(column => FitPdfColumn(column.Value, column.Width)));

    /// <summary>
    /// Line breaks become spaces and the text is trimmed. Text that is too long is cut to width-1
    /// characters and ends in ".", so the result is always exactly width long. For example, "User
    /// Vehicle Assignment" (23 characters) in the 22-wide Page column becomes "User Vehicle
    /// Assignme.". Math.Max keeps the slice from going negative if the width is zero.
    /// </summary>
    private static string FitPdfColumn(string value, int width)
    {
        var clean = (value ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        if (clean.Length > width)
            clean = clean[..Math.Max(0, width - 1)] + ".";
        return clean.PadRight(width);
    }

    /// <summary>
    /// Non-admins cannot pick admin accounts in the user filter.
    /// </summary>
    private IEnumerable<AppUser> VisibleUsers()
        => AppSession.IsAdmin
            ? AppData.Users
            : AppData.Users.Where(user => !user.IsAdmin);

    /// <summary>
    /// Non-admins don't see logs whose login id equals "admin" or whose user name contains "admin"
    /// in any letter case. Admins see every log the API returned.
    /// </summary>
    private void ApplyLogVisibility()
    {
        var source = AppSession.IsAdmin
            ? AppData.UserActivityLogs
            : AppData.UserActivityLogs.Where(log =>
                !log.UserLoginId.Equals("admin", StringComparison.OrdinalIgnoreCase) &&
                !log.UserName.Contains("Admin", StringComparison.OrdinalIgnoreCase));
        AppData.Replace(_visibleLogs, source);
    }

    /// <summary>
    /// Uses the same "login - full name" format as the user filter's display text, so exports label
    /// the selection the way the picker showed it.
    /// </summary>
    private string SelectedUserText() => _userFilter.SelectedItem is null ? "All" : $"{_userFilter.SelectedItem.UserLoginId} - {_userFilter.SelectedItem.FullName}";
    /// <summary>
    /// Wraps the value in double quotes and doubles any inner quotes, so commas and line breaks
    /// stay inside one field. For example, say "hi" becomes "say ""hi""". A null value becomes "".
    /// </summary>
    private static string Csv(string value) => $"\"{(value ?? "").Replace("\"", "\"\"")}\"";

    private CollectionView BuildLogList()
    {
        // MeasureFirstItem sizes every row from the first one. This relies on the template giving
        // each row the same two-label layout.
        var list = new CollectionView { ItemsSource = _visibleLogs, HeightRequest = UiKit.LargeListHeight, ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem, EmptyView = UiKit.Muted("No user activity found.") };
        list.ItemTemplate = new DataTemplate(() =>
        {
            var title = new Label { FontFamily = "OpenSansSemibold", FontSize = 14, TextColor = Color.FromArgb("#172033") };
            title.SetBinding(Label.TextProperty, nameof(UserActivityLog.Summary));
            var detail = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
            // The "." path binds the whole log object, so the converter can combine several of its
            // fields.
            detail.SetBinding(Label.TextProperty, new Binding(".", converter: new UserLogDetailConverter()));
            var row = new Border { Padding = 12, Margin = new Thickness(0, 0, 0, 8), Stroke = Color.FromArgb("#E2E8F0"), StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 } };
            row.Content = new VerticalStackLayout { Spacing = 4, Children = { title, detail } };
            return row;
        });
        return list;
    }

    /// <summary>
    /// Puts the shared _useDateRange checkbox next to its label. The checkbox's state decides
    /// whether loads and export headers use the pickers.
    /// </summary>
    private HorizontalStackLayout UseDateRangeRow()
    {
        var row = new HorizontalStackLayout { Spacing = 8 };
        row.Children.Add(_useDateRange);
        row.Children.Add(new Label { Text = "Use date range", FontSize = 13, TextColor = Color.FromArgb("#475569"), VerticalTextAlignment = TextAlignment.Center });
        return row;
    }
}

/// <summary>
/// One-way formatter for the list's detail line. Anything that isn't a log renders as empty text, a
/// null EntityId leaves only the entity name, and converting back is not supported.
/// </summary>
public sealed class UserLogDetailConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not UserActivityLog log) return "";
        return $"{log.UserName} | {log.EntityName} {log.EntityId} | {log.Description}";
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture) => throw new NotSupportedException();
}
