/*
 * Builds the dashboard screen as one Avalonia control tree. The top holds the greeting, month
 * controls, log and Google or Drive setup rows, and a row of stat tiles. Below them sit the month
 * calendar, the import drop zone and a feed of evidence cards grouped by day. Render rebuilds the
 * whole tree from the shared state S on every call. Handlers that change the page's own state (the
 * chosen day and the collapsed days) change a field and then call Render again, so those fields
 * are the only page state kept between renders. Logging, export and trash actions go through S,
 * and their error strings are shown with Dialogs.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Fenmelia.Core;
using System;

namespace Fenmelia.App;

/// <summary>
/// Dashboard — month bar, stat cards, drop zone, evidence feed.
/// </summary>
public sealed class DashboardPage : Page
{
    /// <summary>
    /// Day picked in the calendar. Clicking the same cell again or the clear button resets it to
    /// null. It only narrows the evidence feed, because the stats and calendar counts are computed
    /// before or apart from the filter.
    /// </summary>
    private DateTime? dayFilter;
    /// <summary>
    /// Shared by every stat tile and the progress card, so all cells in the stats grid row end up
    /// the same height.
    /// </summary>
    private const double StatHeight = 150;

    /// <summary>
    /// Calendar days the user collapsed in the evidence feed. They keep their
    /// screenshots and their LOG state — collapsing only hides the cards.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> collapsed = new();

    public DashboardPage(MainWindow main) : base(main) { }

    /// <summary>
    /// Rebuilds everything from scratch and replaces Content. Every click handler on this page that
    /// changes dayFilter or collapsed calls this again rather than patching controls.
    /// </summary>
    public override void Render()
    {
        // Snapshot of the period's records, taken once per render. The unfiltered list feeds the
        // stats row; the variable is later reassigned to the day-filtered list for the feed.
        var records = S.PeriodRecords.ToList();

        var stack = Ui.Column(24);
        stack.Margin = new Thickness(36, 30);

        // Greeting on the left, the month controls on the right.
        var greeting = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        // A blank or whitespace profile name falls back to "Anda" in the greeting.
        string name = string.IsNullOrWhiteSpace(S.Settings.ProfileName) ? "Anda" : S.Settings.ProfileName;
        greeting.Children.Add(Ui.At(Ui.Column(4,
            Ui.Caption("Dashboard", true),
            Ui.Title("Halo, " + name + ".", 30),
            Ui.Text((S.Settings.ProfileTribes.Count > 0
                    ? "Tribe " + string.Join(" · ", S.Settings.ProfileTribes) + " · "
                    : "") + "Susun bukti kerja. Catat ke Log Excel.",
                14, brush: Ui.Secondary)), 0));
        greeting.Children.Add(Ui.At(PeriodControls.Build(Main), 1));
        stack.Children.Add(greeting);

        var logRow = Ui.Row(10);
        // The Excel log buttons appear only while Google is not ready for the period. Both stay
        // disabled until a master directory is set.
        if (!S.IsGoogleReady(S.Period))
        {
            // Log Excel comes first: it needs nothing, while the Sheet button is
            // disabled until a link exists. Put it where the click is possible.
            logRow.Children.Add(Ui.Button($"▦  Buka Log Excel {S.Period.Title}",
                OpenLog, enabled: S.Settings.MasterDirectory != null));
            logRow.Children.Add(Ui.Button("📁  Tampilkan di Explorer",
                RevealLog, enabled: S.Settings.MasterDirectory != null));
        }
        // This count caption is added in every case, so the row is never empty even when the
        // buttons are hidden.
        logRow.Children.Add(
            Ui.Caption($"{S.LogRecords(S.Period).Count} aktivitas tercatat · master task {S.Catalog.Tasks.Count} task"));
        stack.Children.Add(logRow);

        // Computed once and reused for the branch choice below and for enabling the Drive buttons.
        bool driveReady = S.IsDriveReady(S.Period);

        // Google first: signing in is how this whole flow is meant to start. Until then
        // the Drive card's connect steps say the same thing, one clumsier screen later.
        GoogleTarget? googleTarget = S.Google.IsSignedIn ? S.GoogleTargetFor(S.Period) : null;
        // Three outcomes. When signed in and a target exists, the Google row is shown. Otherwise
        // the Drive buttons appear if Google is not configured or Drive is already ready. When
        // Google is configured, no target is available and Drive is not ready, neither row is
        // shown.
        if (googleTarget != null) stack.Children.Add(GoogleUi.DashboardRow(Main, googleTarget));
        // Setup buttons only when no Google target row is shown.
        else if (!S.Google.IsConfigured || driveReady)
        {
            // Folder and Sheet buttons stay disabled until Drive is ready; the link button is
            // always enabled and only switches its wording between replacing and entering a link.
            // MonthNames is indexed with Month - 1 because Month is 1-based.
            stack.Children.Add(Ui.Row(10,
                Ui.Button("☁  Buka Folder Google Drive", () =>
                    DriveSetup.OpenDriveFolder(S, S.Period), enabled: driveReady),
                Ui.Button($"▦  Buka Google Sheet {Fenmelia.Core.MonthFolders.MonthNames[S.Period.Month - 1]}", () =>
                    DriveSetup.OpenSheet(S, S.Period), enabled: driveReady),
                Ui.Button((driveReady ? "🔗  Ganti link Google Drive " : "🔗  Masukkan link Google Drive ") + S.Period.Title,
                    () => DriveSetup.ShowMonthWindow(Main, S.Period), enabled: true)));
        }

        // Below the setup buttons, so the setup guide reads before the submit button.
        if (S.Google.IsConfigured)
        {
            // MonthlyCard may return null; the type pattern adds the card only when one comes
            // back.
            if (GoogleUi.MonthlyCard(Main) is Control googleSubmit) stack.Children.Add(googleSubmit);
        }
        else if (DriveSetup.MonthlyCard(Main) is Control shareWarning) stack.Children.Add(shareWarning);

        // Takes the unfiltered records, since the day filter is applied only further down. The
        // tiles therefore always describe the whole month.
        stack.Children.Add(StatsRow(records));

        // The drop zone gets a fixed 360-pixel column and the calendar takes the rest of the
        // width.
        var dropSplit = Ui.SpacedGrid("*,360", 20);
        dropSplit.Children.Add(Ui.At(CalendarCard(), 0));
        dropSplit.Children.Add(Ui.At(DropZone(), 1));
        stack.Children.Add(dropSplit);

        // Narrow the feed to the chosen day (filter only — nothing else changes).
        if (dayFilter is DateTime d)
        {
            // Compares dates only. While a filter is active, records without an ActivityDate are
            // dropped from the feed.
            d = d.Date;
            records = records
                .Where(r => r.ActivityDate is DateTime a && a.Date == d)
                .ToList();
        }

        // The heading count and the "Catat Semua" button both use the filtered list, so with a day
        // selected the bulk log acts only on that day.
        var heading = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        heading.Children.Add(Ui.At(Ui.Column(2,
            Ui.Title("Bukti aktivitas", 26),
            Ui.Caption(dayFilter is DateTime filterDay
                ? $"{records.Count} screenshot · {Fenmelia.Core.Formats.LongDate(filterDay)}"
                : $"{records.Count} screenshot · dikelompokkan per tanggal", true)), 0));
        // Wrapped in a caption stack, because caption defaults to true here.
        heading.Children.Add(Ui.At(LogAllButton(records, "Catat Semua ke Log",
            "Catat ke Log Excel semua aktivitas yang task-nya sudah dipilih"), 1));
        stack.Children.Add(heading);

        // A missing master directory takes precedence over the empty-feed message. The empty
        // message also appears when the selected day simply has no screenshots.
        if (S.Settings.MasterDirectory == null)
            stack.Children.Add(Ui.Card(Ui.Text(
                "Pilih Folder Induk di Pengaturan agar screenshot bulan ini terbaca.",
                14, wrap: true)));
        else if (records.Count == 0)
            stack.Children.Add(Ui.Card(Ui.Text(
                $"Belum ada screenshot di folder {Fenmelia.Core.MonthFolders.FolderName(S.Period.Month)}. " +
                "Seret screenshot ke jendela ini atau klik Pilih Screenshot…",
                14, wrap: true)));

        // Dated days in calendar order, undated evidence last.
        foreach (var group in records
                     .GroupBy(r => r.ActivityDate?.Date)
                     .OrderBy(g => g.Key == null ? 1 : 0)
                     .ThenBy(g => g.Key))
        {
            // Key for the collapsed set. It is a date string, or "none" for the undated group,
            // which the OrderBy above puts after all dated days. Because the key is a string,
            // collapse state survives every re-render.
            string key = group.Key?.ToString("yyyy-MM-dd") ?? "none";
            var dayRecords = group.ToList();
            // A group from GroupBy always has at least one record, so "done" means every
            // screenshot of that day is already in the log.
            bool done = dayRecords.All(r => r.IsLocallyLogged);
            int target = S.Settings.DailyTarget;
            int count = dayRecords.Count;

            var title = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
            title.Children.Add(Ui.At(Ui.Text(collapsed.Contains(key) ? "▸" : "▾", 16,
                FontWeight.Bold, done ? Ui.SentText : Ui.AccentBrush), 0));
            title.Children.Add(Ui.At(Ui.Text(group.Key is DateTime gDay
                ? "  " + Fenmelia.Core.Formats.LongDate(gDay)
                : "  Tanggal belum dikenali",
                16, FontWeight.SemiBold, done ? Ui.SentText : Ui.AccentBrush), 1));
            // Colour of the count: a fully logged day uses SentText; otherwise the day is green at
            // or above target and orange below it. For example, target 5 with 3 unlogged
            // screenshots shows "3/5 screenshot" in orange. With a target of 0 or less, count >=
            // target always holds, so the count shows in the success colour.
            title.Children.Add(Ui.At(Ui.Text(target <= 0 ? $"{count} screenshot"
                : $"{count}/{target} screenshot",
                13, FontWeight.SemiBold,
                done ? Ui.SentText : count >= target ? Ui.SuccessText : Ui.WarningBrush), 2));

            // Clicking the date collapses its cards. The screenshots and their
            // LOG state stay untouched — this only hides them to skip through quickly.
            var toggle = new Button
            {
                Content = title,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new Thickness(18, 12),
                CornerRadius = new CornerRadius(12),
                Background = done ? Ui.LoggedFill : Ui.Brush(Ui.Accent, 0.10),
                BorderThickness = new Thickness(0),
            };
            toggle.Click += (_, _) =>
            {
                // HashSet.Add returns false when the key is already present, so one call either
                // collapses the day or falls through to Remove, which expands it.
                if (!collapsed.Add(key)) collapsed.Remove(key);
                Render();
            };

            // One tap records the day. The screenshots stay visible below.
            var dayRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            dayRow.Children.Add(Ui.At(toggle, 0));
            // The per-day log button appears only while at least one record of the day is
            // unlogged. Its tooltip switches depending on whether any of them already has a task
            // chosen.
            if (dayRecords.Any(r => !r.IsLocallyLogged))
            {
                var logDay = LogAllButton(dayRecords, "Catat ke Log",
                    S.BatchLoggable(dayRecords).Count > 0
                        ? "Catat aktivitas tanggal ini yang task-nya sudah dipilih"
                        : "Pilih task di dropdown aktivitas tanggal ini terlebih dahulu",
                    false);
                // With caption set to false, LogAllButton returns the bare button, so margin and
                // alignment can be set on it directly.
                logDay.Margin = new Thickness(10, 0, 0, 0);
                logDay.VerticalAlignment = VerticalAlignment.Center;
                dayRow.Children.Add(Ui.At(logDay, 1));
            }
            stack.Children.Add(dayRow);

            // A collapsed day still shows its header row and its log button; only the evidence
            // cards are skipped.
            if (!collapsed.Contains(key))
                foreach (var r in dayRecords)
                    stack.Children.Add(EvidenceCard(r));
        }

        // Horizontal scrolling is disabled so the stack is laid out to the window width and only
        // scrolls vertically.
        Content = new ScrollViewer
        {
            Content = stack,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>
    /// One tap, whole batch: every screenshot whose task the user already picked
    /// is recorded, and the ones still missing one are reported — selecting a
    /// task stays the only manual step.
    /// </summary>
    private Control LogAllButton(System.Collections.Generic.List<ActivityRecord> recs, string label,
        string tooltip, bool caption = true)
    {
        // Both lists are computed at render time and captured by the click closure. The click logs
        // exactly the records that were ready when the page was drawn, and the dialog counts come
        // from the same snapshot.
        var ready = S.BatchLoggable(recs);
        int missing = S.MissingTaskChoice(recs).Count;

        var button = Ui.Button(ready.Count == 0 ? "▦  " + label : $"▦  {label} ({ready.Count})",
            async () =>
            {
                // Tells the user how many records will be skipped because they still lack a task.
                string note = missing > 0
                    ? $"{missing} aktivitas lain belum dipilih task-nya dan tidak ikut dicatat."
                    : "Setiap aktivitas dicatat dengan task yang Anda pilih.";
                if (!await Dialogs.Confirm(Main, $"Catat {ready.Count} aktivitas ke Log Excel?",
                        note, $"Catat {ready.Count} Aktivitas", false)) return;

                // Only the error half of the result is used. A non-null error means the log file
                // could not be saved and is shown as a message.
                var (_, error) = S.LogAll(ready.Select(r => r.Id));
                if (error != null)
                    await Dialogs.Message(Main, "File log gagal disimpan", error);
            },
            Ui.ButtonKind.Primary, tooltip, ready.Count > 0 && S.Settings.MasterDirectory != null);
        // Day rows ask for the plain button; the feed heading gets the right-aligned caption stack
        // below.
        if (!caption) return button;

        // Caption parts, for example 3 ready and 2 missing gives "3 siap dicatat · 2 belum dipilih
        // task-nya". With neither, the fallback sentence is shown instead.
        var parts = new System.Collections.Generic.List<string>();
        if (ready.Count > 0) parts.Add($"{ready.Count} siap dicatat");
        if (missing > 0) parts.Add($"{missing} belum dipilih task-nya");

        var stack = Ui.Column(4, button,
            Ui.Caption(parts.Count == 0
                ? "Tidak ada aktivitas yang menunggu dicatat"
                : string.Join(" · ", parts)));
        // Both the stack and the button are right-aligned so the button hugs the heading's right
        // edge instead of stretching.
        stack.HorizontalAlignment = HorizontalAlignment.Right;
        button.HorizontalAlignment = HorizontalAlignment.Right;
        return stack;
    }

    /// <summary>
    /// Card whose heading is docked to the top and whose footer is docked to the bottom.
    /// LastChildFill is false, so any extra height from the row goes into the gap between them.
    /// </summary>
    private Control DropZone()
    {
        var glyph = new Border
        {
            Width = 64, Height = 64, CornerRadius = new CornerRadius(16),
            Background = Ui.Brush(Ui.Accent, 0.16),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = "⤓", FontSize = 30, FontWeight = FontWeight.Bold,
                Foreground = Ui.AccentBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        // The pick button calls Main.PickAndImport. The import status caption added just below
        // comes from Main, so it is redrawn on every render.
        var heading = Ui.Column(14, glyph,
            Ui.Text("Tambahkan\nbukti kerja.", 28, FontWeight.Bold),
            Ui.Caption("Seret screenshot ke dashboard (di posisi mana pun), atau pilih file dari komputer.",
                true),
            Ui.Row(12, Ui.Button("🖼  Pilih Screenshot…",
                () => Main.PickAndImport(), Ui.ButtonKind.Primary)));

        // Import feedback lives here so it survives the Dashboard re-render.
        if (Main.ImportStatus is string status) heading.Children.Add(Ui.Caption(status, true));

        // The thin Border acts as a 1-pixel divider line above the format list.
        var footer = Ui.Column(8,
            new Border { Height = 1, Background = Ui.CardBorder },
            Ui.Text("PNG · JPG · HEIC", 11.5, FontWeight.SemiBold, Ui.Secondary),
            Ui.Caption(
                "Kompresi offline otomatis: salinan ≤600 KB, teks tetap terbaca. Folder bulan dibuat otomatis. File asal tetap utuh.",
                true));

        var content = new DockPanel { LastChildFill = false };
        DockPanel.SetDock(heading, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        content.Children.Add(heading);
        content.Children.Add(footer);

        return Ui.Card(content, padding: 24, radius: 14);
    }

    private Control StatsRow(System.Collections.Generic.List<ActivityRecord> recs)
    {
        // May be null. In that case no progress card is built and no 2* column is appended.
        var completion = S.CompletionProgress();
        var cards = new System.Collections.Generic.List<Control>
        {
            Stat("🖼", "Jumlah Screenshot", recs.Count.ToString(), "di folder bulan ini"),
            Stat("✎", "Perlu Rename Aktivitas",
                recs.Count(r => r.RenameStatus == RenameStatus.NeedsRename).ToString(),
                "nama belum sesuai format", Ui.Warning),
            Stat("↗", "Siap Dicatat",
                recs.Count(r => !r.IsLocallyLogged && S.LogBlocker(r) == null).ToString(),
                "belum dipilih task-nya", Ui.Accent),
            Stat("✔", "Tercatat di Log",
                recs.Count(r => r.IsLocallyLogged).ToString(), "ada di file Excel", Ui.Success),
        };
        // The daily target counts working days only — weekends are free time and
        // must never appear as red "kosong" cells in the calendar below.
        if (S.TargetProgress(true) is { } target)
            cards.Add(Stat("📅", "Hari Terpenuhi", $"{target.Met}/{target.Total}",
                $"target {target.Target}/hari kerja"));

        // One "*" column per tile, plus a wider "2*" column for the progress card. For example,
        // five tiles with progress gives "*,*,*,*,*,2*", and the card goes into column index
        // cards.Count.
        var grid = Ui.SpacedGrid(string.Join(",", cards.Select(_ => "*"))
                                 + (completion == null ? "" : ",2*"), 12);
        // Tiles fill the columns in list order. The working-day tile, when present, is last.
        for (int i = 0; i < cards.Count; i++) grid.Children.Add(Ui.At(cards[i], i));
        if (completion is { } c)
        {
            // Both bars share c.Total as their denominator: one shows collected screenshots, the
            // other shows logged ones.
            var progress = Ui.Card(
                Ui.Column(10,
                    Ui.Row(8, Ui.Text("▮▮▮", 14, FontWeight.Bold, Ui.AccentBrush),
                        Ui.Text("Progres Penyelesaian", 17, FontWeight.Bold)),
                    Bar("Pengumpulan log aktivitas", c.Collected, c.Total, Ui.Accent,
                        $"{c.Collected}/{c.Total} screenshot terkumpul di aplikasi"),
                    Bar("Tercatat di log", c.Logged, c.Total, Ui.Success,
                        $"{c.Logged}/{c.Total} tercatat di Log Excel")),
                padding: 16, radius: 14);
            // Stat tiles are one grid row tall, so this card must match them or the
            // row HEIGHTS to its content and the stats shrink to a sliver.
            progress.Height = StatHeight;
            // Index cards.Count is the extra 2* column added to the definition above.
            grid.Children.Add(Ui.At(progress, cards.Count));
        }
        return grid;
    }

    /// <summary>A stat tile: glyph + title on one row, value and caption below.</summary>
    private static Control Stat(string glyph, string title, string value, string caption,
        Color? tint = null)
    {
        // The label docks to the top and the values dock to the bottom. The empty Control added
        // last fills the middle, because LastChildFill defaults to true, which pushes the values
        // down to the tile's bottom edge.
        var header = new DockPanel();
        var label = Ui.Column(6,
            Ui.Text(glyph, 18, brush: Ui.AccentBrush),
            Ui.Text(title, 14, FontWeight.SemiBold, wrap: true));
        // Without a tint, the value falls back to the default text brush.
        var values = Ui.Column(2,
            Ui.Text(value, 32, FontWeight.Bold, tint == null ? null : Ui.Brush(tint.Value, 1)),
            Ui.Caption(caption, true));
        DockPanel.SetDock(label, Dock.Top);
        DockPanel.SetDock(values, Dock.Bottom);
        header.Children.Add(label);
        header.Children.Add(values);
        header.Children.Add(new Control()); // fills the leftover height
        var card = Ui.Card(header, padding: 16, radius: 14);
        // Fixed so every tile and the progress card line up in one row.
        card.Height = StatHeight;
        return card;
    }

    private static Control Bar(string label, int value, int total, Color tint, string detail)
    {
        // The fraction is clamped to 0..1, and a total of 0 gives 0 instead of dividing by zero.
        // For example, 3 of 12 gives "25%", and 15 of 12 caps at "100%". The bar's value is
        // floored at 0.02 whenever it is above zero, so 1 of 100 reads "1%" but draws a 2% sliver.
        double fraction = total > 0 ? Math.Min(1, (double)value / total) : 0;
        var row = Ui.SpacedGrid("*,Auto", 6);
        row.Children.Add(Ui.At(Ui.Text(label, 13, FontWeight.SemiBold), 0));
        row.Children.Add(Ui.At(Ui.Text($"{Math.Round(fraction * 100)}%", 16, FontWeight.Bold,
            Ui.Brush(tint, 1)), 1));
        // 8 px, height+floor forced in code so a stale Height binding can't win.
        var bar = new ProgressBar
        {
            Minimum = 0, Maximum = 1,
            Value = fraction > 0 ? Math.Max(fraction, 0.02) : 0,
            Height = 8, MinHeight = 8, MinWidth = 0,
            CornerRadius = new CornerRadius(4),
            Foreground = Ui.Brush(tint, 1),
            Background = Ui.FieldFill,
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The detail text appears both as the bar's tooltip and as the caption line beneath it.
        ToolTip.SetTip(bar, detail);
        return Ui.Column(4, row, bar, Ui.Text(detail, 11.5, brush: Ui.Secondary));
    }

    private Control CalendarCard()
    {
        // Uses the period from S, not dayFilter, so the grid always shows the whole month.
        var period = S.Period;
        int target = S.Settings.DailyTarget;

        var header = Ui.SpacedGrid("Auto,*,Auto", 12);
        header.Children.Add(Ui.At(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
            Background = Ui.Brush(Ui.Accent, 0.16),
            Child = new TextBlock
            {
                Text = "📅", FontSize = 20,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        }, 0));
        header.Children.Add(Ui.At(Ui.Column(2,
            Ui.Text("Kalender aktivitas", 24, FontWeight.Bold),
            Ui.Text($"{period.Title} · Target {target} screenshot per hari kerja",
                13.5, brush: Ui.Secondary)), 1));
        // The clear button exists only while a day is selected. It resets the filter and redraws.
        if (dayFilter is not null)
        {
            var clear = Ui.Button("⟲  Tampilkan Semua", () =>
            {
                dayFilter = null;
                Render();
            }, Ui.ButtonKind.Primary, "Hapus pilihan tanggal dan tampilkan semua aktivitas bulan ini");
            clear.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(Ui.At(clear, 2));
        }

        // Weekday labels start on Monday, matching the offset computed for the day grid below.
        var weekdays = new Avalonia.Controls.Primitives.UniformGrid { Columns = 7 };
        foreach (var d in new[] { "Sen", "Sel", "Rab", "Kam", "Jum", "Sab", "Min" })
        {
            var tile = Ui.Text(d, 12.5, FontWeight.Medium, Ui.Secondary);
            tile.HorizontalAlignment = HorizontalAlignment.Center;
            weekdays.Children.Add(tile);
        }

        var days = new Avalonia.Controls.Primitives.UniformGrid { Columns = 7 };
        var firstDay = new DateTime(period.Year, period.Month, 1);
        // DayOfWeek counts Sunday as 0. Adding 6 mod 7 turns that into a Monday-first index: a
        // month starting on Sunday gets 6 blank cells, and one starting on Monday gets none.
        int leading = ((int)firstDay.DayOfWeek + 6) % 7; // week starts Monday
        // Empty controls only occupy UniformGrid slots so day 1 lands under the right weekday.
        for (int i = 0; i < leading; i++) days.Children.Add(new Control());
        // One cell per day. DaysInMonth handles 28 to 31-day months and leap years.
        for (int day = 1; day <= DateTime.DaysInMonth(period.Year, period.Month); day++)
            days.Children.Add(DayCell(new DateTime(period.Year, period.Month, day), target));

        return Ui.Card(
            Ui.Column(16, header,
                Ui.Column(6, weekdays, days),
                Ui.Caption("Merah: kosong · Oranye: kurang · Hijau: terpenuhi · Abu-abu: akhir pekan / belum tiba. Klik tanggal untuk menyaring bukti.", true)),
            padding: 24, radius: 14);
    }

    private Control DayCell(DateTime day, int target)
    {
        // Count comes from S for the whole day, independent of the feed filter.
        int count = S.DailyCount(day);
        bool isWeekend = AppService.IsWeekend(day);
        bool isFuture = day.Date > DateTime.Today;
        // Weekends and future days with no screenshots are neutral grey. A future day that already
        // has screenshots is coloured like any other day.
        bool isNone = isWeekend || (isFuture && count == 0);

        // Checked in order, first match wins: grey, then red for zero, then orange below a
        // positive target, else green. For example, target 5 with 3 screenshots is orange. With
        // target 0, any nonzero count is green.
        var tint = isNone ? Color.Parse("#8A8A8A")
            : count == 0 ? Ui.Danger
            : target > 0 && count < target ? Ui.Warning
            : Ui.Success;

        var heading = Ui.SpacedGrid("*,Auto", 4);
        heading.Children.Add(Ui.At(Ui.Text(day.Day.ToString(), 16, FontWeight.SemiBold), 0));
        // The check mark appears only on working days that meet a positive target.
        if (!isWeekend && target > 0 && count >= target)
            heading.Children.Add(Ui.At(Ui.Text("✔", 13, FontWeight.Bold, Ui.SentText), 1));

        // "Akhir pekan" replaces the count only when the weekend day is empty; a weekend with
        // screenshots still shows its count.
        string caption = isWeekend && count == 0 ? "Akhir pekan"
            : target > 0 ? $"{count}/{target} screenshot" : $"{count} screenshot";

        // Captured at render time. The click handler uses it to decide whether this click selects
        // the day or clears it.
        bool selected = dayFilter is DateTime chosen && chosen.Date == day.Date;

        var cell = new Button
        {
            Content = Ui.Column(6, heading,
                Ui.Text(caption, 11.5, FontWeight.Medium,
                    isNone ? Ui.Secondary
                           : Ui.IsDark ? Ui.Brush(Colors.White, 0.9) : Ui.Brush(tint, 1))),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Top,
            MinHeight = 66,
            Margin = new Thickness(3),
            Padding = new Thickness(10, 8),
            CornerRadius = new CornerRadius(12),
            Background = Ui.Brush(tint, isNone ? 0.10 : (Ui.IsDark ? 0.30 : 0.20)),
            BorderBrush = selected ? Ui.AccentBrush : Ui.Brush(tint, 0.25),
            BorderThickness = new Thickness(selected ? 2 : 1),
        };
        cell.Click += (_, _) =>
        {
            // Clicking the selected day clears the filter; clicking any other day selects it.
            dayFilter = selected ? null : day.Date;
            Render();
        };
        return cell;
    }

    private Control EvidenceCard(ActivityRecord r)
    {
        var grid = Ui.SpacedGrid("Auto,*,Auto", 22);

        // Thumbnail starts at 208 by 130 and is resized later by the SizeChanged handler below.
        var thumb = Ui.Thumbnail(r.CurrentFilePath, r.ContentHash, 208, 130);
        thumb.VerticalAlignment = VerticalAlignment.Top;
        grid.Children.Add(Ui.At(thumb, 0));

        var details = Ui.Column(6,
            Ui.Text(r.ActivityDate is DateTime d ? Fenmelia.Core.Formats.LongDate(d) : "Tanggal belum dikenali",
                13, brush: r.DateNeedsConfirmation ? Ui.WarningBrush : Ui.Secondary),
            Ui.Text(r.DisplayTitle, 17, FontWeight.SemiBold),
            Ui.Caption(r.CurrentFilename));
        // Recognises the duplicate-name case by the leading text of the LogBlocker message. The
        // Status and rename checks below use the same prefix, so changing that message in S
        // changes all three.
        if (S.LogBlocker(r) is { } blocker
            && r.RenameStatus == RenameStatus.Renamed
            && blocker.StartsWith("Nama aktivitas sama"))
            details.Children.Add(Ui.Text("⚠  " + blocker, 12.5, wrap: true, brush: Ui.WarningBrush));

        // A renamed duplicate is locked just like a duplicate original, so it
        // needs the same escape hatch.
        if (r.RenameStatus == RenameStatus.Renamed)
            details.Children.Add(Fenmelia.App.TaskPicker.Build(Main, r, 620));

        // OCR status now appears only while there is something to say.
        if (S.OcrInProgress.Contains(r.Id))
            details.Children.Add(Ui.Caption("Membaca teks screenshot…", true));

        // Details take the star column between the thumbnail and the action column.
        grid.Children.Add(Ui.At(details, 1));

        // The status label, tint and glyph come from Status, which applies one priority order for
        // the pill.
        var (statusText, statusColor, glyph) = Status(r);
        // Fixed-width actions keep the right edge straight while the feed scrolls.
        var actions = Ui.Column(10, Ui.Pill(statusText, statusColor, glyph));
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        var secondary = Ui.Row(8, MoreMenu(r));
        secondary.HorizontalAlignment = HorizontalAlignment.Right;
        // Rename and log buttons appear only for unlogged records. The rename button is styled as
        // danger when a rename or a duplicate name blocks logging.
        if (!r.IsLocallyLogged)
        {
            bool needsRename = r.RenameStatus == RenameStatus.NeedsRename
                || S.LogBlocker(r)?.StartsWith("Nama aktivitas sama") == true;
            secondary.Children.Add(Ui.Button("✎  Rename", () =>
                Main.Navigate(PageKind.Rename, r.Id),
                needsRename ? Ui.ButtonKind.Danger : Ui.ButtonKind.Normal));
            if (!needsRename)
            {
                // The reason the log button is disabled: the LogBlocker message first, otherwise a
                // missing task choice. When it is null, the button is enabled and shows the normal
                // tooltip.
                string? why = S.LogBlocker(r) ?? (S.ChosenTask(r) == null ? "Pilih task di dropdown terlebih dahulu." : null);
                secondary.Children.Add(Ui.Button("▦  Catat ke Log", async () =>
                {
                    // LogChosenTask returns null on success or a problem text, which is shown in a
                    // dialog.
                    if (S.LogChosenTask(r.Id) is { } problem)
                        await Dialogs.Message(Main, "Belum bisa dicatat", problem);
                }, Ui.ButtonKind.Primary,
                    why ?? "Tulis aktivitas ini ke file Excel Log Aktivitas Harian",
                    why == null));
            }
        }
        actions.Children.Add(secondary);
        // Confirms first, then moves the file to the Recycle Bin through S. A returned problem
        // string is shown as a message.
        actions.Children.Add(Ui.Button("🗑  Hapus", async () =>
        {
            if (await Dialogs.Confirm(Main, "Pindahkan screenshot ke Recycle Bin?",
                    $"“{r.CurrentFilename}” akan dipindahkan ke Recycle Bin dan dapat dipulihkan.",
                    "Pindahkan", true))
            {
                string? problem = S.MoveToTrash(r.Id);
                if (problem != null)
                    await Dialogs.Message(Main, "Gagal memindahkan ke Recycle Bin", problem);
            }
        }, Ui.ButtonKind.Danger));
        grid.Children.Add(Ui.At(actions, 2));

        // Thumbnail matches the action column so the two sides stay even.
        actions.SizeChanged += (_, e) =>
        {
            // Keeps the thumbnail as tall as the action column, at least 100 pixels, with width at
            // 1.6 times the height. For example, a 180-pixel column gives a 180 by 288 thumbnail.
            // The 0.5 tolerance skips sub-pixel changes so resizing does not keep re-triggering
            // layout.
            double card = Math.Max(100, Math.Round(e.NewSize.Height));
            if (Math.Abs(thumb.Height - card) > 0.5)
            {
                thumb.Height = card;
                thumb.Width = Math.Round(card * 1.6);
            }
        };

        // Logged records get the logged fill colour; others use the default card background.
        return Ui.Card(grid, r.IsLocallyLogged ? Ui.LoggedFill : null, 20, 14);
    }

    /// <summary>
    /// First match wins: logged, needs rename, duplicate name, date to confirm, any other blocker,
    /// then ready.
    /// </summary>
    private (string label, Color tint, string glyph) Status(ActivityRecord r)
    {
        if (r.IsLocallyLogged) return ("Tercatat di Log", Ui.Success, "✓");
        if (r.RenameStatus == RenameStatus.NeedsRename) return ("Perlu rename", Ui.Warning, "✎");
        // Fetched once here so the duplicate check and the generic blocker branch read the same
        // message.
        string blocker = S.LogBlocker(r);
        if (blocker?.StartsWith("Nama aktivitas sama") == true) return ("Nama sudah dipakai", Ui.Warning, "⧉");
        // Checked before the generic blocker, so an unconfirmed or missing date gets its own
        // label.
        if (r.DateNeedsConfirmation || r.ActivityDate == null) return ("Konfirmasi tanggal", Ui.Warning, "📅");
        if (blocker != null) return ("Belum siap", Ui.Warning, "!");
        return ("Siap dicatat", Ui.Accent, "○");
    }

    private Control MoreMenu(ActivityRecord r)
    {
        var menu = new MenuFlyout();

        // Local helper that wires a menu item's click to an action and appends it to the flyout.
        void Add(string header, Action action)
        {
            var item = new MenuItem { Header = header };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }

        Add("Rename / ubah tanggal…", () => Main.Navigate(PageKind.Rename, r.Id));
        // Removing from the log is offered only for records that are already logged.
        if (r.IsLocallyLogged) Add("Hapus dari Log", () => S.RemoveFromLog(r.Id));
        // Follows the same Google-readiness rule as the top log row.
        if (!S.IsGoogleReady(S.Period)) Add("Buka Log Excel", OpenLog);
        menu.Items.Add(new Separator());
        // Both shell calls go through Try, so a failure to open or reveal the file does nothing
        // visible.
        Add("Buka gambar ukuran penuh", () => Try(() => Shell.Open(r.CurrentFilePath)));
        Add("Tampilkan di Explorer", () => Try(() => Shell.Reveal(r.CurrentFilePath)));

        var more = new Button
        {
            Content = "⋯", FontSize = 18, FontWeight = FontWeight.Bold,
            Padding = new Thickness(10, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Foreground = Ui.AccentBrush,
            Flyout = menu,
        };
        ToolTip.SetTip(more, "Opsi lainnya");
        return more;
    }

    /// <summary>
    /// Any exception thrown by the action is caught and dropped.
    /// </summary>
    private static void Try(System.Action a) { try { a(); } catch { } }

    private void OpenLog()
    {
        // ExportLog yields either a path, which is opened, or an error message, which is shown in
        // a dialog.
        var (path, error) = S.ExportLog(S.Period, null);
        if (path != null) Try(() => Shell.Open(path));
        else if (error != null) Dialogs.Message(Main, "File log gagal disimpan", error);
    }

    /// <summary>
    /// Runs the same export as OpenLog, but reveals the resulting file in the file manager instead
    /// of opening it.
    /// </summary>
    private void RevealLog()
    {
        var (path, error) = S.ExportLog(S.Period, null);
        if (path != null) Try(() => Shell.Reveal(path));
        else if (error != null) Dialogs.Message(Main, "File log gagal disimpan", error);
    }
}
