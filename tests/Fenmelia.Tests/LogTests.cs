/*
 * Checks how screenshots are logged into the monthly Excel log and how the master task list is
 * loaded, through the UI and by calling AppService directly. LogFile names the workbook in the
 * month folder from a fixed person name and the period title. Row reads one worksheet row, and
 * OpenPicker opens a card's task flyout and returns its content so searches and clicks stay inside
 * it. Files are placed with Harness.Put before Start; a file added afterwards is followed by a
 * rescan.
 */
using ClosedXML.Excel;

namespace Fenmelia.Tests;

public class LogTests
{
    private static string LogFile(Harness h) => Path.Combine(h.Folder, $"Log Aktivitas Harian Ayu Lestari {h.S.Period.Title}.xlsx");

    private static string[] Row(Harness h, int row)
    {
        using var book = new XLWorkbook(LogFile(h));
        var sheet = book.Worksheet(1);
        // Returns nine entries: indices 0 to 7 are the formatted columns A to H, and index 8 is
        // the absolute URI of column 8's hyperlink, or empty.
        return Enumerable.Range(1, 8).Select(c => sheet.Cell(row, c).GetFormattedString()).Append(sheet.Cell(row, 8).GetHyperlink()?.ExternalAddress?.AbsoluteUri ?? "").ToArray();
    }

    private static Control OpenPicker(Harness h, Control card)
    {
        var trigger = h.Button("Pilih task…", card);
        var flyout = (Flyout)trigger.Flyout!;
        // Showing the flyout and pumping builds its content into the tree, so the returned control
        // can serve as a search root.
        flyout.ShowAt(trigger);
        Pump();
        return (Control)flyout.Content!;
    }

    [AvaloniaFact]
    public void A_chosen_task_is_logged_into_the_Excel_file()
    {
        using var h = new Harness();
        string file = h.Put($"{Day(2)}_Menyusun Laporan Bulanan.png");
        h.Start();
        var list = OpenPicker(h, h.Card(file));
        Assert.StartsWith("Tata Kelola Platform\n★\nMenyusun laporan bulanan platform", h.Text(list));
        // Typing "modul" narrows the list to one task; clearing the box restores the full list
        // before a task is clicked.
        Find<TextBox>(list).Single().Text = "modul";
        Pump();
        Assert.Equal(["Menyusun modul pelatihan guru"], Find<Button>(list).Select(b => Find<TextBlock>(b).Last().Text));
        Find<TextBox>(list).Single().Text = "";
        Pump();
        h.Click("Menyusun laporan bulanan platform", list);

        h.Click("Catat ke Log", h.Card(file));
        Assert.Contains("Tercatat di Log", h.Text(h.Card(file)));
        Assert.Contains("1 aktivitas tercatat", h.Text());
        Assert.Equal(["Nama Tenaga Ahli", "Ayu Lestari"], Row(h, 3)[..2]);
        // The column headers sit on row 9, so data starts on row 10.
        Assert.Equal("No Tanggal Sprint Inisiatif EPIC Task Aktivitas Bukti Log", string.Join(" ", Row(h, 9)[..8]));
        // The sprint is month × 2 − 1, so in March it is "Sprint 5". The link column holds a Drive
        // search for the upload's name, built like the uploaded file name.
        Assert.Equal(["1", Date(2).ToString("dd/MM/yyyy"), $"Sprint {DateTime.Now.Month * 2 - 1}", "Tata Kelola Platform", "Pelaporan Kinerja",
            "Menyusun laporan bulanan platform", "Menyusun Laporan Bulanan", Path.GetFileName(file),
            "https://drive.google.com/drive/search?q=" + Uri.EscapeDataString($"{Day(2)} {Day(2)}_Menyusun Laporan Bulanan")], Row(h, 10));
    }

