/*
 * Starts the application: loads the XAML-defined resources, then opens its one window on the
 * animated startup page, writing trace markers around each step.
 */
using Microsoft.Maui.Hosting;
using Microsoft.Maui.Storage;

namespace VEHICLELOGAPP;

public partial class App : Application
{
    public App()
    {
        StartupTrace.Write("Shared App ctor begin");
        InitializeComponent();
        StartupTrace.Write("Shared App ctor end");
    }

    protected override Window CreateWindow(IActivationState activationState)
    {
        StartupTrace.Write("Shared App CreateWindow begin");
        var window = new Window(new AndroidStartupPage());
        StartupTrace.Write("Shared App CreateWindow end");
        return window;
    }
}
