/*
 * Tests the trip screens: trip log entry, trip report with its history, edits and deletes, the
 * fuel/expenses report, vehicle log entry and the vehicle-wise log report. It also checks rules on
 * required fields, number input, background refresh and permissions. Setup goes around the
 * screens: vehicles, drivers and mappings come from the shared client via Call, and trips and
 * entries are posted to the API with a plain HttpClient. That client's JSON replies also serve as
 * server-side checks. Several fixtures are built once and cached in static fields (_shared, _fuel,
 * _clerk, _modifyBilty), so later tests reuse the same trips and user. Screen helpers poll rather
 * than assume: Reply waits for a dialog, Item for a list row and Opened for the launcher.
 */
using System.Net.Http.Json;
using System.Text;
using Microsoft.Maui.ApplicationModel;
using Api = VehicleLogApi;

namespace VehicleLogApp.Tests;

/// <summary>Jobs 18 to 22 (trip log, trip report, fuel report, vehicle log, vehicle-wise report) and the rules of the trip screens.</summary>
public sealed class TripTests(AppFixture app) : AppTest(app)
{
    /// <summary>
    /// A random three-digit run number keeps names from this run apart from earlier data.
    /// </summary>
    private static readonly int Run = Random.Shared.Next(100, 999);
    private static int _count;
    /// <summary>
    /// One HttpClient shared by every direct API call.
    /// </summary>
    private static readonly HttpClient Http = new();

    // ---- setup through the client and the server (those jobs are tested elsewhere) ----

    private static string Unique(string prefix) => $"{prefix}{Run}{Interlocked.Increment(ref _count)}";

    private static VehicleLogApiClient Client => VehicleLogApiClient.Shared;

    private static T Call<T>(Func<Task<T>> call)
    {
        // GetResult blocks until the call finishes and rethrows its exception.
        var result = UiLoop.InvokeAsync(call).GetAwaiter().GetResult();
        Ui.WaitIdle();
        return result;
    }

    private sealed record Fleet(Vehicle Vehicle, Driver Driver);

    /// <summary>
    /// Fleet shared by the refresh and required-field rules, made on first use.
    /// </summary>
    private static Fleet? _shared;

    /// <summary>A vehicle and a driver mapped to it.</summary>
    private static Fleet NewFleet()
    {
        // n is the run number plus a counter; e.g. run 512 and third call give "5123", so the
        // mobile is 98 followed by 00005123.
        var n = Unique("");
        var vehicle = Call(() => Client.SaveVehicleAsync($"TR{n}", "TRUCK", "DIESEL", "Active"));
        var driver = Call(() => Client.SaveDriverAsync($"DRIVER {n}", $"98{n.PadLeft(8, '0')}", $"LIC{n}", "Active", "", "", "", "", "", null, null));
        // Maps the driver to the vehicle from today; the vehicle log entry screen offers only
        // actively mapped drivers.
        Call(() => Client.SaveMappingAsync(vehicle, driver, "ROUTE", DateTime.Today));
        return new Fleet(vehicle, driver);
    }

    /// <summary>
    /// Trims a trailing slash from the base URL, so a path starting with / joins with a single
    /// slash.
    /// </summary>
    private string Url(string path) => App.ApiUrl.TrimEnd('/') + path;

