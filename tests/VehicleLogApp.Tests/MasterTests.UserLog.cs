/*
 * Covers the user log report: its date, user and form filters, its CSV and PDF exports, and which
 * users' rows a non-admin sees. Tests reuse the operator from EnsureUser and sign that user in to
 * create an Authentication log. They then switch to the admin and filter on that user through
 * ShowUserLogs. Export taps a button, answers the order sheet and returns the file the app opened,
 * and PdfLines recovers the text drawn in the PDF. Screen rows are compared as the label text each
 * list item shows.
 */
using System.Text.RegularExpressions;
using Microsoft.Maui.ApplicationModel;

namespace VehicleLogApp.Tests;

/// <summary>The user log report (job 11): its filters, its exports, and whose rows it shows.</summary>
public sealed partial class MasterTests
{
    /// <summary>
    /// The two choices of the export order sheet; the chosen text is also written into each
    /// export's Order line.
    /// </summary>
    private const string Asc = "ASC - Oldest date first", Desc = "DESC - Newest date first";

    [Fact]
    public void Job11_user_log_report_filters_by_dates_user_and_form_and_exports_the_rows_shown()
    {
        var user = EnsureUser();
        // Signing the user in first logs an Authentication row for today under that user, which
        // the admin then reads.
        SignIn(user.Login, user.Password);
        SignInAdmin();
        ShowUserLogs(user.Login, "Authentication");
        var rows = Items<UserActivityLog>();
        Assert.NotEmpty(rows);
        Assert.All(rows, row => Assert.Contains($"| {user.Login} | Authentication |", row));
        // The store also holds other users' Authentication logs for today, so the user filter, and
        // not a lack of data, is what limits the rows.
        Assert.Contains(Store.GetActivityLogs(DateTime.Today, null, null, "Authentication"), log => log.UserId != user.Id);

        // A form with no logs for the user must empty the list. Both date pickers set to yesterday
        // must empty it too, and setting them back to today must restore the same rows.
        Choose("Filter form", "Vehicle Master");
        Tap("Show Logs");
        Assert.Empty(Items<UserActivityLog>());
        Choose("Filter form", "Authentication");
        var dates = OnScreen().OfType<DatePicker>().ToList();
        dates.ForEach(picker => Ui.SetDate(picker, DateTime.Today.AddDays(-1)));
        Tap("Show Logs");
        Assert.Empty(Items<UserActivityLog>());
        dates.ForEach(picker => Ui.SetDate(picker, DateTime.Today));
        Tap("Show Logs");
        Assert.Equal(rows, Items<UserActivityLog>());

        // The CSV carries a count line and one line per shown row, each holding the login as a
        // quoted field.
        var csv = File.ReadAllLines(Export("Export Excel", Desc));
        Assert.Contains($"Total Logs,{rows.Count}", csv);
        Assert.Equal(rows.Count, csv.Count(line => line.Contains($",\"{user.Login}\",")));
        // PDF cells are separated by at least two spaces, so a row shows the login between double
        // spaces.
        var pdf = PdfLines(Export("Export PDF", Desc));
        Assert.Contains($"Total Logs: {rows.Count}", pdf);
        Assert.Equal(rows.Count, pdf.Count(line => line.Contains($"  {user.Login}  ")));
    }

