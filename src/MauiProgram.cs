#if WINDOWS
using Microsoft.Maui.LifecycleEvents;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using WinRT.Interop;
#endif

namespace VEHICLELOGAPP;

public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		StartupTrace.Write("MauiProgram CreateMauiApp begin");
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
#if WINDOWS
			.ConfigureLifecycleEvents(lifecycle =>
			{
				lifecycle.AddWindows(windows =>
				{
					windows.OnWindowCreated(window =>
					{
						var appWindow = AppWindow.GetFromWindowId(Win32Interop.GetWindowIdFromWindow(WinRT.Interop.WindowNative.GetWindowHandle(window)));
						if (appWindow.Presenter is OverlappedPresenter presenter)
						{
							presenter.Maximize();
						}
					});
				});
			})
#endif
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});

		StartupTrace.Write("MauiProgram builder.Build begin");
		var app = builder.Build();
		StartupTrace.Write("MauiProgram builder.Build end");
		return app;
	}
}
