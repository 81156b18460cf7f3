/*
 * Checks the month rules of AppService without a window: how file names become records with a
 * rename status, a day and a confirmation flag, how sprints are labelled, how day targets are
 * counted and which periods are offered. Service wires an AppService to the harness data, a fixed
 * clock and a Reads recognizer, then selects a 2026 period, so PeriodRecords is filled before any
 * assertion runs.
 */
namespace Fenmelia.Tests;

/// <summary>Reads each screenshot's text through a function instead of tesseract.</summary>
public sealed class Reads(Func<string, string?> text) : ITextRecognizer
{
    /// <summary>
    /// Only the file name reaches the function, so tests key their texts by bare names such as
    /// "a.png".
    /// </summary>
    public Task<string?> RecognizeAsync(string imagePath) => Task.FromResult(text(Path.GetFileName(imagePath)));
}

public class MonthRuleTests
{
    /// <summary>
    /// Clock returns the same instant on every call, which pins every date rule in these tests.
    /// </summary>
    public static async Task<AppService> Service(Harness h, DateTime now, Func<string, string?>? text = null, int month = 10)
    {
        var s = new AppService(new DataStore(h.Data), new Reads(text ?? (_ => null))) { Clock = () => now };
        await s.SelectPeriodAsync(new ReportPeriod(2026, month));
        return s;
    }

    public static string October(Harness h) => Path.Combine(h.Master, "10.Oktober");

    [Fact]
    public async Task File_names_give_the_status_the_date_and_whether_it_needs_confirming()
    {
        using var h = new Harness();
        string dir = October(h);
        // All six files share the write time 6 October. The "10-01_" prefix gives Renamed, day 01
        // and the title after the underscore. The three screenshot and camera patterns give their
        // embedded day but stay NeedsRename. "13-45_" is no valid date, so, like "foto.png", it
        // falls back to the file time, day 06, and needs confirming.
        foreach (var name in new[] { "10-01_Rapat Koordinasi.png", "Screenshot 2026-10-02 at 10.32.11.png", "Screenshot_20261003-103211.png",
                     "IMG_20261004_101010.jpg", "13-45_Bukan tanggal.png", "foto.png" })
            File.SetLastWriteTime(h.Put(name, folder: dir), new DateTime(2026, 10, 6, 9, 0, 0));
        // The text file is absent from the expected rows, so it yields no record.
        File.WriteAllText(Path.Combine(dir, "catatan.txt"), "bukan gambar");

        var s = await Service(h, new DateTime(2026, 10, 31));
        Assert.Equal(
        [
            "10-01_Rapat Koordinasi.png Renamed 01 False Rapat Koordinasi",
            "Screenshot 2026-10-02 at 10.32.11.png NeedsRename 02 False Screenshot 2026-10-02 at 10.32.11",
            "Screenshot_20261003-103211.png NeedsRename 03 False Screenshot_20261003-103211",
            "IMG_20261004_101010.jpg NeedsRename 04 False IMG_20261004_101010",
            "13-45_Bukan tanggal.png NeedsRename 06 True 13-45_Bukan tanggal",
            "foto.png NeedsRename 06 True foto",
        ], s.PeriodRecords.Select(r => $"{r.CurrentFilename} {r.RenameStatus} {r.ActivityDate:dd} {r.DateNeedsConfirmation} {r.DisplayTitle}"));
    }

    [Fact]
    public void Sprints_count_half_months_from_the_sprint_start_across_month_and_year_ends()
    {
        var start = new ReportPeriod(2026, 9);
        // Months split after the 15th, so 1 October is Sprint 3. 31 December closes the fourth
        // month as Sprint 8, and 1 January 2027 carries on as Sprint 9.
        Assert.Equal("Sprint 1", LogSprint.Label(new DateTime(2026, 9, 15), start));
        Assert.Equal("Sprint 2", LogSprint.Label(new DateTime(2026, 9, 16), start));
        Assert.Equal("Sprint 3", LogSprint.Label(new DateTime(2026, 10, 1), start));
        Assert.Equal("Sprint 8", LogSprint.Label(new DateTime(2026, 12, 31), start));
        Assert.Equal("Sprint 9", LogSprint.Label(new DateTime(2027, 1, 1), start));
    }

    [Fact]
    public async Task Targets_count_working_days_up_to_today_or_the_whole_past_month()
    {
        using var h = new Harness();
        h.Put("10-01_Rapat.png", folder: October(h));
        h.Put("10-02_Laporan.png", folder: October(h));
        h.Put("10-03_Sabtu.png", folder: October(h));

        // The files fall on Thursday 1, Friday 2 and Saturday 3 October 2026. The middle number
        // counts days up to and including the clock day, only weekdays when the flag is true.
        // Sunday 4 October gives 2, or 4 with every day counted. After the month it is all 22
        // October weekdays, and before the month it is 0. The first number drops the Saturday file
        // when the flag is true.
        Assert.Equal(new DayTargets(1, 1, 1), (await Service(h, new DateTime(2026, 10, 1, 8, 0, 0))).TargetProgress(true));
        var sunday = await Service(h, new DateTime(2026, 10, 4));
        Assert.Equal(new DayTargets(2, 2, 1), sunday.TargetProgress(true));
        Assert.Equal(new DayTargets(3, 4, 1), sunday.TargetProgress(false));
        Assert.Equal(new DayTargets(2, 22, 1), (await Service(h, new DateTime(2026, 11, 1))).TargetProgress(true));
        Assert.Equal(new DayTargets(0, 0, 1), (await Service(h, new DateTime(2026, 9, 30))).TargetProgress(true));
        Assert.Equal(new Completion(3, 0, 22), sunday.CompletionProgress());

        // A daily target of 0 turns both progress values into null.
        sunday.Settings.DailyTarget = 0;
        Assert.Null(sunday.CompletionProgress());
        Assert.Null(sunday.TargetProgress(true));
    }

    [Fact]
    public async Task Available_months_are_the_month_folders_of_the_master_year_plus_the_current_month()
    {
        using var h = new Harness();
        string master = Path.Combine(h.Root, "2025");
        // "Arsip" and "13.Salah" are not listed, and the year is read from the "2025" folder.
        // 2026-10 is the selected period, which is listed although the clock is in December.
        foreach (var folder in new[] { "09.September", "10.Oktober", "Arsip", "13.Salah" })
            Directory.CreateDirectory(Path.Combine(master, folder));
        h.Put("10-01_Rapat.png", folder: Path.Combine(master, "10.Oktober"));
        var s = await Service(h, new DateTime(2026, 12, 10));
        await s.SetMasterDirectoryAsync(master);
        Assert.Equal(["2025-09", "2025-10", "2026-10"], s.AvailablePeriods.Select(p => p.Key));
        s.SelectTask(s.PeriodRecords[0], s.Catalog.Tasks[0]);

        // After the move, months are read as 2026, and the task chosen before the move is still on
        // the record after rescanning.
        Directory.Move(master, Path.Combine(h.Root, "Compliance"));
        await s.RescanAsync();
        await s.SetMasterDirectoryAsync(Path.Combine(h.Root, "Compliance"));
        Assert.Equal(["2026-09", "2026-10"], s.AvailablePeriods.Select(p => p.Key));
        Assert.NotNull(s.PeriodRecords.Single().Task);
    }
}
