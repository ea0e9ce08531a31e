/*
 * AccountTest sets up users on the server through synchronous HTTP calls and reads UI state on the
 * UI thread through Ui.Run, and AccountTests uses both to act as a user. It signs in, edits the
 * API URL, registers, opens dashboard cards, changes the password, logs out, goes idle, waits for
 * the background refresh and checks permission gating, then checks both the screen and what the
 * server stored. All tests share one running app, one API and static state (the id counter, the
 * HTTP client, the signed-in session and the saved preferences). So each test makes its own user
 * with a unique id and signs out or signs in again before it acts.
 */
using System.Net.Http.Json;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using VehicleLogApi;

namespace VehicleLogApp.Tests;

/// <summary>Server-side setup and checks over HTTP, and the screen helpers that the account and approval tests share.</summary>
public abstract class AccountTest(AppFixture app) : AppTest(app)
{
    /// <summary>
    /// Every user made by NewUser gets this password, so SignIn(id, Pw) works for them; wrong
    /// passwords in the tests are built from it.
    /// </summary>
    protected const string Pw = "pw-1";
    /// <summary>
    /// Static so the count carries across the separate class instances that xUnit creates for each
    /// test; the first call returns 1.
    /// </summary>
    private static int _next;
    private static HttpClient? _http;

    /// <summary>
    /// Built on first use and then kept in the static field, so every test reuses one client aimed
    /// at the fixture's API.
    /// </summary>
    private HttpClient Http => _http ??= new HttpClient { BaseAddress = new Uri(App.ApiUrl) };

    /// <summary>
    /// Interlocked.Increment returns the new count, so the first NewId("rg") yields "acrg1" and
    /// later calls never repeat an id.
    /// </summary>
    protected static string NewId(string prefix) => $"ac{prefix}{Interlocked.Increment(ref _next)}";

    /// <summary>
    /// Blocks on the async call so tests stay synchronous; the null-forgiving operator lets a JSON
    /// null come back typed as non-null.
    /// </summary>
    protected T Get<T>(string path) => Http.GetFromJsonAsync<T>(path).GetAwaiter().GetResult()!;

    /// <summary>
    /// A missing body is sent as an empty JSON object, and EnsureSuccessStatusCode throws on any
    /// non-2xx status, so a failed setup step fails the test here instead of surfacing later as a
    /// screen mismatch.
    /// </summary>
    protected HttpResponseMessage Post(string path, object? body = null) =>
        Http.PostAsJsonAsync(path, body ?? new { }).GetAwaiter().GetResult().EnsureSuccessStatusCode();

    /// <summary>
    /// Reads the body of the already checked response as T.
    /// </summary>
    protected T Post<T>(string path, object body) => Post(path, body).Content.ReadFromJsonAsync<T>().GetAwaiter().GetResult()!;

    /// <summary>Registers a user and, unless told otherwise, approves them with the permissions given.</summary>
    protected int NewUser(string loginId, string permissions, string role = "Operator", DateTime? expiry = null, bool approve = true)
    {
        // The full name is "Test " plus the login id, which Job05 expects in the "Signed in as"
        // line.
        var user = Post<UserDto>("/api/auth/register", new { fullName = "Test " + loginId, mobileNo = "9876543210", userLoginId = loginId, password = Pw });
        // The default expiry is a year from today; the refused-sign-in rule passes yesterday to
        // get an expired user, and an empty permission string approves a user with no gated
        // screens.
        if (approve)
            Post($"/api/users/{user.UserId}/approve", new { expiryDate = expiry ?? DateTime.Today.AddYears(1), roleName = role, permissionCsv = permissions });
        return user.UserId;
    }

    /// <summary>The user as the server holds them (with the password: asked as the Administrator, user 1).</summary>
    protected UserDto? User(string loginId) => Get<List<UserDto>>("/api/users?requestUserId=1").FirstOrDefault(u => u.UserLoginId == loginId);

    /// <summary>
    /// Null whenever nobody is signed in, which is how tests check that a session ended.
    /// </summary>
    protected static AppUser? Session => Ui.Run(() => AppSession.CurrentUser);