    [AvaloniaFact]
    public async Task Log_all_and_a_days_button_log_every_ready_screenshot_and_count_the_ones_without_a_task()
    {
        using var h = new Harness();
        h.Put($"{Day(2)}_Rapat.png");
        h.Put($"{Day(2)}_Laporan.png");
        h.Put($"{Day(3)}_Modul.png");
        h.Put($"{Day(4)}_Konten.png");
        h.Start();
        // Every record except "Laporan" gets a task, which makes Laporan the one counted as having
        // no task.
        foreach (var r in h.S.PeriodRecords.Where(r => r.DisplayTitle != "Laporan")) h.S.SelectTask(r, h.S.Catalog.Tasks[0]);
        Pump();
        // The day section is the grid with exactly two children whose text contains the third
        // record's long date.
        var day3 = h.Find<Grid>().Single(g => g.Children.Count == 2 && Find<TextBlock>(g).Any(t => t.Text!.Contains(Formats.LongDate(h.S.PeriodRecords[2].ActivityDate!.Value))));
        h.Click("Catat ke Log", day3);
        Assert.Contains("Setiap aktivitas dicatat", await h.Answer("Catat 1 aktivitas ke Log Excel?", "Catat 1 Aktivitas"));
        Assert.Equal(["Modul"], h.S.LogRecords(h.S.Period).Select(r => r.DisplayTitle));

        // The button counts 2 ready screenshots (Rapat and Konten), while the dialog notes that
        // Laporan still has no task.
        h.Click("Catat Semua ke Log (2)");
        Assert.Contains("1 aktivitas lain belum dipilih task-nya", await h.Answer("Catat 2 aktivitas ke Log Excel?", "Catat 2 Aktivitas"));
        Assert.Equal(["Rapat", "Modul", "Konten"], h.S.LogRecords(h.S.Period).Select(r => r.DisplayTitle));
        // A third logged entry lands on row 12, two rows below the first on row 10.
        Assert.Equal("3", Row(h, 12)[0]);
    }

    [AvaloniaFact]
    public async Task Removing_opening_and_report_settings_rewrite_and_show_the_log()
    {
        using var h = new Harness();
        string file = h.Put($"{Day(20)}_Rapat.png");
        h.Start();
        var record = h.S.PeriodRecords.Single();
        h.S.SelectTask(record, h.S.Catalog.Tasks[1]);
        h.S.LogChosenTask(record.Id);
        Pump();
        h.Menu("Hapus dari Log", h.Card(file));
        // Removing from the log empties row 10 and clears the local-logged flag; logging again
        // writes the row back.
        Assert.Equal("", Row(h, 10)[0]);
        Assert.False(record.IsLocallyLogged);
        h.S.LogChosenTask(record.Id);
        Pump();

        h.Click("Buka Log Excel");
        h.Click("Tampilkan di Explorer");
        await Until(() => h.OpenedTargets.Length == 2);
        // The Excel log and the month folder are opened, in that order.
        Assert.Equal([LogFile(h), h.Folder], h.OpenedTargets);

        h.Nav("Pengaturan");
        // The combo boxes are told apart by their Width.
        h.Find<ComboBox>().Single(c => c.Width == 150).SelectedIndex = DateTime.Now.Month - 1;
        h.Find<ComboBox>().Single(c => c.Width == 300).SelectedIndex = 1;
        h.Find<ComboBox>().First(c => c.SelectedItem as string == "Squad Guru").SelectedItem = "Squad Pemda";
        Pump();
        Assert.Equal(["Squad", "Squad Pemda"], Row(h, 2)[..2]);
        Assert.Equal("Sprint 2", Row(h, 10)[2]);
        // After these settings change, the log shows Sprint 2, and the link column points at the
        // local file's URI instead of a Drive search.
        Assert.Equal(new Uri(file).AbsoluteUri, Row(h, 10)[8]);
    }

