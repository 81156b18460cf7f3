namespace Fenmelia.Core;

/// <summary>google.json: each month's Drive folder and Sheet, the e-mail, and the months whose log still has to be sent.</summary>
public sealed class GoogleState
{
    public Dictionary<string, GoogleTarget> Targets { get; set; } = [];
    public HashSet<string> Pending { get; set; } = [];
}

public sealed partial class AppService
{
    private const string DefaultMasterTab = "Plan_LPPDI_BMC";
    private readonly Dictionary<string, DriveLinks> drive;
    private readonly GoogleState google;
    private readonly HashSet<string> syncAgain = [];

    // ── Google Drive for desktop ─────────────────────────────────────

    public static string AppsScript => FenmeliaDrive.AppsScript;

    public DriveLinks DriveLinksFor(ReportPeriod p) => drive.TryGetValue(p.Key, out var links) ? links : new();

    /// <summary>Both the month's Drive folder link and its Sheet link are saved.</summary>
    public bool IsDriveReady(ReportPeriod p) => DriveLinksFor(p) is { FolderLink: not null, SheetLink: not null };

    /// <summary>The local folder Drive for desktop syncs, when chosen and present.</summary>
    public string? FenmeliaFolder(ReportPeriod p) => DriveLinksFor(p).LocalFolder is { } f && System.IO.Directory.Exists(f) ? f : null;

    public string? SetDriveFolderLink(ReportPeriod p, string link)
    {
        if (FenmeliaDrive.FolderIdFrom(link) == null)
            return "Itu bukan link folder Google Drive. Buka folder Anda di drive.google.com lalu salin alamatnya (…/drive/folders/…).";
        SaveDrive(p, l => l.FolderLink = link.Trim());
        return null;
    }

    public string? SetDriveSheetLink(ReportPeriod p, string link)
    {
        if (TaskCatalog.SheetIdFrom(link) == null)
            return "Itu bukan link Google Sheet. Buka Sheet laporan Anda lalu salin alamatnya (…/spreadsheets/d/…).";
        SaveDrive(p, l => l.SheetLink = link.Trim());
        return null;
    }

    public void SetDriveLocalFolder(ReportPeriod p, string folder) => SaveDrive(p, l => l.LocalFolder = folder);

    private void SaveDrive(ReportPeriod p, Action<DriveLinks> change)
    {
        var links = DriveLinksFor(p);
        change(links);
        drive[p.Key] = links;
        Store.Save("drive.json", drive);
        WriteDrive(p);
        Raise();
    }

    /// <summary>Copies the logged screenshots and the log CSV into the month's local Drive folder.</summary>
    private void WriteDrive(ReportPeriod p)
    {
        if (FenmeliaFolder(p) is not { } folder) return;
        try { FenmeliaDrive.Write(folder, TaskCatalog.SheetIdFrom(DriveLinksFor(p).SheetLink ?? ""), LogRecords(p), Settings.SprintStart); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Notice?.Invoke($"Salinan ke folder Google Drive gagal: {e.Message}");
        }
    }

    // ── Google account ───────────────────────────────────────────────

    public GoogleAccount Google { get; }
    /// <summary>The last sync's result per period key.</summary>
    public Dictionary<string, string> GoogleStatus { get; } = [];
    /// <summary>Period keys being synced now.</summary>
    public HashSet<string> GoogleSyncing { get; } = [];

    public GoogleTarget? GoogleTargetFor(ReportPeriod p) => google.Targets.GetValueOrDefault(p.Key);
    public bool IsGoogleReady(ReportPeriod p) => Google.IsSignedIn && GoogleTargetFor(p) != null;

    private void SaveGoogle() => Store.Save("google.json", google);