    /// <summary>
    /// Needs an exact label match, unlike Shows, which matches any part of the text without regard
    /// to case.
    /// </summary>
    protected static bool Visible(string text) => Ui.Run(() => OnScreen().OfType<Label>().Any(l => l.Text == text));

    /// <summary>
    /// A null Text reads as an empty string.
    /// </summary>
    protected static string Text(InputView input) => Ui.Run(() => input.Text ?? "");

    /// <summary>
    /// Finds the first label with exactly this text, takes its parent as a Layout and returns the
    /// first CheckBox among that parent's children. It throws if there is no such label or box, or
    /// if the parent is not a Layout.
    /// </summary>
    protected static CheckBox Box(string label) =>
        Ui.Run(() => ((Layout)OnScreen().OfType<Label>().First(l => l.Text == label).Parent).Children.OfType<CheckBox>().First());

    protected static bool IsChecked(string label) => Ui.Run(() => Box(label).IsChecked);

    /// <summary>Types into a searchable selector and picks the first match from its list.</summary>
    protected static void Choose(string placeholder, string text)
    {
        // The list searched is the first CollectionView visible under the entry's parent, and item
        // 0 is selected, so the typed text must put the wanted match first.
        var entry = Entry(placeholder);
        Ui.Type(entry, text);
        Ui.Select(Ui.Run(() => Ui.Visible(entry.Parent).OfType<CollectionView>().First()), 0);
    }

    /// <summary>
    /// Sorted so menu comparisons do not depend on menu order; a null title reads as an empty
    /// string.
    /// </summary>
    protected static List<string> MenuTitles() => Ui.Menu().Select(item => Ui.Run(() => item.Title ?? "")).Order().ToList();
}

public sealed class AccountTests(AppFixture app) : AccountTest(app)
{
    /// <summary>
    /// Menu entries every signed-in user has whatever their permissions; tests add the permitted
    /// titles and sort before comparing.
    /// </summary>
    private static readonly string[] Signed = ["Dashboard", "Change Password", "Logout"];

    [Fact]
    public void Job01_after_the_splash_login_shows_whether_the_api_is_connected()
    {
        SignOut();
        // Once signed out, the window's root page is the AppShell itself.
        Assert.True(Ui.Run(() => Application.Current!.Windows[0].Page is AppShell));
        Go("LoginPage");
        Assert.True(Shows("API Connected"), ScreenText());
        WithApiDown(() =>
        {
            // Leaving and coming back to LoginPage makes it check the connection again, this time
            // against the closed port.
            Go("RegistrationPage");
            Go("LoginPage");
            Assert.True(Shows("API Not Connected"), ScreenText());
        });
    }

    [Fact]
    public void Job02_api_settings_refuse_an_empty_or_unreachable_url_and_save_a_working_one()
    {
        SignOut();
        Go("LoginPage");
        Tap("Edit API URL");
        Type("API URL", "");
        Tap("Test and Save");
        Assert.Equal("Missing API URL", Answer().Title);
        Type("API URL", DeadUrl());
        Tap("Test and Save");
        Assert.Equal("Connection failed", Answer().Title);
        Assert.True(Shows("Could not connect to API."));
        // A different saved URL beforehand proves that the save below overwrites it.
        Preferences.Default.Set("VehicleLogApiBaseUrl", "http://stale.invalid");
        try
        {
            // The URL is typed without its scheme and with a trailing slash; the saved value must
            // still equal App.ApiUrl, so saving adds the scheme and drops the slash.
            Type("API URL", App.ApiUrl.Replace("http://", "") + "/");
            Tap("Test and Save");
            Assert.Equal("Saved", Answer().Title);
            Assert.Equal(App.ApiUrl, Preferences.Default.Get("VehicleLogApiBaseUrl", ""));
            Assert.Contains("LoginPage", Route);
            Assert.True(Shows("API Connected"));
        }
        finally
        {
            // Restores both the saved preference and the shared client even when an assertion
            // fails, because later tests use them.
            Preferences.Default.Set("VehicleLogApiBaseUrl", App.ApiUrl);
            Ui.Run(() => { VehicleLogApiClient.Shared.SetBaseUrl(App.ApiUrl); return 0; });
        }
    }

