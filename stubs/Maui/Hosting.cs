// Stand-in for MAUI's app builder: it keeps how to make the app; the host (or a test) makes it and opens its window.
namespace Microsoft.Maui.Hosting;

public interface IFontCollection
{
    IFontCollection AddFont(string filename, string? alias = null);
}

public sealed class MauiAppBuilder : IFontCollection
{
    internal Func<Controls.Application>? CreateApp;
    internal readonly Dictionary<string, string> Fonts = new();

    public MauiAppBuilder UseMauiApp<TApp>() where TApp : Controls.Application, new()
    {
        CreateApp = () => new TApp();
        return this;
    }

    public MauiAppBuilder ConfigureFonts(Action<IFontCollection> configure)
    {
        configure(this);
        return this;
    }

    public IFontCollection AddFont(string filename, string? alias = null)
    {
        Fonts[alias ?? filename] = filename;
        return this;
    }

    public MauiApp Build() => new(CreateApp ?? throw new InvalidOperationException("UseMauiApp was not called."));
}

public sealed class MauiApp
{
    internal MauiApp(Func<Controls.Application> createApp) => CreateApp = createApp;

    internal Func<Controls.Application> CreateApp { get; }

    public static MauiAppBuilder CreateBuilder(bool useDefaults = true) => new();
}
