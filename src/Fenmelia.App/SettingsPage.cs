/*
 * Builds the settings screen as a scrolling column: a header, then a two-column grid with the
 * profile card on the left and Google, report and folder cards stacked on the right, then a
 * preferences card. Each control writes straight into S.Settings and calls Save right away:
 * profile fields pass true, while tribes and preferences pass false. Sprint-start and
 * evidence-link changes also re-export logs for every period. Render rebuilds the whole Content,
 * so catalogMessage is the only page state that carries over into the next build.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Fenmelia.Core;

namespace Fenmelia.App;

public sealed class SettingsPage : Page
{
    /// <summary>
    /// Only forwards the main window to the base Page; services are reached later through S and
    /// Main.
    /// </summary>
    public SettingsPage(MainWindow main) : base(main) { }

    /// <summary>
    /// Every handler below changes this object in place and then calls Save, so the two always go
    /// together.
    /// </summary>
    private AppSettings St => S.Settings;

    /// <summary>
    /// The flag is passed to S.SaveSettings unchanged; callers pick true for profile fields and
    /// false for tribes and preferences.
    /// </summary>
    private void Save(bool profile = true) => S.SaveSettings(profile);

    /// <summary>
    /// Outcome text of the last catalog refresh. It is set by RefreshCatalog just before it calls
    /// Render, and shown in place of the default help caption when it is not null.
    /// </summary>
    private string? catalogMessage;

    public override void Render()
    {
        var column = Ui.Column(22,
            Ui.Column(4, Ui.Caption("Pengaturan", true), Ui.Title("Pengaturan.", 30), Ui.Text("Kelola profil, Log Excel, folder, dan referensi rekomendasi.", 14, FontWeight.Normal, Ui.Secondary)));
        column.Margin = new Thickness(36, 30);

        var grid = Ui.SpacedGrid("*,*", 20);
        grid.Children.Add(Ui.At(ProfileCard(), 0, 0));
        var right = Ui.Column(20);
        var connect = GoogleUi.SettingsCard(Main);
        if (connect != null) right.Children.Add(connect);
        // The Drive card appears only while the current period is not Google-ready, so it drops
        // out once setup for that month is done.
        if (!S.IsGoogleReady(S.Period)) right.Children.Add(DriveCard());
        right.Children.Add(ReportCard());
        right.Children.Add(FolderCard());
        grid.Children.Add(Ui.At(right, 1, 0));
        column.Children.Add(grid);
        column.Children.Add(PreferencesCard());
        // Turning off horizontal scrolling makes the column fit the viewport width, so the cards
        // wrap instead of growing sideways.
        Content = new ScrollViewer { Content = column, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    private static Control Labeled(string label, Control c) =>
        Ui.Column(4, Ui.Text(label, 12.5, FontWeight.Normal, Ui.Secondary), c);

    // ─────────────────────────── Kartu ───────────────────────────

    private Control ProfileCard()
    {
        var dir = S.Directory;
        // ToList gives a separate list, so adding the saved squad below does not change the
        // directory's own collection.
        var squads = dir.Squads.Count > 0 ? dir.Squads.ToList() : new List<string>();
        // A saved squad missing from the directory is still added so the ComboBox can show it;
        // with an empty directory the list holds just that squad.
        if (!squads.Contains(St.ProfileSquad)) squads.Add(St.ProfileSquad);
        var squad = new ComboBox { ItemsSource = squads, SelectedItem = St.ProfileSquad, HorizontalAlignment = HorizontalAlignment.Left };
        squad.SelectionChanged += (_, _) =>
        {
            // Comparing with the stored value skips a save when the selection does not really
            // change.
            if (squad.SelectedItem is string v && v != St.ProfileSquad)
            {
                St.ProfileSquad = v;
                Save(true);
            }
        };
        // Names come from the squad saved when this card is built, not from the squad currently
        // shown in the box.
        var people = dir.PeopleIn(St.ProfileSquad);
        var current = dir.PersonNamed(St.ProfileName);
        var personNames = new List<string>();
        // Nama yang sudah tersimpan tetapi tidak ada di daftar tetap tampil agar tidak hilang dari pilihan.
        if (current == null) personNames.Add(string.IsNullOrWhiteSpace(St.ProfileName) ? "Pilih nama…" : St.ProfileName + " (tidak ada di daftar)");
        else if (current.Squad != St.ProfileSquad) personNames.Add(current.Name);
        // At most one extra entry sits at index 0 before the squad's people: a placeholder, an
        // unknown saved name, or a person who belongs to another squad.
        personNames.AddRange(people.Select(p => p.Name));
        // With no match, index 0 selects that first entry; otherwise IndexOf finds the person
        // either at index 0, when they are in another squad, or in the squad list.
        var person = new ComboBox { ItemsSource = personNames, SelectedIndex = current == null ? 0 : personNames.IndexOf(current.Name), HorizontalAlignment = HorizontalAlignment.Left };
        person.SelectionChanged += (_, _) =>
        {
            if (person.SelectedItem is not string name) return;
            // Placeholder and "not in list" entries do not resolve to a person, so picking them
            // saves nothing; a real pick hands the whole person to St.Apply.
            var p = dir.PersonNamed(name);
            if (p != null && p.Name != St.ProfileName) { St.Apply(p); Save(true); }
        };

        Control rumpun, level;
        // The branch depends only on whether the saved name resolves in the directory.
        if (current != null)
        {
            // Nama dari daftar: Rumpun & Level diambil dari Resume T.A, tidak bisa diubah.
            rumpun = Ui.Text(St.ProfileRumpun.Length > 0 ? St.ProfileRumpun : "—", 14, FontWeight.Medium);
            level = Ui.Text(St.ProfileLevel.Length > 0 ? St.ProfileLevel : "—", 14, FontWeight.Medium);
        }
        else
        {
            var rumpunBox = new TextBox { Text = St.ProfileRumpun, Watermark = "Communications" };
            // Saving on LostFocus writes once, when editing ends, rather than on every keystroke;
            // a null Text is stored as an empty string.
            rumpunBox.LostFocus += (_, _) => { if (rumpunBox.Text != St.ProfileRumpun) { St.ProfileRumpun = rumpunBox.Text ?? ""; Save(true); } };
            var levels = AppSettings.Levels.ToList();
            // A saved level outside the built-in list is appended so it stays selected instead of
            // showing blank.
            if (St.ProfileLevel.Length > 0 && !levels.Contains(St.ProfileLevel)) levels.Add(St.ProfileLevel);
            var levelBox = new ComboBox { ItemsSource = levels, SelectedItem = St.ProfileLevel, PlaceholderText = "Pilih…", HorizontalAlignment = HorizontalAlignment.Left };
            levelBox.SelectionChanged += (_, _) => { if (levelBox.SelectedItem is string v && v != St.ProfileLevel) { St.ProfileLevel = v; Save(true); } };
            rumpun = rumpunBox;
            level = levelBox;
        }

        var platforms = dir.PlatformOptions;
        // The same keep-the-saved-value rule applies to the platform options.
        if (St.ProfilePlatform.Length > 0 && !platforms.Contains(St.ProfilePlatform)) platforms.Add(St.ProfilePlatform);
        var platform = new ComboBox { ItemsSource = platforms, SelectedItem = St.ProfilePlatform, PlaceholderText = "Pilih platform…", HorizontalAlignment = HorizontalAlignment.Left };
        platform.SelectionChanged += (_, _) => { if (platform.SelectedItem is string v && v != St.ProfilePlatform) { St.ProfilePlatform = v; Save(true); } };
        var tribes = new WrapPanel();
        foreach (var t in AppSettings.Tribes)
        {
            var cb = new CheckBox { Content = t, IsChecked = St.ProfileTribes.Contains(t), Margin = new Thickness(0, 0, 14, 0) };
            cb.IsCheckedChanged += (_, _) =>
            {
                // The Contains check stops duplicates, and unchecking removes the tribe; each
                // toggle then saves with false.
                if (cb.IsChecked == true && !St.ProfileTribes.Contains(t)) St.ProfileTribes.Add(t);
                if (cb.IsChecked != true) St.ProfileTribes.Remove(t);
                Save(false);
            };
            tribes.Children.Add(cb);
        }

        var stack = Ui.Column(12,
            Ui.Text("Profil & kepala dokumen", 18, FontWeight.SemiBold),
            Ui.Caption("Rumpun, Level, dan Kategori mengikuti nama yang dipilih (Resume T.A). Perubahan langsung ditulis ke laporan.", true),
            Labeled("Nama Platform (Platform Utama)", platform),
            Labeled("Squad", squad),
            Labeled("Nama Tenaga Ahli", person),
            Labeled("Rumpun", rumpun),
            Labeled("Level", level),
            St.ProfileCategory.Length > 0 ? Labeled("Kategori", Ui.Text(St.ProfileCategory, 14, FontWeight.Normal, null, true)) : new Control(),
            Labeled("Tribe (boleh lebih dari satu) — menentukan daftar task & rekomendasi nama", tribes),
            Ui.Button("Jalankan Wizard Awal Lagi", Main.ShowOnboarding, Ui.ButtonKind.Normal, null));
        return Ui.Card(stack, padding: 20, radius: 14);
    }

    private Control ReportCard()
    {
        var start = St.SprintStart;
        // The month index is zero-based, so SelectedIndex is the month minus one; for example,
        // September is index 8.
        var months = new ComboBox { ItemsSource = MonthFolders.MonthNames, SelectedIndex = start.Month - 1, Width = 150 };
        var year = new NumericUpDown { Value = start.Year, Minimum = 2024, Maximum = 2035, Increment = 1, FormatString = "0", Width = 130 };
        void UpdateSprintStart()
        {
            // A null year falls back to the saved start year. For example, index 8 with year 2025
            // gives ReportPeriod(2025, 9).
            var key = new ReportPeriod((int)(year.Value ?? start.Year), months.SelectedIndex + 1).Key;
            // Only a real change saves and re-exports all periods, because sprint labels are
            // worked out from this start date.
            if (key != St.SprintStartKey)
            {
                St.SprintStartKey = key;
                Save(true);
                S.ExportLogsForAllPeriods();
            }
        }
        months.SelectionChanged += (_, _) => UpdateSprintStart();
        year.ValueChanged += (_, _) => UpdateSprintStart();

        var current = S.Period;
        // Day 1 and day 28 stand for the odd and even halves of the current month; day 28 exists
        // in every month, so the DateTime is always valid.
        var sprintPair =
            LogSprint.Label(new DateTime(current.Year, current.Month, 1), start) + " & " +
            LogSprint.Label(new DateTime(current.Year, current.Month, 28), start);
        // The link is rebuilt from the stored sheet id; a fixed literal id is used when the
        // catalog has none.
        var link = new TextBox
        {
            Text = "https://docs.google.com/spreadsheets/d/" + (S.Catalog.SheetId ?? "EXAMPLE_SHEET_ID") + "/edit",
            Watermark = "Tautan Google Sheet"
        };
        // The same default sheet name is used again by RefreshCatalog when this box is left blank.
        var sheet = new TextBox { Text = S.Catalog.SheetName ?? "Plan_LPPDI_BMC", Width = 200 };
        var refresh = Ui.Button("⟳  Perbarui dari Google Sheet", () => RefreshCatalog(link, sheet), Ui.ButtonKind.Normal, null);
        // When signed in, the card leaves out the link-mode picker and the sheet editor, and
        // points to the Google account card for the catalog.
        if (S.Google.IsSignedIn)
        {
            return Ui.Card(Ui.Column(12,
                Ui.Text("Laporan", 18, FontWeight.SemiBold),
                Ui.Caption("Cukup pilih nama task di aplikasi; kolom lain (Inisiatif, EPIC, Sprint, Bukti Log) terisi otomatis. Setiap Catat ke Log langsung ditulis ke Google Sheet laporan; salinan Excel tetap disimpan di folder bulan sebagai cadangan.", true),
                Ui.Text("Sprint", 14, FontWeight.SemiBold),
                Ui.Row(10, Ui.Text("Sprint 1 dimulai", 14), months, year),
                Ui.Caption($"Tanggal 1–15 = sprint ganjil, 16–akhir bulan = sprint genap. Bulan ini: {sprintPair}.", true),
                Ui.Text("Master task", 14, FontWeight.SemiBold),
                Ui.Caption($"{S.Catalog.Tasks.Count} task" + (S.Catalog.UpdatedAt is { } updated ? " · diperbarui " + Formats.LongDate(updated) : "") + " · diatur di kartu Akun Google", true)), padding: 20, radius: 14);
        }
        return Ui.Card(Ui.Column(12,
            Ui.Text("Laporan — Log Excel", 18, FontWeight.SemiBold),
            Ui.Caption("Cukup pilih nama task di aplikasi; kolom lain di Excel (Inisiatif, EPIC, Sprint, Bukti Log) terisi otomatis. File disimpan di folder bulan laporan.", true),
            Ui.Text("Sprint", 14, FontWeight.SemiBold),
            Ui.Row(10, Ui.Text("Sprint 1 dimulai", 14), months, year),
            Ui.Caption($"Tanggal 1–15 = sprint ganjil, 16–akhir bulan = sprint genap. Bulan ini: {sprintPair}.", true),
            Ui.Text("Tautan Bukti Log", 14, FontWeight.SemiBold),
            LinkModePicker(),
            Ui.Caption(St.EvidenceLinkMode == EvidenceLinkMode.GoogleDrive
                ? "Tautan membuka pencarian Google Drive dengan nama file screenshot — berfungsi setelah folder bulan diunggah ke Google Drive dan file Excel dibuka di Google Sheets."
                : "Tautan membuka file di komputer ini; tidak berfungsi setelah file Excel dibuka di Google Sheets.", true),
            Ui.Text("Master task", 14, FontWeight.SemiBold),
            Ui.Caption($"{S.Catalog.Tasks.Count} task · sumber: {S.Catalog.Source ?? "bawaan"}" + (S.Catalog.UpdatedAt is { } u ? " · " + Formats.LongDate(u) : ""), true),
            link,
            Ui.Row(10, sheet, refresh),
            Ui.Caption(catalogMessage ?? "Sheet harus bisa dibuka lewat tautan. Kolom yang dibaca: “Task”, “Inititative Names”, “Epic”. Hanya membaca, tidak mengubah sheet.", true)), padding: 20, radius: 14);
    }

    private Control LinkModePicker()
    {
        // The item order must match EvidenceLinkMode's numeric values, because the index is cast
        // to and from the enum.
        var combo = new ComboBox
        {
            ItemsSource = new[] { "Google Drive (Sheets & Excel)", "File di komputer ini (Excel saja)" },
            SelectedIndex = (int)St.EvidenceLinkMode,
            Width = 300
        };
        combo.SelectionChanged += (_, _) =>
        {
            // An index of -1, meaning nothing is selected, is ignored, as is picking the mode
            // already stored.
            if (combo.SelectedIndex >= 0 && combo.SelectedIndex != (int)St.EvidenceLinkMode)
            {
                St.EvidenceLinkMode = (EvidenceLinkMode)combo.SelectedIndex;
                Save(false);
                // Logs for every period are exported again after the mode changes.
                S.ExportLogsForAllPeriods();
            }
        };
        return combo;
    }

    /// <summary>
    /// This is async void because a button lambda calls it, so every error must be handled here;
    /// each outcome ends in Render so that catalogMessage shows up.
    /// </summary>
    private async void RefreshCatalog(TextBox link, TextBox sheet)
    {
        // If no sheet id can be read from the link text, the method stops before any network call.
        if (TaskCatalog.SheetIdFrom(link.Text ?? "") is not { } id)
        {
            catalogMessage = "Tautan Google Sheet tidak dikenali.";
            Render();
            return;
        }
        try
        {
            // The sheet name is trimmed, and a blank or null value falls back to the default name.
            var count = await S.RefreshCatalogAsync(id, sheet.Text?.Trim() is { Length: > 0 } s ? s : "Plan_LPPDI_BMC");
            catalogMessage = $"Master task diperbarui: {count} task.";
        }
        catch (Exception e)
        {
            // Any exception from the refresh becomes the card's message rather than leaving this
            // method.
            catalogMessage = $"Gagal memperbarui: {e.Message} Master task lama tetap dipakai.";
        }
        Render();
    }

    private Control DriveCard()
    {
        var period = S.Period;
        // A null result marks the month as not connected; it drives the status text, the color and
        // the button label.
        var connected = S.FenmeliaFolder(period);
        var copyScript = Ui.Button("⧉  Salin Apps Script", async () =>
        {
            // With no top level or clipboard available, nothing is copied and no toast is shown.
            var clip = TopLevel.GetTopLevel(Main)?.Clipboard;
            if (clip != null) { await clip.SetTextAsync(AppService.AppsScript); Main.Toast("Apps Script tersalin.", false); }
        }, Ui.ButtonKind.Normal, null);
        var stack = Ui.Column(12,
            Ui.Text("Google Drive " + period.Title, 18, FontWeight.SemiBold),
            Ui.Text(connected != null ? "✔  Terhubung: " + System.IO.Path.GetFileName(connected) : "Belum terhubung — salin link folder Google Drive laporan Anda bulan ini.",
                14, FontWeight.Normal, connected != null ? Ui.SuccessText : Ui.WarningBrush, true),
            Ui.Row(10, Ui.Button((connected != null ? "🔗  Ganti link Google Drive " : "🔗  Masukkan link Google Drive ") + period.Title,
                () => DriveSetup.ShowMonthWindow(Main, period), Ui.ButtonKind.Primary, null), copyScript),
            Ui.Caption("Saat Catat ke Log, screenshot disalin ke folder itu dengan nama gaya bot (“10-01 10-01_Nama Aktivitas”, tanpa ekstensi), dan file CSV untuk Apps Script diperbarui.", true));
        return Ui.Card(stack, padding: 20, radius: 14);
    }

    private Control FolderCard()
    {
        var stack = Ui.Column(12,
            Ui.Text("Folder induk screenshot", 18, FontWeight.SemiBold),
            Ui.Text(St.MasterDirectory ?? "Belum dipilih", 14, FontWeight.Normal, null, true),
            Ui.Row(10,
                Ui.Button("📁  Ganti Folder Induk…", async () =>
                {
                    // A null path means the dialog was cancelled, so the master directory stays as
                    // it is.
                    var path = await Main.PickFolder("Pilih Folder Induk (mis. Compliance\\2026)");
                    if (path != null) await S.SetMasterDirectoryAsync(path);
                }, Ui.ButtonKind.Normal, null),
                Ui.Button("Buka folder data aplikasi", () =>
                {
                    // The folder is created first so Shell.Open gets a path that exists; any
                    // exception is swallowed and the click simply does nothing.
                    try { System.IO.Directory.CreateDirectory(S.Store.Directory); Shell.Open(S.Store.Directory); } catch { }
                }, Ui.ButtonKind.Subtle, null)),
            Ui.Caption("Pilih folder tahun yang berisi folder bulanan, mis. Compliance\\2026 (berisi 09.September, 10.Oktober). Format nama: MM-DD_Nama Aktivitas.ext.", true));
        return Ui.Card(stack, padding: 20, radius: 14);
    }

    private Control PreferencesCard()
    {
        // As with the link mode, the item order must match NameStyle's numeric values.
        var style = new ComboBox
        {
            ItemsSource = new[] { "Kata kerja aktif (Menyusun…)", "Sesuai kamus (Penyusunan…)" },
            SelectedIndex = (int)St.NameStyle,
            Width = 280
        };
        style.SelectionChanged += (_, _) => { if (style.SelectedIndex >= 0 && style.SelectedIndex != (int)St.NameStyle) { St.NameStyle = (NameStyle)style.SelectedIndex; Save(false); } };
        // The daily target is limited to 0–10; a cleared box reads as 0 in the handler below.
        var target = new NumericUpDown { Value = St.DailyTarget, Minimum = 0, Maximum = 10, Increment = 1, FormatString = "0", Width = 130 };
        target.ValueChanged += (_, _) => { var v = (int)(target.Value ?? 0); if (v != St.DailyTarget) { St.DailyTarget = v; Save(false); } };
        var stack = Ui.Column(12,
            Ui.Text("Rekomendasi nama", 18, FontWeight.SemiBold),
            Ui.Row(10, Ui.Text("Gaya nama", 14), style),
            Ui.Row(10, Ui.Text("Target harian (screenshot per hari kerja)", 14), target),
            Ui.Caption($"Kamus Rekomendasi v6.5 · {S.Learned.Patterns.Count} pola dipelajari dari rename Anda · OCR: teks screenshot dibaca lokal dengan OCR bawaan Windows.", true));
        return Ui.Card(stack, padding: 20, radius: 14);
    }
}
