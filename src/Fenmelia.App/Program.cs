/*
 * Starts the Avalonia desktop app with App, platform detection and trace logging.
 */
using Avalonia;

namespace Fenmelia.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .StartWithClassicDesktopLifetime(args);
}
