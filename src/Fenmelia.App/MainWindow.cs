/*
 * Hosts a sidebar and a swappable page in a two-column grid, with a toast stack and an onboarding
 * overlay layered above them. AppService drives the window: its Changed event queues one merged
 * redraw of the sidebar plus a Refresh of the current page, and its Notice event posts toasts onto
 * the UI thread. Navigate sets Current and RenameFocus, then RenderAll rebuilds the sidebar,
 * creates a new page object for that kind and re-checks the overlay. Screenshots arrive through
 * the file picker or drag-and-drop, and both routes end in Import, which reports progress through
 * ImportStatus and page refreshes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Media;
using Avalonia.Threading;
using Fenmelia.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Fenmelia.App;

/// Window utama satu-satunya — super-app: dasbor, ganti nama, pengaturan.
public sealed class MainWindow : Window
{
    public AppService Service { get; }
    public PageKind Current { get; private set; }
    /// <summary>
    /// Navigate overwrites this on every call, so navigating without a focus argument clears it.
    /// </summary>
    public Guid? RenameFocus { get; set; }

    /// <summary>
    /// Holds the current page; RenderAll replaces its content with a newly built page.
    /// </summary>
    private readonly ContentControl host = new();
    private readonly Border sidebar = new();
    private readonly StackPanel toasts = new()
    {
        Spacing = 8,
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
        Margin = new Avalonia.Thickness(0, 18, 22, 0),
    };
    /// <summary>
    /// Added last to the root panel, so the onboarding view draws above the grid and the toasts.
    /// </summary>
    private readonly Panel overlay = new();
    private readonly Border dropHint = new()
    {
        IsVisible = false,
        IsHitTestVisible = false,
        Margin = new Avalonia.Thickness(16),
        CornerRadius = new Avalonia.CornerRadius(18),
    };
    /// <summary>
    /// The pending hide timer for the drop hint, replaced on every drag-over so the hint stays up
    /// while drag events keep coming and disappears 350 ms after they stop.
    /// </summary>
    private IDisposable? dropHintTimer;
    /// <summary>
    /// Null until the first RenderAll, which is why QueueRender and Import reach it with ?. .
    /// </summary>
    private Page? page;
    private bool renderQueued;
    /// <summary>
    /// Forces the onboarding overlay even after setup is complete; cleared by the overlay's close
    /// callback.
    /// </summary>
    private bool showOnboarding;

    public MainWindow(AppService service)
    {
        Service = service;
        Title = "Fenmelia Report Assistant";
        Width = 1320;
        Height = 860;
        MinWidth = 1080;
        MinHeight = 680;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // A failed icon load is swallowed and the window keeps the default icon.
        try { Icon = new WindowIcon(Avalonia.Platform.AssetLoader.Open(new Uri("avares://Fenmelia Report Assistant/Assets/AppIcon.ico"))); } catch { }
        // Mica is tried first with None as the fallback; RenderAll reads ActualTransparencyLevel
        // to choose between a transparent and a solid background.
        TransparencyLevelHint =
        [
            Avalonia.Controls.WindowTransparencyLevel.Mica,
            Avalonia.Controls.WindowTransparencyLevel.None,
        ];

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("256,*") };
        grid.Children.Add(Ui.At(sidebar, 0, 0, 1));
        grid.Children.Add(Ui.At(host, 1, 0, 1));
        // The drop hint shares column 1 with the host and is added after it, so it covers the page
        // without hiding the sidebar.
        grid.Children.Add(Ui.At(dropHint, 1, 0, 1));
        var root = new Panel();
        root.Children.Add(grid);
        root.Children.Add(toasts);
        root.Children.Add(overlay);
        Content = root;

        service.Changed += QueueRender;
        // Posting to the UI thread lets the service raise Notice from any thread before the toast
        // touches controls.
        service.Notice += msg => Avalonia.Threading.Dispatcher.UIThread.Post(
            () => Toast(msg));

        // A theme switch rebuilds everything so the theme-dependent brushes are read again.
        ActualThemeVariantChanged += (_, _) => RenderAll();
        // Startup order: pull pending Google changes, draw once, show any load error, then rescan
        // and refresh tasks without drafts and without cache.
        Opened += async (_, _) =>
        {
            Service.SyncPendingGoogle();
            RenderAll();
            if (Service.LoadError != null)
                await Dialogs.Message(this, "Gagal memuat data", Service.LoadError);
            await Service.RescanAsync();
            await Service.RefreshMasterTasksAsync(includeDraft: false, cache: false);
        };
        // Balik ke jendela (alt-tab) -> tarik status terbaru dari Google utama.
        Activated += async (_, _) =>
        {
            Service.SyncPendingGoogle();
            await Service.RefreshMasterTasksAsync(includeDraft: false, cache: false);
        };
        // Selang 3 jam: perbarui status dari Google utama.
        var masterTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(3) };
        masterTimer.Tick += async (_, _) =>
            await Service.RefreshMasterTasksAsync(includeDraft: true, cache: false);
        masterTimer.Start();

        // Drag screenshot ke jendela = otomatis masuk ke folder bulan.
        AddHandler(DragDrop.DropEvent, OnDrop);
        AddHandler(DragDrop.DragOverEvent, (_, e) =>
        {
            if (e.Data.Contains(Avalonia.Input.DataFormats.Files))
                ShowDropHint();
        });
        DragDrop.SetAllowDrop(this, true);

        // Bulan berganti saat aplikasi terbuka: periksa tiap 10 menit, pindah bulan otomatis.
        var monthTimer = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        monthTimer.Tick += async (_, _) => await Service.FollowReportingMonthAsync();
        monthTimer.Start();
    }

    /// Render digabung — banyak perubahan sekaligus cukup sekali gambar ulang.
    private void QueueRender()
    {
        // Several Changed events before the posted callback runs produce a single redraw.
        if (renderQueued) return;
        renderQueued = true;
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before rendering, so a change raised during the redraw queues
            // another pass instead of being lost.
            renderQueued = false;
            RenderSidebar();
            page?.Refresh();
        }, Avalonia.Threading.DispatcherPriority.Background);
    }

    public void RenderAll()
    {
        // With Mica active, a transparent background lets the material show through; otherwise the
        // solid window fill is used.
        Background = ActualTransparencyLevel == Avalonia.Controls.WindowTransparencyLevel.Mica
                ? Brushes.Transparent : Ui.WindowFill;
        RenderSidebar();
        // A new page object is built on every call, so page state is not kept across navigation;
        // any unlisted kind falls back to the dashboard.
        page = Current switch
        {
            PageKind.Rename => new RenamePage(this),
            PageKind.Settings => new SettingsPage(this),
            _ => new DashboardPage(this),
        };
        page.Render();
        host.Content = page;
        RenderOverlay();
    }

    public void Navigate(PageKind kind, Guid? focus = null)
    {
        Current = kind;
        RenameFocus = focus;
        RenderAll();
    }

    private void RenderSidebar()
    {
        // The whole sidebar tree is rebuilt on each call and swapped in through sidebar.Child.
        var column = Ui.Column(4);
        var nav = new (PageKind Kind, string Name, string Glyph)[]
        {
            (PageKind.Dashboard, "Dashboard", "▦"),
            (PageKind.Rename, "Rename", "✎"),
            (PageKind.Settings, "Pengaturan", "⚙"),
        };
        foreach (var item in nav)
        {
            bool selected = Current == item.Kind;
            // Only the Rename item gets a badge, counting period records that still need a rename;
            // a count of 0 hides it.
            int pending = item.Kind == PageKind.Rename
                ? Service.PeriodRecords.Count(r => r.RenameStatus == RenameStatus.NeedsRename) : 0;
            var inner = new Grid { ColumnDefinitions = new ColumnDefinitions("28,*,Auto") };
            inner.Children.Add(Ui.At(Ui.Text(item.Glyph, 15,
                brush: selected ? Brushes.White : Ui.AccentBrush), 0));
            inner.Children.Add(Ui.At(Ui.Text(item.Name, 15, FontWeight.Medium,
                selected ? Brushes.White : Ui.Primary), 1));
            if (pending > 0)
                inner.Children.Add(Ui.At(Ui.Text(pending.ToString(), 13,
                    brush: selected ? Brushes.White : Ui.Secondary), 2));
            var button = new Button
            {
                Content = inner,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
                Padding = new Avalonia.Thickness(10, 8),
                CornerRadius = new Avalonia.CornerRadius(8),
                BorderThickness = new Avalonia.Thickness(0),
                Background = selected ? Ui.AccentBrush : Brushes.Transparent,
            };
            button.Click += (_, _) => Navigate(item.Kind);
            column.Children.Add(button);
        }

        // When the logo asset is missing, a bold text wordmark takes its place.
        var logo = Ui.Asset("Logo.png");
        var header = Ui.Column(12,
            new Border
            {
                Background = Brushes.White,
                CornerRadius = new Avalonia.CornerRadius(16),
                Padding = new Avalonia.Thickness(12),
                Width = 124,
                Height = 108,
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
                Child = logo == null
                    ? Ui.Text("FENMELIA", 20, FontWeight.Bold)
                    : new Image { Source = logo, Stretch = Avalonia.Media.Stretch.Uniform },
            },
            Ui.Text("Report Assistant", 18, FontWeight.Bold),
            Ui.Text("Workspace", 13, FontWeight.Bold, Ui.Secondary));
        header.Children.Add(column);

        // Profil dan folder induk; kartu folder diklik membuka Pengaturan.
        var settings = Service.Settings;
        var workspace = Ui.Column(6,
            Ui.Text(string.IsNullOrWhiteSpace(settings.ProfileName) ? "Profil belum diisi"
                : settings.ProfileName, 15, FontWeight.SemiBold),
            Ui.Caption(settings.ProfileTribes.Count == 0 ? ""
                : "Tribe " + string.Join(" · ", settings.ProfileTribes), true));
        var masterCard = Ui.Card(
            Ui.Column(4,
                Ui.Text("📁  Folder induk", 13, FontWeight.SemiBold),
                Ui.Caption(settings.MasterDirectory ?? "Belum dipilih", true),
                Ui.Caption("Folder bulanan dibaca otomatis dari direktori ini.", true)),
            null, 12, 12);
        masterCard.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
        masterCard.PointerPressed += (_, _) => Navigate(PageKind.Settings);
        workspace.Children.Add(masterCard);
        // ToString(3) gives three version parts, e.g. 1.4.0; a null Version leaves the text ending
        // in "v".
        workspace.Children.Add(Ui.Caption(
            "FENMELIA  /  Windows v" + typeof(MainWindow).Assembly.GetName().Version?.ToString(3), true));

        // The workspace is docked to the bottom first, so the header, as the last child, fills the
        // remaining height.
        var stack = new DockPanel();
        DockPanel.SetDock(workspace, Avalonia.Controls.Dock.Bottom);
        stack.Children.Add(workspace);
        stack.Children.Add(header);
        sidebar.Child = stack;
        sidebar.Padding = new Avalonia.Thickness(18, 24);
        sidebar.Margin = new Avalonia.Thickness(10);
        sidebar.CornerRadius = new Avalonia.CornerRadius(18);
        sidebar.Background = Ui.CardFill;
        sidebar.BorderBrush = Ui.CardBorder;
        sidebar.BorderThickness = new Avalonia.Thickness(1);
    }

    private void RenderOverlay()
    {
        overlay.Children.Clear();
        // The overlay appears while settings are not set up or when onboarding was requested;
        // after closing, RenderAll runs this check again, so the overlay returns if setup is still
        // incomplete.
        if (!Service.Settings.IsSetUp || showOnboarding)
            overlay.Children.Add(new OnboardingView(this, () =>
            {
                showOnboarding = false;
                RenderAll();
            }));
    }

    public void ShowOnboarding() { showOnboarding = true; RenderOverlay(); }

    /// Banner mengambang di pojok — gaya toast Windows 11.
    public void Toast(string message, bool error = false)
    {
        var card = Ui.Card(Ui.Row(10,
            Ui.Text(error ? "⚠" : "✓", 16, FontWeight.Bold, error ? Ui.WarningBrush : Ui.SuccessText),
            Ui.Text(message, 13.5, FontWeight.Medium, null, true)),
            padding: 14);
        card.MaxWidth = 420;
        // A 0.97 opacity fill that follows the theme, so the toast stays readable over transparent
        // Mica.
        card.Background = Ui.Brush(Ui.IsDark
            ? Avalonia.Media.Color.Parse("#2B2B2B") : Colors.White, 0.97);
        toasts.Children.Add(card);
        // Each toast removes itself after 5 seconds on its own timer, so several can stack and
        // expire separately.
        DispatcherTimer.RunOnce(() => toasts.Children.Remove(card),
            TimeSpan.FromSeconds(5));
    }

    /// Pilih file lewat dialog (tombol "Impor…").
    public async Task PickAndImport()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
        {
            Title = "Pilih screenshot",
            AllowMultiple = true,
            FileTypeFilter = [new Avalonia.Platform.Storage.FilePickerFileType("Gambar")
            {
                Patterns = ["*.png", "*.jpg", "*.jpeg", "*.heic"],
            }],
        });
        // Files without a local path are dropped by the null-filtering OfType; a cancelled picker
        // yields an empty list, which Import returns on immediately.
        await Import(files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList());
    }

    private void ShowDropHint()
    {
        // The hint content is built only when the hint becomes visible; repeated drag-over calls
        // just restart the hide timer.
        if (!dropHint.IsVisible)
        {
            dropHint.Background = Ui.Brush(Ui.Accent, Ui.IsDark ? 0.22 : 0.14);
            var content = Ui.Column(10,
                Ui.Text("⤓", 44, FontWeight.Bold, Ui.AccentBrush),
                Ui.Text("Lepaskan untuk menambahkan screenshot", 22, FontWeight.SemiBold, Ui.AccentBrush),
                Ui.Text("PNG · JPG · HEIC — tanggal dibaca otomatis, file asli tetap utuh", 13.5, brush: Ui.Secondary));
            foreach (Avalonia.Controls.Control child in content.Children)
                child.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            content.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            content.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            dropHint.Child = content;
            dropHint.IsVisible = true;
        }
        dropHintTimer?.Dispose();
        dropHintTimer = DispatcherTimer.RunOnce(
            () => dropHint.IsVisible = false, TimeSpan.FromMilliseconds(350));
    }

    /// <summary>
    /// As an async void event handler it cannot return failures, so Import catches exceptions
    /// itself.
    /// </summary>
    private async void OnDrop(object? sender, Avalonia.Input.DragEventArgs e)
    {
        dropHint.IsVisible = false;
        // A drop carrying no files gives null, which becomes an empty list and skips the import.
        var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList()
            ?? [];
        if (paths.Count > 0)
            await Import(paths);
    }

    public string? ImportStatus { get; private set; }

    public async Task Import(List<string> paths)
    {
        if (paths.Count == 0) return;
        // Without a master folder there is no destination, so the user is sent to onboarding
        // instead.
        if (Service.Settings.MasterDirectory == null)
        {
            ShowOnboarding();
            return;
        }
        try
        {
            // Progress created on the UI thread posts its callbacks back there, so setting
            // ImportStatus and refreshing the page need no dispatcher call.
            var progress = new Progress<(int Done, int Total)>(p =>
            {
                ImportStatus = $"Mengimpor {p.Done} dari {p.Total}…";
                page?.Refresh();
            });
            var result = await Service.ImportAsync(paths, progress);
            ImportStatus = null;
            page?.Refresh();
            // A non-null result carries a message worth a dialog; null means a plain success
            // toast.
            if (result != null)
                await Dialogs.Message(this, "Impor selesai", result.Message);
            else
                Toast("Screenshot diimpor ke folder bulan.");
        }
        catch (Exception ex)
        {
            // The status is cleared on failure too, so the page does not keep showing a stale
            // progress line.
            ImportStatus = null;
            page?.Refresh();
            await Dialogs.Message(this, "Impor gagal", ex.Message);
        }
    }

    public async Task<string?> PickFolder(string title)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new Avalonia.Platform.Storage.FolderPickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
        });
        // Cancelling gives an empty list and so null; a folder without a local path also gives
        // null.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }
}