    [Fact]
    public void Rule_user_log_exports_hold_the_filters_the_chosen_order_and_escaped_values()
    {
        var user = EnsureUser();
        SignIn(user.Login, user.Password);
        SignInAdmin();
        ShowUserLogs(user.Login, "Authentication");
        // Expected logs come straight from the store for the last seven days, sorted oldest first
        // to match the ASC export; at least two are needed for the order checks to mean anything.
        var logs = Store.GetActivityLogs(DateTime.Today.AddDays(-7), DateTime.Today, user.Id, "Authentication").OrderBy(l => l.CreatedOn).ToList();
        Assert.True(logs.Count >= 2);

        var csv = File.ReadAllLines(Export("Export Excel", Asc));
        // The user's name holds quotes, a comma and brackets, so the header tests CSV escaping:
        // the field is quoted and inner quotes are doubled.
        var userText = $"{user.Login} - {user.Name}";
        Assert.Equal(
        [
            "User Log Report",
            $"Date,\"{DateTime.Today.AddDays(-7):dd-MMM-yyyy} to {DateTime.Today:dd-MMM-yyyy}\"",
            $"User,\"{userText.Replace("\"", "\"\"")}\"",
            "Page,\"Authentication\"",
            $"Order,\"{Asc}\"",
            $"Total Logs,{logs.Count}",
            "",
            "Date Time,User ID,User Name,Page Name,Action,Entity,Entity ID,Description"
        ], csv[..8]);
        // Every data field, the entity id included, is quoted with doubled inner quotes, and times
        // use dd-MMM-yyyy hh:mm tt.
        Assert.Equal(
            logs.Select(l => string.Join(",", new[] { l.CreatedOn.ToString("dd-MMM-yyyy hh:mm tt"), l.UserLoginId, l.UserName, l.FormName, l.ActionName, l.EntityName, $"{l.EntityId}", l.Description }
                .Select(v => $"\"{v.Replace("\"", "\"\"")}\""))),
            csv[8..]);

        var pdf = PdfLines(Export("Export PDF", Desc));
        Assert.Contains($"User: {userText}", pdf);
        Assert.Contains($"Order: {Desc}", pdf);
        // Data rows start two lines below the header line that begins with "Date Time".
        var pdfRows = pdf.SkipWhile(line => !line.StartsWith("Date Time  ")).Skip(2).Take(logs.Count).ToList();
        // The action column starts at offset 60, after columns of 18, 14 and 22 characters that
        // are each followed by two spaces; DESC must list the actions newest first, the reverse of
        // logs.
        Assert.Equal(logs.AsEnumerable().Reverse().Select(l => l.ActionName), pdfRows.Select(line => line[(18 + 2 + 14 + 2 + 22 + 2)..].Split(' ')[0]));

        // Cancelling the order sheet must open no file, and exporting when the form filter leaves
        // no rows must give "No data" and also open nothing.
        var before = Launcher.Opened.Count;
        Tap("Export PDF");
        Answer("Cancel");
        Choose("Filter form", "Vehicle Master");
        Tap("Export Excel");
        Assert.Equal("No data", Answer().Title);
        Assert.Equal(before, Launcher.Opened.Count);
    }

    [Fact]
    public void Rule_user_log_report_hides_the_administrators_rows_from_others()
    {
        // The admin sees its own rows. The ordinary user sees its own rows but no admin row, and
        // the user filter offers the user's own entry but never the Administrator.
        var user = EnsureUser();
        SignInAdmin();
        Go("UserLogReportPage");
        Assert.Contains(Items<UserActivityLog>(), row => row.Contains("| admin |"));

        SignIn(user.Login, user.Password);
        Go("UserLogReportPage");
        var rows = Items<UserActivityLog>();
        Assert.Contains(rows, row => row.Contains($"| {user.Login} |"));
        Assert.DoesNotContain(rows, row => row.Contains("| admin |") || row.Contains("Administrator"));
        Type("Filter user", "admin");
        Assert.False(Shows("admin - Administrator"), ScreenText());
        Type("Filter user", user.Login);
        Assert.True(Shows($"{user.Login} - {user.Name}"), ScreenText());
        // Leaves the filter box empty before the test ends.
        Type("Filter user", "");
    }

    /// <summary>Opens the report as the signed-in user and shows the logs of one user and form.</summary>
    private static void ShowUserLogs(string login, string form)
    {
        Go("UserLogReportPage");
        Choose("Filter user", login);
        Choose("Filter form", form);
        Tap("Show Logs");
    }

    /// <summary>Taps an export button, picks the order, and returns the file opened.</summary>
    private static string Export(string button, string order) => Opened(() =>
    {
        Tap(button);
        // Answering the sheet with the order also returns it, so its title can be checked.
        Assert.Equal("Export data order", Answer(order).Title);
    });

    /// <summary>The text lines a PDF export shows.</summary>
    private static List<string> PdfLines(string path) =>
        Regex.Matches(File.ReadAllText(path), @"\(((?:\\.|[^\\)])*)\) Tj").Select(m => Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1")).ToList();
}
