/*
 * Tests importing screenshots into month folders, removing them and opening them. Import covers
 * compression below MaxBytes with readable OCR text, duplicates and non-images reported as
 * skipped, untouched originals, filing by a date in the name, and a failure dialog. The import
 * must not run without a master folder, which opens onboarding instead. Removal is checked in the
 * freedesktop trash layout, along with a file that is already gone. Full-size view, Explorer and a
 * double click are checked by the targets each one opens.
 */
using Avalonia;
using Avalonia.Headless;
using Avalonia.Input;

namespace Fenmelia.Tests;

public class FileTests
{
    /// <summary>
    /// A different month in the same year: January gives February, any other month gives the one
    /// before it.
    /// </summary>
    private static int OtherMonth => DateTime.Now.Month == 1 ? 2 : DateTime.Now.Month - 1;

    [AvaloniaFact]
    public async Task Import_copies_into_month_folders_compresses_and_reports_the_skipped_files()
    {
        using var h = new Harness().Start();
        string source = Directory.CreateDirectory(Path.Combine(h.Root, "Unduhan")).FullName;
        // A noisy PNG is used so that it starts above MaxBytes, as asserted below, and must be
        // compressed.
        string png = h.Put("Layar rapat.png", "Rapat Koordinasi GTK", source, noisy: true);
        string jpg = h.Put($"IMG_{DateTime.Now.Year}{OtherMonth:D2}15_101010.jpg", folder: source);
        string txt = Path.Combine(source, "catatan.txt");
        File.WriteAllText(txt, "bukan gambar");
        var originals = Directory.GetFiles(source).ToDictionary(f => f, File.ReadAllBytes);
        Assert.True(originals[png].Length > Imaging.MaxBytes);

        // The PNG is passed twice and the progress counts all four inputs; the second PNG and the
        // text file appear in the skipped-files message.
        var import = h.W.Import([png, jpg, txt, png]);
        await Until(() => System.Text.RegularExpressions.Regex.IsMatch(h.Text(), "Mengimpor [1-4] dari 4…"));
        string message = await h.Answer("Impor selesai", "OK");
        await import;
        Assert.Contains("catatan.txt: bukan PNG, JPG, atau HEIC", message);
        Assert.Contains("Layar rapat.png: sudah pernah diimpor", message);

        // The compressed PNG is stored as a JPEG under the same base name, within 1..MaxBytes, and
        // OCR must still read its text.
        var copy = new FileInfo(Path.Combine(h.Folder, "Layar rapat.jpg"));
        Assert.InRange(copy.Length, 1, Imaging.MaxBytes);
        Assert.Contains("Rapat Koordinasi GTK", await new WindowsOcr().RecognizeAsync(copy.FullName));
        // The IMG_ name carries a date in OtherMonth, so the file goes to that month's folder.
        Assert.True(File.Exists(Path.Combine(h.Master, MonthFolders.FolderName(OtherMonth), Path.GetFileName(jpg))));
        Assert.All(originals, o => Assert.Equal(o.Value, File.ReadAllBytes(o.Key)));
        Assert.Contains("Layar rapat.jpg", h.Text());

        await h.W.Import([h.Put("Catatan.png", folder: source)]);
        Assert.Contains("Screenshot diimpor ke folder bulan.", h.Text());
        await Until(() => !h.S.PeriodRecords.Any(h.S.NeedsOcr));
        import = h.W.Import([Path.Combine(source, "hilang.png")]);
        await h.Answer("Impor gagal", "OK");
        await import;
        Assert.DoesNotContain("Mengimpor", h.Text());
    }

    [AvaloniaFact]
    public async Task Import_without_a_master_folder_opens_the_onboarding_and_copies_nothing()
    {
        // setUp: false starts without a master folder.
        using var h = new Harness(setUp: false).Start();
        h.Click("Lanjutkan");
        h.Find<OnboardingView>().Single().IsVisible = false;
        await h.W.Import([h.Put("Layar.png", folder: Path.Combine(h.Root, "Unduhan"))]);
        Assert.True(h.Find<OnboardingView>().Single().IsVisible);
        Assert.False(Directory.Exists(h.Master));
    }