    [Fact]
    public void Job03_register_checks_the_user_id_refuses_missing_fields_and_stores_a_pending_user()
    {
        SignOut();
        Go("LoginPage");
        Tap("Create Account");
        // The server's admin id is "admin", so this checks that the availability test ignores
        // case.
        Type("User ID", "ADMIN");
        Assert.True(Shows("User ID already exists."), ScreenText());
        // Tapped before the other fields are filled in, so registration must refuse.
        Tap("Register User");
        Assert.Equal("Missing details", Answer().Title);
        var id = NewId("rg");
        Type("User ID", id);
        Assert.True(Shows("User ID is available."), ScreenText());
        Type("Full name", "New Person");
        Type("Mobile number", "9876543210");
        Type("Password", Pw);
        Tap("Register User");
        Assert.Equal("Saved", Answer().Title);
        var user = User(id)!;
        // A newly registered user is an unapproved, inactive Operator with the password stored as
        // typed.
        Assert.Equal(("New Person", "9876543210", "Operator", false, false, Pw), (user.FullName, user.MobileNo, user.RoleName, user.IsApproved, user.IsActive, user.Password));
    }

    [Fact]
    public void Job04_an_approved_user_reaches_the_dashboard_with_the_menu_of_their_permissions()
    {
        var id = NewId("lg");
        NewUser(id, "VehicleLog,TripReport");
        SignIn(id, Pw);
        Assert.Contains("MainPage", Route);
        Assert.Equal(id, Session?.UserLoginId);
        // Exactly the always-present entries plus the titles of the two granted permissions.
        Assert.Equal(Signed.Concat(["Vehicle Log Entry", "Trip Report"]).Order(), MenuTitles());
    }

    [Fact]
    public void Job05_dashboard_shows_the_user_and_counts_opens_permitted_cards_and_switches_theme()
    {
        var id = NewId("db");
        var userId = NewUser(id, "VehicleMaster");
        var vehicle = Post<VehicleDto>("/api/vehicles", new { vehicleNo = id.ToUpperInvariant(), vehicleType = "Truck", fuelType = "Diesel", status = "Active", createdByUserId = userId });
        // The user id padded to nine digits gives each run a distinct mobile number, for example
        // user 42 gives "7000000042".
        var driver = Post<DriverDto>("/api/drivers", new { driverName = "Driver " + id, mobileNo = $"7{userId:D9}", licenseNo = "L" + id, status = "Active" });
        var trip = Post<TripDto>("/api/trips", new { biltyNo = "B" + id, vehicleId = vehicle.VehicleId, transporterName = "T", driverId = driver.DriverId, userId, odometerReading = 100m });
        SignIn(id, Pw);
        Assert.True(Shows($"Signed in as Test {id}"));
        // Expected to be 1 (the vehicle created above), while the drivers card must equal the
        // server-wide summary.
        Assert.Equal("1", CardNumber("Total Vehicles"));
        Assert.Equal(Get<DashboardSummaryDto>("/api/dashboard/summary").TotalDrivers.ToString(), CardNumber("Total Drivers"));
        Assert.Equal("1", CardNumber("Trip Log Report"));
        Assert.True(Shows("Open 1 | Closed 0"));

        // VehicleMaster is granted, so this card opens its page; the drivers card below leaves the
        // user on the Dashboard because DriverMaster is not granted.
        TapCard("Total Vehicles");
        Assert.Contains("VehicleMasterPage", Route);
        Go("MainPage");
        TapCard("Total Drivers");
        Assert.Contains("MainPage", Route);

        // The first Switch on screen is taken to be the theme switch.
        var theme = Find<Switch>(_ => true, "theme switch");
        Ui.Toggle(theme, true);
        Assert.Equal(AppTheme.Dark, Ui.Run(() => Application.Current!.UserAppTheme));
        Ui.Toggle(theme, false);
        Assert.Equal(AppTheme.Light, Ui.Run(() => Application.Current!.UserAppTheme));

        // The trip is deleted first because it refers to the vehicle and the driver.
        Post($"/api/trips/{trip.TripId}/delete");
        Post($"/api/vehicles/{vehicle.VehicleId}/delete");
        Post($"/api/drivers/{driver.DriverId}/delete");
    }

    private static Label CardTitle(string title) => Find<Label>(l => l.Text == title, $"card '{title}'");

