using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Fenmelia.App;
using Fenmelia.Core;
using SkiaSharp;

[assembly: AvaloniaTestApplication(typeof(Fenmelia.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Fenmelia.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // FENMELIA_DATA_DIR gets a fresh temporary folder, so a data folder set up here starts
        // empty.
        Environment.SetEnvironmentVariable("FENMELIA_DATA_DIR", Directory.CreateTempSubdirectory("fenmelia-app").FullName);
        // Goes five directories up from the test build output to reach stubs/bin. Prepending it
        // with the Unix separator ':' makes programs started by name resolve to the stubs first.
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
        Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        return AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions())
            .AfterSetup(_ =>
            {
                // The locator's writable side is not in Avalonia's reference assembly.
                object locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
                // Calls Bind<IStorageProviderFactory>() and then ToConstant with a Pickers
                // instance, making ToConstant generic when it is declared so. The headless
                // window's storage provider is then built by Pickers.
                object bind = locator.GetType().GetMethod("Bind")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, null)!;
                var toConstant = bind.GetType().GetMethods().Single(m => m.Name == "ToConstant");
                (toConstant.IsGenericMethod ? toConstant.MakeGenericMethod(typeof(Pickers)) : toConstant).Invoke(bind, [new Pickers()]);
            });
    }
}

/// <summary>Answers an interface's calls through one function (the file pickers of the headless window).</summary>
public class Fake : DispatchProxy
{
    /// <summary>
    /// Only the method name reaches answer; arguments are ignored. Property reads arrive as their
    /// getter names, such as get_Path.
    /// </summary>
    private Func<string, object?> answer = _ => null;
    protected override object? Invoke(MethodInfo? method, object?[]? args) => answer(method!.Name);

    public static T Make<T>(Func<string, object?> answer) where T : class
    {
        // DispatchProxy.Create returns an object that is both T and Fake. The cast through object
        // reaches the Fake side so answer can be set.
        var proxy = Create<T, Fake>();
        ((Fake)(object)proxy).answer = answer;
        return proxy;
    }
}

/// <summary>The folder picker: returns the next paths a test queued.</summary>
public sealed class Pickers : IStorageProviderFactory
{
    /// <summary>
    /// Each folder-picker call dequeues one array. If a test has queued nothing, Dequeue throws
    /// InvalidOperationException.
    /// </summary>
    public static readonly Queue<string[]> Next = new();

    private static T Item<T>(string path) where T : class =>
        Fake.Make<T>(name => name == "get_Path" ? new Uri(path) : name == "get_Name" ? Path.GetFileName(path) : null);

    /// <summary>
    /// Members other than OpenFolderPickerAsync return a boxed true, which covers boolean queries
    /// on the provider.
    /// </summary>
    public IStorageProvider CreateProvider(TopLevel topLevel) => Fake.Make<IStorageProvider>(name => name switch
    {
        "OpenFolderPickerAsync" => Task.FromResult<IReadOnlyList<IStorageFolder>>(Next.Dequeue().Select(Item<IStorageFolder>).ToList()),
        _ => true,
    });
}

/// <summary>A fresh data folder and master folder, the app's window over them, and a user's hands.</summary>
public sealed class Harness : IDisposable
{
    public readonly string Root = Directory.CreateTempSubdirectory("fenmelia-test").FullName;
    public string Data => Path.Combine(Root, "data");
    /// <summary>
    /// The master folder is named after the current year; Folder adds the month folder inside it.
    /// </summary>
    public string Master => Path.Combine(Root, DateTime.Now.Year.ToString());
    /// <summary>
    /// Passed to the app through FENMELIA_OPENED_LOG. OpenedTargets reads it one target per line.
    /// </summary>
    public string Opened => Path.Combine(Root, "opened.log");
    public AppService S = null!;
    public MainWindow W = null!;