    private Api.TripDto Post(string path, object body)
    {
        var response = Http.PostAsJsonAsync(Url(path), body).GetAwaiter().GetResult();
        // A non-success status fails with the server's response body as the message; the reply is
        // then read as a TripDto.
        Assert.True(response.IsSuccessStatusCode, response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        return response.Content.ReadFromJsonAsync<Api.TripDto>().GetAwaiter().GetResult()!;
    }

    private Api.TripDto OpenTrip(string bilty, Fleet fleet, int? userId, decimal qty, decimal amount, decimal expenses, decimal odometer, string transporter = "TRANS") =>
        Post("/api/trips", new { biltyNo = bilty, vehicleId = fleet.Vehicle.VehicleId, transporterName = transporter, driverId = fleet.Driver.DriverId, userId, dieselQty = qty, dieselAmount = amount, expenses, odometerReading = odometer, startLocation = "PUNE" });

    private Api.TripDto AddEntry(int tripId, decimal qty, decimal amount, decimal expenses, decimal odometer) =>
        Post($"/api/trips/{tripId}/entries", new { dieselQty = qty, dieselAmount = amount, expenses, odometerReading = odometer, currentLocation = "NASIK" });

    /// <summary>
    /// Closes with odometer 0 and end location GOA.
    /// </summary>
    private Api.TripDto CloseTrip(int tripId) => Post($"/api/trips/{tripId}/close", new { odometerReading = 0, endLocation = "GOA" });

    /// <summary>
    /// The server's trips filtered by bilty number.
    /// </summary>
    private List<Api.TripDto> ServerTrips(string bilty) => Http.GetFromJsonAsync<List<Api.TripDto>>(Url($"/api/trips?biltyNo={bilty}")).GetAwaiter().GetResult()!;

    /// <summary>Signs in as the Administrator unless already signed in so.</summary>
    private void AsAdmin()
    {
        // Signs in again also when a dialog is open or the current page has modal pages on top, so
        // each test starts as Administrator on a plain page.
        if (!Ui.Run(() => AppSession.IsAdmin) || Dialog.Open != null || Ui.Run(() => Ui.CurrentPage is not Page p || p.Navigation.ModalStack.Count > 0))
            SignInAdmin();
    }

    // ---- what the user does and sees ----

    /// <summary>Goes to the route; again when the navigation was dropped because the app was still busy.</summary>
    private static void Open(string route)
    {
        // Up to five tries with a 300 ms pause before each retry; fails if the route never
        // appears.
        for (var i = 0; i < 5 && !Route.Contains(route); i++)
        {
            if (i > 0)
                Thread.Sleep(300);
            Go(route);
        }
        Assert.Contains(route, Route);
    }

    /// <summary>Answers the dialog, once the app has shown it.</summary>
    private static Dialog Reply(string button = "OK")
    {
        // Polls every 50 ms, up to 200 times or about 10 seconds, then answers whatever is open.
        for (var i = 0; i < 200 && Dialog.Open == null; i++)
            Thread.Sleep(50);
        return Answer(button);
    }

    /// <summary>Types into a searchable selector and picks the suggestion holding the text.</summary>
    private static void Pick(string placeholder, string text)
    {
        var entry = Entry(placeholder);
        Ui.Type(entry, text);
        var list = Suggestions(entry);
        // Suggestions here are Labels; the first containing the text, ignoring case, is selected.
        var index = Ui.Run(() => list.ItemViews.ToList().FindIndex(v => v is Label l && l.Text.Contains(text, StringComparison.OrdinalIgnoreCase)));
        Assert.True(index >= 0, $"No suggestion '{text}':\n{ScreenText()}");
        Ui.Select(list, index);
    }

    /// <summary>
    /// Single fails unless the entry's parent layout holds exactly one CollectionView among its
    /// direct children.
    /// </summary>
    private static CollectionView Suggestions(Entry entry) => Ui.Run(() => ((Layout)entry.Parent).Children.OfType<CollectionView>().Single());

    /// <summary>Taps a selector field showing one of the options, and chooses in its action sheet.</summary>
    private static void Choose(string[] options, string choice)
    {
        // Finds the tappable Border showing one of the options, so the field is found whichever
        // option it shows now.
        var field = Ui.Run(() => Ui.Visible().OfType<Border>().First(b => b.GestureRecognizers.Count > 0 && Ui.Walk(b).OfType<Label>().Any(l => options.Contains(l.Text))));
        Ui.Tap(field);
        Reply(choice);
    }

    /// <summary>
    /// Matches items by their binding context, not by their text.
    /// </summary>
    private static List<View> Items<T>(Func<T, bool> match) =>
        Ui.Run(() => Ui.Visible().OfType<CollectionView>().SelectMany(l => l.ItemViews).Where(v => v.BindingContext is T t && match(t)).ToList());

    /// <summary>The list item on screen whose binding context matches (waiting a little for a list still loading).</summary>
    private static View Item<T>(Func<T, bool> match, string what)
    {
        // Up to 50 tries 100 ms apart, about 5 seconds.
        for (var i = 0; i < 50; i++, Thread.Sleep(100))
            if (Items(match).FirstOrDefault() is { } item)
                return item;
        throw new Xunit.Sdk.XunitException($"No {what} on screen:\n{ScreenText()}");
    }

    private static View TripItem(string bilty) => Item<Trip>(t => t.BiltyNo == bilty, $"trip {bilty}");

    /// <summary>
    /// The entry log that is neither replaced nor deleted.
    /// </summary>
    private static View EntryLog() => Item<TripLog>(l => l.ActionType == "Entry" && !l.IsDeleted, "live entry");

    private static Button ButtonIn(Element root, string text) =>
        Ui.Run(() => Ui.Walk(root).OfType<Button>().First(b => (b.Text ?? "").Contains(text, StringComparison.OrdinalIgnoreCase)));

    private static string TextIn(Element root) => Ui.Run(() => string.Join("\n", Ui.Visible(root).OfType<Label>().Select(l => l.Text)));

    private static void TapIn(Element root, string text) => Ui.Tap(ButtonIn(root, text));

    /// <summary>Does the action and returns what the app opened (a file path or a URI).</summary>
    private static string Opened(Action action)
    {
        var before = Launcher.Opened.Count;
        action();
        // Waits up to 100 × 50 ms for a new launcher entry, then returns the latest one.
        for (var i = 0; i < 100 && Launcher.Opened.Count == before; i++)
            Thread.Sleep(50);
        Assert.True(Launcher.Opened.Count > before, "Nothing was opened:\n" + ScreenText());
        return Launcher.Opened.Last();
    }

    /// <summary>Exports with the button, answering the order sheet; returns the file's text (a PDF read as Latin-1).</summary>
    private static string Export(Element root, string button, string order)
    {
        var path = Opened(() => { TapIn(root, button); Reply(order); });
        // Latin-1 maps each byte to one char, so a PDF reads without loss and drawn text such as
        // "(Grand Total)" can be searched.
        return File.ReadAllText(path, Encoding.Latin1);
    }

    // ---- jobs ----

    [Fact]
    public void Job18_trip_log_entry_opens_a_trip_adds_an_entry_shows_history_calls_the_driver_and_ends_it()
    {
        AsAdmin();
        var fleet = NewFleet();
        var bilty = Unique("A");
        Open("TripLogEntryPage");
        Type("Bilty No.", bilty);
        Type("Transporter name", "ACME");
        Pick("Search vehicle", fleet.Vehicle.Number);
        Pick("Search driver", fleet.Driver.Name);
        Type("Diesel Qty", "10");
        Type("Diesel Amount", "500");
        Type("Expenses", "50");
        Type("Odometer Reading", "1000");
        Type("Start Location", "pune");
        Tap("Open Trip");
        // The first fill shows KM 0.00, since only one odometer reading exists yet.
        Assert.Equal("Trip opened", Reply().Title);
        Assert.Contains("Diesel 10.00 / 500.00 | Expense 50.00 | KM 0.00", TextIn(TripItem(bilty)));

        TapIn(TripItem(bilty), "Add Entry");
        Type("Diesel Qty", "5");
        Type("Diesel Amount", "200");
        Type("Expenses", "20");
        Type("Odometer Reading", "1100");
        Type("Current Location", "nasik");
        Tap("Save Entry");
        Assert.Equal("Entry saved", Reply().Title);
        // Totals add up after the entry: diesel 10 + 5 = 15, amount 500 + 200 = 700, expenses 50 +
        // 20 = 70, and KM 1100 − 1000 = 100.
        Assert.Contains("Diesel 15.00 / 700.00 | Expense 70.00 | KM 100.00", TextIn(TripItem(bilty)));

        TapIn(TripItem(bilty), "View History");
        Assert.IsType<TripHistoryPopupPage>(Page);
        var history = ScreenText();
        Assert.Contains("| Open | Diesel 10.00 / 500.00", history);
        Assert.Contains("| Entry | Diesel 5.00 / 200.00 | Expense 20.00 | Odometer 1,100", history);
        // A location typed in lower case is stored and shown upper-cased.
        Assert.Contains("Location: NASIK", history);
        Tap("Close");

        // Call Driver opens a tel: URI with the driver's mobile.
        Assert.Equal($"tel:{fleet.Driver.Mobile}", Opened(() => TapIn(TripItem(bilty), "Call Driver")));

        TapIn(TripItem(bilty), "End Trip");
        Type("Odometer Reading", "1250");
        Type("End Location", "mumbai");
        Tap("End Trip");
        // Ending asks for confirmation and then reports success. The closed trip leaves the open
        // list, and the server holds KM 1250 − 1000 = 250 and the upper-cased end location.
        Assert.Equal("End trip", Reply("End").Title);
        Assert.Equal("Trip ended", Reply().Title);
        Assert.IsType<TripLogEntryPage>(Page);
        Assert.Empty(Items<Trip>(t => t.BiltyNo == bilty));
        var trip = Assert.Single(ServerTrips(bilty));
        Assert.Equal(("Closed", "MUMBAI", 250m), (trip.Status, trip.EndLocation, trip.TotalKmRunning));
    }

    /// <summary>
    /// Id of the signed-in user, used as the owner of posted trips.
    /// </summary>
    private static int AdminId => Ui.Run(() => AppSession.CurrentUser!.UserId);

    /// <summary>Trip Report filtered on a bilty, as the user asks for it.</summary>
    private static void ShowTrips(string bilty)
    {
        Open("TripReportPage");
        Type("Filter Bilty No.", bilty);
        Tap("Show Trips");
    }

    /// <summary>Opens a trip's history and closes it, which leaves its log list (with Edit and Delete) on Trip Report.</summary>
    private static void ViewHistory(string bilty)
    {
        TapIn(TripItem(bilty), "View History");
        Assert.IsType<TripHistoryPopupPage>(Page);
        Tap("Close");
    }

    [Fact]
    public void Job19_trip_report_filters_shows_history_edits_and_deletes_entries_with_totals_and_deletes_a_trip()
    {
        AsAdmin();
        var fleet = NewFleet();
        var bilty = Unique("B");
        // Trip A gets a first fill and one entry; trip B exists only so the bilty filter can be
        // seen to exclude it.
        var trip = OpenTrip(bilty + "A", fleet, AdminId, 10, 500, 50, 1000);
        AddEntry(trip.TripId, 5, 200, 20, 1100);
        OpenTrip(bilty + "B", fleet, AdminId, 1, 1, 1, 1);

        ShowTrips(bilty + "A");
        Assert.Contains("Diesel 15.00 / 700.00 | Expense 70.00 | KM 100.00", TextIn(TripItem(bilty + "A")));
        Assert.Empty(Items<Trip>(t => t.BiltyNo == bilty + "B"));
        TapIn(TripItem(bilty + "A"), "View History");
        Assert.Contains("| Entry | Diesel 5.00 / 200.00 | Expense 20.00 | Odometer 1,100", ScreenText());
        Tap("Close");

        // Edit loads the entry's values. Saving 8 / 300 / 40 at odometer 1150 replaces it, giving
        // totals 18, 800 and 90 with KM 1150 − 1000 = 150, and the old entry is marked
        // Replaced/Deleted.
        TapIn(EntryLog(), "Edit");
        Assert.Equal("5", Entry("Diesel Qty").Text);
        Type("Diesel Qty", "8");
        Type("Diesel Amount", "300");
        Type("Expenses", "40");
        Type("Odometer Reading", "1150");
        Tap("Save Edited Entry");
        Assert.Equal("Edited entry saved", Reply().Title);
        Assert.Contains("Diesel 18.00 / 800.00 | Expense 90.00 | KM 150.00", TextIn(TripItem(bilty + "A")));
        Assert.Contains("Replaced/Deleted", TextIn(Item<TripLog>(l => l.IsDeleted, "replaced entry")));

        // Deleting the live entry returns the totals to the first fill alone and adds a Delete
        // log; the server holds the same totals.
        TapIn(EntryLog(), "Delete");
        Assert.Equal("Delete entry", Reply("Delete").Title);
        Assert.Contains("Diesel 10.00 / 500.00 | Expense 50.00 | KM 0.00", TextIn(TripItem(bilty + "A")));
        Assert.Contains("Remark: Deleted from report", TextIn(Item<TripLog>(l => l.ActionType == "Delete", "delete log")));
        var server = Assert.Single(ServerTrips(bilty + "A"));
        Assert.Equal((10m, 500m, 50m, 0m), (server.TotalDieselQty, server.TotalDieselAmount, server.TotalExpenses, server.TotalKmRunning));

        // Trip B is deleted both from the report and from the server.
        ShowTrips(bilty + "B");
        TapIn(TripItem(bilty + "B"), "Delete Trip");
        Assert.Equal("Delete trip", Reply("Delete").Title);
        Assert.Equal("Deleted", Reply().Title);
        Assert.Empty(Items<Trip>(t => t.BiltyNo == bilty + "B"));
        Assert.Empty(ServerTrips(bilty + "B"));
    }

    [Fact]
    public void Job19_trip_report_exports_csv_and_pdf_filtered_or_one_trip()
    {
        AsAdmin();
        var fleet = NewFleet();
        var bilty = Unique("E");
        var trip = OpenTrip(bilty, fleet, AdminId, 10, 500, 50, 1000);
        AddEntry(trip.TripId, 5, 200, 20, 1100);
        ShowTrips(bilty);
        ViewHistory(bilty);
        // Editing the Open log with a remark leaves two Open logs: the original, with True in its
        // last column, and the edit carrying FIRST FILL.
        TapIn(Item<TripLog>(l => l.ActionType == "Open", "open log"), "Edit");
        Ui.Type(Find<Editor>(e => e.Placeholder == "Remark", "remark"), "first fill");
        Tap("Save Edited Entry");
        Reply();
        var (veh, driver) = (fleet.Vehicle.Number, fleet.Driver.Name);

        // The CSV groups trips by status and vehicle; the trip line shows KM 100, diesel 15 / 700
        // and expenses 70, since the edit kept the Open log's amounts.
        var csv = Export(Page, "Export Excel", "ASC - Oldest trip first").Split(Environment.NewLine);
        Assert.Equal($"Group,\"Open - {veh}\"", csv[0]);
        Assert.Contains($"\"{bilty}\",\"{veh}\",\"TRANS\",\"{driver}\",\"PUNE\",\"\",100,15,700,70,\"Open\",", csv[3]);
        Assert.Equal(["\"Open\",10,500,50,1000,\"PUNE\",\"\",\"Administrator\",True", "\"Open\",10,500,50,1000,\"PUNE\",\"FIRST FILL\",\"Administrator\",False", "\"Entry\",5,200,20,1100,\"NASIK\",\"\",\"\",False"],
            csv[7..10].Select(line => line[(line.IndexOf("M\",") + 3)..]));
        Assert.Equal("Grand Total,,,,,,100,15,700,70,,", csv.Last(l => l != ""));

        var pdf = Export(Page, "Export PDF", "DESC - Newest trip first");
        Assert.StartsWith("%PDF", pdf);
        foreach (var text in new[] { "(Trip Report: All)", $"(Bilty No     : {bilty})", "(Diesel Amount: 700.00)", "(Grand Total)", "(Trips: 1)", "(Total Expenses: 70.00)" })
            Assert.Contains(text, pdf);
        // Under DESC, the Entry row must come before the Open row in the PDF text.
        var (newest, oldest) = (pdf.IndexOf(" Entry  5.00"), pdf.IndexOf(" Open   10.00"));
        Assert.True(newest > 0 && newest < oldest, "DESC lists the newest entry first");

        // A trip's own PDF and Excel buttons export that trip alone, with no grand total; its CSV
        // starts with Trip Summary.
        var one = Export(TripItem(bilty), "PDF", "ASC - Oldest trip first");
        Assert.Contains($"(Bilty No     : {bilty})", one);
        Assert.DoesNotContain("Grand Total", one);
        var oneCsv = Export(TripItem(bilty), "Excel", "DESC - Newest trip first");
        Assert.StartsWith("Trip Summary", oneCsv);
        Assert.DoesNotContain("Grand Total", oneCsv);
    }

    [Fact]
    public void Rule_trip_report_exports_and_closed_history_popups_leave_the_viewed_trip_s_entries_and_no_busy_handler()
    {
        AsAdmin();
        var fleet = NewFleet();
        var bilty = Unique("H");
        var viewed = OpenTrip(bilty + "A", fleet, AdminId, 1, 1, 1, 100);
        OpenTrip(bilty + "B", fleet, AdminId, 2, 2, 2, 100);
        ShowTrips(bilty);
        ViewHistory(bilty + "A");
        // Opening and closing the history twice must leave the number of BusyChanged handlers
        // unchanged.
        var handlers = BusyHandlers();
        ViewHistory(bilty + "A");
        Assert.Equal(handlers, BusyHandlers());

        // After exporting everything, or another trip, the log list still shows only the viewed
        // trip's logs.
        Export(Page, "Export Excel", "ASC - Oldest trip first");
        Assert.Empty(Items<TripLog>(l => l.TripId != viewed.TripId));
        Export(TripItem(bilty + "B"), "PDF", "ASC - Oldest trip first");
        Assert.Empty(Items<TripLog>(l => l.TripId != viewed.TripId));
        Assert.NotEmpty(Items<TripLog>(l => l.TripId == viewed.TripId));
    }

    private static int BusyHandlers() => Ui.Run(() =>
        (typeof(UiKit).GetField(nameof(UiKit.BusyChanged), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null) as Delegate)!.GetInvocationList().Length);

    private static readonly string[] ReportViews = ["Vehicle + Bilty + Transporter", "Vehicle Only"];
    private static readonly string[] AmountViews = ["Fuel", "Expense", "Both"];
    /// <summary>
    /// Fuel trips made once and reused by every fuel report test.
    /// </summary>
    private static (Fleet Fleet, string B1, string B2)? _fuel;

    /// <summary>One vehicle, two trips of today: ALPHA (diesel 10 / 500, then expenses 30) and BETA (expenses 40).</summary>
    private (Fleet Fleet, string B1, string B2) FuelTrips()
    {
        if (_fuel is { } fuel)
            return fuel;
        var fleet = NewFleet();
        var bilty = Unique("F");
        // ALPHA: 10 / 500 at odometer 100, then 30 of expenses at 150; BETA: 40 of expenses only.
        var alpha = OpenTrip(bilty + "X", fleet, AdminId, 10, 500, 0, 100, "ALPHA");
        AddEntry(alpha.TripId, 0, 0, 30, 150);
        OpenTrip(bilty + "Y", fleet, AdminId, 0, 0, 40, 100, "BETA");
        return (_fuel = (fleet, bilty + "X", bilty + "Y")).Value;
    }

    /// <summary>The fuel report's rows as the user reads them (subtitle = totals), the bilty numbers written F1 and F2.</summary>
    private string ShowFuelReport(string reportView, string amountView)
    {
        var (fleet, b1, b2) = FuelTrips();
        Open("TripFuelReportPage");
        Choose(ReportViews, reportView);
        Choose(AmountViews, amountView);
        Pick("Filter vehicle", fleet.Vehicle.Number);
        Tap("Show Report");
        // Each row's labels after its first line are joined with " = " and rows with "; "; the
        // bilty numbers become F1 and F2 so expected strings do not depend on the run.
        return string.Join("; ", Items<TripFuelReportRow>(_ => true).Select(row => TextIn(row).Split('\n')[1..]).Select(l => string.Join(" = ", l)))
            .Replace(b1, "F1").Replace(b2, "F2");
    }

    [Fact]
    public void Job20_trip_fuel_report_sums_diesel_and_expenses_by_day_per_trip_and_exports_csv_and_pdf()
    {
        AsAdmin();
        Assert.Equal("Bilty F1 | Transporter ALPHA = Fuel Qty 10.00 | Fuel Amount 500.00 | Expenses 30.00; Bilty F2 | Transporter BETA = Fuel Qty 0.00 | Fuel Amount 0.00 | Expenses 40.00",
            ShowFuelReport(ReportViews[0], "Both"));
        var (fleet, b1, b2) = FuelTrips();
        var day = DateTime.Today.ToString("dd-MMM-yyyy");

        var csv = Export(Page, "Export Excel", "ASC - Oldest date first").Split(Environment.NewLine);
        Assert.Equal(["Trip Fuel/Expenses Report", "Status,\"All\"", "View,\"Vehicle + Bilty + Transporter\"", "Show,\"Both\""], csv[..4]);
        Assert.Equal(["Date,Vehicle No,Bilty No,Transporter,Fuel Qty,Fuel Amount,Expenses",
            $"{day},\"{fleet.Vehicle.Number}\",\"{b1}\",\"ALPHA\",10,500,30", $"{day},\"{fleet.Vehicle.Number}\",\"{b2}\",\"BETA\",0,0,40",
            "\"Total\",\"\",\"\",\"\",\"10\",\"500\",\"70\""], csv[6..10]);

        var pdf = Export(Page, "Export PDF", "DESC - Newest date first");
        Assert.StartsWith("%PDF", pdf);
        foreach (var text in new[] { "(Trip Fuel/Expenses Report)", "(View: Vehicle + Bilty + Transporter)", "(Show: Both)", "Fuel Qty     Fuel Amt", $"{b2}", "ALPHA", "500.00", "70.00" })
            Assert.Contains(text, pdf);

        // Vehicle Only merges both trips into one daily line with blank bilty and transporter: 10,
        // 500 and 70.
        Choose(ReportViews, "Vehicle Only");
        var changed = Export(Page, "Export Excel", "ASC - Oldest date first").Split(Environment.NewLine);
        Assert.Equal(["View,\"Vehicle Only\"", $"{day},\"{fleet.Vehicle.Number}\",\"\",\"\",10,500,70"], [changed[2], changed[7]]);
    }

    [Fact]
    public void Job21_vehicle_log_entry_saves_a_log_for_a_mapped_driver_lists_it_and_calls_the_driver()
    {
        AsAdmin();
        var fleet = NewFleet();
        Open("VehicleLogEntryPage");
        Pick("Search vehicle", fleet.Vehicle.Number);
        Pick("Search driver", fleet.Driver.Name);
        Type("Start KM", "100");
        Type("End KM", "150");
        Type("Route", "pune-nasik");
        Tap("Save Log Entry");
        Assert.Equal("Saved", Reply().Title);
        // The new log is found by its vehicle; the route is upper-cased, and KM 150 − 100 = 50 is
        // stored as TotalKm.
        var log = Item<VehicleLogEntry>(l => l.Vehicle?.VehicleId == fleet.Vehicle.VehicleId, "the new log");
        Assert.Equal($"{DateTime.Today:dd-MMM-yyyy} | {fleet.Vehicle.Number} | {fleet.Driver.Name} | KM 100 - 150\nRoute: PUNE-NASIK", TextIn(log));
        Assert.Equal($"tel:{fleet.Driver.Mobile}", Opened(() => TapIn(log, "Call")));
        var saved = Assert.Single(Http.GetFromJsonAsync<List<Api.LogDto>>(Url($"/api/logs?vehicleId={fleet.Vehicle.VehicleId}")).GetAwaiter().GetResult()!);
        Assert.Equal((fleet.Driver.DriverId, 50m), (saved.DriverId, saved.TotalKm));
    }

    [Fact]
    public void Job22_vehicle_wise_log_report_lists_the_logs_of_one_vehicle_or_all()
    {
        AsAdmin();
        var (one, other) = (NewFleet(), NewFleet());
        // One log for each of two fleets, so one vehicle's report shows a single record while Show
        // All counts every log the server holds.
        foreach (var fleet in new[] { one, other })
            Call(() => Client.SaveLogAsync(fleet.Vehicle, fleet.Driver, DateTime.Now, "10", "20", "ROUTE", "REMARK"));
        Open("VehicleWiseLogReportPage");
        Pick("Search vehicle", one.Vehicle.Number);
        Tap("Show Report");
        Assert.True(Shows($"{one.Vehicle.Number}: 1 log record(s)"), ScreenText());
        Assert.Contains($"Driver mobile: {one.Driver.Mobile}", TextIn(Assert.Single(Items<VehicleLogEntry>(_ => true))));

        Tap("Show All");
        var all = Http.GetFromJsonAsync<List<Api.LogDto>>(Url("/api/logs")).GetAwaiter().GetResult()!.Count;
        Assert.True(Shows($"All vehicles: {all} log record(s)"), ScreenText());
        Assert.Contains($"Driver mobile: {other.Driver.Mobile}", ScreenText());
    }

    // ---- rules ----

    [Theory]
    [InlineData("Vehicle Only", "Both", "Vehicle daily total = Fuel Qty 10.00 | Fuel Amount 500.00 | Expenses 70.00", "Fuel Qty,Fuel Amount,Expenses", "\"10\",\"500\",\"70\"")]
    [InlineData("Vehicle + Bilty + Transporter", "Fuel", "Bilty F1 | Transporter ALPHA = Fuel Qty 10.00 | Fuel Amount 500.00", "Fuel Qty,Fuel Amount", "\"10\",\"500\"")]
    [InlineData("Vehicle Only", "Expense", "Vehicle daily total = Expenses 70.00", "Expenses", "\"70\"")]
    public void Rule_fuel_report_rows_and_columns_follow_the_report_view_and_the_amount_view(string reportView, string amountView, string rows, string columns, string totals)
    {
        AsAdmin();
        Assert.Equal(rows, ShowFuelReport(reportView, amountView));
        var csv = Export(Page, "Export Excel", "ASC - Oldest date first").Split(Environment.NewLine);
        Assert.Equal("Date,Vehicle No,Bilty No,Transporter," + columns, csv[6]);
        Assert.Equal("\"Total\",\"\",\"\",\"\"," + totals, csv.Last(l => l != ""));
    }

    [Theory]
    [InlineData("VehicleLogEntryPage")]
    [InlineData("TripLogEntryPage")]
    public void Rule_background_refresh_keeps_the_vehicle_and_driver_chosen_on_an_entry_screen(string route)
    {
        AsAdmin();
        var fleet = _shared ??= NewFleet();
        Open(route);
        Pick("Search vehicle", fleet.Vehicle.Number);
        Pick("Search driver", fleet.Driver.Name);
        Ui.RunTimersNow();
        // Both entries must still read "number - TRUCK" and "name (mobile)" after the refresh.
        Assert.Equal(($"{fleet.Vehicle.Number} - TRUCK", $"{fleet.Driver.Name} ({fleet.Driver.Mobile})"), (Entry("Search vehicle").Text, Entry("Search driver").Text));
    }

    [Theory]
    [InlineData("Bilty No.")]
    [InlineData("Search vehicle")]
    [InlineData("Search driver")]
    [InlineData("Start Location")]
    public void Rule_trip_log_entry_refuses_a_trip_without_each_required_field(string leftOut)
    {
        AsAdmin();
        var fleet = _shared ??= NewFleet();
        Open("TripLogEntryPage");
        // Every field but the one left out is filled; when the vehicle is left out, the driver is
        // not picked either.
        Type("Bilty No.", leftOut == "Bilty No." ? "" : Unique("R"));
        Type("Start Location", leftOut == "Start Location" ? "" : "PUNE");
        if (leftOut != "Search vehicle")
            Pick("Search vehicle", fleet.Vehicle.Number);
        else
            Type("Search vehicle", "");
        if (leftOut != "Search driver" && leftOut != "Search vehicle")
            Pick("Search driver", fleet.Driver.Name);
        Tap("Open Trip");
        var refusal = Reply();
        // Any missing field gives the same alert.
        Assert.Equal(("Missing trip", "Bilty No, Vehicle, Driver and Start Location are required."), (refusal.Title, refusal.Message));
    }

    [Fact]
    public void Rule_trip_screens_keep_the_odometer_a_whole_number_and_amounts_decimal()
    {
        AsAdmin();
        var fleet = NewFleet();
        var bilty = Unique("W");
        Open("TripLogEntryPage");
        Type("Odometer Reading", "1200.5");
        Type("Diesel Qty", "12.5.1");
        Type("Expenses", "4x0");
        // The odometer keeps digits only (1200.5 → 12005); amounts keep digits and the first point
        // (12.5.1 → 12.51, 4x0 → 40).
        Assert.Equal(("12005", "12.51", "40"), (Entry("Odometer Reading").Text, Entry("Diesel Qty").Text, Entry("Expenses").Text));
        // The trip is posted through the API; reopening the page lists it, and its Add Entry form
        // keeps the same rules: 150.9 → 1509, while 99.75 stays as typed.
        OpenTrip(bilty, fleet, AdminId, 1, 1, 1, 100);
        Open("MainPage");
        Open("TripLogEntryPage");
        TapIn(TripItem(bilty), "Add Entry");
        Type("Odometer Reading", "150.9");
        Type("Diesel Amount", "99.75");
        Assert.Equal(("1509", "99.75"), (Entry("Odometer Reading").Text, Entry("Diesel Amount").Text));
        Tap("Cancel");
    }

    [Fact]
    public void Rule_vehicle_log_entry_offers_only_drivers_actively_mapped_and_needs_vehicle_and_driver()
    {
        AsAdmin();
        var fleet = NewFleet();
        var idle = NewFleet();
        // Maps the other fleet's driver to this vehicle and then sets that mapping Inactive, so
        // only the vehicle's own driver may be suggested.
        var mapping = Call(() => Client.SaveMappingAsync(fleet.Vehicle, idle.Driver, "ROUTE", DateTime.Today));
        Call(async () => { await Client.UpdateMappingStatusAsync(mapping, "Inactive"); return 0; });
        Open("VehicleLogEntryPage");
        Pick("Search vehicle", fleet.Vehicle.Number);
        // Saving with a vehicle but no driver is refused.
        Tap("Save Log Entry");
        var refusal = Reply();
        Assert.Equal(("Missing log", "Select vehicle and driver."), (refusal.Title, refusal.Message));
        Type("Search driver", "DRIVER");
        Assert.Equal([$"{fleet.Driver.Name} ({fleet.Driver.Mobile})"], Ui.Run(() => Suggestions(Entry("Search driver")).ItemViews.Select(v => ((Label)v).Text).ToList()));
    }

    /// <summary>
    /// The clerk is registered once; each Clerk call approves it again with the permissions that
    /// test asks for.
    /// </summary>
    private static (int Id, string Login)? _clerk;
    private const string ClerkPassword = "clerk-pass-1";

    /// <summary>A second user, a Sub Admin (sees every trip), approved with the given permissions besides Trip Report.</summary>
    private static (int Id, string Login) Clerk(string permissions)
    {
        if (_clerk is null)
        {
            var login = Unique("clerk");
            var user = Call(() => Client.RegisterUserAsync("CLERK " + login, "9700000000", login, ClerkPassword, null));
            _clerk = (user.UserId, login);
        }
        var id = _clerk.Value.Id;
        // Approved as SubAdmin for one year with TripReport plus the given permissions.
        Call(async () => { await Client.ApproveUserAsync(id, DateTime.Today.AddYears(1), "SubAdmin", null, null, null, "TripReport," + permissions); return 0; });
        return _clerk.Value;
    }

    private static string? _modifyBilty;

    /// <summary>Four trips with an entry each: the clerk's open and closed ones, and the Administrator's open and closed ones.</summary>
    private string ModifyTrips(int clerkId, int adminId)
    {
        if (_modifyBilty is not null)
            return _modifyBilty;
        var fleet = NewFleet();
        var bilty = Unique("M");
        // First letter O marks the clerk's trips and X the Administrator's; second letter O marks
        // an open trip and C a closed one.
        foreach (var (suffix, owner) in new[] { ("OO", clerkId), ("OC", clerkId), ("XO", adminId), ("XC", adminId) })
        {
            var trip = OpenTrip(bilty + suffix, fleet, owner, 1, 10, 5, 100);
            AddEntry(trip.TripId, 2, 20, 6, 120);
            // Closed only after its entry, so each trip keeps one live entry.
            if (suffix.EndsWith('C'))
                CloseTrip(trip.TripId);
        }
        return _modifyBilty = bilty;
    }

    /// <summary>Who may edit (E) or delete (D) an entry, and delete the trip (T), on Trip Report: own open, own closed, other's open, other's closed.</summary>
    [Theory]
    [InlineData(null, "OO:EDT OC:EDT XO:EDT XC:EDT")]
    [InlineData("", "OO:ED OC: XO: XC:")]
    [InlineData("EditOpenTripEntries,DeleteClosedTripEntries,DeleteOpenTrip", "OO:EDT OC:D XO:E XC:D")]
    [InlineData("EditClosedTripEntries,DeleteOpenTripEntries", "OO:ED OC:E XO:D XC:E")]
    public void Rule_who_may_edit_or_delete_an_entry_or_a_trip_on_trip_report(string? permissions, string expected)
    {
        AsAdmin();
        var adminId = AdminId;
        var clerk = Clerk(permissions ?? "");
        var bilty = ModifyTrips(clerk.Id, adminId);
        // With null permissions the check is made as the Administrator; otherwise as the clerk
        // holding exactly those permissions.
        if (permissions != null)
            SignIn(clerk.Login, ClerkPassword);
        ShowTrips(bilty);
        var seen = new List<string>();
        foreach (var suffix in new[] { "OO", "OC", "XO", "XC" })
        {
            // Delete Trip is read from the trip row before the history opens; Edit and Delete are
            // read as enabled or not on the live entry.
            var deleteTrip = Ui.Run(() => ButtonIn(TripItem(bilty + suffix), "Delete Trip").IsVisible);
            ViewHistory(bilty + suffix);
            var log = EntryLog();
            var (edit, delete) = Ui.Run(() => (ButtonIn(log, "Edit").IsEnabled, ButtonIn(log, "Delete").IsEnabled));
            seen.Add($"{suffix}:{(edit ? "E" : "")}{(delete ? "D" : "")}{(deleteTrip ? "T" : "")}");
        }
        Assert.Equal(expected, string.Join(" ", seen));
    }
}