    [AvaloniaFact]
    public async Task Same_names_block_logging_and_an_unwritable_log_keeps_the_entry()
    {
        using var h = new Harness();
        h.Put($"{Day(2)}_Rapat.png");
        // "Rapat" and "rapat" differ only in case, yet both cards are flagged and only one card
        // keeps its own log button.
        h.Put($"{Day(3)}_rapat.png");
        string file = h.Put($"{Day(4)}_Laporan.png");
        h.Start();
        Assert.Equal(2, h.Find<TextBlock>().Count(t => t.Text == "⧉  Nama sudah dipakai"));
        Assert.Equal(2, h.Find<TextBlock>().Count(t => t.Text!.StartsWith("⚠  Nama aktivitas sama")));
        Assert.Single(h.Find<Button>(), b => Label(b).Contains("Catat ke Log") && !Label(b).Contains("Semua") && b.Parent is StackPanel);

        // A directory at the workbook's path makes saving fail. The record still counts as locally
        // logged afterwards, so the entry is kept for a later save.
        Directory.CreateDirectory(LogFile(h));
        var record = h.S.PeriodRecords.Single(r => r.DisplayTitle == "Laporan");
        h.S.SelectTask(record, h.S.Catalog.Tasks[0]);
        Pump();
        h.Click("Catat ke Log", h.Card(file));
        Assert.StartsWith("File log gagal disimpan", (await h.Answer("Belum bisa dicatat", "OK")).Split('\n')[1]);
        Assert.True(record.IsLocallyLogged);
    }

    [AvaloniaFact]
    public async Task Master_tasks_refresh_from_a_Sheet_link_and_keep_the_old_ones_on_failure()
    {
        using var h = new Harness();
        await using (var google = await StandIn.Start(Path.Combine(h.Root, "drive")))
        {
            await google.Seed("MASTER1", "Plan_LPPDI_BMC!A1", ["Task", "Inititative Names", "Epic"], ["Menyusun kurikulum", "Kurikulum", "Desain"],
                ["Menguji aplikasi", "Kualitas", "Pengujian"]);
            h.Start();
            h.Nav("Pengaturan");
            // A link without a /d/ segment is rejected before any request.
            h.Find<TextBox>().Single(t => t.Watermark == "Tautan Google Sheet").Text = "https://docs.google.com/spreadsheets/edit";
            h.Click("Perbarui dari Google Sheet");
            Assert.Contains("Tautan Google Sheet tidak dikenali.", h.Text());
            h.Find<TextBox>().Single(t => t.Watermark == "Tautan Google Sheet").Text = "https://docs.google.com/spreadsheets/d/MASTER1/edit#gid=0";
            h.Click("Perbarui dari Google Sheet");
            await Until(() => h.Text().Contains("Master task diperbarui: 2 task."));
        }
        h.Click("Perbarui dari Google Sheet");
        await Until(() => h.Text().Contains("Gagal memperbarui: "));
        Assert.Equal(["Menyusun kurikulum", "Menguji aplikasi"], h.S.Catalog.Tasks.Select(t => t.Task));
        h.Put($"{Day(2)}_Rapat.png");
        h.Nav("Dashboard");
        h.Click("Pindai Ulang");
        // The rescanned card's picker lists the refreshed tasks, each under its initiative name.
        Assert.Contains("Kurikulum\n\nMenyusun kurikulum\nKualitas\n\nMenguji aplikasi", h.Text(OpenPicker(h, h.Card($"{Day(2)}_Rapat.png"))));
    }

