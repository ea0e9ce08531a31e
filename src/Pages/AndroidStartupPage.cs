/*
 * Shows a splash screen with a logo, titles and a looping animation of a spinning tyre on a
 * scrolling road, then replaces the window's page with the app shell. OnAppearing starts the
 * animation and a five-second minimum timer, awaits the login restore and the timer, and then
 * swaps in the shell. The _started flag both blocks a second start and keeps the animation loop
 * running; clearing it before the swap lets the loop end after its current pass.
 */
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using System.Threading.Tasks;
namespace VEHICLELOGAPP;

public sealed class AndroidStartupPage : ContentPage
{
    private readonly Grid _tyre;
    private readonly BoxView _roadLine;
    private readonly HorizontalStackLayout _roadDashesA;
    private readonly HorizontalStackLayout _roadDashesB;
    /// <summary>
    /// Set while the splash sequence is active; RunVehicleAnimationAsync loops only while it stays
    /// true.
    /// </summary>
    private bool _started;

    public AndroidStartupPage()
    {
        _tyre = CreateTyre();
        _roadLine = new BoxView { HeightRequest = 3, Color = Color.FromArgb("#CBDDE8"), CornerRadius = 3, HorizontalOptions = LayoutOptions.Fill, VerticalOptions = LayoutOptions.End, Margin = new Thickness(0, 0, 0, 10) };
        _roadDashesA = CreateRoadDashes();
        _roadDashesB = CreateRoadDashes();
        StartupTrace.Write("StartupPage ctor begin");
        Shell.SetNavBarIsVisible(this, false);
        BackgroundColor = Colors.White;
        Content = BuildContent();
        StartupTrace.Write("StartupPage ctor end");
    }

    protected override async void OnAppearing()
    {
        StartupTrace.Write("StartupPage OnAppearing begin");
        base.OnAppearing();
        // OnAppearing can fire again for the same page, and this check keeps a second timer and
        // animation from starting.
        if (_started)
        {
            return;
        }

        _started = true;
        // Not awaited: the animation runs alongside the startup work and is stopped through
        // _started.
        _ = RunVehicleAnimationAsync();
        // The timer starts before the restore so the two overlap, and the splash lasts five
        // seconds or the restore time, whichever is longer.
        var minimumSplash = Task.Delay(5000);

        var restoredLogin = await TryRestoreRememberedLoginAsync();
        await minimumSplash;

        // When Application.Current is null, the lifted comparison is false and the splash stays on
        // screen.
        if (Application.Current?.Windows.Count > 0)
        {
            StartupTrace.Write("StartupPage switching to AppShell begin");
            // The animation loop ends after its current 900 ms pass.
            _started = false;
            var shell = new AppShell();
            Application.Current.Windows[0].Page = shell;
            // A restored session gets the shell's permissions applied before navigation to the
            // main page; otherwise no navigation is requested.
            if (restoredLogin)
            {
                shell.ApplyPermissions();
                await shell.GoToAppRouteAsync("//MainPage");
            }
            StartupTrace.Write("StartupPage switching to AppShell end");
        }
    }

    private static async Task<bool> TryRestoreRememberedLoginAsync()
    {
        // Starts from an empty session, which also runs the Clearing handlers and the data reset.
        AppSession.Clear();
        return false;
    }

    private static async Task LogStartupLoginAsync(AppUser user)
    {
        try
        {
            await VehicleLogApiClient.Shared.LogActivityAsync("Authentication", "Login", "User", user.UserId, user.UserLoginId);
        }
        catch
        {
            // Login history should not block the vehicle transition.
        }
    }

    private View BuildContent()
    {
        // A fixed 260 by 90 area clipped to its bounds, so dashes moved outside it are hidden; the
        // dash strip, the road line and the tyre overlap in one cell, all aligned to the bottom.
        var vehicleAndRoad = new Grid
        {
            WidthRequest = 260,
            HeightRequest = 90,
            IsClippedToBounds = true,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new Grid
                {
                    WidthRequest = 260,
                    HeightRequest = 24,
                    IsClippedToBounds = true,
                    VerticalOptions = LayoutOptions.End,
                    Margin = new Thickness(0, 0, 0, 18),
                    Children =
                    {
                        _roadDashesA,
                        _roadDashesB
                    }
                },
                _roadLine,
                _tyre
            }
        };

