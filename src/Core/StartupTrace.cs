/*
 * Writes a debug line stamped with the local time to the millisecond.
 */
namespace VEHICLELOGAPP;

public static class StartupTrace
{
    public static void Write(string message) => System.Diagnostics.Debug.WriteLine($"[Startup {DateTime.Now:HH:mm:ss.fff}] {message}");
}
