/*
 * Shows a trip's log entries in a modal page with a close button. The list is bound to the shared
 * AppData.TripLogs collection rather than a per-trip list, so it shows whatever that collection
 * holds and follows its change notifications. Each time the page appears it asks the shared API
 * client to refresh the logs for this trip, and a failure becomes an alert with the exception
 * message.
 */
namespace VEHICLELOGAPP;

public sealed class TripHistoryPopupPage : ContentPage
{
    private readonly Trip _trip;

    public TripHistoryPopupPage(Trip trip)
    {
        _trip = trip;
        Title = "Trip History";

        var list = new CollectionView
        {
            ItemsSource = AppData.TripLogs,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            ItemTemplate = new DataTemplate(() =>
            {
                var summary = new Label { FontFamily = "OpenSansSemibold", FontSize = 14, TextColor = Color.FromArgb("#172033") };
                summary.SetBinding(Label.TextProperty, nameof(TripLog.Summary));
                var details = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                // The "." path hands the whole TripLog to the converter, so it can build the
                // detail text from any of its fields.
                details.SetBinding(Label.TextProperty, new Binding(".", converter: new TripLogDetailConverter()));
                return new Border
                {
                    Padding = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = Color.FromArgb("#E2E8F0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 16 },
                    Content = new VerticalStackLayout { Spacing = 6, Children = { summary, details } }
                };
            })
        };

        var close = new Button
        {
            Text = UiKit.IconText("Close"),
            BackgroundColor = Color.FromArgb("#E2E8F0"),
            TextColor = Color.FromArgb("#172033"),
            CornerRadius = 18
        };
        close.Clicked += async (_, _) => await Navigation.PopModalAsync();

        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView
        {
            Content = UiKit.PageStack("Trip History", $"{trip.BiltyNo} | {trip.Vehicle?.Number} | {trip.TransporterName}")
        });
        ((VerticalStackLayout)((ScrollView)root.Children[0]).Content).Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                list,
                UiKit.CompactButtonRow(close)
            }
        }));

        Content = root;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        try
        {
            await VehicleLogApiClient.Shared.RefreshTripLogsAsync(_trip);
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
        }
    }
}