    /// <summary>
    /// Environment variables are process-wide, so the most recently built harness decides where the
    /// opened log and XDG data go. With setUp false, the data folder is left with no settings file.
    /// </summary>
    public Harness(bool setUp = true)
    {
        Directory.CreateDirectory(Data);
        Environment.SetEnvironmentVariable("FENMELIA_OPENED_LOG", Opened);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "share"));
        if (!setUp) return;
        var settings = new AppSettings { ProfileTribes = ["Guru"], MasterDirectory = Master };
        // The settings take their profile from the first person in TaDirectory, with the master
        // folder under this root.
        settings.Apply(new TaDirectory().People[0]);
        new DataStore(Data).Save("settings.json", settings);
    }

    /// <summary>Starts the app as App does: the service over the data folder, the main window.</summary>
    public Harness Start()
    {
        // Test code continues on the dispatcher, as the app's handlers do.
        SynchronizationContext.SetSynchronizationContext(new AvaloniaSynchronizationContext());
        // Closing the previous window lets a test call Start again to act like a restart. The new
        // AppService reads everything back from the data folder.
        W?.Close();
        S = new AppService(new DataStore(Data), new WindowsOcr());
        W = new MainWindow(S) { Height = 2600 };
        W.Show();
        Pump();
        return this;
    }

    /// <summary>
    /// Day gives "MM-dd", so in March Day(2) is "03-02".
    /// </summary>
    public string Folder => Path.Combine(Master, MonthFolders.FolderName(DateTime.Now.Month));
    public static string Day(int day) => $"{DateTime.Now.Month:D2}-{day:D2}";
    /// <summary>
    /// Date moves today back or forward to the given day of this month: on the 15th, Date(2) adds 2
    /// - 15 = -13 days, giving the 2nd.
    /// </summary>
    public static DateTime Date(int day) => DateTime.Today.AddDays(day - DateTime.Today.Day);

    /// <summary>A screenshot in the month folder showing the lines of text (dark on light; noise makes it big).</summary>
    public string Put(string name, string text = "Laporan", string? folder = null, bool noisy = false)
    {
        folder ??= Folder;
        Directory.CreateDirectory(folder);
        using var bitmap = new SKBitmap(noisy ? 1800 : 900, noisy ? 1200 : 300);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(SKColors.White);
            // Seeding by the name's length makes the noise repeat for a given name. Each noisy
            // channel is drawn from 215 to 255, since the upper bound of Next is exclusive.
            var random = new Random(name.Length);
            if (noisy)
                for (int x = 0; x < bitmap.Width; x++)
                    for (int y = 0; y < bitmap.Height; y++)
                        bitmap.SetPixel(x, y, new SKColor((byte)random.Next(215, 256), (byte)random.Next(215, 256), (byte)random.Next(215, 256)));
            using var font = new SKFont(SKTypeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"), noisy ? 64 : 32);
            using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
            var lines = text.Split('\n');
            // Baselines step by 1.6 font sizes: at size 32 the second line sits at 60 + 32 × 1.6 =
            // 111.2.
            for (int i = 0; i < lines.Length; i++) canvas.DrawText(lines[i], 30, (noisy ? 120 : 60) + i * font.Size * 1.6f, font, paint);
        }
        string path = Path.Combine(folder, name);
        using (var file = File.Create(path))
            bitmap.Encode(file, name.EndsWith(".png") ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 95);
        return path;
    }

    public static void Pump()
    {
        // Four rounds of running dispatcher jobs and forcing a render tick give work queued by one
        // round's jobs a chance to run in the next.
        for (int i = 0; i < 4; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        }
    }

    /// <summary>
    /// The condition is checked before the deadline, so one that already holds returns at once.
    /// Otherwise it polls every 50 ms, pumping between checks, and throws TimeoutException after
    /// the given seconds. The final Pump lets the UI show what the condition saw.
    /// </summary>
    public static async Task Until(Func<bool> done, int seconds = 60)
    {
        for (var end = DateTime.Now.AddSeconds(seconds); !done(); await Task.Delay(50))
        {
            if (DateTime.Now > end) throw new TimeoutException("Condition not met in time.");
            Pump();
        }
        Pump();
    }

    public static IEnumerable<T> Find<T>(ILogical root) => root.GetLogicalDescendants().OfType<T>();
    public IEnumerable<T> Find<T>() => Find<T>(W);

    /// <summary>
    /// String content is used directly; otherwise the label is the button's text blocks joined by
    /// spaces.
    /// </summary>
    public static string Label(Button b) => b.Content as string ?? string.Join(" ", Find<TextBlock>(b).Select(t => t.Text));

    /// <summary>Every text shown under the root: text blocks, button labels, boxes.</summary>
    public string Text(ILogical? root = null) => string.Join("\n",
        Find<TextBlock>(root ?? W).Select(t => t.Text).Concat(Find<Button>(root ?? W).Select(b => b.Content as string))
            .Concat(Find<TextBox>(root ?? W).Select(t => t.Text)));

    public Button Button(string label, ILogical? root = null) =>
        Find<Button>(root ?? W).LastOrDefault(b => Label(b).Contains(label)) ?? throw new InvalidOperationException("No button " + label);

    public void Click(Button b)
    {
        // RaiseEvent would fire even on a disabled button, so the enabled state is asserted first.
        Assert.True(b.IsEffectivelyEnabled, "Disabled: " + Label(b));
        b.RaiseEvent(new RoutedEventArgs(Avalonia.Controls.Button.ClickEvent));
        Pump();
    }

    public void Click(string label, ILogical? root = null) => Click(Button(label, root));

    /// <summary>Opens a page from the sidebar.</summary>
    public void Nav(string page) => Click(Find<Button>().First(b => Label(b).Contains(page)));

    public void Menu(string item, ILogical? card = null)
    {
        // The "⋯" button must carry a MenuFlyout, and the header must match one item exactly.
        var menu = (MenuFlyout)Button("⋯", card).Flyout!;
        menu.Items.OfType<MenuItem>().Single(m => (string?)m.Header == item).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        Pump();
    }

    /// <summary>Waits for the dialog with this title and clicks one of its buttons.</summary>
    public async Task<string> Answer(string title, string button)
    {
        // Takes the last dialog with the title, in case several are open. Its text is read before
        // the click, which may close it.
        await Until(() => W.OwnedWindows.Any(w => w.Title == title));
        var dialog = W.OwnedWindows.Last(w => w.Title == title);
        string text = Text(dialog);
        Click(button, dialog);
        return text;
    }

    /// <summary>The dashboard card of the screenshot with this file name.</summary>
    public Border Card(string file) => Find<Border>().Last(b => b.Child is Grid && Find<TextBlock>(b).Any(t => t.Text == Path.GetFileName(file)));

    /// <summary>
    /// Returns an empty array when the log does not exist, for example right after Pick deletes it.
    /// </summary>
    public string[] OpenedTargets => File.Exists(Opened) ? File.ReadAllLines(Opened) : [];

    public void Dispose()
    {
        W?.Close();
        Pump();
    }
}

