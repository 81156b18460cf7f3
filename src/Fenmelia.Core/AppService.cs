using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Fenmelia.Core;

/// <summary>records.json: every month's records, and the hashes of the files imported so far.</summary>
public sealed class RecordsFile
{
    public List<ActivityRecord> Records { get; set; } = [];
    /// <summary>
    /// Hashes stay here after their record is gone, so a file that was trashed or removed from its
    /// folder is still refused as already imported.
    /// </summary>
    public HashSet<string> Imported { get; set; } = [];
}

/// <summary>
/// The app's state and every job on it: month folders, import, OCR and names, rename, tasks, the log,
/// Drive for desktop and the Google account. Raises <see cref="Changed"/> after every change of state.
/// </summary>
public sealed partial class AppService
{
    private readonly ITextRecognizer recognizer;
    private readonly RecordsFile data;
    private ReportPeriod calendarMonth;
    private bool ocrRunning;

    public AppService(DataStore store, ITextRecognizer recognizer)
    {
        Store = store;
        this.recognizer = recognizer;
        Settings = store.Load<AppSettings>("settings.json");
        data = store.Load<RecordsFile>("records.json");
        var catalog = store.Load<TaskCatalog>("catalog.json");
        // An empty catalog file falls back to the built-in task list.
        Catalog = catalog.Tasks.Count > 0 ? catalog : TaskCatalog.BuiltIn();
        Learned = store.Load<LearnedPatterns>("learned.json");
        drive = store.Load<Dictionary<string, DriveLinks>>("drive.json");
        google = store.Load<GoogleState>("google.json");
        Google = new GoogleAccount(store);
        // Both start at the system month. FollowReportingMonthAsync later moves them by Clock.
        Period = calendarMonth = ReportPeriod.Containing(DateTime.Now);
        LoadError = store.Errors.Count > 0 ? string.Join("\n", store.Errors) : null;
    }

    public event Action? Changed;
    public event Action<string>? Notice;
    /// <summary>
    /// Handlers run synchronously on the caller's thread, before the method that raised returns.
    /// </summary>
    private void Raise() => Changed?.Invoke();

    /// <summary>The clock the month, the targets and the log times follow.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.Now;

    public DataStore Store { get; }
    public AppSettings Settings { get; }
    public TaDirectory Directory { get; } = new();
    public TaskCatalog Catalog { get; private set; }
    public LearnedPatterns Learned { get; }
    public string? LoadError { get; }

    private void SaveRecords() => Store.Save("records.json", data);
    private ActivityRecord? Find(Guid id) => data.Records.FirstOrDefault(r => r.Id == id);

    // ── Settings and months ──────────────────────────────────────────

    /// <summary>Saves the settings; <paramref name="profile"/>: the change is in the report, so every log is written again.</summary>
    public void SaveSettings(bool profile)
    {
        Store.Save("settings.json", Settings);
        // With profile set, the header in every Excel log changes, so each log is rewritten.
        if (profile) ExportLogsForAllPeriods();
        Raise();
    }

    public async Task SetMasterDirectoryAsync(string path)
    {
        Settings.MasterDirectory = path;
        // Saved before the rescan, so the new folder is kept even if the rescan throws.
        Store.Save("settings.json", Settings);
        await RescanAsync();
    }

    public ReportPeriod Period { get; private set; }

    /// <summary>The month folders under the master folder (whose name is the year, else this year), plus <see cref="Period"/>.</summary>
    public List<ReportPeriod> AvailablePeriods
    {
        get
        {
            // Period is always listed, even when no folder exists for it.
            var list = new List<ReportPeriod> { Period };
            if (Settings.MasterDirectory is { } master && System.IO.Directory.Exists(master))
            {
                // The year is the master folder's name when that is 2000–2099, else this year. For
                // example, "D:\Laporan\2025\" trims to "2025", while "D:\Laporan" gives
                // Clock().Year.
                int year = int.TryParse(Path.GetFileName(Path.TrimEndingDirectorySeparator(master)), out int y) && y is >= 2000 and < 2100
                    ? y : Clock().Year;
                list.AddRange(System.IO.Directory.GetDirectories(master)
                    .Select(d => MonthFolders.MonthOf(Path.GetFileName(d))).OfType<int>().Select(m => new ReportPeriod(year, m)));
            }
            return list.Distinct().OrderBy(p => p.Key).ToList();
        }
    }

