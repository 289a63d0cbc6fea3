/*
 * Entry point that configures the Avalonia app and runs it with a classic desktop lifetime.
 */
using Avalonia;

namespace ZN_Drops_Launcher;

public static class Program
{
    public static void Main(string[] args)
    {
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    private static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont();
}