        var header = new VerticalStackLayout
        {
            Spacing = 18,
            HorizontalOptions = LayoutOptions.Center,
            Children =
            {
                new Border
                {
                    WidthRequest = 118,
                    HeightRequest = 118,
                    Padding = 18,
                    BackgroundColor = Color.FromArgb("#F7FBFF"),
                    Stroke = Color.FromArgb("#E3EDF5"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 30 },
                    Shadow = new Shadow
                    {
                        Brush = Color.FromArgb("#64748B"),
                        Offset = new Point(0, 10),
                        Radius = 20,
                        Opacity = 0.14f
                    },
                    Content = new Image
                    {
                        Source = "reach_logo_splash.png",
                        Aspect = Aspect.AspectFit
                    }
                },
                new Label
                {
                    Text = "Northvale Transport",
                    FontFamily = "OpenSansSemibold",
                    FontSize = 30,
                    TextColor = Color.FromArgb("#111827"),
                    HorizontalTextAlignment = TextAlignment.Center
                },
                new Label
                {
                    Text = "Loading trip log workspace",
                    FontSize = 14,
                    TextColor = Color.FromArgb("#64748B"),
                    HorizontalTextAlignment = TextAlignment.Center
                },
                vehicleAndRoad
            }
        };
        // Rows 0 and 2 are star-sized and share the leftover height equally, so the header in the
        // auto-sized row 1 stays vertically centred while the footer takes the last row.
        Grid.SetRow(header, 1);

        var footer = new Label
        {
            Text = "Powered by Telrono Tech",
            FontSize = 13,
            TextColor = Color.FromArgb("#64748B"),
            HorizontalTextAlignment = TextAlignment.Center,
            HorizontalOptions = LayoutOptions.Center,
            Margin = new Thickness(0, 0, 0, 22)
        };
        Grid.SetRow(footer, 3);

        return new Grid
        {
            Padding = 28,
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Star },
                new RowDefinition { Height = GridLength.Auto }
            },
            Children =
            {
                header,
                footer
            }
        };
    }

    /// <summary>
    /// Builds the tyre from three concentric ellipses plus eight spokes.
    /// </summary>
    private static Grid CreateTyre()
    {
        var tyre = new Grid
        {
            WidthRequest = 46,
            HeightRequest = 46,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 13),
            Children =
            {
                new Ellipse { Fill = Color.FromArgb("#111827"), Stroke = Color.FromArgb("#020617"), StrokeThickness = 3 },
                new Ellipse { Fill = Color.FromArgb("#F8FAFC"), WidthRequest = 20, HeightRequest = 20, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center },
                new Ellipse { Fill = Color.FromArgb("#0EA5E9"), WidthRequest = 8, HeightRequest = 8, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center }
            }
        };

        // Eight spokes at 45-degree steps cover a full circle. Each is top-aligned, and AnchorY
        // 2.1 puts its pivot 11 × 2.1 = 23.1 units down, about the centre of the 46-unit tyre, so
        // the spokes fan out around the hub.
        for (var i = 0; i < 8; i++)
        {
            tyre.Children.Add(new BoxView
            {
                WidthRequest = 3,
                HeightRequest = 11,
                Color = Color.FromArgb("#334155"),
                CornerRadius = 2,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Start,
                Rotation = i * 45,
                AnchorY = 2.1
            });
        }

        return tyre;
    }

    private static HorizontalStackLayout CreateRoadDashes()
    {
        var dashes = new HorizontalStackLayout
        {
            WidthRequest = 260,
            HeightRequest = 12,
            Spacing = 10,
            VerticalOptions = LayoutOptions.Center
        };

        // Eight 16-unit dashes with 10-unit gaps span 8×16 + 7×10 = 198 units inside the 260-unit
        // strip.
        for (var i = 0; i < 8; i++)
        {
            dashes.Children.Add(new BoxView
            {
                WidthRequest = 16,
                HeightRequest = 4,
                Color = Color.FromArgb("#D9E7EF"),
                CornerRadius = 2,
                VerticalOptions = LayoutOptions.Center
            });
        }

        return dashes;
    }

    /// <summary>
    /// Each pass turns the tyre two full turns from its current angle while strip A slides from 0
    /// to -260 and strip B slides from 260 to 0 over the same 900 ms. B ends where A began, and
    /// resetting both at the top of the loop makes the road scroll without a gap.
    /// </summary>
    private async Task RunVehicleAnimationAsync()
    {
        _tyre.Opacity = 1;
        _tyre.Rotation = 0;
        _tyre.TranslationX = 0;
        _roadDashesA.TranslationX = 0;
        // B starts one strip width to the right, just outside the clipped area.
        _roadDashesB.TranslationX = 260;
        _roadLine.Opacity = 1;

        while (_started)
        {
            _roadDashesA.TranslationX = 0;
            _roadDashesB.TranslationX = 260;

            await Task.WhenAll(
                _tyre.RelRotateToAsync(720, 900, Easing.Linear),
                _roadDashesA.TranslateToAsync(-260, 0, 900, Easing.Linear),
                _roadDashesB.TranslateToAsync(0, 0, 900, Easing.Linear));
        }
    }
}