    /// <summary>
    /// The number is the second child of the layout that holds the title label.
    /// </summary>
    private static string CardNumber(string title) => Ui.Run(() => ((Label)((Layout)CardTitle(title).Parent).Children[1]).Text ?? "");

    /// <summary>Taps the card if it takes taps at all (a card the user may not open may take none).</summary>
    private static void TapCard(string title)
    {
        // The tappable card is three parents above its title label.
        var card = Ui.Run(() => CardTitle(title).Parent.Parent.Parent as View);
        if (Ui.Run(() => card!.GestureRecognizers.Count > 0))
            Ui.Tap(card!);
    }

    [Fact]
    public void Job06_change_password_refuses_a_mismatch_then_only_the_new_password_works()
    {
        var id = NewId("pw");
        NewUser(id, "");
        SignIn(id, Pw);
        Go("ChangePasswordPage");
        Type("Old password", Pw);
        Type("New password", "new-pw-2");
        Type("Confirm password", "new-pw-3");
        // The mismatch message appears as soon as the fields differ, and tapping still refuses the
        // change.
        Assert.True(Shows("Confirm password does not match."));
        Tap("Change Password");
        Assert.Equal("Invalid password", Answer().Title);
        Type("Confirm password", "new-pw-2");
        Tap("Change Password");
        Assert.Equal("Updated", Answer().Title);
        // A successful change ends the session, so the new password is proved by signing in again.
        Assert.Null(Session);
        Assert.Contains("LoginPage", Route);
        SignIn(id, Pw);
        Assert.Equal("Login failed", Answer().Title);
        SignIn(id, "new-pw-2");
        Assert.Contains("MainPage", Route);
    }

    [Fact]
    public void Job07_logout_ends_the_session_shows_login_and_is_logged()
    {
        var id = NewId("lo");
        var userId = NewUser(id, "TripLog");
        SignIn(id, Pw);
        Go("LogoutPage");
        Assert.Null(Session);
        Assert.Contains("LoginPage", Route);
        Assert.True(Shows("API Connected"), ScreenText());
        // A signed-out menu has exactly these three entries.
        Assert.Equal(["API Settings", "Login", "Registration"], MenuTitles());
        var logs = Get<List<ActivityLogDto>>($"/api/user-activity-logs?userId={userId}&formName=Authentication");
        Assert.Contains(logs, log => log.ActionName == "Logout" && log.UserLoginId == id);
    }

    [Fact]
    public void Job08_twenty_idle_minutes_end_the_session()
    {
        var id = NewId("id");
        NewUser(id, "TripLog");
        SignIn(id, Pw);
        Go("ChangePasswordPage");
        // 19 idle minutes keep the session and 20 end it, which puts the limit between the two.
        IdleFor(19);
        Assert.NotNull(Session);
        IdleFor(20);
        Assert.Null(Session);
        Assert.Contains("LoginPage", Route);
        Assert.Equal(["API Settings", "Login", "Registration"], MenuTitles());
    }

    private static void IdleFor(int minutes)
    {
        Ui.Run(() =>
        {
            // Moves the last activity time back through reflection instead of waiting in real
            // time.
            typeof(AppSession).GetProperty(nameof(AppSession.LastActivityUtc))!.SetValue(null, DateTime.UtcNow.AddMinutes(-minutes));
            return 0;
        });
        // The fixture sets manual timers, so due timers only fire when run here.
        Ui.RunTimersNow();
    }

    [Fact]
    public void Job09_the_dashboard_refreshes_itself_in_the_background_without_the_busy_overlay()
    {
        SignInAdmin();
        var before = int.Parse(CardNumber("Total Vehicles"));
        var vehicle = Post<VehicleDto>("/api/vehicles", new { vehicleNo = NewId("bg").ToUpperInvariant(), vehicleType = "Van", fuelType = "Diesel", status = "Active" });
        var busyShown = 0;
        // Counts only the events that turn the busy overlay on.
        Action<bool> watch = busy => busyShown += busy ? 1 : 0;
        Ui.Run(() => { UiKit.BusyChanged += watch; return 0; });
        try
        {
            Ui.RunTimersNow();
        }
        finally
        {
            // Unsubscribed in finally so the handler cannot outlive this test.
            Ui.Run(() => { UiKit.BusyChanged -= watch; return 0; });
        }
        Assert.Equal((before + 1).ToString(), CardNumber("Total Vehicles"));
        Assert.Equal(0, busyShown);
        Post($"/api/vehicles/{vehicle.VehicleId}/delete");
    }

