/*
 * Holds the signed-in user and the last activity time as static state, and answers role and
 * permission checks from that user; every check returns false when no user is set.
 */
namespace VEHICLELOGAPP;

public static class AppSession
{
    public static AppUser? CurrentUser { get; private set; }
    public static DateTime LastActivityUtc { get; private set; } = DateTime.UtcNow;
    public static event Action? Clearing;
    public static void SetCurrentUser(AppUser user) { CurrentUser = user; Touch(); }
    public static void Clear() { ResetSessionState(); CurrentUser = null; }
    /// <summary>
    /// Off the main thread this work is queued, so Clear sets CurrentUser to null before the
    /// Clearing handlers run.
    /// </summary>
    public static void ResetSessionState()
    {
        if (MainThread.IsMainThread)
        {
            Clearing?.Invoke();
            AppData.ClearAll();
            return;
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            Clearing?.Invoke();
            AppData.ClearAll();
        });
    }
    public static void Touch() => LastActivityUtc = DateTime.UtcNow;
    public static bool IsAdmin => CurrentUser?.IsAdmin == true;
    public static bool IsSubAdmin => CurrentUser?.IsSubAdmin == true;
    public static bool HasOperationalAdminAccess => IsAdmin || IsSubAdmin;
    public static bool Can(string permission) => CurrentUser?.HasPermission(permission) == true;
}
