/*
 * Tests the per-month Google Drive links: entering and checking the folder link, local folder and
 * Sheet link in the month window, then opening them from the dashboard. They also cover copying a
 * logged screenshot under its bot name with the CSV, which is rewritten when the entry is removed,
 * and pure tests of link parsing and month folder names.
 */
namespace Fenmelia.Tests;

public class DriveTests
{
    [AvaloniaFact]
    public async Task The_month_window_saves_checked_links_and_the_dashboard_opens_them()
    {
        using var h = new Harness().Start();
        string local = Directory.CreateDirectory(Path.Combine(h.Root, "GoogleDrive", "Ayu")).FullName;
        Assert.Contains($"Google Drive {h.S.Period.Title} belum terhubung", h.Text());
        Assert.False(h.Button("Buka Folder Google Drive").IsEnabled);
        h.Click("Masukkan link Google Drive");
        var window = h.W.OwnedWindows.Single();
        // The first box and first save button are for the folder link, the second ones for the
        // Sheet link.
        var (boxes, saves) = (Find<TextBox>(window).ToList(), Find<Button>(window).Where(b => Label(b) == "Simpan link").ToList());
        // A Sheet link in the folder box must be rejected, and no folder link is stored.
        boxes[0].Text = "https://docs.google.com/spreadsheets/d/S1/edit";
        h.Click(saves[0]);
        Assert.Contains("Itu bukan link folder Google Drive", h.Text(window));
        Assert.Null(h.S.DriveLinksFor(h.S.Period).FolderLink);
        boxes[0].Text = "https://drive.google.com/drive/folders/F1";
        h.Click(saves[0]);
        // The queued path answers the next folder picker the window opens.
        Pickers.Next.Enqueue([local]);
        h.Click("Pilih folder di komputer…", window);
        boxes[1].Text = "https://docs.google.com/spreadsheets/d/S1/edit";
        h.Click(saves[1]);
        h.Click("Salin Apps Script", window);
        Assert.Equal(AppService.AppsScript, await h.W.Clipboard!.GetTextAsync());
        Assert.Contains("Apps Script tersalin.", h.Text());
        window.Close();
        Pump();

        // Closing the window must refresh the dashboard to the connected state.
        Assert.DoesNotContain("belum terhubung", h.Text());
        Assert.Contains($"Ganti link Google Drive {h.S.Period.Title}", h.Text());
        h.Click("Buka Folder Google Drive");
        h.Click("Buka Google Sheet");
        await Until(() => h.OpenedTargets.Length == 2);
        Assert.Equal(["https://drive.google.com/drive/folders/F1", "https://docs.google.com/spreadsheets/d/S1/edit"], h.OpenedTargets);
        h.Nav("Pengaturan");
        // Settings shows the local folder's name, "Ayu", as the connected Drive.
        Assert.Contains("✔  Terhubung: Ayu", h.Text());
    }

    [AvaloniaFact]
    public void Logging_copies_the_screenshot_under_its_bot_name_and_writes_the_CSV()
    {
        using var h = new Harness();
        string file = h.Put($"{Day(2)}_Rapat, Koordinasi.png");
        string local = Directory.CreateDirectory(Path.Combine(h.Root, "GoogleDrive")).FullName;
        h.Start();
        h.S.SetDriveSheetLink(h.S.Period, "https://docs.google.com/spreadsheets/d/S1/edit");
        h.S.SetDriveLocalFolder(h.S.Period, local);
        h.S.SelectTask(h.S.PeriodRecords[0], h.S.Catalog.Tasks[0]);
        Pump();
        h.Click("Catat ke Log", h.Card(file));
        string csv = Path.Combine(local, "fenmelia-log-S1.csv");
        // The copy's name has no extension, and its bytes equal the original's.
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(local, $"{Day(2)} {Day(2)}_Rapat, Koordinasi")));
        // The comma in the title forces quoting of Aktivitas and Bukti Log; the Sprint value is
        // taken from the app's own Sheet rows.
        Assert.Equal(["No,Tanggal,Sprint,Inisiatif,EPIC,Task,Aktivitas,Bukti Log",
            $"1,{Date(2):dd/MM/yyyy},{h.S.SheetRows(h.S.Period)[1][2]},Tata Kelola Platform,Pelaporan Kinerja," +
            $"Menyusun laporan bulanan platform,\"Rapat, Koordinasi\",\"{Day(2)} {Day(2)}_Rapat, Koordinasi\""], File.ReadAllLines(csv));
        h.Menu("Hapus dari Log", h.Card(file));
        // Removing the only entry leaves just the header line.
        Assert.Single(File.ReadAllLines(csv));
    }

    [Fact]
    public void Drive_links_are_told_apart()
    {
        // The u/0 account segment and the query string are accepted; '-' and '_' belong to the id.
        Assert.Equal("F1-x_", FenmeliaDrive.FolderIdFrom("https://drive.google.com/drive/u/0/folders/F1-x_?usp=sharing"));
        Assert.Null(FenmeliaDrive.FolderIdFrom("https://drive.google.com/file/d/F1/view"));
        Assert.Null(TaskCatalog.SheetIdFrom("https://drive.google.com/drive/folders/F1"));
        Assert.Equal("Oktober 2026", FenmeliaDrive.MonthFolderName(new ReportPeriod(2026, 10)));
    }
}