    /// <summary>
    /// Runs without a window, on a service fixed to 31 October 2026. A badly formatted file name is
    /// reported first, names that match ignoring case point at each other, and a ready file has no
    /// blocker. Only Laporan is ready for a batch, and Modul lacks a task.
    /// </summary>
    [Fact]
    public async Task Log_blockers_come_in_order_and_split_the_ready_from_the_taskless()
    {
        using var h = new Harness();
        foreach (var name in new[] { "foto.png", "10-01_Rapat.png", "10-02_RAPAT.png", "10-03_Laporan.png", "10-04_Modul.png" })
            h.Put(name, folder: MonthRuleTests.October(h));
        var s = await MonthRuleTests.Service(h, new DateTime(2026, 10, 31));
        var r = s.PeriodRecords.ToDictionary(x => x.CurrentFilename);
        Assert.StartsWith("Nama file belum sesuai format", s.LogBlocker(r["foto.png"]));
        Assert.StartsWith("Nama aktivitas sama dengan “10-02_RAPAT.png”", s.LogBlocker(r["10-01_Rapat.png"]));
        Assert.Null(s.LogBlocker(r["10-03_Laporan.png"]));

        foreach (var x in s.PeriodRecords.Where(x => x.DisplayTitle != "Modul")) s.SelectTask(x, s.Catalog.Tasks[0]);
        Assert.Equal(["10-03_Laporan.png"], s.BatchLoggable(s.PeriodRecords).Select(x => x.CurrentFilename));
        Assert.Equal(["10-04_Modul.png"], s.MissingTaskChoice(s.PeriodRecords).Select(x => x.CurrentFilename));
        // LogAll returns one logged record and no error; logging Modul by itself returns the
        // prompt to choose a task.
        Assert.Equal((1, null), s.LogAll(s.PeriodRecords.Select(x => x.Id)));
        Assert.Empty(s.BatchLoggable(s.PeriodRecords));
        Assert.Equal("Pilih task di dropdown terlebih dahulu.", s.LogChosenTask(r["10-04_Modul.png"].Id));
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        // Under de-DE the Sheet date still uses dd/MM/yyyy with slashes.
        Assert.Equal("03/10/2026", s.SheetRows(s.Period)[1][1]);

        string september = Path.Combine(h.Master, "09.September");
        // A directory at September's workbook path makes September's save fail. The October record
        // in the same LogAll call is still written, to row 11 column 7 of October's log.
        Directory.CreateDirectory(Path.Combine(september, "Log Aktivitas Harian Ayu Lestari September 2026.xlsx"));
        h.Put("09-01_Rapat.png", folder: september);
        await s.SelectPeriodAsync(new ReportPeriod(2026, 9));
        s.SelectTask(s.PeriodRecords[0], s.Catalog.Tasks[0]);
        s.SelectTask(r["10-04_Modul.png"], s.Catalog.Tasks[0]);
        Assert.StartsWith("File log gagal", s.LogAll([s.PeriodRecords[0].Id, r["10-04_Modul.png"].Id]).Error);
        Assert.Equal("Modul", new XLWorkbook(Path.Combine(MonthRuleTests.October(h), "Log Aktivitas Harian Ayu Lestari Oktober 2026.xlsx")).Worksheet(1).Cell(11, 7).GetString());
    }

    [Fact]
    public void Master_task_rows_follow_the_header_names_and_leave_drafts_out_unless_asked()
    {
        // The first row is a title, and the header row that follows lists its columns in any
        // order. The quoted cell keeps its comma, the Draft row is dropped unless drafts are asked
        // for, and a row with an empty Task is dropped either way.
        var rows = Csv.Parse("\"Plan LPPDI\",,,\nStatus,Epic,Task,Inititative Names\nAktif,E1,\"Menyusun, menguji\",I1\nDraft,E2,Rencana,I2\n,E3,,I3\n");
        Assert.Equal([new PlanTask("Menyusun, menguji", "I1", "E1")], TaskCatalog.Read(rows, false));
        Assert.Equal(["Menyusun, menguji", "Rencana"], TaskCatalog.Read(rows, true).Select(t => t.Task));
        Assert.Equal(["A", "B"], TaskCatalog.Read(Csv.Parse("Task,Inititative Names,Epic\nA,I,E\nB,I,E"), false).Select(t => t.Task));
        // Without a Task column, reading throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => TaskCatalog.Read(Csv.Parse("Nama,Epic\nA,E"), true));
        // The id is the segment right after /d/.
        Assert.Equal("1AbC-d_9", TaskCatalog.SheetIdFrom("https://docs.google.com/spreadsheets/d/1AbC-d_9/edit#gid=0"));
    }
}
