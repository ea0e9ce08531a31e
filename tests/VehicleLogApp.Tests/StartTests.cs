namespace VehicleLogApp.Tests;

public sealed class StartTests(AppFixture app) : AppTest(app)
{
    [Fact]
    public void Job01_after_the_splash_the_login_screen_shows_the_api_connected()
    {
        Assert.Contains("LoginPage", Route);
        Assert.True(Shows("API Connected"), ScreenText());
    }

    [Fact]
    public void Job04_admin_signs_in_and_reaches_the_dashboard()
    {
        SignInAdmin();
        Assert.Contains("MainPage", Route);
    }
}