/// <summary>The Google stand-in (stubs/GoogleStandIn) in this process, FENMELIA_GOOGLE_URL pointing at it.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private static readonly HttpClient Http = new();
    public readonly Microsoft.AspNetCore.Builder.WebApplication App;
    /// <summary>
    /// After StartAsync this holds the bound address, including the real port when 0 was requested.
    /// </summary>
    public string Url => App.Urls.First();

    private StandIn(Microsoft.AspNetCore.Builder.WebApplication app) => App = app;

    public static async Task<StandIn> Start(string drive, int port = 0, params string[] args)
    {
        // Test-specific arguments are appended after --urls and --drive.
        var standIn = new StandIn(GoogleStandIn.Build(["--urls", $"http://127.0.0.1:{port}", "--drive", drive, .. args]));
        await standIn.App.StartAsync();
        // Set only after StartAsync, so the variable carries the real port.
        Environment.SetEnvironmentVariable("FENMELIA_GOOGLE_URL", standIn.Url);
        return standIn;
    }

    /// <summary>Writes rows into a Sheet through the values update call.</summary>
    public async Task Seed(string sheetId, string range, params string[][] rows) =>
        (await Http.PutAsync($"{Url}/v4/spreadsheets/{sheetId}/values/{Uri.EscapeDataString(range)}",
            new StringContent(System.Text.Json.JsonSerializer.Serialize(new { values = rows })))).EnsureSuccessStatusCode();

    public async Task<List<string[]>> Rows(string sheetId, string range)
    {
        var json = System.Text.Json.Nodes.JsonNode.Parse(await Http.GetStringAsync($"{Url}/v4/spreadsheets/{sheetId}/values/{Uri.EscapeDataString(range)}"))!;
        // A response without a values array throws instead of returning an empty list.
        return json["values"]!.AsArray().Select(r => r!.AsArray().Select(c => c!.ToString()).ToArray()).ToList();
    }

    public async ValueTask DisposeAsync() => await App.DisposeAsync();
}