    public async Task SelectPeriodAsync(ReportPeriod period)
    {
        Period = period;
        await RescanAsync();
    }

    /// <summary>When the calendar month has moved on and the user was on the old one, moves to the new month.</summary>
    public async Task FollowReportingMonthAsync()
    {
        var now = ReportPeriod.Containing(Clock());
        if (now == calendarMonth) return;
        var old = calendarMonth;
        // calendarMonth moves on even when the view stays. A user already on another month is
        // never pulled along, and the notice fires only once.
        calendarMonth = now;
        if (Period != old) return;
        await SelectPeriodAsync(now);
        Notice?.Invoke($"Bulan laporan berganti ke {now.Title}.");
    }

    /// <summary>
    /// Only the month picks the folder name. The year comes from the master folder's own name.
    /// </summary>
    private string? PeriodFolder(ReportPeriod p) =>
        Settings.MasterDirectory is { } m ? Path.Combine(m, MonthFolders.FolderName(p.Month)) : null;

    /// <summary>
    /// The comparison is case-insensitive, so Extensions must hold lowercase extensions with their
    /// dot.
    /// </summary>
    private static bool IsImage(string path) => ActivityRecord.Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    private static string Hash(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>Reads the period's folder into records: a file keeps its record by path, else by content hash.</summary>
    public Task RescanAsync()
    {
        // All the work, hashing every file included, runs synchronously before the completed task
        // is returned.
        string key = Period.Key;
        var old = data.Records.Where(r => r.PeriodKey == key).ToList();
        // The files are sorted so that matching comes out the same on every scan.
        var files = PeriodFolder(Period) is { } folder && System.IO.Directory.Exists(folder)
            ? System.IO.Directory.GetFiles(folder).Where(IsImage).Order().ToList() : [];
        var byPath = files.ToDictionary(f => f, f => old.FirstOrDefault(r => r.CurrentFilePath == f));
        var found = byPath.Values.OfType<ActivityRecord>().ToHashSet();
        foreach (string path in files)
        {
            var info = new FileInfo(path);
            var r = byPath[path];
            string hash = Hash(path);
            if (r == null)
            {
                // A file with no record at its path takes an unclaimed old record with the same
                // content. A file renamed outside the app therefore keeps its task and log state.
                // found stops two identical files from sharing one record, so the second gets a
                // new one.
                r = old.FirstOrDefault(o => !found.Contains(o) && o.ContentHash == hash) ?? new ActivityRecord { PeriodKey = key };
                found.Add(r);
                if (!data.Records.Contains(r)) data.Records.Add(r);
            }
            (r.CurrentFilePath, r.ContentHash) = (path, hash);
            // The date is read again on every scan, against the period's year and the file's write
            // time.
            r.ReadName(Period.Year, info.LastWriteTime);
        }
        // Records whose file vanished are dropped only while the master folder exists. An
        // unreachable or unset master folder loses nothing.
        var gone = old.Where(r => !found.Contains(r) && System.IO.Directory.Exists(Settings.MasterDirectory)).ToList();
        data.Records.RemoveAll(gone.Contains);
        SaveRecords();
        // Removing a logged record changes the Excel log, so the log is rewritten.
        if (gone.Any(r => r.IsLocallyLogged)) LogChanged(Period);
        Raise();
        // Started without waiting, so OCR continues after this returns.
        ReadTexts();
        return Task.CompletedTask;
    }

    // ── Dashboard ────────────────────────────────────────────────────

    public List<ActivityRecord> PeriodRecords => data.Records.Where(r => r.PeriodKey == Period.Key)
        .OrderBy(r => r.ActivityDate ?? DateTime.MaxValue).ThenBy(r => r.CurrentFilename).ToList();

    public int DailyCount(DateTime day) => data.Records.Count(r => r.PeriodKey == Period.Key && r.ActivityDate?.Date == day.Date);

    public static bool IsWeekend(DateTime day) => day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

    private IEnumerable<DateTime> Days => Enumerable.Range(1, DateTime.DaysInMonth(Period.Year, Period.Month))
        .Select(d => new DateTime(Period.Year, Period.Month, d));

    /// <summary>Screenshots collected and logged against daily target × working days; null when the target is 0.</summary>
    public Completion? CompletionProgress()
    {
        if (Settings.DailyTarget <= 0) return null;
        var recs = PeriodRecords;
        // For example, a target of 3 in a month of 22 weekdays gives 66. Only Saturdays and
        // Sundays are left out.
        return new(recs.Count, recs.Count(r => r.IsLocallyLogged), Settings.DailyTarget * Days.Count(d => !IsWeekend(d)));
    }

    /// <summary>Days up to today (the whole month once it is past) that met the daily target; null when the target is 0.</summary>
    public DayTargets? TargetProgress(bool workingDaysOnly)
    {
        if (Settings.DailyTarget <= 0) return null;
        var today = Clock().Date;
        // A future month gives no days, and a past month counts all of them.
        var days = Days.Where(d => d <= today && !(workingDaysOnly && IsWeekend(d))).ToList();
        return new(days.Count(d => DailyCount(d) >= Settings.DailyTarget), days.Count, Settings.DailyTarget);
    }

    // ── Import and files ─────────────────────────────────────────────

    /// <summary>
    /// Copies screenshots into the month folder of their date (originals untouched), a copy over 600 KB as a JPEG
    /// at or under it; skips other files and files already imported. Null when every file went in.
    /// </summary>
    public async Task<ImportResult?> ImportAsync(IReadOnlyList<string> paths, IProgress<(int Done, int Total)>? progress)
    {
        string master = Settings.MasterDirectory ?? throw new InvalidOperationException("Pilih Folder Induk terlebih dahulu.");
        // Add also refuses a second copy of the same file within this batch.
        var known = data.Records.Select(r => r.ContentHash).Concat(data.Imported).ToHashSet();
        var skipped = new List<string>();
        for (int i = 0; i < paths.Count; i++)
        {
            // Reported before the file is handled, so (1, N) means the first file is underway.
            progress?.Report((i + 1, paths.Count));
            string path = paths[i];
            if (!IsImage(path)) { skipped.Add($"{Path.GetFileName(path)}: bukan PNG, JPG, atau HEIC"); continue; }
            string hash = await Task.Run(() => Hash(path));
            if (!known.Add(hash)) { skipped.Add($"{Path.GetFileName(path)}: sudah pernah diimpor"); continue; }
            await Task.Run(() => CopyInto(master, path));
            // The hash is recorded only after its copy succeeded.
            data.Imported.Add(hash);
        }
        await RescanAsync();
        return skipped.Count == 0 ? null : new ImportResult(
            $"{paths.Count - skipped.Count} screenshot diimpor, {skipped.Count} dilewati:\n" + string.Join("\n", skipped.Select(s => "• " + s)));
    }

    private void CopyInto(string master, string source)
    {
        var info = new FileInfo(source);
        var probe = new ActivityRecord { CurrentFilePath = source };
        probe.ReadName(Period.Year, info.LastWriteTime);
        // The folder follows the screenshot's own date, not the selected period. The ! relies on
        // ReadName setting a date when a write time is passed.
        string folder = Path.Combine(master, MonthFolders.FolderName(probe.ActivityDate!.Value.Month));
        System.IO.Directory.CreateDirectory(folder);
        byte[]? jpeg = info.Length > Imaging.MaxBytes ? Imaging.CompressToJpeg(source) : null;
        string target = Path.Combine(folder, jpeg == null ? info.Name : Path.ChangeExtension(info.Name, ".jpg"));
        // When a name clashes, "a.png" becomes "a (2).png", then "a (3).png", keeping the target's
        // extension.
        for (int n = 2; File.Exists(target); n++)
            target = Path.Combine(folder, $"{Path.GetFileNameWithoutExtension(info.Name)} ({n}){Path.GetExtension(target)}");
        if (jpeg != null) File.WriteAllBytes(target, jpeg);
        else File.Copy(source, target);
        // The copy keeps the source's write time, so a date read from it matches the original.
        File.SetLastWriteTime(target, info.LastWriteTime);
    }

    /// <summary>Moves the screenshot to the Recycle Bin; the record goes. Returns the problem, or null.</summary>
    public string? MoveToTrash(Guid id)
    {
        if (Find(id) is not { } r) return "Screenshot tidak ditemukan.";
        try { Shell.MoveToTrash(r.CurrentFilePath); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return e.Message; }
        // The record goes only after the file reached the Recycle Bin. Other exception types
        // propagate.
        data.Records.Remove(r);
        Drafts.Remove(id);
        SaveRecords();
        if (r.IsLocallyLogged && ReportPeriod.FromKey(r.PeriodKey) is { } p) LogChanged(p);
        Raise();
        return null;
    }

    public void OpenUrl(string url)
    {
        try { Shell.Open(url); }
        catch (Exception e) { Notice?.Invoke($"Tidak bisa membuka {url}: {e.Message}"); }
    }

    // ── OCR and names ────────────────────────────────────────────────

    public HashSet<Guid> OcrInProgress { get; } = [];

    /// <summary>A screenshot still to be renamed whose text was never read.</summary>
    public bool NeedsOcr(ActivityRecord r) => r.RenameStatus == RenameStatus.NeedsRename && r.OcrText == null;

    /// <summary>Reads the text of the period's screenshots, one at a time, in the background.</summary>
    private async void ReadTexts()
    {
        // Only one loop runs at a time. A call made while it runs returns at once, and the running
        // loop picks up new records.
        if (ocrRunning) return;
        ocrRunning = true;
        // Re-queried on each pass, so after a period switch the loop moves on to the new period's
        // records.
        while (PeriodRecords.FirstOrDefault(NeedsOcr) is { } r)
        {
            OcrInProgress.Add(r.Id);
            Raise();
            // A null result is stored as "", which NeedsOcr treats as read. Each record is tried
            // once and the loop always advances.
            r.OcrText = await recognizer.RecognizeAsync(r.CurrentFilePath) ?? "";
            OcrInProgress.Remove(r.Id);
            SaveRecords();
            Raise();
        }
        ocrRunning = false;
    }

    /// <summary>Names from the screenshot's text: learned titles, meeting titles, Kamus entries. Null until the text is read.</summary>
    public RecommendationSet? Recommendations(ActivityRecord r)
    {
        if (r.OcrText == null) return null;
        // On duplicate titles the order decides which is kept: learned titles (at most 2), then
        // meeting titles, then Kamus (at most 4). DistinctBy keeps the first of each folded title.
        var all = Recommender.FromLearned(r.OcrText, Learned).Take(2)
            .Concat(Recommender.MeetingTitles(r.OcrText).Select(t => new ActivityRecommendation(t, RecommendationSource.MeetingTitle)))
            .Concat(Recommender.FromKamus(r.OcrText, Settings.ProfileTribes, Settings.NameStyle).Take(4));
        return new(all.DistinctBy(c => TextNormalizer.Fold(c.Title)).ToList());
    }

    /// <summary>Kamus titles and earlier titles whose words start with every typed word.</summary>
    public IEnumerable<ActivityRecommendation> NameSuggestions(ActivityRecord r, string typed, int max)
    {
        string folded = TextNormalizer.Fold(typed);
        var words = folded.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return [];
        // Kamus entries come first, so they win over an equal earlier title.
        var kamus = Recommender.Kamus.Where(e => Settings.ProfileTribes.Contains(e.Tribe))
            .Select(e => new ActivityRecommendation(e.Title(Settings.NameStyle), RecommendationSource.Dictionary));
        var earlier = Learned.Patterns.Select(p => p.Title)
            .Concat(data.Records.Where(x => x.RenameStatus == RenameStatus.Renamed && x != r).Select(x => x.DisplayTitle))
            .Select(t => new ActivityRecommendation(t, RecommendationSource.Previous));
        return kamus.Concat(earlier).Where(c =>
        {
            string title = TextNormalizer.Fold(c.Title);
            // Every typed word must start some word of the title, so "rap sp" finds "Rapat
            // Sprint". A title equal to the typed text is left out.
            return title != folded && words.All(w => title.Split(' ').Any(t => t.StartsWith(w)));
        }).DistinctBy(c => TextNormalizer.Fold(c.Title)).Take(max);
    }

    // ── Rename ───────────────────────────────────────────────────────

    /// <summary>Drafts of the records the user touched.</summary>
    public Dictionary<Guid, RenameDraft> Drafts { get; } = [];

    /// <summary>
    /// Drafts live only in memory. A record never renamed starts with an empty title, and the draft
    /// returned here is not stored until SetDraft.
    /// </summary>
    public RenameDraft Draft(ActivityRecord r) => Drafts.TryGetValue(r.Id, out var d) ? d
        : new(r.RenameStatus == RenameStatus.Renamed ? r.DisplayTitle : "", r.ActivityDate, null);

    /// <summary>Changes the draft; each null leaves that part as it is, a chosen recommendation also sets the title.</summary>
    public void SetDraft(ActivityRecord r, string? title = null, DateTime? date = null, ActivityRecommendation? chosen = null)
    {
        var d = Draft(r);
        // A chosen recommendation outranks a typed title. Once set, Chosen cannot be cleared here,
        // since null keeps it.
        Drafts[r.Id] = new(chosen?.Title ?? title ?? d.Title, date ?? d.Date, chosen ?? d.Chosen);
    }

    /// <summary>"MM-DD_Title.ext"; null without a title or a date, or when nothing would change.</summary>
    public string? PlannedName(ActivityRecord r)
    {
        var d = Draft(r);
        // Characters Windows forbids in file names become "-". For example, 3 March, "Rapat:
        // Q1/Q2" and "x.png" give "03-03_Rapat- Q1-Q2.png".
        string title = Regex.Replace(d.Title.Trim(), @"[\\/:*?""<>|]", "-");
        if (title.Length == 0 || d.Date is not { } date) return null;
        string name = $"{date:MM-dd}_{title}{Path.GetExtension(r.CurrentFilename)}";
        // An unchanged name is still returned while the date needs confirmation, so applying it
        // confirms the date.
        return name == r.CurrentFilename && !r.DateNeedsConfirmation ? null : name;
    }

    /// <summary>Another screenshot of the same month that already has this title.</summary>
    public ActivityRecord? RecordUsingTitle(string title, ActivityRecord r)
    {
        string folded = TextNormalizer.Fold(title);
        return folded.Length == 0 ? null : data.Records.FirstOrDefault(x => x != r && x.PeriodKey == r.PeriodKey &&
            x.RenameStatus == RenameStatus.Renamed && TextNormalizer.Fold(x.DisplayTitle) == folded);
    }

    /// <summary>Renames the file to its planned name and learns the pattern. Returns the problem, or null.</summary>
    public string? ApplyRenameDraft(Guid id)
    {
        if (Find(id) is not { } r || PlannedName(r) is not { } planned) return "Tidak ada perubahan untuk diterapkan.";
        string target = Path.Combine(Path.GetDirectoryName(r.CurrentFilePath)!, planned);
        // Case-insensitive, so a rename that only changes letter case is not blocked by the file
        // itself.
        if (!string.Equals(target, r.CurrentFilePath, StringComparison.OrdinalIgnoreCase) && File.Exists(target))
            return $"File “{planned}” sudah ada di folder ini. Gunakan nama lain.";
        try { File.Move(r.CurrentFilePath, target); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return $"Gagal mengganti nama: {e.Message}"; }
        if (!string.IsNullOrWhiteSpace(r.OcrText))
        {
            // Draft(r) must be read before the draft is removed below.
            Learned.Patterns.Add(new(TextNormalizer.Words(r.OcrText).Distinct().ToList(), Draft(r).Title.Trim()));
            Store.Save("learned.json", Learned);
        }
        Drafts.Remove(id);
        // Set before the rescan so the record is matched by its new path and keeps its state.
        r.CurrentFilePath = target;
        // Not awaited, because RescanAsync finishes its work before returning.
        RescanAsync();
        if (r.IsLocallyLogged) LogChanged(Period);
        return null;
    }

    // ── Tasks ────────────────────────────────────────────────────────

    /// <summary>Every task, scored by the words it shares with the record's title, best first.</summary>
    public List<RankedTask> RankedTasks(ActivityRecord r)
    {
        var words = TextNormalizer.Words(r.DisplayTitle).ToHashSet();
        // OrderByDescending is stable, so ties keep catalog order.
        return Catalog.Tasks
            .Select(t => new RankedTask(t, TextNormalizer.Words($"{t.Task} {t.Epic} {t.Initiative}").Distinct().Count(words.Contains)))
            .OrderByDescending(x => x.Starred).ToList();
    }

    /// <summary>Tasks grouped by initiative, in first-seen order.</summary>
    public List<(string Initiative, List<PlanTask> Tasks)> TaskGroups(IEnumerable<PlanTask> tasks) =>
        tasks.GroupBy(t => t.Initiative).Select(g => (g.Key, g.ToList())).ToList();

    public void SelectTask(ActivityRecord r, PlanTask task)
    {
        r.Task = task;
        SaveRecords();
        if (r.IsLocallyLogged && ReportPeriod.FromKey(r.PeriodKey) is { } p) LogChanged(p);
        Raise();
    }

    public PlanTask? ChosenTask(ActivityRecord r) => r.Task;

    // ── Log ──────────────────────────────────────────────────────────

    /// <summary>Why the record cannot be logged yet, else null. A missing task is the caller's check.</summary>
    public string? LogBlocker(ActivityRecord r)
    {
        // Checks run in this order, so the message names only the first problem.
        if (r.RenameStatus == RenameStatus.NeedsRename) return "Nama file belum sesuai format MM-DD_Nama Aktivitas. Rename dulu.";
        if (RecordUsingTitle(r.DisplayTitle, r) is { } other)
            return $"Nama aktivitas sama dengan “{other.CurrentFilename}”. Ganti salah satu nama agar bisa dicatat.";
        if (r.ActivityDate == null || r.DateNeedsConfirmation) return "Tanggal belum dikonfirmasi. Periksa tanggal di halaman Rename.";
        return null;
    }

    public List<ActivityRecord> BatchLoggable(IEnumerable<ActivityRecord> recs) =>
        recs.Where(r => !r.IsLocallyLogged && LogBlocker(r) == null && r.Task != null).ToList();

    /// <summary>
    /// Together with BatchLoggable, this splits the unlogged, unblocked records by whether a task
    /// is chosen.
    /// </summary>
    public List<ActivityRecord> MissingTaskChoice(IEnumerable<ActivityRecord> recs) =>
        recs.Where(r => !r.IsLocallyLogged && LogBlocker(r) == null && r.Task == null).ToList();

    /// <summary>Logs the record with its chosen task. Returns the problem, or null.</summary>
    public string? LogChosenTask(Guid id)
    {
        if (Find(id) is not { } r) return "Screenshot tidak ditemukan.";
        if (LogBlocker(r) is { } blocker) return blocker;
        if (r.Task == null) return "Pilih task di dropdown terlebih dahulu.";
        // The log time is saved before the Excel write. A failed write leaves the record logged
        // and returns the error.
        r.LoggedAt = Clock();
        SaveRecords();
        // The ! assumes every stored PeriodKey parses.
        return LogChanged(ReportPeriod.FromKey(r.PeriodKey)!);
    }

    /// <summary>Logs every ready record of the ids at once: (how many, the file's problem or null).</summary>
    public (int Count, string? Error) LogAll(IEnumerable<Guid> ids)
    {
        var ready = BatchLoggable(ids.Select(Find).OfType<ActivityRecord>());
        // All records share one save, and each period is exported once.
        foreach (var r in ready) r.LoggedAt = Clock();
        SaveRecords();
        string? error = null;
        foreach (string key in ready.Select(r => r.PeriodKey).Distinct())
            error = LogChanged(ReportPeriod.FromKey(key)!) ?? error;
        return (ready.Count, error);
    }

    public void RemoveFromLog(Guid id)
    {
        if (Find(id) is not { } r) return;
        r.LoggedAt = null;
        SaveRecords();
        LogChanged(ReportPeriod.FromKey(r.PeriodKey)!);
    }

    public List<ActivityRecord> LogRecords(ReportPeriod p) => data.Records.Where(r => r.PeriodKey == p.Key && r.IsLocallyLogged)
        .OrderBy(r => r.ActivityDate).ThenBy(r => r.LoggedAt).ToList();

    /// <summary>Writes the period's Excel log (null path: the default file in the month folder): (path, error).</summary>
    public (string? Path, string? Error) ExportLog(ReportPeriod p, string? path)
    {
        if (path == null && PeriodFolder(p) is { } folder)
            path = Path.Combine(folder, $"Log Aktivitas Harian {Settings.ProfileName} {p.Title}.xlsx");
        if (path == null) return (null, "Pilih Folder Induk di Pengaturan terlebih dahulu.");
        try
        {
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            ExcelLog.Write(path, Settings, p, LogRecords(p), EvidenceLink);
            return (path, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return (null, $"File log gagal disimpan: {e.Message} Tutup file itu bila sedang dibuka di Excel, lalu coba lagi. Catatan tetap tersimpan di aplikasi.");
        }
    }

    private string EvidenceLink(ActivityRecord r) => Settings.EvidenceLinkMode == EvidenceLinkMode.GoogleDrive
        ? "https://drive.google.com/drive/search?q=" + Uri.EscapeDataString(FenmeliaDrive.BotName(r))
        : new Uri(r.CurrentFilePath).AbsoluteUri;

    public void ExportLogsForAllPeriods()
    {
        // Each failing period sends its own Notice.
        foreach (string key in data.Records.Where(r => r.IsLocallyLogged).Select(r => r.PeriodKey).Distinct().ToList())
            if (ExportLog(ReportPeriod.FromKey(key)!, null).Error is { } error)
                Notice?.Invoke(error);
    }

    /// <summary>After a change of a period's log: the Excel file, the Drive for desktop copies, the Google sync.</summary>
    private string? LogChanged(ReportPeriod p)
    {
        // An Excel failure does not stop the Drive copies or the Google mark. Only the Excel error
        // is returned.
        var (_, error) = ExportLog(p, null);
        WriteDrive(p);
        MarkGooglePending(p);
        Raise();
        return error;
    }
}