    [AvaloniaFact]
    public async Task Delete_moves_the_screenshot_to_the_trash_and_reports_a_missing_file()
    {
        using var h = new Harness();
        string kept = h.Put($"{Day(2)}_Rapat.png"), gone = h.Put($"{Day(3)}_Hilang.png");
        h.Start();
        h.Click("Hapus", h.Card(kept));
        await h.Answer("Pindahkan screenshot ke Recycle Bin?", "Pindahkan");
        string trash = Path.Combine(h.Root, "share", "Trash");
        Assert.True(File.Exists(Path.Combine(trash, "files", Path.GetFileName(kept))));
        // The trashinfo Path keeps slashes and escapes spaces as %20.
        Assert.Contains("Path=" + kept.Replace(" ", "%20"), File.ReadAllText(Path.Combine(trash, "info", Path.GetFileName(kept) + ".trashinfo")));
        Assert.False(File.Exists(kept));
        Assert.DoesNotContain(Path.GetFileName(kept), h.Text());

        // The file is deleted outside the app, so the move must report "tidak ditemukan".
        File.Delete(gone);
        h.Click("Hapus", h.Card(gone));
        await h.Answer("Pindahkan screenshot ke Recycle Bin?", "Pindahkan");
        Assert.Contains("tidak ditemukan", await h.Answer("Gagal memindahkan ke Recycle Bin", "OK"));
    }

    [AvaloniaFact]
    public async Task Full_image_explorer_and_a_double_click_open_the_file_or_its_folder()
    {
        using var h = new Harness();
        string path = h.Put($"{Day(2)}_Rapat.png");
        h.Start();
        h.Menu("Buka gambar ukuran penuh", h.Card(path));
        await Until(() => h.OpenedTargets.Length == 1);
        h.Menu("Tampilkan di Explorer", h.Card(path));
        await Until(() => h.OpenedTargets.Length == 2);

        var thumb = Find<Border>(h.Card(path)).First(b => ToolTip.GetTip(b) is string tip && tip.StartsWith("Klik dua kali"));
        var point = thumb.TranslatePoint(new Point(20, 20), h.W)!.Value;
        // Two press/release pairs at one point form a double click on the thumbnail. The expected
        // targets are the file, then its folder, then the file again.
        for (int i = 0; i < 2; i++)
        {
            h.W.MouseDown(point, MouseButton.Left);
            h.W.MouseUp(point, MouseButton.Left);
        }
        await Until(() => h.OpenedTargets.Length == 3);
        Assert.Equal([path, h.Folder, path], h.OpenedTargets);
    }

    [Fact]
    public async Task Import_keeps_undecodable_files_whole_and_files_them_by_the_date_in_their_name()
    {
        using var h = new Harness();
        // Clock set to 31 October 2026.
        var s = await MonthRuleTests.Service(h, new DateTime(2026, 10, 31));
        string source = Directory.CreateDirectory(Path.Combine(h.Root, "Unduhan")).FullName;
        string heic = Path.Combine(source, "foto.heic");
        // 700,000 bytes that are not an image: they cannot be decoded, so they must be copied
        // whole even though they exceed MaxBytes.
        File.WriteAllBytes(heic, Enumerable.Range(0, 700_000).Select(i => (byte)(i * 7919 % 251)).ToArray());
        // The name carries no date, so the write time (10 October) files it under 10.Oktober.
        File.SetLastWriteTime(heic, new DateTime(2026, 10, 10));
        string named = h.Put("03-05_Rapat.png", folder: source);

        Assert.Null(await s.ImportAsync([heic, named], null));
        Assert.Equal(File.ReadAllBytes(heic), File.ReadAllBytes(Path.Combine(h.Master, "10.Oktober", "foto.heic")));
        // The "03-05" prefix in the name files it under March.
        Assert.True(File.Exists(Path.Combine(h.Master, "03.Maret", "03-05_Rapat.png")));
    }
}
