/*
 * Shows one driver document, held as a base64 image string, on a page with Download and Close
 * buttons. The constructor builds the whole layout and keeps the title and base64 text in fields.
 * DownloadAsync later decodes those same bytes to a timestamped file under app data and hands it
 * to the platform launcher. SafeFileName turns the title into the file name stem. Close calls
 * PopModalAsync, which assumes the page was pushed as a modal.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace VEHICLELOGAPP;

public sealed class DriverDocumentPreviewPage : ContentPage
{
    private readonly string _title;
    private readonly string _base64;

    public DriverDocumentPreviewPage(string title, string base64)
    {
        _title = title;
        _base64 = base64;
        Title = title;

        var image = new Image
        {
            Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(base64))),
            Aspect = Aspect.AspectFit,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            BackgroundColor = Color.FromArgb("#F8FAFC")
        };

        var download = new Button
        {
            Text = UiKit.IconText("Download"),
            BackgroundColor = Color.FromArgb("#0F766E"),
            TextColor = Colors.White,
            CornerRadius = 18
        };
        download.Clicked += async (_, _) => await DownloadAsync();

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
            Content = UiKit.PageStack(title, "Preview uploaded driver document.")
        });
        ((VerticalStackLayout)((ScrollView)root.Children[0]).Content).Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                new Border
                {
                    // A ScrollView gives unbounded vertical space, so this fixed height gives
                    // AspectFit a box to fit the image into.
                    HeightRequest = 520,
                    Stroke = Color.FromArgb("#E2E8F0"),
                    StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle
                    {
                        CornerRadius = 16
                    },
                    Content = image
                },
                UiKit.CompactButtonRow(download, close)
            }
        }));

        Content = root;
    }

    private async Task DownloadAsync()
    {
        try
        {
            var folder = Path.Combine(FileSystem.AppDataDirectory, "DriverDocuments");
            Directory.CreateDirectory(folder);
            var safeName = SafeFileName(_title);
            // The millisecond timestamp keeps repeated downloads of the same title from
            // overwriting each other. For example, "License" becomes License_ followed by 17
            // digits of local time and .jpg. The extension is always .jpg, whatever the bytes are.
            var path = Path.Combine(folder, $"{safeName}_{DateTime.Now:yyyyMMddHHmmssfff}.jpg");
            await File.WriteAllBytesAsync(path, Convert.FromBase64String(_base64));
            await Launcher.Default.OpenAsync(new OpenFileRequest("Open downloaded image", new ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            // Any failure ends up here as an alert showing the exception message. That includes
            // bad base64, directory or write errors, and a launcher that cannot open the file.
            await UiKit.AlertAsync(this, "Download failed", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Splits on every invalid file-name character and rejoins with underscores. A run of invalid
    /// characters collapses into one underscore because empty pieces are dropped, so "A//B" gives
    /// "A_B". A title made only of invalid characters or whitespace falls back to "DriverDocument".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var parts = value.Split(invalid, StringSplitOptions.RemoveEmptyEntries);
        var result = string.Join("_", parts);
        return string.IsNullOrWhiteSpace(result) ? "DriverDocument" : result;
    }
}
