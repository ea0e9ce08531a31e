/*
 * Builds the dashboard layout in code and keeps its count labels up to date. The constructor
 * builds a header with the signed-in user and a theme switch, then four cards. Each card gets a
 * tap that opens a Shell route only when the session allows it. On appearing, and on silent
 * refreshes, one summary fetch from the API client fills both the XAML-named labels and the
 * code-built labels. A shared loading flag keeps refreshes from overlapping, and only the
 * busy-style refresh replays the staggered card entrance animation. The static helpers let other
 * pages check access and raise a first-active-vehicle alert.
 */
using System.Collections.Generic;

namespace VEHICLELOGAPP;

public partial class MainPage : ContentPage, ISilentRefreshPage
{
    /// <summary>
    /// These labels are created once and passed into the cards, so UpdateCodeDashboard can change
    /// their Text later without rebuilding the layout.
    /// </summary>
    private readonly Label _codeSignedInUserLabel = UiKit.Muted("Signed in");
    private readonly Label _codeVehicleCount = CodeDashboardNumber();
    private readonly Label _codeDriverCount = CodeDashboardNumber();
    private readonly Label _codeLogCount = CodeDashboardNumber();
    private readonly Label _codeLogRange = UiKit.Muted("Current register window");
    private readonly Switch _codeThemeSwitch = new();
    /// <summary>
    /// The list order matches the on-screen order, and each card's index here sets its animation
    /// delay.
    /// </summary>
    private readonly List<Border> _codeDashboardCards = new();
    /// <summary>
    /// Set when a refresh starts and cleared in its finally block; while it is set, later refresh
    /// calls return at once.
    /// </summary>
    private bool _isDashboardLoading;

    public MainPage()
    {
        InitializeComponent();
        ThemeSwitch.IsToggled = Application.Current?.RequestedTheme == AppTheme.Dark;
        SignedInUserLabel.Text = AppSession.CurrentUser == null
            ? "Signed in"
            : $"Signed in as {AppSession.CurrentUser.FullName}";
        // BuildCodeDashboard assigns Content, so the layout it builds replaces the Content set by
        // InitializeComponent.
        BuildCodeDashboard();
    }

