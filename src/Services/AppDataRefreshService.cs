/*
 * Starts one repeating 30-second dispatcher timer; a call made before Application.Current exists
 * does nothing and leaves a later call free to start it. Each tick silently refreshes the current
 * Shell page when it implements ISilentRefreshPage, AppSession.CurrentUser is set and UiKit is not
 * busy, swallowing any error.
 */
namespace VEHICLELOGAPP.Services;

public static class AppDataRefreshService
{
    private static bool _started;

    public static void Start()
    {
        if (_started || Application.Current is null)
        {
            return;
        }

        _started = true;
        Application.Current.Dispatcher.StartTimer(TimeSpan.FromSeconds(30), () =>
        {
            _ = RefreshCurrentPageAsync();
            return true;
        });
    }

    private static async Task RefreshCurrentPageAsync()
    {
        if (AppSession.CurrentUser is null || UiKit.IsBusy || Shell.Current?.CurrentPage is not ISilentRefreshPage page)
        {
            return;
        }

        try
        {
            using (UiKit.SuppressBusy())
            {
                await page.RefreshSilentlyAsync();
            }
        }
        catch
        {
        }
    }
}
