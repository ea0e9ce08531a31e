using Microsoft.AspNetCore.Builder;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using VehicleLogApi;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCaseOrderer("VehicleLogApp.Tests.ByName", "VehicleLogApp.Tests")]

namespace VehicleLogApp.Tests;

/// <summary>The API stand-in in-process on a free loopback port, and the app started once through the host's path.</summary>
public sealed class AppFixture : IDisposable
{
    public const string AdminPassword = "admin-test-1";

    public AppFixture()
    {
        // Each run gets a fresh temp folder, handed to the app through the variable before it
        // starts, so the app's files never mix with an earlier run's.
        AppData = Directory.CreateTempSubdirectory("vehiclelog-tests-").FullName;
        Environment.SetEnvironmentVariable("VEHICLELOG_APPDATA", AppData);
        // Port 0 lets the OS pick a free loopback port. The real address is only known once the
        // server has started.
        Api = ApiServer.Build(["--urls", "http://127.0.0.1:0", "--AdminPassword", AdminPassword]);
        Api.StartAsync().GetAwaiter().GetResult();
        ApiUrl = Api.Urls.First();
        // Must be set before Ui.Start so the app reaches this API from its first request.
        Preferences.Default.Set("VehicleLogApiBaseUrl", ApiUrl);
        UiLoop.ManualTimers = true;
        Ui.Start(VEHICLELOGAPP.MauiProgram.CreateMauiApp);
        Ui.WaitIdle();
    }

    public WebApplication Api { get; }
    public string ApiUrl { get; }
    public string AppData { get; }

    public void Dispose() => Api.StopAsync().GetAwaiter().GetResult();
}

/// <summary>
/// Every AppTest class shares this one fixture, so the app and the API start once per run.
/// </summary>
[CollectionDefinition("App")]
public sealed class AppCollection : ICollectionFixture<AppFixture>;

/// <summary>Runs a class's tests in the order of their names.</summary>
public sealed class ByName : Xunit.Sdk.ITestCaseOrderer
{
    /// <summary>
    /// Ordinal order puts "Job…" tests before "Rule…" tests ('J' &lt; 'R'), and "Job11" before
    /// "Job12". Rule tests may lean on what the job tests left behind.
    /// </summary>
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : Xunit.Abstractions.ITestCase =>
        testCases.OrderBy(test => test.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// <summary>What a user does and sees, through the stand-in's automation.</summary>
[Collection("App")]
public abstract class AppTest
{
    protected AppTest(AppFixture app) => App = app;

    protected AppFixture App { get; }

    protected static Page Page => Ui.Run(() => Ui.CurrentPage)!;

    protected static List<Element> OnScreen() => Ui.Run(() => Ui.Visible().ToList());

    protected static string ScreenText() => Ui.Describe([]);

    protected static T Find<T>(Func<T, bool> match, string what) where T : Element =>
        OnScreen().OfType<T>().FirstOrDefault(match) ?? throw new Xunit.Sdk.XunitException($"No {what} on screen:\n{ScreenText()}");

    protected static Button Button(string text) => Find<Button>(b => (b.Text ?? "").Contains(text, StringComparison.OrdinalIgnoreCase), $"button '{text}'");

    protected static Entry Entry(string placeholder) => Find<Entry>(e => (e.Placeholder ?? "").Contains(placeholder, StringComparison.OrdinalIgnoreCase), $"entry '{placeholder}'");

    protected static bool Shows(string text) => OnScreen().OfType<Label>().Any(l => (l.Text ?? "").Contains(text, StringComparison.OrdinalIgnoreCase));

    protected static void Tap(string buttonText) => Ui.Tap(Button(buttonText));

    protected static void Type(string placeholder, string text) => Ui.Type(Entry(placeholder), text);

    /// <summary>Answers the open dialog and returns it (its title and message are what the user read).</summary>
    protected static Dialog Answer(string button = "OK")
    {
        var dialog = Dialog.Open ?? throw new Xunit.Sdk.XunitException($"No dialog is open:\n{ScreenText()}");
        Ui.Answer(button);
        return dialog;
    }

    /// <summary>Opens a menu route once the busy overlay is down (the Shell refuses navigation while busy).</summary>
    protected static void Go(string route)
    {
        // SpinUntil gives up after 10 s without throwing, and navigation is then tried anyway.
        SpinWait.SpinUntil(() => !UiKit.IsBusy, TimeSpan.FromSeconds(10));
        Ui.GoTo(route);
    }

    protected static string DeadUrl()
    {
        // Binding port 0 and closing the listener at once yields a loopback port with nothing
        // listening, so connections to it are refused.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>Does the steps with the app's API URL at a closed port, then points it back at the API.</summary>
    protected void WithApiDown(Action steps)
    {
        // Ui.Run takes a function, hence the dummy 0.
        Ui.Run(() => { VehicleLogApiClient.Shared.SetBaseUrl(DeadUrl()); return 0; });
        try
        {
            steps();
        }
        finally
        {
            // Restored in finally so that a failed step does not leave later tests without the
            // API.
            Ui.Run(() => { VehicleLogApiClient.Shared.SetBaseUrl(App.ApiUrl); return 0; });
        }
    }

    protected static string Route => Ui.Run(() => Shell.Current?.CurrentState?.Location.ToString() ?? "");

    /// <summary>Signs out whoever is signed in, then signs in through the Login screen.</summary>
    protected static void SignIn(string userId, string password)
    {
        // Signing out first means the Login screen is really used, even when someone is still
        // signed in.
        SignOut();
        Go("LoginPage");
        Type("User ID", userId);
        Type("Password", password);
        Tap("Login");
    }

    protected void SignInAdmin() => SignIn("admin", AppFixture.AdminPassword);

    protected static void SignOut()
    {
        // A dialog left open by an earlier test would block navigation. The loop repeats because
        // answering one dialog may open another.
        while (Dialog.Open != null)
            Answer(Dialog.Open.Buttons[^1]);
        while (Ui.Run(() => Ui.CurrentPage?.Navigation.ModalStack.Count ?? 0) > 0)
            Ui.Back();
        // LogoutPage is only visited when a user is signed in.
        if (Ui.Run(() => AppSession.CurrentUser) != null)
            Go("LogoutPage");
    }
}