    private void BuildCodeDashboard()
    {
        _codeThemeSwitch.IsToggled = Application.Current?.RequestedTheme == AppTheme.Dark;
        // Removing the handler before adding it keeps exactly one subscription if this method runs
        // again on the same switch.
        _codeThemeSwitch.Toggled -= OnThemeSwitchToggled;
        _codeThemeSwitch.Toggled += OnThemeSwitchToggled;
        _codeSignedInUserLabel.Text = AppSession.CurrentUser == null
            ? "Signed in"
            : $"Signed in as {AppSession.CurrentUser.FullName}";

        var root = UiKit.PageRoot();
        // Cleared so a rebuild animates only the new cards, not stale ones.
        _codeDashboardCards.Clear();
        var page = new VerticalStackLayout
        {
            Padding = new Thickness(20, 16, 20, 24),
            Spacing = 12,
            MaximumWidthRequest = 1180
        };

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Star },
                new ColumnDefinition { Width = GridLength.Auto }
            },
            ColumnSpacing = 10
        };
        var identity = new VerticalStackLayout { Spacing = 2 };
        identity.Children.Add(UiKit.Title("Dashboard"));
        identity.Children.Add(_codeSignedInUserLabel);
        // The identity stack takes the star column and fills the spare width, so the switch in the
        // auto column sits at the right edge.
        header.Add(identity, 0, 0);
        header.Add(_codeThemeSwitch, 1, 0);
        page.Children.Add(header);

        var vehicleCard = CodeDashboardCard("icon_vehicle.png", "Total Vehicles", _codeVehicleCount, UiKit.Muted("Tap to open vehicle list"), Color.FromArgb("#1A8FE3"));
        // Without the permission the card is still shown, but it has no tap recognizer and does
        // nothing when tapped.
        AddPermissionTap(vehicleCard, "VehicleMaster", "//VehicleMasterPage");
        // The card starts hidden and stays hidden until AnimateDashboardCardsAsync runs after a
        // busy refresh.
        PrepareDashboardCard(vehicleCard);
        _codeDashboardCards.Add(vehicleCard);
        page.Children.Add(vehicleCard);

        var driverCard = CodeDashboardCard("icon_driver.png", "Total Drivers", _codeDriverCount, UiKit.Muted("Tap to open driver list"), Color.FromArgb("#16A34A"));
        AddPermissionTap(driverCard, "DriverMaster", "//DriverMasterPage");
        PrepareDashboardCard(driverCard);
        _codeDashboardCards.Add(driverCard);
        page.Children.Add(driverCard);

        // This card shows a fixed "+" instead of a count, so no refresh changes it.
        var entryCard = CodeDashboardCard("icon_log.png", "Trip Log Entry", new Label { Text = "+", FontSize = 32, FontFamily = "OpenSansSemibold", TextColor = Color.FromArgb("#172033") }, UiKit.Muted("Open or continue trip entries"), Color.FromArgb("#0F766E"));
        AddPermissionTap(entryCard, "TripLog", "//TripLogEntryPage");
        PrepareDashboardCard(entryCard);
        _codeDashboardCards.Add(entryCard);
        page.Children.Add(entryCard);

        // _codeLogRange is the detail line, which UpdateCodeDashboard replaces with the open and
        // closed trip counts.
        var logCard = CodeDashboardCard("icon_report.png", "Trip Log Report", _codeLogCount, _codeLogRange, Color.FromArgb("#D97706"));
        AddPermissionTap(logCard, "TripReport", "//TripReportPage");
        PrepareDashboardCard(logCard);
        _codeDashboardCards.Add(logCard);
        page.Children.Add(logCard);

        root.Children.Add(new ScrollView { Content = page });
        Content = root;
    }

    /// <summary>
    /// This is the start state: invisible, offset 42 units down and at 95.5% size. The animation
    /// brings each value back to 1, 0 and 1.
    /// </summary>
    private static void PrepareDashboardCard(VisualElement card)
    {
        card.Opacity = 0;
        card.TranslationY = 42;
        card.Scale = 0.955;
    }

    public async Task AnimateDashboardCardsAsync()
    {
        // With no cards there is nothing to animate, so the task completes at once.
        if (_codeDashboardCards.Count == 0)
        {
            return;
        }

        foreach (var card in _codeDashboardCards)
        {
            card.AbortAnimation("dashboard-card-open");
            // Every card is reset to the start state first, so a repeated call replays from hidden
            // rather than from the last frame.
            PrepareDashboardCard(card);
        }

        var animations = new List<Task>();

        for (var index = 0; index < _codeDashboardCards.Count; index++)
        {
            var card = _codeDashboardCards[index];
            // The delay grows with the card's index. The four cards start at 0, 70, 140 and 210
            // ms.
            animations.Add(AnimateDashboardCardAsync(card, index * 70));
        }

        // This completes only when the last card's three animations have finished.
        await Task.WhenAll(animations);
    }

    private static async Task AnimateDashboardCardAsync(VisualElement card, int delay)
    {
        // The first card has delay 0 and starts without waiting.
        if (delay > 0)
        {
            await Task.Delay(delay);
        }

        // Fade, slide and scale run together, and the slowest takes 390 ms. The last card, delayed
        // 210 ms, settles about 600 ms after the call.
        await Task.WhenAll(
            card.FadeTo(1, 260, Easing.CubicOut),
            card.TranslateTo(0, 0, 390, Easing.SpringOut),
            card.ScaleTo(1, 360, Easing.CubicOut));
    }

    private static void AddPermissionTap(Border card, string permission, string route)
    {
        // Admins bypass the check; everyone else needs AppSession.Can to grant the named
        // permission.
        if (!AppSession.IsAdmin && !AppSession.Can(permission))
        {
            return;
        }

        card.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () => await Shell.Current.GoToAsync(route))
        });
    }

    /// <summary>
    /// This mirrors the XAML label updates for the code-built labels. For example, OpenTrips 3 and
    /// ClosedTrips 5 give "Open 3 | Closed 5".
    /// </summary>
    private void UpdateCodeDashboard(DashboardSummary summary)
    {
        _codeSignedInUserLabel.Text = AppSession.CurrentUser == null
            ? "Signed in"
            : $"Signed in as {AppSession.CurrentUser.FullName}";
        _codeVehicleCount.Text = summary.TotalVehicles.ToString();
        _codeDriverCount.Text = summary.TotalDrivers.ToString();
        _codeLogCount.Text = summary.TotalTrips.ToString();
        _codeLogRange.Text = $"Open {summary.OpenTrips} | Closed {summary.ClosedTrips}";
    }

    /// <summary>
    /// The icon tile sits in the auto-width column, with its background set to the card colour at
    /// 14% alpha. The title, number and detail stack fills the rest of the row.
    /// </summary>
    private static Border CodeDashboardCard(string icon, string title, Label number, Label detail, Color color)
    {
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = GridLength.Auto },
                new ColumnDefinition { Width = GridLength.Star }
            },
            ColumnSpacing = 14
        };

        grid.Add(new Border
        {
            WidthRequest = 62,
            HeightRequest = 54,
            BackgroundColor = color.WithAlpha(0.14f),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(18) },
            Content = CodeIcon(icon)
        }, 0, 0);

        var text = new VerticalStackLayout { Spacing = 2 };
        text.Children.Add(UiKit.SectionTitle(title));
        text.Children.Add(number);
        text.Children.Add(detail);
        grid.Add(text, 1, 0);

        return UiKit.Card(grid);
    }

    private static Border CodeHero()
    {
        var content = new VerticalStackLayout { Spacing = 6 };
        content.Children.Add(new Label { Text = "Vehicle Log Management", FontFamily = "OpenSansSemibold", FontSize = 27, TextColor = Colors.White });
        content.Children.Add(new Label { Text = "Fleet modules, daily registers, live status, reports, and administration in one responsive workspace.", FontSize = 13, TextColor = Colors.White });

        var card = UiKit.Card(content, new Thickness(20));
        // The gradient runs diagonally from the top-left to the bottom-right, with stops at 0,
        // 0.62 and 1.
        card.Background = new LinearGradientBrush(
            [
                new GradientStop(Color.FromArgb("#1A8FE3"), 0),
                new GradientStop(Color.FromArgb("#22C55E"), 0.62f),
                new GradientStop(Color.FromArgb("#F59E0B"), 1)
            ],
            new Point(0, 0),
            new Point(1, 1));
        return card;
    }

    /// <summary>
    /// Stacks the icon, title and muted detail vertically inside a standard card.
    /// </summary>
    private static Border CodeModuleCard(string icon, string title, string detail)
    {
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Children.Add(CodeIcon(icon));
        stack.Children.Add(UiKit.SectionTitle(title));
        stack.Children.Add(UiKit.Muted(detail));
        return UiKit.Card(stack);
    }

    /// <summary>
    /// Each call returns a new label showing "0" until the first successful refresh.
    /// </summary>
    private static Label CodeDashboardNumber()
    {
        return new Label
        {
            Text = "0",
            FontSize = 32,
            FontFamily = "OpenSansSemibold",
            TextColor = Color.FromArgb("#172033")
        };
    }

    private static Image CodeIcon(string source)
    {
        return new Image
        {
            Source = source,
            WidthRequest = 30,
            HeightRequest = 30,
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center
        };
    }

    /// <summary>
    /// The await comes after base.OnAppearing, so the page has appeared before the fetch starts.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        await RefreshDashboardAsync(showBusy: true);
    }

    /// <summary>
    /// Used by ISilentRefreshPage callers: no busy indicator and no animation replay.
    /// </summary>
    public async Task RefreshSilentlyAsync()
    {
        await RefreshDashboardAsync(showBusy: false);
    }

    private async Task RefreshDashboardAsync(bool showBusy)
    {
        // A refresh that is already running makes this call return immediately; the call is not
        // queued.
        if (_isDashboardLoading)
        {
            return;
        }

        _isDashboardLoading = true;
        if (showBusy)
        {
            UiKit.BeginBusy();
        }

        try
        {
            // The labels change only if this fetch returns. If it throws, the catch leaves the
            // previous values on screen.
            DashboardSummary summary = await VehicleLogApiClient.Shared.GetDashboardSummaryAsync();
            SignedInUserLabel.Text = AppSession.CurrentUser == null
                ? "Signed in"
                : $"Signed in as {AppSession.CurrentUser.FullName}";
            DashboardVehiclesLabel.Text = summary.TotalVehicles.ToString();
            DashboardDriversLabel.Text = summary.TotalDrivers.ToString();
            DashboardLogsLabel.Text = summary.TotalTrips.ToString();
            DashboardLogRangeLabel.Text = $"Open {summary.OpenTrips} | Closed {summary.ClosedTrips}";
            UpdateCodeDashboard(summary);
        }
        catch (Exception)
        {
        }
        finally
        {
            // The busy state ends before the flag clears and before the animation, so the cards
            // animate without the busy indicator showing.
            if (showBusy)
            {
                UiKit.EndBusy();
            }
            // The flag clears before the 330 ms wait, so another refresh can start while the
            // animation is pending.
            _isDashboardLoading = false;
            if (showBusy)
            {
                // This runs in finally, so the cards animate in even when the fetch failed.
                await Task.Delay(330);
                await AnimateDashboardCardsAsync();
            }
        }
    }

    private void OnThemeSwitchToggled(object? sender, ToggledEventArgs e)
    {
        if (Application.Current is null)
            return;

        // UserAppTheme overrides the system theme for the whole app: on selects Dark and off
        // selects Light.
        Application.Current.UserAppTheme = e.Value ? AppTheme.Dark : AppTheme.Light;
    }

    private async void OnVehicleSummaryTapped(object? sender, TappedEventArgs e)
    {
        // These handlers use the same admin-or-permission rule as AddPermissionTap; a tap without
        // access is ignored.
        if (!CanOpenDashboardPage("VehicleMaster"))
        {
            return;
        }

        await Shell.Current.GoToAsync("//VehicleMasterPage");
    }

    private async void OnDriverSummaryTapped(object? sender, TappedEventArgs e)
    {
        if (!CanOpenDashboardPage("DriverMaster"))
        {
            return;
        }

        await Shell.Current.GoToAsync("//DriverMasterPage");
    }

    private async void OnLogSummaryTapped(object? sender, TappedEventArgs e)
    {
        if (!CanOpenDashboardPage("TripReport"))
        {
            return;
        }

        await Shell.Current.GoToAsync("//TripReportPage");
    }

    private static bool CanOpenDashboardPage(string permission)
    {
        return AppSession.IsAdmin || AppSession.Can(permission);
    }

    /// <summary>
    /// Returns true when access is allowed. Otherwise it navigates to the dashboard route and
    /// returns false, so the calling page can stop its own setup.
    /// </summary>
    public static async Task<bool> EnsureDashboardPageAccessAsync(Page page, string permission)
    {
        if (CanOpenDashboardPage(permission))
        {
            return true;
        }

        await Shell.Current.GoToAsync("//MainPage");
        return false;
    }

    public static void NotifyFirstActiveEntity(string entityName, string displayName)
    {
        // The alert fires only for "vehicle" in any letter case, only when exactly one vehicle in
        // AppData is active, and only when Shell has a current page.
        if (entityName.Equals("vehicle", StringComparison.OrdinalIgnoreCase)
            && AppData.Vehicles.Count(vehicle => vehicle.IsActive) == 1
            && Shell.Current?.CurrentPage is Page page)
        {
            // The alert task is discarded, so this method returns before the user dismisses the
            // dialog.
            _ = page.DisplayAlertAsync($"First active {entityName}", $"{displayName} is the first active {entityName}.", "OK");
        }
    }
}
