/*
 * Sets up the Avalonia application. It adds the Fluent theme plus a style for flyouts with the
 * "wide" class and follows the OS light or dark theme. Once the framework is ready, it builds the
 * shared AppService from a DataStore and the Windows OCR recognizer. It then opens the main window
 * when running under the classic desktop lifetime.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Fenmelia.Core;

namespace Fenmelia.App;

public sealed class App : Application
{
    /// <summary>
    /// Stays unset until OnFrameworkInitializationCompleted assigns it, so reading it earlier gives
    /// null despite the default! initializer.
    /// </summary>
    public static AppService Service { get; private set; } = default!;

    public override void Initialize()
    {
        Styles.Add(new FluentTheme());
        // Popup (flyout/dialog) selalu punya lebar natural; batasnya dicabut
        // sehingga konten seperti kartu kalender sepenuhnya tampil.
        Styles.Add(new Avalonia.Styling.Style(x =>
                x.OfType<FlyoutPresenter>().Class("wide"))
            {
                Setters =
                {
                    new Avalonia.Styling.Setter(Layoutable.MaxWidthProperty, double.PositiveInfinity),
                    new Avalonia.Styling.Setter(ScrollViewer.HorizontalScrollBarVisibilityProperty,
                        Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled)
                }
            });
        // Ikuti tema OS (terang/gelap).
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Default;
        Name = "Fenmelia Report Assistant";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // FENMELIA_DATA_DIR (uji/debug) mengganti folder data bawaan.
        var dataDir = Environment.GetEnvironmentVariable("FENMELIA_DATA_DIR");
        // The service must exist before MainWindow is created, because the window receives it in
        // its constructor. An empty or missing variable falls back to DataStore.DefaultDirectory.
        Service = new AppService(
            new DataStore(string.IsNullOrEmpty(dataDir) ? DataStore.DefaultDirectory : dataDir),
            CreateRecognizer());
        // Only the classic desktop lifetime gets a main window. Under any other lifetime the
        // service is created but nothing is shown.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow(Service);
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Recognizer produksi = Windows OCR lokal.</summary>
    private static ITextRecognizer CreateRecognizer() => new WindowsOcr();
}
