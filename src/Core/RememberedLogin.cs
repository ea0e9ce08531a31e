/*
 * Reads a stored preference flag, false when absent, and Clear removes it.
 */
namespace VEHICLELOGAPP;

public static class RememberedLogin
{
    private const string EnabledPreferenceKey = "RememberedLoginEnabled";

    public static bool IsEnabled => Preferences.Default.Get(EnabledPreferenceKey, false);

    public static void Clear() => Preferences.Default.Remove(EnabledPreferenceKey);
}
