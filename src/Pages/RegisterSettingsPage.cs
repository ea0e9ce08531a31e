/*
 * Edits the hour at which the daily vehicle register window starts, using a 0–23 slider that
 * defaults to 9. OnAppearing lets in users with the OrgMasters permission or admin status, then
 * loads the stored hour from the API into the slider. Save sends the rounded slider value back.
 * UpdateSummary rewrites the label whenever the value changes.
 */
namespace VEHICLELOGAPP;

public sealed class RegisterSettingsPage : ContentPage
{
    private readonly Slider _startHour = new()
    {
        Minimum = 0,
        Maximum = 23,
        Value = 9
    };
    private readonly Label _summary = UiKit.Muted("");

    public RegisterSettingsPage()
    {
        Title = "Register Settings";
        _startHour.ValueChanged += (_, _) => UpdateSummary();

        var save = UiKit.PrimaryButton("Save Register Time");
        save.Clicked += OnSaveClicked;

        var root = UiKit.PageRoot();
        root.Children.Add(new ScrollView
        {
            Content = UiKit.PageStack("Register Settings", "Set the 24-hour vehicle register window used by vehicle log entry.")
        });

        var stack = (VerticalStackLayout)((ScrollView)root.Children[0]).Content;
        stack.Children.Add(UiKit.Card(new VerticalStackLayout
        {
            Spacing = 12,
            Children =
            {
                UiKit.SectionTitle("Daily Register Start Hour"),
                _summary,
                _startHour,
                save
            }
        }));

        Content = root;
        // Runs once at build time so the label shows the default 09:00 window before the API value
        // arrives.
        UpdateSummary();
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Access requires either condition. A non-admin with OrgMasters permission may still edit.
        if (!AppSession.Can("OrgMasters") && !AppSession.IsAdmin)
        {
            await UiKit.AlertAsync(this, "Access denied", "Only admin or permitted users can change register settings.", "OK");
            await Shell.Current.GoToAsync("//MainPage");
            return;
        }

        try
        {
            var settings = await VehicleLogApiClient.Shared.GetRegisterSettingsAsync();
            _startHour.Value = settings.StartHour;
            // Called explicitly because ValueChanged does not fire when the loaded hour equals the
            // slider's current value.
            UpdateSummary();
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "API unavailable", ex.Message, "OK");
        }
    }

    private async void OnSaveClicked(object? sender, EventArgs e)
    {
        try
        {
            // Math.Round uses banker's rounding by default, so 9.5 saves as 10 and 10.5 also saves
            // as 10.
            await VehicleLogApiClient.Shared.SaveRegisterSettingsAsync((int)Math.Round(_startHour.Value));
            await UiKit.AlertAsync(this, "Saved", "Register time updated.", "OK");
        }
        catch (Exception ex)
        {
            await UiKit.AlertAsync(this, "Save failed", ex.Message, "OK");
        }
    }

    private void UpdateSummary()
    {
        var start = (int)Math.Round(_startHour.Value);
        // For any start from 0 to 23 this equals start. A start of 9 therefore reads "09:00 to
        // next day 09:00", a full 24-hour window.
        var end = (start + 24) % 24;
        _summary.Text = $"Current register window: {start:00}:00 to next day {end:00}:00";
    }
}