    [Theory]
    [InlineData("wrong password")]
    [InlineData("pending")]
    [InlineData("disapproved")]
    [InlineData("expired")]
    public void Rule_sign_in_is_refused(string state)
    {
        var id = NewId("rf");
        // "expired" approves with yesterday as the expiry, and "pending" skips approval
        // altogether.
        var userId = NewUser(id, "TripLog", expiry: state == "expired" ? DateTime.Today.AddDays(-1) : null, approve: state != "pending");
        if (state == "disapproved")
            Post($"/api/users/{userId}/disapprove");
        SignIn(id, state == "wrong password" ? "not-" + Pw : Pw);
        Assert.Equal("Login failed", Answer().Title);
        Assert.Null(Session);
        Assert.Contains("LoginPage", Route);
    }

    /// <summary>
    /// Permission key, route and menu title for each gated screen; OrgMasters unlocks two of them.
    /// </summary>
    private static readonly (string Permission, string Route, string Title)[] Gated =
    [
        ("OrgMasters", "OrganizationMasterPage", "Organization Masters"), ("UserLogReport", "UserLogReportPage", "User Log Report"),
        ("OrgMasters", "RegisterSettingsPage", "Register Settings"), ("DriverMaster", "DriverMasterPage", "Driver Master"),
        ("UserApproval", "AdminUserApprovalPage", "User Approval"), ("UserVehicleMap", "UserVehicleAssignmentPage", "User Vehicle Assignment"),
        ("VehicleMaster", "VehicleMasterPage", "Vehicle Master"), ("TripLog", "TripLogEntryPage", "Trip Log Entry"),
        ("VehicleMapping", "VehicleDriverMappingPage", "Vehicle Driver Mapping"), ("TripFuelReport", "TripFuelReportPage", "Trip Fuel/Expenses Report"),
        ("VehicleLog", "VehicleLogEntryPage", "Vehicle Log Entry"), ("Reports", "VehicleWiseLogReportPage", "Vehicle Wise Log Report"),
        ("TripReport", "TripReportPage", "Trip Report"),
    ];

    /// <summary>The menu shows exactly the permitted screens, and a route the user lacks falls back to the Dashboard
    /// (to Login when signed out). The two halves of the permissions together try every key both ways.</summary>
    [Theory]
    [InlineData("")]
    [InlineData("OrgMasters,UserApproval,VehicleMaster,VehicleMapping,VehicleLog,TripReport")]
    [InlineData("UserLogReport,DriverMaster,UserVehicleMap,TripLog,TripFuelReport,Reports")]
    public void Rule_the_menu_and_the_routes_follow_the_permissions(string permissions)
    {
        // "".Split(',') yields one empty string, which matches no key, so the empty case allows
        // nothing.
        var allowed = Gated.Where(g => permissions.Split(',').Contains(g.Permission)).ToList();
        if (permissions == "")
        {
            SignOut();
            // Going to MainPage while signed out must land on Login.
            Go("RegistrationPage");
            Go("MainPage");
            Assert.Contains("LoginPage", Route);
            Go("ChangePasswordPage");
            Go("RegistrationPage");
            Go("TripReportPage");
            Assert.Contains("LoginPage", Route);
            Assert.Equal(["API Settings", "Login", "Registration"], MenuTitles());
            return;
        }
        var id = NewId("pm");
        NewUser(id, permissions);
        SignIn(id, Pw);
        Assert.Equal(Signed.Concat(allowed.Select(g => g.Title)).Order(), MenuTitles());
        // Starts from a page open to every signed-in user, so each route below is reached from a
        // known place.
        Go("ChangePasswordPage");
        foreach (var (_, route, _) in Gated)
        {
            Go(route);
            // Dismisses any dialog raised by the navigation with its last button before the route
            // is read.
            while (Dialog.Open != null)
                Answer(Dialog.Open.Buttons[^1]);
            Assert.EndsWith(allowed.Any(g => g.Route == route) ? route : "MainPage", Route);
        }
    }
}