    public async Task<string?> SignInGoogleAsync()
    {
        if (!Google.IsConfigured) return "google-client.json belum ada di folder data aplikasi.";
        Google.Busy = true;
        Raise();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            await Google.SignInAsync(timeout.Token);
            SyncPendingGoogle();
            return null;
        }
        catch (OperationCanceledException) { return "Login tidak selesai dalam 3 menit. Coba lagi."; }
        catch (Exception e) { return $"Login Google gagal: {e.Message}"; }
        finally
        {
            Google.Busy = false;
            Raise();
        }
    }

    public async Task SignOutGoogleAsync()
    {
        await Google.SignOutAsync();
        Raise();
    }

    /// <summary>The Picker in the browser: the month's folder, then its Sheet. Returns the problem, or null.</summary>
    public async Task<string?> ChooseGoogleTargetAsync(ReportPeriod p)
    {
        if (!Google.IsSignedIn) return "Masuk dengan Google terlebih dahulu.";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            var picked = await Google.PickAsync(OpenUrl, null, timeout.Token);
            if (picked?.GetValueOrDefault("folderId") is not { Length: > 0 } folderId || picked.GetValueOrDefault("sheetId") is not { Length: > 0 } sheetId)
                return "Folder & Google Sheet belum dipilih.";
            google.Targets[p.Key] = new(folderId, picked.GetValueOrDefault("folderName") ?? "", sheetId, picked.GetValueOrDefault("sheetName") ?? "");
            SaveGoogle();
            Raise();
            return null;
        }
        catch (Exception e) { return $"Pemilih Google tidak selesai: {e.Message}"; }
    }

    /// <summary>A log change: the period waits for a sync, which starts now when the period has a target.</summary>
    private void MarkGooglePending(ReportPeriod p)
    {
        google.Pending.Add(p.Key);
        SaveGoogle();
        if (!IsGoogleReady(p)) return;
        if (GoogleSyncing.Contains(p.Key)) syncAgain.Add(p.Key);
        else _ = SyncToGoogleAsync(p, false);
    }

    public void SyncPendingGoogle()
    {
        foreach (string key in google.Pending.ToList())
            if (ReportPeriod.FromKey(key) is { } p && IsGoogleReady(p))
                _ = SyncToGoogleAsync(p, false);
    }

    /// <summary>Uploads the logged screenshots not yet in the target folder, then writes the log table to the Sheet.</summary>
    public async Task SyncToGoogleAsync(ReportPeriod p, bool manual)
    {
        if (GoogleTargetFor(p) is not { } target || !Google.IsSignedIn || !GoogleSyncing.Add(p.Key)) return;
        Raise();
        try
        {
            foreach (var r in LogRecords(p).Where(r => r.GoogleFileId == null || r.GoogleFolderId != target.FolderId))
            {
                r.GoogleFileId = await Google.UploadAsync(r.CurrentFilePath, FenmeliaDrive.BotName(r), target.FolderId);
                r.GoogleFolderId = target.FolderId;
                SaveRecords();
            }
            var rows = SheetRows(p);
            await Google.WriteAsync(target.SheetId, rows);
            if (!syncAgain.Contains(p.Key)) google.Pending.Remove(p.Key);
            GoogleStatus[p.Key] = $"Tersinkron {Clock():HH:mm} · {rows.Count - 1} baris";
        }
        catch (Exception e)
        {
            GoogleStatus[p.Key] = $"Gagal sinkron {Clock():HH:mm}: {e.Message}";
        }
        finally
        {
            GoogleSyncing.Remove(p.Key);
            SaveGoogle();
            Raise();
        }
        if (manual) Notice?.Invoke(GoogleStatus[p.Key]);
        if (syncAgain.Remove(p.Key)) await SyncToGoogleAsync(p, false);
    }

    /// <summary>The log table written to the report Sheet: the header, then a row per logged screenshot.</summary>
    public List<string[]> SheetRows(ReportPeriod p)
    {
        var logged = LogRecords(p);
        var rows = ExcelLog.Rows(logged, Settings.SprintStart);
        for (int i = 0; i < rows.Count; i++)
            rows[i][7] = $"=HYPERLINK(\"https://drive.google.com/file/d/{logged[i].GoogleFileId}/view\",\"{FenmeliaDrive.BotName(logged[i]).Replace("\"", "\"\"")}\")";
        return [ExcelLog.Columns, .. rows];
    }

    // ── Master tasks ─────────────────────────────────────────────────

    /// <summary>The Picker on the master Sheet grants access; then the link is saved and the tasks read.</summary>
    public async Task<string?> ConnectMasterTasksAsync(string? link)
    {
        if (TaskCatalog.SheetIdFrom(link ?? "") is not { } id)
            return "Tautan Google Sheet tidak dikenali. Salin link master task dari browser (…/spreadsheets/d/…).";
        if (!Google.IsSignedIn) return "Masuk dengan Google terlebih dahulu.";
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(5));
            if ((await Google.PickAsync(OpenUrl, id, timeout.Token))?.GetValueOrDefault("sheetId") != id)
                return "Google Sheet master task belum dipilih.";
        }
        catch (Exception e) { return $"Pemilih Google tidak selesai: {e.Message}"; }
        Settings.MasterSheetLink = link!.Trim();
        Settings.MasterSheetGranted = true;
        Store.Save("settings.json", Settings);
        return await RefreshMasterTasksAsync(false, true);
    }

    /// <summary>Reads the master tasks through the Sheets API; nothing unless signed in with a granted master Sheet.</summary>
    public async Task<string?> RefreshMasterTasksAsync(bool includeDraft, bool cache)
    {
        if (!Google.IsSignedIn || !Settings.MasterSheetGranted || TaskCatalog.SheetIdFrom(Settings.MasterSheetLink) is not { } id) return null;
        string tab = Catalog.SheetName ?? DefaultMasterTab;
        try
        {
            var tasks = TaskCatalog.Read(await Google.ReadAsync(id, tab), includeDraft);
            Catalog = new() { Tasks = tasks, SheetId = id, SheetName = tab, Source = "Google Sheet", UpdatedAt = Clock() };
            if (cache) Store.Save("catalog.json", Catalog);
            Raise();
            return null;
        }
        catch (Exception e) { return $"Master task tidak terbaca: {e.Message}"; }
    }

    /// <summary>Reads the master tasks from the Sheet's public CSV export (no sign-in). Throws with the reason.</summary>
    public async Task<int> RefreshCatalogAsync(string sheetId, string sheetName)
    {
        string url = $"{GoogleAccount.Host("https://docs.google.com")}/spreadsheets/d/{sheetId}/gviz/tq?tqx=out:csv&sheet={Uri.EscapeDataString(sheetName)}";
        using var response = await GoogleAccount.Http.GetAsync(url);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Sheet tidak bisa dibuka ({(int)response.StatusCode}); pastikan bisa dibuka lewat tautan.");
        var tasks = TaskCatalog.Read(Csv.Parse(await response.Content.ReadAsStringAsync()), false);
        Catalog = new() { Tasks = tasks, SheetId = sheetId, SheetName = sheetName, Source = "Google Sheet", UpdatedAt = Clock() };
        Store.Save("catalog.json", Catalog);
        Raise();
        return tasks.Count;
    }
}
