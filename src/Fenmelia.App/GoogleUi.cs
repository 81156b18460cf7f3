/*
 * Builds the Avalonia controls for reporting through Google: sign-in, choosing each month's Drive
 * folder and Google Sheet, connecting the master task sheet, the dashboard banner and row, and two
 * setup-wizard pages. Each builder reads `main.Service` once, at build time, so labels and enabled
 * flags are snapshots. Most actions go through `Run`, which shows a dialog on failure and then
 * calls `main.RenderAll` so the controls are rebuilt from the new state. `MonthRow`, `MasterRow`
 * and `SignInButton` are shared pieces that the cards and pages embed. `SettingsCard` and
 * `MonthlyCard` return null when there is nothing to show, so callers must handle a missing
 * control.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Fenmelia.Core;

namespace Fenmelia.App;

/// <summary>
/// Help screens and Settings cards for reporting directly to Google Drive / Google Sheets.
/// </summary>
public static class GoogleUi
{
    /// <summary>
    /// `p.Month` is one-based and `MonthNames` is indexed from zero, so month 3 picks
    /// `MonthNames[2]`, the third name.
    /// </summary>
    private static string Month(ReportPeriod p) => MonthFolders.MonthNames[p.Month - 1];

    // -- Actions ------------------------------------------------------------

    private static async Task Run(MainWindow main, Func<Task<string?>> action, string failTitle)
    {
        // The action returns null on success or a message text on failure; only a non-null message
        // opens a dialog titled `failTitle`.
        string? fail = await action();
        if (fail != null)
            await Dialogs.Message(main, failTitle, fail);
        // `RenderAll` runs after success and after failure alike, so the UI is rebuilt from
        // whatever state the action left behind.
        main.RenderAll();
    }

    // -- Rows ---------------------------------------------------------------

    /// <summary>"Sign in with Google" button (used in several cards).</summary>
    public static Control SignInButton(MainWindow main)
    {
        AppService s = main.Service;
        // `Busy` is read once here, so the waiting label and the disabled state only change when
        // the UI is next rendered.
        return Ui.Button(s.Google.Busy ? "Menunggu login di browser…" : "🔑  Masuk dengan Google",
            () => Run(main, s.SignInGoogleAsync, "Gagal masuk ke Google"), Ui.ButtonKind.Primary, enabled: !s.Google.Busy);
    }

    /// <summary>One month in the Google Drive setup list: pick/change its Drive location, sync now.</summary>
    public static Control MonthRow(MainWindow main, ReportPeriod period)
    {
        AppService s = main.Service;
        // A null target means no folder and Sheet have been chosen for this period yet; it
        // switches both the text and the button style below.
        GoogleTarget? target = s.GoogleTargetFor(period);
        // A period key in `GoogleSyncing` marks a sync in progress; the sync button is then
        // disabled and shows a progress label.
        bool syncing = s.GoogleSyncing.Contains(period.Key);

        var col = Ui.Column(8);
        if (target != null)
        {
            col.Children.Add(Ui.Text($"📁  Folder: {target.FolderName}", 13.5, wrap: true));
            col.Children.Add(Ui.Text($"▦  Google Sheet: {target.SheetName}", 13.5, wrap: true));
        }
        else
        {
            col.Children.Add(Ui.Text($"Folder & Google Sheet {period.Title} belum dipilih.", 13.5, brush: Ui.WarningBrush, wrap: true));
        }

        // The choose button is enabled only when the client config has a `PickerApiKey`. It is
        // primary-styled while nothing is chosen and plain once a target exists.
        var buttons = Ui.Row(10,
            Ui.Button(target == null ? $"📂  Pilih folder & Google Sheet {period.Title}" : "📂  Ganti folder & Sheet",
                () => Run(main, () => s.ChooseGoogleTargetAsync(period), "Gagal memilih folder & Google Sheet"),
                target == null ? Ui.ButtonKind.Primary : Ui.ButtonKind.Normal,
                enabled: s.Google.Config?.PickerApiKey != null));
        if (target != null)
        {
            // The sync task is discarded rather than passed to `Run`, so this click shows no
            // failure dialog and triggers no `RenderAll` from here.
            buttons.Children.Add(Ui.Button(syncing ? "Menyinkronkan…" : "⟳  Sinkronkan sekarang",
                () => { _ = s.SyncToGoogleAsync(period, true); }, enabled: !syncing));
            // Opens the Sheet editor URL built from the chosen target's `SheetId`.
            buttons.Children.Add(Ui.Button("↗  Buka Google Sheet",
                () => s.OpenUrl($"https://docs.google.com/spreadsheets/d/{target.SheetId}/edit"), Ui.ButtonKind.Normal));
        }
        col.Children.Add(buttons);

        // Shows the last status message stored for this period, if any; with no entry the row ends
        // at the buttons.
        if (s.GoogleStatus.TryGetValue(period.Key, out string? lastStatus))
            col.Children.Add(Ui.Caption(lastStatus, true));
        return col;
    }

    /// <summary>Connect (or update) the central master file (link + Connect button).</summary>
    public static Control MasterRow(MainWindow main)
    {
        AppService s = main.Service;

        var stack = Ui.Column(8);
        stack.Children.Add(Ui.Text("Master task", 14, FontWeight.SemiBold));
        // `MasterSheetGranted` chooses between a connected summary (task count and sheet name from
        // `Catalog`) and paste-and-connect instructions.
        if (s.Settings.MasterSheetGranted)
        {
            stack.Children.Add(Ui.Text(
                $"✔  Tersambung · {s.Catalog.Tasks.Count} task · {s.Catalog.SheetName} · diperbarui otomatis",
                13.5, brush: Ui.SuccessText, wrap: true));
        }
        else
        {
            stack.Children.Add(Ui.Caption(
                "Tempel link Google Sheet Dokumen Compliance LPPDI Dikdasmen (dari browser), " +
                "lalu klik Sambungkan. Bila file master berganti, tempel link barunya di sini.", true));
        }

        // The box is prefilled with the saved link and is not bound. Its current `Text` is read
        // only when the connect button is clicked.
        var box = new TextBox { Text = s.Settings.MasterSheetLink, Watermark = "https://docs.google.com/spreadsheets/d/…" };
        var pasteLink = Ui.Button("📋  Tempel", async () =>
        {
            // The clipboard is reached through the window's `TopLevel`; if there is none, `text`
            // stays null and the box is left unchanged.
            IClipboard? clip = TopLevel.GetTopLevel(main)?.Clipboard;
            string? text = clip == null ? null : await clip.GetTextAsync();
            // Surrounding whitespace is trimmed so a pasted link with a trailing newline still
            // goes in clean.
            if (text != null)
                box.Text = text.Trim();
        }, Ui.ButtonKind.Normal);
        // The button reads "Ganti" once connected and "Sambungkan" before. Like the month picker,
        // it is disabled without a `PickerApiKey`.
        Button connectButton = Ui.Button(s.Settings.MasterSheetGranted ? "🔗  Ganti" : "🔗  Sambungkan", () =>
            Run(main, () => s.ConnectMasterTasksAsync(box.Text), "Gagal menyambungkan master task"),
            s.Settings.MasterSheetGranted ? Ui.ButtonKind.Normal : Ui.ButtonKind.Primary,
            enabled: s.Google.Config?.PickerApiKey != null);
        // In the three columns the text box takes the remaining width and the two buttons size to
        // their content, 10 apart.
        var linkRow = Ui.SpacedGrid("*,Auto,Auto", 10);
        linkRow.Children.Add(Ui.At(box, 0));
        linkRow.Children.Add(Ui.At(pasteLink, 1));
        linkRow.Children.Add(Ui.At(connectButton, 2));
        stack.Children.Add(linkRow);
        if (s.Settings.MasterSheetGranted)
        {
            // The manual refresh appears only once the master sheet is granted; its failure title
            // is shown through `Run` like the other actions.
            stack.Children.Add(Ui.Button("⟳  Perbarui sekarang",
                () => Run(main, () => s.RefreshMasterTasksAsync(true, true),
                    "Master task belum diperbarui"), Ui.ButtonKind.Normal));
        }
        return stack;
    }

    /// <summary>The "Google sign-in" card shown in Settings when a client config is installed.</summary>
    public static Control? SettingsCard(MainWindow main)
    {
        AppService s = main.Service;
        // Returning null lets Settings leave the card out entirely when no Google client config is
        // installed.
        if (!s.Google.IsConfigured)
            return null;

        var stack = Ui.Column(12,
            Ui.Text("Akun Google (tanpa Google Drive for desktop)", 18, FontWeight.SemiBold),
            Ui.Caption("Masuk sekali dengan akun Google kantor. Setiap bulan pilih folder dengan nama Anda dan " +
                       "Google Sheet laporannya. Setelah itu setiap Catat ke Log: screenshot diunggah ke folder itu " +
                       "dan baris langsung ditulis ke Google Sheet — tanpa Apps Script.", true));

        // When signed in, the card shows the email (or "Tersambung" if `Email` is null), a
        // sign-out button, the current period's `MonthRow`, a divider and `MasterRow`.
        if (s.Google.IsSignedIn)
        {
            var status = Ui.SpacedGrid("*,Auto", 10);
            status.Children.Add(Ui.At(Ui.Text("✔  " + (s.Google.Email ?? "Tersambung"), 14, FontWeight.Medium,
                brush: Ui.SuccessText, wrap: false), 0));
            // Sign-out bypasses `Run`: no failure dialog is shown, and the UI is re-rendered after
            // the await.
            status.Children.Add(Ui.At(Ui.Button("Keluar", async () =>
            {
                await s.SignOutGoogleAsync();
                main.RenderAll();
            }, Ui.ButtonKind.Normal), 1));
            stack.Children.Add(status);

            stack.Children.Add(MonthRow(main, s.Period));
            // A one-pixel-high border in the card border colour acts as a separator line.
            stack.Children.Add(new Border { Height = 1, Background = Ui.CardBorder });
            stack.Children.Add(MasterRow(main));
        }
        else
        {
            stack.Children.Add(SignInButton(main));
            stack.Children.Add(Ui.Caption("Browser akan terbuka. Pilih akun teknologi.belajar.id Anda, lalu klik Izinkan. " +
                                          "Aplikasi hanya bisa mengakses folder & Google Sheet yang Anda pilih sendiri.", true));
        }
        return Ui.Card(stack);
    }

    // -- Dashboard card -----------------------------------------------------

    /// <summary>Banner asking to sign in or to pick this month's folder & Google Sheet.</summary>
    public static Control? MonthlyCard(MainWindow main)
    {
        AppService s = main.Service;
        // Like `SettingsCard`, this yields null when Google is not configured, so the dashboard
        // shows no banner.
        if (!s.Google.IsConfigured)
            return null;

        ReportPeriod p = s.Period;
        bool signedIn = s.Google.IsSignedIn;

        string title;
        string body;
        Control action;
        // There are three states. Signed out gives a sign-in prompt; signed in with no target for
        // the current period gives a pick prompt; signed in with a target returns null and hides
        // the banner.
        if (!signedIn)
        {
            title = "Kirim laporan langsung ke Google Sheet";
            body = "Masuk dengan akun Google kantor, lalu pilih folder & Google Sheet laporan bulan ini. " +
                   "Setelah itu Catat ke Log langsung mengunggah screenshot dan menulis ke Google Sheet.";
            action = SignInButton(main);
        }
        else if (s.GoogleTargetFor(p) == null)
        {
            title = $"Persiapan laporan {p.Title}";
            body = $"Pilih folder dengan nama Anda dan Google Sheet laporan bulan {Month(p)}. " +
                   "Setelah itu Catat ke Log langsung mengunggah screenshot dan menulis ke Google Sheet.";
            action = Ui.Button("Pilih folder & Sheet",
                () => Run(main, () => s.ChooseGoogleTargetAsync(p), "Gagal memilih folder & Google Sheet"),
                Ui.ButtonKind.Primary, enabled: s.Google.Config?.PickerApiKey != null);
        }
        else
        {
            return null;
        }

        var grid = Ui.SpacedGrid("Auto,*,Auto", 18);
        // The icon is a warning sign in the pick-target state and a cloud in the signed-out state.
        grid.Children.Add(Ui.At(Ui.Text(signedIn ? "⚠" : "☁", 28,
            brush: signedIn ? Ui.WarningBrush : Ui.AccentBrush, wrap: false), 0));
        grid.Children.Add(Ui.At(Ui.Column(4, Ui.Text(title, 18, FontWeight.SemiBold), Ui.Caption(body, true)), 1));
        // Centres the action vertically against the taller title-and-body column.
        action.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(Ui.At(action, 2));

        // Only the pick-target state gets a warning tint: alpha 0.22 in dark mode and 0.14 in
        // light. It also gets a stronger border at 0.6 alpha and 1.5 thickness. The signed-out
        // state passes null and keeps the default card background.
        Border card = Ui.Card(grid, signedIn ? Ui.Brush(Ui.Warning, Ui.IsDark ? 0.22 : 0.14) : null);
        if (signedIn)
        {
            card.BorderBrush = Ui.Brush(Ui.Warning, 0.6);
            card.BorderThickness = new Thickness(1.5);
        }
        return card;
    }

    /// <summary>Dashboard card: open/sync the current month's Google Sheet (Catat does this automatically).</summary>
    public static Control DashboardRow(MainWindow main, GoogleTarget target)
    {
        AppService s = main.Service;
        // Sync state and the status caption come from `s.Period`, while the URLs come from
        // `target`. The caller must therefore pass the target for the current period, or the
        // buttons open another month's files.
        bool syncing = s.GoogleSyncing.Contains(s.Period.Key);
        return Ui.Row(10,
            Ui.Button(syncing ? "Menyinkronkan…" : "⟳  Sinkronkan ke Google Sheet",
                () => { _ = s.SyncToGoogleAsync(s.Period, true); }, enabled: !syncing),
            Ui.Button($"▦  Buka Google Sheet {Month(s.Period)}",
                () => s.OpenUrl($"https://docs.google.com/spreadsheets/d/{target.SheetId}/edit"), Ui.ButtonKind.Normal),
            Ui.Button("☁  Buka Folder Google Drive",
                () => s.OpenUrl($"https://drive.google.com/drive/folders/{target.FolderId}"), Ui.ButtonKind.Normal),
            Ui.Caption(s.GoogleStatus.GetValueOrDefault(s.Period.Key) ?? $"Akun Google: {s.Google.Email}", false));
    }

    // -- Step-by-step pages -------------------------------------------------

    public static Control SignInStep(MainWindow main)
    {
        AppService s = main.Service;
        Control signedIn;
        // Signed out, the step shows the sign-in button with browser instructions; signed in, it
        // shows the connected account in place of the button.
        if (!s.Google.IsSignedIn)
        {
            signedIn = Ui.Column(10, SignInButton(main),
                Ui.Caption("Browser akan terbuka. Pilih akun teknologi.belajar.id Anda, klik Lanjutkan / Izinkan, lalu kembali ke aplikasi ini.", true));
        }
        else
        {
            signedIn = Ui.Text("✔  Tersambung: " + s.Google.Email, 16, FontWeight.SemiBold, brush: Ui.SuccessText, wrap: false);
        }

        return Ui.Column(16,
            Ui.Title("Masuk dengan Google."),
            Ui.Text("Laporan resmi FENMELIA ada di Google Drive dan Google Sheet. Dengan masuk memakai akun Google kantor, " +
                    "aplikasi bisa mengirim screenshot dan catatan Anda langsung ke sana — tanpa aplikasi tambahan.",
                16, brush: Ui.Secondary, wrap: true),
            Ui.Card(Ui.Column(10,
                Ui.Text("Cara kerjanya", 15, FontWeight.SemiBold),
                DriveSetup.Step(1, "Masuk sekali dengan akun teknologi.belajar.id Anda."),
                DriveSetup.Step(2, "Setiap bulan, pilih folder dengan nama Anda dan Google Sheet laporannya (dua klik)."),
                DriveSetup.Step(3, "Setiap klik Catat ke Log, screenshot diunggah ke folder itu dan barisnya langsung masuk ke Google Sheet."),
                DriveSetup.Step(4, "Aman: aplikasi hanya bisa membuka folder & Google Sheet yang Anda pilih sendiri."))),
            Ui.Card(signedIn),
            Ui.Caption("Tidak bisa masuk (mis. “Akses diblokir”)? Lewati dulu — Anda tetap bisa memakai Log Excel di komputer, " +
                       "dan cara lama lewat Google Drive for desktop tersedia di Pengaturan.", true));
    }

    /// <summary>
    /// This wizard step lets the user pick the current period's folder and Sheet, reusing
    /// `MonthRow` and `MasterRow`.
    /// </summary>
    public static Control ReportStep(MainWindow main)
    {
        AppService s = main.Service;
        ReportPeriod p = s.Period;
        var stack = Ui.Column(16, Ui.Title($"Pilih folder & Google Sheet {Month(p)}."));

        // Without sign-in, the page stops after the title and a warning, so the picker rows never
        // appear with a disabled account.
        if (!s.Google.IsSignedIn)
        {
            stack.Children.Add(Ui.Text("Masuk dengan Google dulu (langkah sebelumnya), atau lewati langkah ini.",
                16, brush: Ui.WarningBrush, wrap: true));
            return stack;
        }

        stack.Children.Add(Ui.Text("Klik tombol di bawah. Jendela pemilih Google terbuka di browser:",
            16, brush: Ui.Secondary, wrap: true));
        // `FenmeliaDrive.MonthFolderName(p)` puts the period's actual Drive month folder name into
        // the instructions, matching the folder the user has to find.
        stack.Children.Add(Ui.Card(Ui.Column(10,
            DriveSetup.Step(1, $"Pilih folder dengan nama Anda (bulan {FenmeliaDrive.MonthFolderName(p)} › platform › nama Anda), lalu klik Select."),
            DriveSetup.Step(2, "Pilih Google Sheet “Log Aktivitas Harian Individu …” di folder itu, lalu klik Select."),
            DriveSetup.Step(3, "Kembali ke aplikasi ini — selesai. Ulangi sekali setiap awal bulan (aplikasi akan mengingatkan)."))));

        // The same `MonthRow` and `MasterRow` used in Settings are wrapped in cards here, so their
        // buttons behave the same in both places.
        stack.Children.Add(Ui.Card(MonthRow(main, p)));
        stack.Children.Add(Ui.Card(MasterRow(main)));
        return stack;
    }
}
