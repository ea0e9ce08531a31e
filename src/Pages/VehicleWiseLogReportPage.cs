/*
 * Shows vehicle log entries, either for one vehicle picked in the searchable selector or for all
 * vehicles. On appearing, it checks Reports access, refreshes the vehicle list, feeds it to the
 * selector and loads an unfiltered report. Show Report passes the selected vehicle and Show All
 * passes none, and both reach LoadReportAsync through the alert wrapper. LoadReportAsync refills
 * the shared item collection bound to the list and rewrites the summary label with the record
 * count.
 */
using System.Collections.ObjectModel;

namespace VEHICLELOGAPP;

public sealed class VehicleWiseLogReportPage : ContentPage
{
    private readonly SearchableSelector<Vehicle> _vehicle = new("Search vehicle");
    /// <summary>
    /// The list's ItemsSource is this single instance, so LoadReportAsync refreshes its contents in
    /// place.
    /// </summary>
    private readonly ObservableCollection<VehicleLogEntry> _reportItems = [];
    private readonly Label _summary = UiKit.Muted("Select a vehicle to view log history.");

    public VehicleWiseLogReportPage()
    {
        Title = "Vehicle Wise Log Report";

        var showReport = UiKit.PrimaryButton("Show Report");
        showReport.Clicked += OnFilterClicked;

        var showAll = new Button
        {
            Text = UiKit.IconText("Show All"),
            CornerRadius = 18,
            BackgroundColor = Color.FromArgb("#0F766E"),
            TextColor = Colors.White
        };
        // Passes no vehicle, so a null id is requested and every vehicle's logs load, even while a
        // vehicle is selected.
        showAll.Clicked += async (_, _) => await LoadReportWithAlertAsync();

        var root = UiKit.PageRoot();
        var page = UiKit.PageStack(
            "Vehicle Wise Log Report",
            "Filter log entries by vehicle and review driver, route, and kilometer details.");
        root.Children.Add(new ScrollView { Content = page });

        page.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Report Filter"),
                _vehicle,
                new HorizontalStackLayout
                {
                    Spacing = 10,
                    Children =
                    {
                        showReport,
                        showAll
                    }
                },
                _summary
            }
        }));
        page.Children.Add(UiKit.Card(BuildReportList()));

        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();

        // When access is refused, the method returns before any API call, so nothing is loaded.
        if (!await MainPage.EnsureDashboardPageAccessAsync(this, "Reports"))
            return;

        try
        {
            // Vehicles are refreshed first so the selector is configured with the current
            // AppData.Vehicles, each shown as its number and type joined by " - ".
            await VehicleLogApiClient.Shared.RefreshVehiclesAsync();
            _vehicle.Configure(
                AppData.Vehicles,
                vehicle => $"{vehicle.Number} - {vehicle.Type}");
            await LoadReportAsync();
        }
        catch (Exception ex)
        {
            // This catches failures from the refresh, the selector setup or the initial load. If
            // the report fetch itself throws, the list has already been cleared.
            await UiKit.AlertAsync(this, "API unavailable", ex.Message);
        }
    }

    private CollectionView BuildReportList()
    {
        return new CollectionView
        {
            ItemsSource = _reportItems,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
            ItemTemplate = new DataTemplate(() =>
            {
                var summary = new Label
                {
                    FontFamily = "OpenSansSemibold",
                    FontSize = 15,
                    TextColor = Color.FromArgb("#172033")
                };
                summary.SetBinding(Label.TextProperty, nameof(VehicleLogEntry.Summary));

                var route = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#64748B")
                };
                // The format adds a prefix, so a route of "A to B" displays as "Route: A to B".
                route.SetBinding(Label.TextProperty, new Binding(nameof(VehicleLogEntry.Route), stringFormat: "Route: {0}"));

                var driverMobile = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#16A34A")
                };
                driverMobile.SetBinding(Label.TextProperty, new Binding(nameof(VehicleLogEntry.DriverMobile), stringFormat: "Driver mobile: {0}"));

                var remarks = new Label
                {
                    FontSize = 12,
                    TextColor = Color.FromArgb("#64748B")
                };
                remarks.SetBinding(Label.TextProperty, new Binding(nameof(VehicleLogEntry.Remarks), stringFormat: "Remarks: {0}"));

                return new Border
                {
                    Padding = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = Color.FromArgb("#E2E8F0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                    Content = new VerticalStackLayout
                    {
                        Children =
                        {
                            summary,
                            route,
                            driverMobile,
                            remarks
                        }
                    }
                };
            })
        };
    }

    private async void OnFilterClicked(object? sender, EventArgs e)
    {
        // SelectedItem can be null when nothing is chosen, and the request then behaves like Show
        // All.
        await LoadReportWithAlertAsync(_vehicle.SelectedItem);
    }

    /// <summary>
    /// Lets button handlers turn API errors into an alert instead of letting them escape the async
    /// void handlers.
    /// </summary>
    private async Task LoadReportWithAlertAsync(Vehicle? vehicle = null)
    {
        try
        {
            await LoadReportAsync(vehicle);
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message);
        }
    }

    private async Task LoadReportAsync(Vehicle? vehicle = null)
    {
        // The list is cleared before the await. A failed fetch leaves it empty, and the summary
        // keeps its previous text.
        _reportItems.Clear();
        var result = await VehicleLogApiClient.Shared.GetVehicleWiseReportAsync(vehicle?.VehicleId);
        foreach (var item in result)
            _reportItems.Add(item);

        // A null vehicle or a null Number both produce "All vehicles", so three entries give "All
        // vehicles: 3 log record(s)".
        var title = vehicle?.Number ?? "All vehicles";
        _summary.Text = $"{title}: {_reportItems.Count} log record(s)";
    }
}
