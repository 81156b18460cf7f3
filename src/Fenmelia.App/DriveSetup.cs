/*
 * Builds the Avalonia screens that connect a reporting month to Google Drive for desktop: an
 * install step, a step for the Drive folder link and its local synced folder, and a step for the
 * Sheet link plus copying the Apps Script. The same step controls serve onboarding, where titles
 * are larger, and a modal month window that stacks the link and script steps. Every save goes
 * through an AppService setter, which validates the input, persists it and returns an error text
 * or null. MonthlyCard keeps a warning on screen until both links are stored, and closing the
 * month window re-renders the main window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Fenmelia.Core;

namespace Fenmelia.App;

/// <summary>
/// Help screens for reporting through Google Drive for desktop: the month's Drive folder link, its local
/// folder, the Google Sheet link and the Apps Script that reads the log CSV.
/// </summary>
public static class DriveSetup
{
    /// <summary>
    /// Onboarding gets 38-point titles and the month window gets 22-point titles, so the same steps
    /// fit either layout.
    /// </summary>
    private static double TitleSize(bool onboarding) => onboarding ? 38 : 22;

    /// <summary>A numbered line.</summary>
    public static Control Step(int n, string text)
    {
        // A fixed 28-unit column holds the number and the remaining width holds the wrapping text,
        // which keeps the texts of several steps aligned.
        var grid = Ui.SpacedGrid("28,*", 8);
        grid.Children.Add(Ui.At(Ui.Text($"{n}.", 14, FontWeight.Bold, Ui.AccentBrush), 0));
        grid.Children.Add(Ui.At(Ui.Text(text, 14, wrap: true), 1));
        return grid;
    }

    /// <summary>
    /// Install step. Its only action is opening the download page in the browser.
    /// </summary>
    public static Control DesktopStep(bool onboarding) => Ui.Column(16,
        Ui.Title("Pasang Google Drive for desktop.", TitleSize(onboarding)),
        Ui.Text("Laporan FENMELIA ada di Google Drive. Dengan Google Drive for desktop, folder Drive Anda muncul sebagai folder biasa " +
                "di komputer, sehingga aplikasi bisa menyalin screenshot dan log ke sana.", 16, brush: Ui.Secondary, wrap: true),
        Ui.Card(Ui.Column(10,
            Step(1, "Unduh dan pasang Google Drive for desktop, lalu masuk dengan akun teknologi.belajar.id Anda."),
            Step(2, "Di Google Drive, buka Drive bersama FENMELIA › bulan › platform › folder dengan nama Anda."),
            Step(3, "Klik kanan folder itu › Akses offline › Tersedia offline, agar folder ada di komputer ini."),
            Ui.Button("⤓  Unduh Google Drive for desktop", () =>
            {
                // Any exception from launching the browser is discarded, so a failed launch leaves
                // the click with no effect instead of reaching the UI thread.
                try { Shell.Open("https://www.google.com/drive/download/"); } catch { }
            }))));

    /// <summary>A link box with its save button and the answer: saved, or why it was refused.</summary>
    private static Control LinkBox(string? saved, string watermark, string what, Func<string, string?> save)
    {
        // Prefilled with the saved link. A null link leaves the box empty and shows the watermark.
        var box = new TextBox { Text = saved, Watermark = watermark };
        // Initial status reads either "nothing yet" or the saved message, with the first letter of
        // what capitalised. For example, "link folder" becomes "Link folder tersimpan." This
        // requires what to be non-empty.
        var message = Ui.Caption(saved == null ? $"Belum ada {what}." : $"✔  {char.ToUpper(what[0])}{what[1..]} tersimpan.");
        var button = Ui.Button("Simpan link", () =>
        {
            // The save callback returns null on success or a reason for refusal. An empty box is
            // passed as "", so the setter rejects it rather than receiving null.
            string? error = save(box.Text ?? "");
            // A success produces the same text as the initial saved message, and a refusal shows
            // the setter's reason in the warning colour.
            message.Text = error ?? $"✔  {char.ToUpper(what[0])}{what[1..]} tersimpan.";
            message.Foreground = error == null ? Ui.SuccessText : Ui.WarningBrush;
        }, Ui.ButtonKind.Primary);
        // The text box takes the remaining width and the button sizes to its label.
        var row = Ui.SpacedGrid("*,Auto", 10);
        row.Children.Add(Ui.At(box, 0));
        row.Children.Add(Ui.At(button, 1));
        return Ui.Column(8, row, message);
    }

    /// <summary>Paste the month's Drive folder link and pick the local folder Drive for desktop syncs.</summary>
    public static Control LinkStep(MainWindow main, ReportPeriod period, bool onboarding)
    {
        // The links are read once, when the control is built. After a folder is picked, the label
        // is updated directly because links is not read again.
        AppService s = main.Service;
        var links = s.DriveLinksFor(period);
        var local = Ui.Text(links.LocalFolder ?? "Belum dipilih", 14, wrap: true);
        var pick = Ui.Button("📁  Pilih folder di komputer…", async () =>
        {
            // A cancelled picker returns null, and nothing is saved or changed.
            if (await main.PickFolder($"Pilih folder Google Drive {period.Title}") is not { } folder) return;
            s.SetDriveLocalFolder(period, folder);
            local.Text = folder;
        });

        // The folder link is validated and stored by SetDriveFolderLink through LinkBox. The local
        // folder is saved separately by the pick button.
        return Ui.Column(16,
            Ui.Title($"Link Google Drive {period.Title}.", TitleSize(onboarding)),
            Ui.Text($"Buka folder dengan nama Anda di Drive FENMELIA (bulan {FenmeliaDrive.MonthFolderName(period)}), " +
                    "salin alamatnya dari browser, lalu tempel di sini.", 16, brush: Ui.Secondary, wrap: true),
            Ui.Card(Ui.Column(10, Ui.Text("Link folder Google Drive", 14, FontWeight.SemiBold),
                LinkBox(links.FolderLink, "https://drive.google.com/drive/folders/…", "link folder", link => s.SetDriveFolderLink(period, link)),
                Ui.Text("Folder yang sama di komputer (Google Drive for desktop)", 14, FontWeight.SemiBold),
                Ui.Row(12, Ui.Text("📁", 18), local), pick)));
    }

    /// <summary>Paste the month's Sheet link and copy the Apps Script that fills it from the log CSV.</summary>
    public static Control ScriptStep(MainWindow main, ReportPeriod period, bool onboarding)
    {
        // Builds the Sheet step. The copy button only copies the script text; the user installs it
        // in the Sheet by hand, following the numbered steps.
        AppService s = main.Service;
        var links = s.DriveLinksFor(period);
        var copy = Ui.Button("⧉  Salin Apps Script", async () =>
        {
            // When the window has no top level or no clipboard, nothing is copied and no toast
            // appears.
            if (TopLevel.GetTopLevel(main)?.Clipboard is { } clip)
            {
                await clip.SetTextAsync(AppService.AppsScript);
                main.Toast("Apps Script tersalin.");
            }
        });

        // The title uses only the month name, taken at index Month - 1. For example, month 10
        // gives index 9, "Oktober".
        return Ui.Column(16,
            Ui.Title($"Google Sheet {MonthFolders.MonthNames[period.Month - 1]}.", TitleSize(onboarding)),
            Ui.Text("Tempel link Google Sheet laporan bulan ini, lalu pasang Apps Script sekali agar Sheet terisi dari log.",
                16, brush: Ui.Secondary, wrap: true),
            Ui.Card(Ui.Column(10, Ui.Text("Link Google Sheet", 14, FontWeight.SemiBold),
                LinkBox(links.SheetLink, "https://docs.google.com/spreadsheets/d/…", "link Google Sheet", link => s.SetDriveSheetLink(period, link)))),
            Ui.Card(Ui.Column(10,
                Step(1, "Klik Salin Apps Script di bawah."),
                Step(2, "Di Google Sheet laporan: Ekstensi › Apps Script. Hapus isinya, tempel, lalu simpan."),
                Step(3, "Pilih fungsi pasangPemicu, klik Jalankan, lalu izinkan. Sheet diperbarui dari log setiap 15 menit " +
                        "(atau lewat menu FENMELIA › Perbarui dari Log)."),
                copy)));
    }

    /// <summary>The month's links in a window of their own.</summary>
    public static Task ShowMonthWindow(MainWindow main, ReportPeriod period)
    {
        // A modal window centred on the main window that holds the link step and the script step
        // for one period.
        var window = new Window
        {
            Title = $"Google Drive {period.Title}",
            Width = 640,
            Height = 760,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = Ui.Brush(Ui.IsDark ? Color.Parse("#2B2B2B") : Colors.White)
        };
        var close = Ui.Button("Tutup", () => window.Close(), Ui.ButtonKind.Primary);
        close.HorizontalAlignment = HorizontalAlignment.Right;
        window.Content = new ScrollViewer
        {
            Content = new Border
            {
                Padding = new Thickness(24),
                Child = Ui.Column(24, LinkStep(main, period, false), ScriptStep(main, period, false), close)
            }
        };
        // The returned task completes when the window closes, not when the dialog is shown, so
        // callers can await the user finishing.
        var done = new TaskCompletionSource();
        // RenderAll runs before completion, so the main view already reflects any saved links.
        // TrySetResult ignores a second close event.
        window.Closed += (_, _) => { main.RenderAll(); done.TrySetResult(); };
        window.ShowDialog(main);
        return done.Task;
    }

    /// <summary>Warning card while the month's Drive links are missing; null once they are saved.</summary>
    public static Control? MonthlyCard(MainWindow main)
    {
        AppService s = main.Service;
        ReportPeriod p = s.Period;
        // Returns null once both the folder link and the Sheet link exist, so the caller can
        // simply leave the card out.
        if (s.IsDriveReady(p)) return null;
        var grid = Ui.SpacedGrid("Auto,*,Auto", 18);
        grid.Children.Add(Ui.At(Ui.Text("⚠", 28, brush: Ui.WarningBrush), 0));
        grid.Children.Add(Ui.At(Ui.Column(4,
            Ui.Text($"Google Drive {p.Title} belum terhubung", 18, FontWeight.SemiBold),
            Ui.Caption("Masukkan link folder Google Drive dan Google Sheet laporan bulan ini. Setelah itu setiap Catat ke Log " +
                       "menyalin screenshot dan log ke folder Google Drive di komputer Anda.", true)), 1));
        // The period captured here is the one current when the card was built.
        var action = Ui.Button("🔗  Masukkan link", () => ShowMonthWindow(main, p), Ui.ButtonKind.Primary);
        action.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(Ui.At(action, 2));
        // The card is tinted with the warning colour at 22% opacity in dark mode and 14% in light
        // mode, with a stronger 60% border.
        var card = Ui.Card(grid, Ui.Brush(Ui.Warning, Ui.IsDark ? 0.22 : 0.14));
        card.BorderBrush = Ui.Brush(Ui.Warning, 0.6);
        card.BorderThickness = new Thickness(1.5);
        return card;
    }

    public static void OpenDriveFolder(AppService s, ReportPeriod p)
    {
        // Does nothing when no folder link has been saved for the period.
        if (s.DriveLinksFor(p).FolderLink is { } link) s.OpenUrl(link);
    }

    public static void OpenSheet(AppService s, ReportPeriod p)
    {
        if (s.DriveLinksFor(p).SheetLink is { } link) s.OpenUrl(link);
    }
}
