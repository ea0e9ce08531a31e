/*
 * Tests the admin master screens for organization, register settings, vehicles, drivers,
 * vehicle-driver mapping and user-vehicle assignment. Each test acts on the screen, then checks
 * the result in the server's VehicleLogStore, which Store resolves from the fixture's API
 * services. Setup data such as vehicles, drivers and the shared operator is made through
 * VehicleLogApiClient.Shared by Call. Names carry the Sfx suffix so they stay apart from data left
 * by earlier runs. Choose, Row, TapIn, Text and Items find controls by placeholder, label text or
 * item type, and Opened reads what the app handed to Launcher. The static _drivers counter and
 * _user are shared by every test of the class, the user log tests included.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using VehicleLogApi;

namespace VehicleLogApp.Tests;

/// <summary>Jobs 11–17 (user log report, masters, mappings, assignments) and the rules they rest on.</summary>
public sealed partial class MasterTests(AppFixture app) : AppTest(app)
{
    /// <summary>
    /// Five digits of the current time in milliseconds, modulo 100000; e.g. 638400000123456789
    /// ticks give 63840000012345 ms, so "12345". The value wraps every 100 seconds.
    /// </summary>
    private static readonly string Sfx = (DateTime.Now.Ticks / 10_000 % 100_000).ToString("00000");
    /// <summary>
    /// Fixed image bytes used as a driver's ID proof and compared with what is stored and what is
    /// downloaded.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==");
    /// <summary>
    /// Counter that gives each NewDriver call a different mobile number within the run.
    /// </summary>
    private static int _drivers;
    /// <summary>
    /// Operator made by EnsureUser, registered once and then shared by the tests.
    /// </summary>
    private static TestUser? _user;

    private sealed record TestUser(int Id, string Login, string Password, string Name);

    /// <summary>
    /// Reads the server's store directly, so assertions check what was really saved and not what
    /// the app shows.
    /// </summary>
    private VehicleLogStore Store => App.Api.Services.GetRequiredService<VehicleLogStore>();

    [Fact]
    public void Job12_organization_masters_save_company_branch_department_and_refuse_a_missing_name()
    {
        SignInAdmin();
        Go("OrganizationMasterPage");
        // Each Save with an empty name must raise its own Missing alert before anything is typed.
        foreach (var (save, title) in new[] { ("Save Company", "Missing company"), ("Save Branch", "Missing branch"), ("Save Department", "Missing department") })
        {
            Tap(save);
            Assert.Equal(title, Answer().Title);
        }
        string company = "CO MS" + Sfx, branch = "BR MS" + Sfx, department = "DEP MS" + Sfx;
        Type("Company name", company);
        Tap("Save Company");
        Choose("Search company", company);
        Type("Branch name", branch);
        Tap("Save Branch");
        // The department form has its own company selector, the second with that placeholder,
        // hence nth: 1.
        Choose("Search company", company, nth: 1);
        Choose("Search branch", branch);
        Type("Department name", department);
        Tap("Save Department");

        // No open dialog after the department save means no error alert was raised.
        Assert.Null(Dialog.Open);
        var saved = Store.GetDepartments().Single(d => d.DepartmentName == department);
        Assert.Equal((company, branch), (saved.CompanyName, saved.BranchName));
        Assert.Contains(Store.GetBranches(), b => b.BranchName == branch && b.CompanyName == company);
        var row = Text(Row(department));
        Assert.Contains($"Company: {company}", row);
        Assert.Contains($"Branch: {branch}", row);
    }

    [Fact]
    public void Job13_register_settings_load_and_save_the_start_hour()
    {
        SignInAdmin();
        var before = Store.GetRegisterSettings().StartHour;
        // Picks a start hour unlike the current one, so loading it can be seen: 14, or 15 when it
        // is already 14; the saved hour is three more, 17 or 18.
        int loaded = before == 14 ? 15 : 14, saved = loaded + 3;
        // The hour is set through the client before the page opens, so the page must load it; the
        // original hour is written back at the end.
        Call(c => c.SaveRegisterSettingsAsync(loaded));
        Go("RegisterSettingsPage");
        var slider = Find<Slider>(_ => true, "slider");
        Assert.Equal(loaded, Ui.Run(() => slider.Value));
        Assert.True(Shows($"Current register window: {loaded:00}:00 to next day {loaded:00}:00"), ScreenText());

        Ui.Slide(slider, saved);
        Tap("Save Register Time");
        Assert.Equal("Saved", Answer().Title);
        Assert.Equal(saved, Store.GetRegisterSettings().StartHour);
        Call(c => c.SaveRegisterSettingsAsync(before));
    }

    [Fact]
    public void Job14_vehicle_master_creates_edits_searches_deletes_and_refuses_empty_or_duplicate_numbers()
    {
        SignInAdmin();
        // With another vehicle on the list, a search result holding only the new number shows the
        // filter at work.
        NewVehicle("W");
        Go("VehicleMasterPage");
        // Saving with no number is refused, and so is saving the same number twice; the store
        // still holds exactly one vehicle with that number.
        Tap("Save Vehicle");
        Assert.Equal("Enter a vehicle number.", Answer().Message);
        var number = "MS" + Sfx + "V";
        Type("Vehicle number", number);
        Choose("Select vehicle type", "TRUCK");
        Choose("Select fuel type", "DIESEL");
        Choose("Select status", "AVAILABLE");
        Tap("Save Vehicle");
        Assert.Equal("Vehicle saved.", Answer().Message);
        Tap("Save Vehicle");
        Assert.Equal("This vehicle number already exists.", Answer().Message);
        Assert.Single(Store.GetVehicles(null), v => v.VehicleNo == number);

        Type("Search list by vehicle no", number);
        // List rows join their fields with " | ", the vehicle number first.
        Assert.Equal([number], Items<Vehicle>().Select(row => row.Split(" | ")[0]));
        TapIn(Row(number), "Edit");
        Choose("Select fuel type", "CNG");
        Tap("Update Vehicle");
        Assert.Equal("Vehicle updated.", Answer().Message);
        var stored = Store.GetVehicles(null).Single(v => v.VehicleNo == number);
        Assert.Equal(("TRUCK", "CNG", "AVAILABLE"), (stored.VehicleType, stored.FuelType, stored.Status));
        Assert.Contains("Fuel: CNG", Text(Row(number)));

        // After the delete, the list filtered on the deleted number is empty; the search box is
        // cleared afterwards.
        TapIn(Row(number), "Delete");
        Answer("Delete");
        Assert.Equal("Deleted", Answer().Title);
        Assert.DoesNotContain(Store.GetVehicles(null), v => v.VehicleNo == number);
        Assert.Empty(Items<Vehicle>());
        Type("Search list by vehicle no", "");
    }

    [Fact]
    public void Job15_driver_master_creates_edits_searches_deletes_refuses_a_duplicate_and_handles_documents()
    {
        SignInAdmin();
        NewDriver("W");
        Go("DriverMasterPage");
        // Mobiles here start with 8 and NewDriver's start with 9, so the two cannot clash.
        string name = "DRV MS" + Sfx, mobile = $"8{Sfx}0001";
        Type("Driver name", name);
        Type("Mobile number", mobile);
        Type("License number", "LIC" + Sfx);
        Choose("Select status", "AVAILABLE");
        // The image is written to a fresh temp folder, and its path is the answer given to the
        // Gallery dialog.
        var image = Path.Combine(Directory.CreateTempSubdirectory("mast-").FullName, "id.png");
        File.WriteAllBytes(image, Png);
        Tap("Gallery");
        Answer(image);
        Assert.True(Shows("ID proof image selected."), ScreenText());
        Tap("Save Driver");
        Assert.Equal("Driver saved.", Answer().Message);
        // The store holds the image as Base64 of exactly these bytes.
        Assert.Equal(Convert.ToBase64String(Png), Store.GetDrivers().Single(d => d.MobileNo == mobile).IdProofImageBase64);
        // Saving again with the same mobile must be refused as a duplicate driver.
        Type("Mobile number", mobile);
        Tap("Save Driver");
        Assert.Equal("Duplicate driver", Answer().Title);

        Type("Search list by name / mobile / license", mobile);
        Assert.Single(Items<Driver>());
        TapIn(Row(name), "Edit");
        Type("Driver name", name + " B");
        Tap("Update Driver");
        Assert.Equal("Driver saved.", Answer().Message);
        Assert.Equal(name + " B", Store.GetDrivers().Single(d => d.MobileNo == mobile).DriverName);

        // Tapping the ID label offers a choice. View opens the image page, whose Download opens a
        // file with the same bytes, and Close returns to Driver Master. Choosing Download straight
        // from the label also yields the same bytes.
        Ui.Tap(Ui.Run(() => Ui.Visible(Row(name)).OfType<Label>().First(l => l.Text == "ID")));
        Answer("View");
        Assert.Equal("ID Proof Image", Page.Title);
        Assert.Equal(Png, File.ReadAllBytes(Opened(() => Tap("Download"))));
        Tap("Close");
        Assert.Equal("Driver Master", Page.Title);
        Ui.Tap(Ui.Run(() => Ui.Visible(Row(name)).OfType<Label>().First(l => l.Text == "ID")));
        Assert.Equal(Png, File.ReadAllBytes(Opened(() => Answer("Download"))));

        TapIn(Row(name), "Delete");
        Answer("Delete");
        Assert.Equal("Deleted", Answer().Title);
        Assert.DoesNotContain(Store.GetDrivers(), d => d.MobileNo == mobile);
        Type("Search list by name / mobile / license", "");
    }

    [Fact]
    public void Job16_vehicle_driver_mapping_maps_ticked_drivers_sets_status_and_deletes()
    {
        SignInAdmin();
        var vehicle = NewVehicle("M");
        Driver first = NewDriver("A"), second = NewDriver("B");
        Go("VehicleDriverMappingPage");
        Choose("Search vehicle", vehicle.Number);
        foreach (var driver in new[] { first, second })
            Ui.Check(Ui.Run(() => Ui.Visible(Row(driver.Name + " (")).OfType<CheckBox>().Single()), true);
        Type("Route", "PUNE");
        Tap("Map Selected Drivers");
        Assert.Equal("Saved", Answer().Title);
        // Both ticked drivers are mapped with the typed route, upper-cased as PUNE, and status
        // Active.
        var mapped = Store.GetMappings().Where(m => m.VehicleId == vehicle.VehicleId).ToList();
        Assert.Equal([first.DriverId, second.DriverId], mapped.Select(m => m.DriverId).Order());
        Assert.All(mapped, m => Assert.Equal(("PUNE", "Active"), (m.RouteName, m.Status)));

        var firstRow = $"{vehicle.Number} - {first.Name}";
        // The row's status buttons change the stored status at once, and the row shows the new
        // status.
        TapIn(Row(firstRow), "Inactive");
        Assert.Equal("Inactive", Store.GetMappings().Single(m => m.VehicleId == vehicle.VehicleId && m.DriverId == first.DriverId).Status);
        Assert.Contains("Inactive", Text(Row(firstRow)));
        TapIn(Row(firstRow), "Active");
        Assert.Equal("Active", Store.GetMappings().Single(m => m.VehicleId == vehicle.VehicleId && m.DriverId == first.DriverId).Status);

        // Deleting one mapping leaves the other one in place.
        TapIn(Row($"{vehicle.Number} - {second.Name}"), "Delete");
        Answer("Delete");
        Assert.Equal([first.DriverId], Store.GetMappings().Where(m => m.VehicleId == vehicle.VehicleId).Select(m => m.DriverId));
        Assert.False(Shows($"{vehicle.Number} - {second.Name}"), ScreenText());
    }

    [Fact]
    public void Job17_user_vehicle_assignment_assigns_ticked_vehicles_the_user_sees_only_those_and_deassigns()
    {
        var user = EnsureUser();
        SignInAdmin();
        var vehicles = new[] { NewVehicle("UA"), NewVehicle("UB"), NewVehicle("UC") };
        Go("UserVehicleAssignmentPage");
        Choose("Search user id / name", user.Login);
        // Ticks only the first two of three vehicles; the message counts the assignments updated.
        foreach (var vehicle in vehicles[..2])
            Ui.Check(Ui.Run(() => Ui.Visible(Row(vehicle.Number)).OfType<CheckBox>().Single()), true);
        Tap("Save Selected Vehicles");
        Assert.Equal("2 vehicle assignment(s) updated.", Answer().Message);
        Assert.Equal(2, Items<UserVehicleAssignment>().Count);

        // Signed in as the user, the vehicle master lists only the two assigned vehicles, compared
        // in sorted order.
        SignIn(user.Login, user.Password);
        Go("VehicleMasterPage");
        Type("Search list by vehicle no", "");
        Assert.Equal(vehicles[..2].Select(v => v.Number), Items<Vehicle>().Select(row => row.Split(" | ")[0]).Order());

        SignInAdmin();
        Go("UserVehicleAssignmentPage");
        Choose("Search user id / name", user.Login);
        // De-assigning removes the vehicle both from the store's list for the user and from the
        // screen.
        TapIn(Row($"{vehicles[0].Number} | {user.Login}"), "De-assign");
        Assert.Equal([vehicles[1].Number], Store.GetVehicles(user.Id).Select(v => v.VehicleNo));
        Assert.Equal([vehicles[1].Number], Items<UserVehicleAssignment>().Select(row => row.Split(" | ")[0]));

        // With the API down, choosing the user must show an "API unavailable" alert; every dialog
        // is then dismissed, and UiLoop's error count must not grow.
        var errors = UiLoop.Errors.Count;
        WithApiDown(() =>
        {
            Choose($"{user.Login} - {user.Name}", user.Login);
            Assert.Equal("API unavailable", Answer().Title);
            while (Dialog.Open != null)
                Answer();
        });
        Assert.Equal(errors, UiLoop.Errors.Count);
    }

    [Fact]
    public void Rule_a_delete_the_server_refuses_shows_its_message()
    {
        SignInAdmin();
        var vehicle = NewVehicle("T");
        var driver = NewDriver("T");
        // An open trip on the vehicle makes the server refuse the delete; the trip is deleted at
        // the end.
        var trip = Call(c => c.OpenTripAsync("MSB" + Sfx, vehicle, "TRANS", driver, "0", "0", "0", "100", "PUNE", ""));
        Go("VehicleMasterPage");
        Type("Search list by vehicle no", vehicle.Number);
        TapIn(Row(vehicle.Number), "Delete");
        Answer("Delete");
        var alert = Answer();
        Assert.Equal("Delete failed", alert.Title);
        // The server's refusal text becomes the alert message, and the vehicle stays in both the
        // store and the list.
        Assert.Equal($"Cannot delete vehicle {vehicle.Number} because trip log or vehicle log history already exists for it.", alert.Message);
        Assert.Contains(Store.GetVehicles(null), v => v.VehicleId == vehicle.VehicleId);
        Assert.Single(Items<Vehicle>());
        Type("Search list by vehicle no", "");
        Call(c => c.DeleteTripAsync(trip));
    }

    // ---- helpers ----

    private new static void Go(string route)
    {
        // Adds a check that the route was reached, with the screen text in the failure message.
        AppTest.Go(route);
        Assert.True(Route.Contains(route), $"Not on {route}:\n{ScreenText()}");
    }

    /// <summary>Runs a client call on the UI thread, as the app does, and waits for it.</summary>
    private static T Call<T>(Func<VehicleLogApiClient, Task<T>> call)
    {
        // GetResult blocks the test until the call completes and rethrows its exception, so a
        // failing call fails the test.
        var result = UiLoop.InvokeAsync(() => call(VehicleLogApiClient.Shared)).GetAwaiter().GetResult();
        Ui.WaitIdle();
        return result;
    }

    /// <summary>
    /// Wraps a call with no result as one returning 0, so both overloads take the same path.
    /// </summary>
    private static void Call(Func<VehicleLogApiClient, Task> call) => Call(async c => { await call(c); return 0; });

    /// <summary>
    /// Numbers are "MS", the run suffix and the tag, so different tags stay distinct within a run.
    /// </summary>
    private static Vehicle NewVehicle(string tag) => Call(c => c.SaveVehicleAsync("MS" + Sfx + tag, "VAN", "PETROL", "AVAILABLE"));

    private static Driver NewDriver(string tag)
    {
        // The mobile is 9, the suffix and a four-digit counter; e.g. suffix 12345 on the third
        // driver gives 9123450003.
        var driver = new Driver { Name = $"DRV {tag}{Sfx}", Mobile = $"9{Sfx}{++_drivers:0000}", LicenseNo = $"L{tag}{Sfx}", Status = "AVAILABLE" };
        Call(c => c.CreateDriverAsync(driver));
        // Returns the driver as the app's own list holds it, so it carries the id given on saving;
        // Single fails unless that mobile appears exactly once.
        return Ui.Run(() => AppData.Drivers.Single(d => d.Mobile == driver.Mobile));
    }

    /// <summary>An approved operator who may see the user log report and the vehicle master.</summary>
    private static TestUser EnsureUser()
    {
        // Created once per run; later calls return the cached user.
        if (_user != null)
            return _user;
        // The name holds quotes, a comma and brackets to test escaping in the exports; Id is
        // filled in after registering.
        var user = new TestUser(0, "mast" + Sfx, "pw" + Sfx, "Mast \"Q\", (Tester)");
        var id = Call(c => c.RegisterUserAsync(user.Name, "9000000000", user.Login, user.Password, null)).UserId;
        // Approved as Operator for one year with only UserLogReport and VehicleMaster.
        Call(c => c.ApproveUserAsync(id, DateTime.Today.AddYears(1), "Operator", null, null, null, "UserLogReport,VehicleMaster"));
        return _user = user with { Id = id };
    }

    /// <summary>Picks an option of a searchable selector: types into its box and taps the suggestion, or opens its picker.</summary>
    private static void Choose(string placeholder, string text, int nth = 0)
    {
        // Tries a text entry with that placeholder first; nth picks among several entries sharing
        // it.
        var entry = OnScreen().OfType<Entry>().Where(e => e.Placeholder == placeholder).ElementAtOrDefault(nth);
        if (entry != null)
        {
            Ui.Type(entry, text);
            var (list, index) = Ui.Run(() =>
            {
                // The suggestions are the first CollectionView under the entry's parent; the first
                // item containing the text, ignoring case, is selected.
                var list = Ui.Walk(entry.Parent!).OfType<CollectionView>().First();
                return (list, list.ItemViews.ToList().FindIndex(v => Text(v).Contains(text, StringComparison.OrdinalIgnoreCase)));
            });
            Assert.True(index >= 0, $"No option '{text}' for '{placeholder}':\n{ScreenText()}");
            Ui.Select(list, index);
            return;
        }
        // Without such an entry, the field is a tappable Grid labelled with the placeholder. It
        // opens a picker with a "Search and select" box, where the option is a Button or a
        // tappable Border holding the text.
        Ui.Tap(Find<Grid>(g => g.GestureRecognizers.Count > 0 && Ui.Walk(g).OfType<Label>().Any(l => l.Text == placeholder), $"picker '{placeholder}'"));
        Type("Search and select", text);
        Ui.Tap(Find<View>(v => (v is Microsoft.Maui.Controls.Button b ? b.Text ?? "" : v is Border && v.GestureRecognizers.Count > 0 ? Text(v) : "")
            .Contains(text, StringComparison.OrdinalIgnoreCase), $"option '{text}'"));
    }

    /// <summary>The labels an element shows, joined.</summary>
    private static string Text(Element element) =>
        Ui.Run(() => string.Join(" | ", Ui.Visible(element).OfType<Label>().Select(l => l.Text).Where(t => !string.IsNullOrEmpty(t))));

    /// <summary>The first list item on screen that shows the text.</summary>
    private static View Row(string text) =>
        Ui.Run(() => Ui.Visible().OfType<CollectionView>().SelectMany(l => l.ItemViews).FirstOrDefault(v => Text(v).Contains(text, StringComparison.OrdinalIgnoreCase)))
        ?? throw new Xunit.Sdk.XunitException($"No row '{text}' on screen:\n{ScreenText()}");

    /// <summary>
    /// Matches by substring and takes the first hit, so the text must not also appear inside an
    /// earlier button of the row.
    /// </summary>
    private static void TapIn(View row, string button) =>
        Ui.Tap(Ui.Run(() => Ui.Visible(row).OfType<Button>().First(b => (b.Text ?? "").Contains(button))));

    /// <summary>What each item of the page's list of T shows.</summary>
    private static List<string> Items<T>() => Ui.Run(() =>
        Ui.Walk(Ui.CurrentPage!).OfType<CollectionView>().First(l => l.ItemsSource is IEnumerable<T>).ItemViews.Select(Text).ToList());

    /// <summary>The one file or URI that the action opened.</summary>
    private static string Opened(Action action)
    {
        var before = Launcher.Opened.Count;
        action();
        // Assert.Single fails when the action opened nothing or more than one thing; no waiting is
        // done.
        return Assert.Single(Launcher.Opened.Skip(before));
    }
}
