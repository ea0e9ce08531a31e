/*
 * Starts the Windows host of the MAUI app. The constructor hooks three unhandled-exception sources
 * before XAML initialization, and CreateMauiApp hands app construction to MauiProgram, with trace
 * lines around each step. All three handlers feed WriteCrashLog, which appends a timestamped entry
 * to a log file under local application data.
 */
using Microsoft.UI.Xaml;

namespace VEHICLELOGAPP.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
    /// <summary>
    /// Initializes the singleton application object.  This is the first line of authored code
    /// executed, and as such is the logical equivalent of main() or WinMain().
    /// </summary>
    public App()
    {
        StartupTrace.Write("WinUI App ctor begin");

        // Subscribed before InitializeComponent so exceptions raised during XAML setup also reach
        // the crash log.
        UnhandledException += OnUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnCurrentDomainUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

        StartupTrace.Write("WinUI InitializeComponent begin");
        InitializeComponent();
        StartupTrace.Write("WinUI App ctor end");
    }

    protected override MauiApp CreateMauiApp()
    {
        StartupTrace.Write("WinUI CreateMauiApp begin");
        MauiApp app = MauiProgram.CreateMauiApp();
        StartupTrace.Write("WinUI CreateMauiApp end");
        return app;
    }

    private static void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        WriteCrashLog("WinUI UnhandledException", e.Exception);
    }

    private static void OnCurrentDomainUnhandledException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is typed object, so a non-Exception value becomes null and is logged as
        // having no exception object.
        WriteCrashLog("AppDomain UnhandledException", e.ExceptionObject as Exception);
    }

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        WriteCrashLog("TaskScheduler UnobservedTaskException", e.Exception);
    }

    private static void WriteCrashLog(string source, Exception? exception)
    {
        try
        {
            string logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "QuataTo");

            // CreateDirectory does nothing when the folder already exists, so it can run on every
            // write.
            Directory.CreateDirectory(logDirectory);

            string logPath = Path.Combine(logDirectory, "startup-crash.log");
            string details = exception is null
                ? "No exception object was supplied."
                : System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).SourceException.ToString();
            // Each entry holds a local timestamp, the bracketed source label and the exception
            // text, followed by a blank line.
            string entry = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{source}]{Environment.NewLine}{details}{Environment.NewLine}{Environment.NewLine}";

            // Write failures are swallowed by the empty catch, so logging from an exception
            // handler cannot throw again.
            File.AppendAllText(logPath, entry);
        }
        catch
        {
        }
    }
}
