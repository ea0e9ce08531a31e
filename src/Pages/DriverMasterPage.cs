/*
 * Runs the driver master screen: a form that creates or edits one driver, with bank details and
 * two optional document images kept as Base64 text, above a searchable list of drivers loaded from
 * the API into AppData.Drivers. The page-level _editingDriverId decides whether Save creates or
 * updates: BeginEdit sets it from a chosen driver and ResetForm clears it. Every data change,
 * whether refresh, save or delete, ends by re-configuring the driver selector from AppData.Drivers
 * and re-filtering the list, so both views show the same data. Picked images are read into memory,
 * size-checked, encoded and held in fields until Save sends them with the driver.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Stream = System.IO.Stream;
using MemoryStream = System.IO.MemoryStream;
using Path = System.IO.Path;
using File = System.IO.File;
using Directory = System.IO.Directory;
using Shapes = Microsoft.Maui.Controls.Shapes;
using Convert = System.Convert;

namespace VEHICLELOGAPP;

public sealed class DriverMasterPage : ContentPage, ISilentRefreshPage
{
    /// <summary>
    /// Upper limit, in bytes, of a picked image before encoding. In the alert it shows as 1_500_000
    /// / 1024 = 1464 KB, since integer division drops the fraction.
    /// </summary>
    private const int MaxDriverImageBytes = 1_500_000;
    private readonly Entry _name;
    private readonly Entry _mobile;
    private readonly Entry _license;
    private readonly SearchableSelector<Driver> _driverSearch;
    private readonly Entry _driverListSearch;
    private readonly Entry _accountName;
    private readonly Entry _accountNo;
    private readonly Entry _bankName;
    private readonly Entry _bankBranch;
    private readonly Entry _ifscCode;
    private readonly SearchableSelector<string> _status;
    private readonly Image _idProofPreview;
    private readonly Image _licensePreview;
    private readonly Label _idProofStatus;
    private readonly Label _licenseImageStatus;
    private readonly Button _saveButton;
    private readonly Button _resetButton;
    /// <summary>
    /// Backing collection for the list view; ApplyDriverListFilter refills it in place from
    /// AppData.Drivers, so the view keeps the same ItemsSource.
    /// </summary>
    private readonly ObservableCollection<Driver> _visibleDrivers;
    private CollectionView? _driverList;
    private readonly ScrollView _scrollView;
    /// <summary>
    /// Updated by the list's Scrolled handler and read back by RefreshSilentlyAsync to put the list
    /// back at the same row.
    /// </summary>
    private int _driverListFirstVisibleIndex;
    /// <summary>
    /// Null while a new driver is entered, otherwise the id of the driver loaded into the form.
    /// Save uses it to choose between create and update.
    /// </summary>
    private int? _editingDriverId;
    /// <summary>
    /// Base64 text of the chosen ID proof image; an empty string means no image.
    /// </summary>
    private string _idProofImageBase64;
    private string _licenseImageBase64;
    private static readonly string[] DriverStatuses = ["AVAILABLE", "ON TRIP", "ON LEAVE", "INACTIVE"];

    public DriverMasterPage()
    {
        _name = UiKit.Entry("Driver name");
        _mobile = UiKit.Entry("Mobile number");
        _license = UiKit.Entry("License number");
        _driverSearch = new("Search driver by name / mobile / license", allowCustomValue: true);
        _driverListSearch = UiKit.Entry("Search list by name / mobile / license");
        _accountName = UiKit.Entry("Account name");
        _accountNo = UiKit.Entry("Account number");
        _bankName = UiKit.Entry("Bank name");
        _bankBranch = UiKit.Entry("Bank branch");
        _ifscCode = UiKit.Entry("IFSC code");
        _status = new("Select status");
        _idProofPreview = ImagePreview();
        _licensePreview = ImagePreview();
        _idProofStatus = UiKit.Muted("No ID proof image selected.");
        _licenseImageStatus = UiKit.Muted("No license image selected.");
        _saveButton = UiKit.PrimaryButton("Save Driver");
        _resetButton = ResetButton();
        _visibleDrivers = [];
        _idProofImageBase64 = "";
        _licenseImageBase64 = "";
        Title = "Driver Master";

        // Length caps. Mobile allows 10 characters, the same count OnMobileChanged keeps.
        _name.MaxLength = 48;
        _mobile.MaxLength = 10;
        _license.MaxLength = 48;
        _driverSearch.MaxLength = 48;
        _driverListSearch.MaxLength = 48;
        _driverListSearch.TextChanged += (_, _) => ApplyDriverListFilter();
        _accountName.MaxLength = 48;
        _accountNo.MaxLength = 30;
        _bankName.MaxLength = 48;
        _bankBranch.MaxLength = 48;
        _ifscCode.MaxLength = 15;
        UiKit.EnforceUppercase(_name, _license, _accountName, _bankName, _bankBranch, _ifscCode);
        // Statuses are plain strings, so each is shown as its own text.
        _status.Configure(DriverStatuses, value => value);
        // Runs once every control above exists, because it sets texts, previews and button labels
        // on all of them. It also runs before the mobile and selection handlers are attached, so
        // those handlers do not fire for the initial clearing.
        ResetForm();
        _mobile.Keyboard = Keyboard.Telephone;
        _mobile.TextChanged += OnMobileChanged;
        _accountNo.Keyboard = Keyboard.Numeric;
        _ifscCode.TextTransform = TextTransform.Uppercase;
        _status.UsePopupOnAndroid = true;
        // Picking a driver in the search selector loads it for editing. A null selection, such as
        // the one ResetForm makes, is ignored so clearing does not start an edit.
        _driverSearch.SelectionChanged += driver => { if (driver is not null) BeginEdit(driver); };
        _saveButton.Clicked += OnSaveClicked;
        _resetButton.Clicked += (_, _) => ResetForm();

        Grid root = UiKit.PageRoot();
        _scrollView = new ScrollView
        {
            Content = UiKit.PageStack("Driver Master", "Maintain driver contact, license, and availability status."),
        };
        root.Children.Add(_scrollView);
        // The cast relies on PageStack returning a VerticalStackLayout; the form card and the list
        // card are appended to it in order.
        var stack = (VerticalStackLayout)_scrollView.Content;
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 8,
            Children =
            {
                UiKit.SectionTitle("Driver Details"),
                UiKit.ResponsiveRow(_driverSearch),
                UiKit.ResponsiveRow(_name, _mobile),
                UiKit.ResponsiveRow(_license, _status),
                new BoxView { HeightRequest = 8, Opacity = 0 },
                UiKit.SectionTitle("Account Details"),
                UiKit.ResponsiveRow(_accountName, _accountNo),
                UiKit.ResponsiveRow(_bankName, _bankBranch),
                UiKit.ResponsiveRow(_ifscCode),
                new BoxView { HeightRequest = 8, Opacity = 0 },
                UiKit.SectionTitle("Documents"),
                BuildImagePicker("ID Proof Image", _idProofPreview, _idProofStatus, isIdProof: true),
                BuildImagePicker("License Image", _licensePreview, _licenseImageStatus, isIdProof: false),
                UiKit.CompactButtonRow(_saveButton, _resetButton),
            },
        }));
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 10,
            Children =
            {
                _driverListSearch,
                BuildDriverList(),
            },
        }));
        Content = root;
    }

    /// <summary>
    /// Checks dashboard access first and loads nothing when it is refused. Any failure during the
    /// refresh is reported in an alert instead of escaping this async void handler.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (!await MainPage.EnsureDashboardPageAccessAsync(this, "DriverMaster")) return;
        try
        {
            await RefreshSilentlyAsync();
        }
        catch (Exception ex)
        {
            await DisplayAlertAsync("API unavailable", ex.Message, "OK");
        }
    }
    /// <summary>
    /// Reloads drivers without losing the user's place. The outer scroll position is kept around
    /// the reload, and the list's first visible row is restored afterwards.
    /// </summary>
    public async Task RefreshSilentlyAsync()
    {
        // Captured before the reload, since the Scrolled handler keeps writing the field while the
        // list is repopulated.
        var firstVisibleIndex = _driverListFirstVisibleIndex;
        await UiKit.PreserveScrollAsync(_scrollView, async () =>
        {
            await VehicleLogApiClient.Shared.RefreshDriversAsync();
            // Each selector entry reads "NAME - MOBILE - LICENSE", so the selector search can
            // match any of the three.
            _driverSearch.Configure(AppData.Drivers, driver => $"{driver.Name} - {driver.Mobile} - {driver.LicenseNo}");
            ApplyDriverListFilter();
        });
        await UiKit.RestoreCollectionPositionAsync(_driverList, firstVisibleIndex);
    }

    private CollectionView BuildDriverList()
    {
        // Rows are sized from the first item measured. Each row comes from the same template:
        // details, document links, status, and Edit/Delete buttons.
        var list = new CollectionView
        {
            ItemsSource = _visibleDrivers,
            HeightRequest = UiKit.LargeListHeight,
            ItemSizingStrategy = ItemSizingStrategy.MeasureFirstItem,
            ItemTemplate = new DataTemplate(() =>
            {
                var name = new Label { FontFamily = "OpenSansSemibold", FontSize = 15, TextColor = Color.FromArgb("#172033") };
                name.SetBinding(Label.TextProperty, "Name");
                var mobile = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                mobile.SetBinding(Label.TextProperty, new Binding("Mobile", stringFormat: "Mobile: {0}"));
                var license = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                license.SetBinding(Label.TextProperty, new Binding("LicenseNo", stringFormat: "License: {0}"));
                var bank = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                bank.SetBinding(Label.TextProperty, new Binding("BankName", stringFormat: "Bank: {0}"));
                var account = new Label { FontSize = 12, TextColor = Color.FromArgb("#64748B") };
                account.SetBinding(Label.TextProperty, new Binding("AccountNo", stringFormat: "Account: {0}"));
                var documents = BuildDocumentLinks();
                var status = new Label { FontSize = 12, TextColor = Color.FromArgb("#16A34A") };
                status.SetBinding(Label.TextProperty, "Status");
                var edit = new Button { Text = UiKit.IconText("Edit"), HeightRequest = 38, CornerRadius = 14, BackgroundColor = Color.FromArgb("#0F766E"), TextColor = Colors.White, FontSize = 13 };
                // The button inherits the row's driver as its BindingContext, so the handler finds
                // which driver to edit without any index.
                edit.Clicked += (sender, _) =>
                {
                    if ((sender as Button)?.BindingContext is Driver driver) BeginEdit(driver);
                };
                var delete = new Button { Text = UiKit.IconText("Delete"), HeightRequest = 38, CornerRadius = 14, BackgroundColor = Color.FromArgb("#DC2626"), TextColor = Colors.White, FontSize = 13 };
                delete.Clicked += OnDeleteClicked;
                var info = new VerticalStackLayout { Spacing = 1, Children = { name, mobile, license, bank, account, documents, status } };
                return new Border
                {
                    Padding = 12,
                    Margin = new Thickness(0, 0, 0, 8),
                    Stroke = Color.FromArgb("#E2E8F0"),
                    StrokeShape = new Shapes.RoundRectangle { CornerRadius = 16 },
                    Content = new VerticalStackLayout
                    {
                        Spacing = 8,
                        Children = { info, UiKit.CompactButtonRow(edit, delete) },
                    },
                };
            }),
        };
        // Remembers the top visible row so RefreshSilentlyAsync can scroll back to it.
        list.Scrolled += (_, e) => _driverListFirstVisibleIndex = e.FirstVisibleItemIndex;
        _driverList = list;
        return list;
    }

    /// <summary>
    /// Builds the per-row "Documents:" line. "ID" and "License image" links appear only when that
    /// image exists, and "No" appears only when neither does.
    /// </summary>
    private HorizontalStackLayout BuildDocumentLinks()
    {
        var label = new Label
        {
            Text = "Documents:",
            FontSize = 12,
            TextColor = Color.FromArgb("#64748B"),
        };
        var idLink = DocumentLink("ID");
        var licenseLink = DocumentLink("License image");
        var empty = new Label
        {
            Text = "No",
            FontSize = 12,
            TextColor = Color.FromArgb("#64748B"),
        };
        // Templated rows can be given a different driver, so visibility is worked out again each
        // time the binding context changes, not once at creation.
        idLink.BindingContextChanged += (_, _) => idLink.IsVisible = HasIdProof(idLink.BindingContext);
        licenseLink.BindingContextChanged += (_, _) => licenseLink.IsVisible = HasLicenseImage(licenseLink.BindingContext);
        empty.BindingContextChanged += (_, _) => empty.IsVisible = !HasIdProof(empty.BindingContext) && !HasLicenseImage(empty.BindingContext);
        // A tap on the link reads the driver from the link's current binding context and offers
        // View or Download for that image.
        idLink.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                if (idLink.BindingContext is Driver driver)
                    await ShowDocumentActionAsync(driver, isIdProof: true);
            }),
        });
        licenseLink.GestureRecognizers.Add(new TapGestureRecognizer
        {
            Command = new Command(async () =>
            {
                if (licenseLink.BindingContext is Driver driver)
                    await ShowDocumentActionAsync(driver, isIdProof: false);
            }),
        });
        return new HorizontalStackLayout
        {
            Spacing = 6,
            Children = { label, idLink, licenseLink, empty },
        };
    }

    private static Label DocumentLink(string text)
    {
        return new Label
        {
            Text = text,
            FontSize = 12,
            TextDecorations = TextDecorations.Underline,
            TextColor = Color.FromArgb("#0F766E"),
        };
    }

    /// <summary>
    /// Any other result, such as Cancel or dismissing the sheet, does nothing.
    /// </summary>
    private async Task ShowDocumentActionAsync(Driver driver, bool isIdProof)
    {
        var title = isIdProof ? "ID proof" : "License image";
        var action = await DisplayActionSheetAsync(title, "Cancel", null, "View", "Download");
        if (action == "View")
            await ViewDriverDocumentAsync(driver, isIdProof);
        else if (action == "Download")
            await DownloadDriverDocumentAsync(driver, isIdProof);
    }

    /// <summary>
    /// An empty or whitespace image shows an alert. Otherwise the Base64 text is handed to a modal
    /// preview page.
    /// </summary>
    private async Task ViewDriverDocumentAsync(Driver driver, bool isIdProof)
    {
        var imageData = isIdProof ? driver.IdProofImageBase64 : driver.LicenseImageBase64;
        var label = isIdProof ? "ID Proof Image" : "License Image";
        if (string.IsNullOrWhiteSpace(imageData))
        {
            await UiKit.AlertAsync(this, "No image", $"{label} is not uploaded.", "OK");
            return;
        }
        await Navigation.PushModalAsync(new DriverDocumentPreviewPage(label, imageData));
    }

    /// <summary>
    /// Decodes the stored Base64 text, writes it into a DriverDocuments folder under the app data
    /// directory, then asks the platform to open the file. A decode, write or launch error ends in
    /// the "Download failed" alert.
    /// </summary>
    private async Task DownloadDriverDocumentAsync(Driver driver, bool isIdProof)
    {
        var imageData = isIdProof ? driver.IdProofImageBase64 : driver.LicenseImageBase64;
        var label = isIdProof ? "IDProof" : "License";
        if (string.IsNullOrWhiteSpace(imageData))
        {
            await UiKit.AlertAsync(this, "No image", $"{label} image is not uploaded.", "OK");
            return;
        }
        try
        {
            var bytes = Convert.FromBase64String(imageData);
            var folder = Path.Combine(FileSystem.AppDataDirectory, "DriverDocuments");
            // CreateDirectory does nothing when the folder already exists, so repeat downloads are
            // fine.
            Directory.CreateDirectory(folder);
            // The millisecond timestamp in the name means repeat downloads of the same image make
            // new files instead of overwriting. The file is always named .jpg, whatever format the
            // bytes hold.
            var path = Path.Combine(folder, $"{SafeFileName(driver.Name)}_{driver.DriverId}_{label}_{DateTime.Now:yyyyMMddHHmmssfff}.jpg");
            await File.WriteAllBytesAsync(path, bytes);
            await Launcher.Default.OpenAsync(new OpenFileRequest($"Open {label}", new ReadOnlyFile(path)));
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Download failed", ex.Message, "OK");
        }
    }

    private static bool HasIdProof(object? value) => value is Driver driver && !string.IsNullOrWhiteSpace(driver.IdProofImageBase64);

    private static bool HasLicenseImage(object? value) => value is Driver driver && !string.IsNullOrWhiteSpace(driver.LicenseImageBase64);

    /// <summary>
    /// Splits on characters not allowed in file names and joins the pieces with "_", dropping empty
    /// pieces. "A/B" becomes "A_B", and a name made only of invalid characters falls back to
    /// "Driver".
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = string.Join("_", value.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
        return string.IsNullOrWhiteSpace(cleaned) ? "Driver" : cleaned;
    }

    /// <summary>
    /// The Delete button's BindingContext gives the row's driver. Nothing is sent until the user
    /// confirms.
    /// </summary>
    private async void OnDeleteClicked(object? sender, EventArgs e)
    {
        if ((sender as Button)?.BindingContext is not Driver driver) return;
        var confirm = await DisplayAlertAsync("Delete driver", $"Delete {driver.Name} and remove vehicle driver mappings?", "Delete", "Cancel");
        if (!confirm) return;
        try
        {
            await VehicleLogApiClient.Shared.DeleteDriverAsync(driver);
            // Logged only after the delete call returns without error, with the driver's id and
            // "name / mobile" as the detail.
            await VehicleLogApiClient.Shared.LogActivityAsync("Driver Master", "Delete", "Driver", driver.DriverId, $"{driver.Name} / {driver.Mobile}");
            // When the deleted driver is the one in the form, the form is cleared so it no longer
            // holds the removed id.
            if (_editingDriverId == driver.DriverId) ResetForm();
            _driverSearch.Configure(AppData.Drivers, item => $"{item.Name} - {item.Mobile} - {item.LicenseNo}");
            ApplyDriverListFilter();
            await DisplayAlertAsync("Deleted", "Driver deleted.", "OK");
        }
        catch (Exception ex) { await DisplayAlertAsync("Delete failed", ex.Message, "OK"); }
    }

    /// <summary>
    /// Checks for duplicates against AppData.Drivers, builds a Driver from the trimmed form values,
    /// then creates or updates it through the API.
    /// </summary>
    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        // Mobile and account number keep their case. Name, license, bank fields and IFSC are
        // trimmed and upper-cased invariantly.
        var mobile = _mobile.Text?.Trim() ?? "";
        var license = _license.Text?.Trim().ToUpperInvariant() ?? "";
        // Another driver with the same mobile or license, ignoring case, blocks the save. The
        // driver being edited is skipped by id, so editing driver 7 without changing its mobile
        // passes. When creating, the id compared is 0.
        if (AppData.Drivers.Any(driver => driver.DriverId != _editingDriverId.GetValueOrDefault()
            && (driver.Mobile.Equals(mobile, StringComparison.OrdinalIgnoreCase)
            || driver.LicenseNo.Equals(license, StringComparison.OrdinalIgnoreCase))))
        {
            await DisplayAlertAsync("Duplicate driver", "This driver already exists.", "OK");
            return;
        }
        // DriverId 0 marks a new driver; for an update it carries the edited id. Both image fields
        // send whatever Base64 text the form holds, empty when cleared.
        var driver = new Driver
        {
            DriverId = _editingDriverId ?? 0,
            Name = _name.Text?.Trim().ToUpperInvariant() ?? "",
            Mobile = mobile,
            LicenseNo = license,
            AccountName = _accountName.Text?.Trim().ToUpperInvariant() ?? "",
            AccountNo = _accountNo.Text?.Trim() ?? "",
            BankName = _bankName.Text?.Trim().ToUpperInvariant() ?? "",
            BankBranch = _bankBranch.Text?.Trim().ToUpperInvariant() ?? "",
            IfscCode = _ifscCode.Text?.Trim().ToUpperInvariant() ?? "",
            IdProofImageBase64 = _idProofImageBase64,
            LicenseImageBase64 = _licenseImageBase64,
            Status = _status.Value?.Trim() ?? "",
        };
        try
        {
            if (_editingDriverId is null) await VehicleLogApiClient.Shared.CreateDriverAsync(driver);
            else await VehicleLogApiClient.Shared.UpdateDriverAsync(driver);
            // The form is cleared only after the API call succeeds. On failure the entered values
            // stay for another try.
            ResetForm();
            _driverSearch.Configure(AppData.Drivers, item => $"{item.Name} - {item.Mobile} - {item.LicenseNo}");
            ApplyDriverListFilter();
            await DisplayAlertAsync("Saved", "Driver saved.", "OK");
        }
        catch (Exception ex) { await DisplayAlertAsync("Cannot save", ex.Message, "OK"); }
    }

    /// <summary>
    /// Copies every field of the driver into the form, including both image strings, and switches
    /// the buttons to update mode.
    /// </summary>
    private void BeginEdit(Driver driver)
    {
        _editingDriverId = driver.DriverId;
        // Resetting this makes the next silent refresh restore the list to its first row.
        _driverListFirstVisibleIndex = 0;
        _name.Text = driver.Name;
        _mobile.Text = driver.Mobile;
        _license.Text = driver.LicenseNo;
        _accountName.Text = driver.AccountName;
        _accountNo.Text = driver.AccountNo;
        _bankName.Text = driver.BankName;
        _bankBranch.Text = driver.BankBranch;
        _ifscCode.Text = driver.IfscCode;
        _idProofImageBase64 = driver.IdProofImageBase64;
        _licenseImageBase64 = driver.LicenseImageBase64;
        UpdateImagePreview(_idProofPreview, _idProofStatus, _idProofImageBase64, "ID proof");
        UpdateImagePreview(_licensePreview, _licenseImageStatus, _licenseImageBase64, "License");
        // Matches the stored status to the fixed list ignoring case, so "on trip" selects "ON
        // TRIP". An unknown status is passed through as it stands.
        _status.Select(SelectExisting(DriverStatuses, driver.Status));
        _saveButton.Text = UiKit.IconText("Update Driver");
        _resetButton.Text = UiKit.IconText("Reset");
        _resetButton.IsVisible = true;
        // Not awaited; the form is filled before the scroll to the top finishes.
        UiKit.ScrollToTopAsync(_scrollView);
    }

    /// <summary>
    /// Puts the page back into create mode: no edit id, every field empty, both previews cleared,
    /// and Reset hidden.
    /// </summary>
    private void ResetForm()
    {
        _editingDriverId = null;
        // Selecting null here does not re-enter BeginEdit, because the selection handler ignores
        // null.
        _driverSearch.Select(null);
        _name.Text = "";
        _mobile.Text = "";
        _license.Text = "";
        _accountName.Text = "";
        _accountNo.Text = "";
        _bankName.Text = "";
        _bankBranch.Text = "";
        _ifscCode.Text = "";
        _idProofImageBase64 = "";
        _licenseImageBase64 = "";
        UpdateImagePreview(_idProofPreview, _idProofStatus, _idProofImageBase64, "ID proof");
        UpdateImagePreview(_licensePreview, _licenseImageStatus, _licenseImageBase64, "License");
        _status.Select(null);
        _saveButton.Text = UiKit.IconText("Save Driver");
        _resetButton.Text = UiKit.IconText("Reset");
        _resetButton.IsVisible = false;
    }

    private static Button ResetButton()
    {
        return new Button
        {
            Text = UiKit.IconText("Reset"),
            HeightRequest = 38,
            CornerRadius = 18,
            Padding = new Thickness(18, 10),
            MinimumWidthRequest = 150,
            BackgroundColor = Color.FromArgb("#E0F2F1"),
            TextColor = Color.FromArgb("#0F766E"),
            FontSize = 15,
            FontFamily = "OpenSansSemibold",
        };
    }

    /// <summary>
    /// Keeps only the first 10 digits of whatever was typed or pasted. "98-765 43210 1" becomes
    /// "9876543210".
    /// </summary>
    private void OnMobileChanged(object? sender, TextChangedEventArgs e)
    {
        var digits = new string((e.NewTextValue ?? "").Where(char.IsDigit).Take(10).ToArray());
        // Writing Text raises TextChanged again. On that second pass the text already equals the
        // digits, so nothing is written and the loop stops.
        if (digits != e.NewTextValue)
            _mobile.Text = digits;
    }

    /// <summary>
    /// A blank search shows every driver. Otherwise a driver is kept when its name, mobile or
    /// license contains the trimmed text, ignoring case.
    /// </summary>
    private void ApplyDriverListFilter()
    {
        var search = (_driverListSearch.Text ?? "").Trim();
        var filtered = string.IsNullOrWhiteSpace(search)
            ? AppData.Drivers
            : AppData.Drivers.Where(driver =>
                driver.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                || driver.Mobile.Contains(search, StringComparison.OrdinalIgnoreCase)
                || driver.LicenseNo.Contains(search, StringComparison.OrdinalIgnoreCase));
        AppData.Replace(_visibleDrivers, filtered);
    }

    /// <summary>
    /// Builds one document panel. The isIdProof flag chosen here decides which field and preview
    /// the Gallery, Camera and Clear buttons change.
    /// </summary>
    private Border BuildImagePicker(string title, Image preview, Label status, bool isIdProof)
    {
        var gallery = new Button { Text = "Gallery", HeightRequest = 40, CornerRadius = 14, BackgroundColor = Color.FromArgb("#1A8FE3"), TextColor = Colors.White };
        gallery.Clicked += async (_, _) => await PickDriverImageAsync(isIdProof, useCamera: false);
        var camera = new Button { Text = "Camera", HeightRequest = 40, CornerRadius = 14, BackgroundColor = Color.FromArgb("#0F766E"), TextColor = Colors.White };
        camera.Clicked += async (_, _) => await PickDriverImageAsync(isIdProof, useCamera: true);
        var clear = new Button { Text = "Clear", HeightRequest = 40, CornerRadius = 14, BackgroundColor = Color.FromArgb("#E2E8F0"), TextColor = Color.FromArgb("#172033") };
        // Clearing sets the field to an empty string. A following save then sends no image for
        // that document.
        clear.Clicked += (_, _) =>
        {
            if (isIdProof)
            {
                _idProofImageBase64 = "";
                UpdateImagePreview(_idProofPreview, _idProofStatus, _idProofImageBase64, "ID proof");
            }
            else
            {
                _licenseImageBase64 = "";
                UpdateImagePreview(_licensePreview, _licenseImageStatus, _licenseImageBase64, "License");
            }
        };
        return new Border
        {
            Padding = 12,
            Stroke = Color.FromArgb("#E2E8F0"),
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 16 },
            Content = new VerticalStackLayout
            {
                Spacing = 8,
                Children = { UiKit.SectionTitle(title), preview, status, UiKit.CompactButtonRow(gallery, camera, clear) },
            },
        };
    }

    /// <summary>
    /// Gets an image from the camera or the file picker, reads it all into memory, checks the size,
    /// and stores it as Base64 in the field chosen by isIdProof. Any error along the way ends in
    /// one alert.
    /// </summary>
    private async Task PickDriverImageAsync(bool isIdProof, bool useCamera)
    {
        try
        {
            FileResult? file;
            if (useCamera)
            {
                // Without capture support the user is told so and no picker opens.
                if (!MediaPicker.Default.IsCaptureSupported)
                {
                    await UiKit.AlertAsync(this, "Camera unavailable", "Camera capture is not supported on this device.", "OK");
                    return;
                }
                file = await MediaPicker.Default.CapturePhotoAsync();
            }
            else
            {
                file = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = "Select driver image", FileTypes = FilePickerFileType.Images });
            }
            // A null result means the user cancelled; the current image stays.
            if (file is null) return;
            await using var stream = await file.OpenReadAsync();
            using var memory = new MemoryStream();
            await stream.CopyToAsync(memory);
            var imageBytes = PrepareDriverImage(memory.ToArray());
            // The check runs on the bytes PrepareDriverImage returns. Since they come back
            // unchanged, the limit applies to the picked file's own size.
            if (imageBytes.Length > MaxDriverImageBytes)
            {
                // Shows the size in whole KB. A 2_048_000 byte image reads as 2,000 KB against
                // 1,464 KB.
                await UiKit.AlertAsync(this, "Image too large", $"Please select a smaller image. Current image is {imageBytes.Length / 1024:N0} KB; maximum allowed is {MaxDriverImageBytes / 1024:N0} KB.", "OK");
                return;
            }
            var base64 = Convert.ToBase64String(imageBytes);
            if (isIdProof)
            {
                _idProofImageBase64 = base64;
                UpdateImagePreview(_idProofPreview, _idProofStatus, _idProofImageBase64, "ID proof");
            }
            else
            {
                _licenseImageBase64 = base64;
                UpdateImagePreview(_licensePreview, _licenseImageStatus, _licenseImageBase64, "License");
            }
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Image upload failed", ex.Message, "OK");
        }
    }

    /// <summary>
    /// Returns the same array it is given; the caller's size check and encoding work on it
    /// directly.
    /// </summary>
    private static byte[] PrepareDriverImage(byte[] imageBytes)
    {
        return imageBytes;
    }

    private static Image ImagePreview()
    {
        return new Image
        {
            HeightRequest = 150,
            BackgroundColor = Color.FromArgb("#F8FAFC"),
            Aspect = Aspect.AspectFit,
        };
    }

    /// <summary>
    /// An empty or whitespace string clears the preview and shows a grey "No ... image selected."
    /// text. Otherwise the preview decodes the Base64 text on demand and the status turns green.
    /// </summary>
    private static void UpdateImagePreview(Image preview, Label status, string? base64, string label)
    {
        if (string.IsNullOrWhiteSpace(base64))
        {
            preview.Source = null;
            // The label is lower-cased here, so "ID proof" reads "No id proof image selected."
            // while the selected case keeps "ID proof".
            status.Text = $"No {label.ToLowerInvariant()} image selected.";
            status.TextColor = Color.FromArgb("#64748B");
            return;
        }
        // The factory decodes the captured string each time the image asks for a stream, so every
        // load gets a fresh stream.
        preview.Source = ImageSource.FromStream(() => new MemoryStream(Convert.FromBase64String(base64)));
        status.Text = $"{label} image selected.";
        status.TextColor = Color.FromArgb("#16A34A");
    }

    /// <summary>
    /// Returns the list's own spelling of a case-insensitive match, else the given value unchanged.
    /// </summary>
    private static string SelectExisting(IEnumerable<string> values, string current)
    {
        return values.FirstOrDefault(value => value.Equals(current, StringComparison.OrdinalIgnoreCase)) ?? current;
    }
}
