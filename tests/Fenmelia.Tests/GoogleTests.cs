using System.Text.RegularExpressions;

namespace Fenmelia.Tests;

public class GoogleTests
{
    /// <summary>
    /// One shared client for the Pick calls, which are all static.
    /// </summary>
    private static readonly HttpClient Http = new();

    private static async Task<StandIn> Google(Harness h, int port = 0, params string[] args)
    {
        var google = await StandIn.Start(Path.Combine(h.Root, "drive"), port, args);
        File.WriteAllText(Path.Combine(h.Data, "google-client.json"), $$"""
            {"installed": {"client_id": "123-abc.apps.googleusercontent.com", "client_secret": "rahasia",
              "auth_uri": "{{google.Url}}/o/oauth2/auth", "token_uri": "{{google.Url}}/token"}, "picker_api_key": "kunci"}
            """);
        return google;
    }

    /// <summary>
    /// Until pumps the dispatcher between checks, so the app's sign-in handlers can run while the
    /// test waits.
    /// </summary>
    private static async Task SignIn(Harness h)
    {
        h.Nav("Pengaturan");
        h.Click("Masuk dengan Google");
        await Until(() => h.S.Google.IsSignedIn);
    }

    /// <summary>Does the Picker page's part: sends the picked ids to the app's loopback address.</summary>
    private static async Task Pick(Harness h, string query)
    {
        await Until(() => h.OpenedTargets.Any(t => Regex.IsMatch(t, @"^http://127\.0\.0\.1:\d+/$")));
        (await Http.GetAsync(h.OpenedTargets.Last() + "picked?" + query)).EnsureSuccessStatusCode();
        // Deleting the log empties OpenedTargets, so a later Pick in the same test waits for a
        // fresh loopback address instead of reusing this one.
        File.Delete(h.Opened);
    }

    /// <summary>
    /// The client config alone, without signing in, is enough to show the account section in
    /// settings and the Google steps in the onboarding wizard.
    /// </summary>
    [AvaloniaFact]
    public async Task A_client_config_brings_the_Google_account_to_settings_and_onboarding()
    {
        using var h = new Harness();
        await using var google = await Google(h);
        h.Start();
        h.Nav("Pengaturan");
        Assert.Contains("Akun Google (tanpa Google Drive for desktop)", h.Text());
        h.Click("Jalankan Wizard Awal Lagi");
        Assert.Contains("Akun Google\nLaporan Google\nSelesai", h.Text());
    }

    [AvaloniaFact]
    public async Task Sign_in_waits_for_the_browser_survives_a_restart_and_signs_out()
    {
        using var h = new Harness();
        await using var google = await Google(h);
        h.Start();
        h.Nav("Pengaturan");
        // The click event is raised directly instead of through Click, whose four Pump rounds
        // would run queued work. Only rendering happens here, so the waiting text can be checked
        // before it is replaced.
        h.Button("Masuk dengan Google").RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        h.W.RenderAll();
        Assert.Contains("Menunggu login di browser…", h.Text());
        await Until(() => h.Text().Contains("✔  tenaga.ahli@example.id"));
        // A second Start builds a new service and window over the same data folder, so the account
        // shown afterwards must come from stored state.
        h.Start();
        h.Nav("Pengaturan");
        Assert.Contains("✔  tenaga.ahli@example.id", h.Text());
        h.Click("Keluar");
        Assert.Contains("Masuk dengan Google", h.Text());
        // A fresh AppService over the same data folder confirms that sign-out was persisted, not
        // just shown.
        Assert.False(new AppService(new DataStore(h.Data), new Reads(_ => null)).Google.IsSignedIn);
    }

    [AvaloniaFact]
    public async Task The_picked_folder_and_Sheet_receive_each_log_and_a_missed_sync_is_sent_later()
    {
        using var h = new Harness();
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var google = await Google(h, port);
        string file = h.Put($"{Day(2)}_Rapat.png");
        h.Start();
        await SignIn(h);
        h.Click($"Pilih folder & Google Sheet {h.S.Period.Title}");
        await Pick(h, "folderId=F1&folderName=Ayu%20Lestari&sheetId=S1&sheetName=Log%20Ayu");
        await Until(() => h.Text().Contains("📁  Folder: Ayu Lestari"));
        Assert.Contains("▦  Google Sheet: Log Ayu", h.Text());

        h.Nav("Dashboard");
        Assert.DoesNotContain("Kirim laporan langsung", h.Text());
        h.S.SelectTask(h.S.PeriodRecords[0], h.S.Catalog.Tasks[0]);
        Pump();
        h.Click("Catat ke Log");
        await Until(() => h.Text().Contains("Tersinkron"));
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(h.Root, "drive", "F1", $"{Day(2)} {Day(2)}_Rapat")));
        Assert.Equal(h.S.SheetRows(h.S.Period), await google.Rows("S1", "A1"));
        Assert.Contains("HYPERLINK(\"https://drive.google.com/file/d/", h.S.SheetRows(h.S.Period)[1][7]);
        h.Click("Sinkronkan ke Google Sheet");
        // After the manual sync, a second text block starting with "Tersinkron" must appear.
        await Until(() => h.Find<TextBlock>().Count(t => t.Text!.StartsWith("Tersinkron")) == 2);

        await google.DisposeAsync();
        h.Put($"{Day(3)}_Laporan.png");
        h.Click("Pindai Ulang");
        h.S.SelectTask(h.S.PeriodRecords[1], h.S.Catalog.Tasks[0]);
        h.S.LogChosenTask(h.S.PeriodRecords[1].Id);
        await Until(() => h.S.GoogleStatus[h.S.Period.Key].StartsWith("Gagal sinkron"));
        google = await Google(h, port);
        h.S.SyncPendingGoogle();
        await Until(() => h.S.GoogleStatus[h.S.Period.Key].StartsWith("Tersinkron"));
        Assert.Equal(3, (await google.Rows("S1", "A1")).Count);
        await google.DisposeAsync();
    }

    /// <summary>
    /// The seeded Sheet has a header, an active row and a draft row. The connected status counts 1
    /// task, and the manual refresh brings in 2 tasks, which a fresh AppService also reads from
    /// disk. Calling RefreshMasterTasksAsync with both flags false returns null and leaves one task
    /// again.
    /// </summary>
    [AvaloniaFact]
    public async Task The_master_Sheet_is_connected_through_the_Picker_and_drafts_come_only_when_asked()
    {
        using var h = new Harness();
        await using var google = await Google(h);
        await google.Seed("M1", "Plan_LPPDI_BMC", ["Task", "Inititative Names", "Epic", "Status"], ["Menyusun kurikulum", "Kurikulum", "Desain", "Aktif"],
            ["Rencana baru", "Kurikulum", "Desain", "Draft"]);
        h.Start();
        await SignIn(h);
        var link = h.Find<TextBox>().Single(t => t.Watermark!.EndsWith("spreadsheets/d/…"));
        // A link without a /d/ segment is refused with a dialog before any Picker step.
        link.Text = "https://docs.google.com/spreadsheets/u/0";
        h.Click("Sambungkan");
        Assert.Contains("Tautan Google Sheet tidak dikenali", await h.Answer("Gagal menyambungkan master task", "OK"));
        h.Find<TextBox>().Single(t => t.Watermark!.EndsWith("spreadsheets/d/…")).Text = "https://docs.google.com/spreadsheets/d/M1/edit";
        h.Click("Sambungkan");
        await Pick(h, "sheetId=M1&sheetName=Master");
        await Until(() => h.Text().Contains("✔  Tersambung · 1 task · Plan_LPPDI_BMC"));
        h.Click("Perbarui sekarang");
        await Until(() => h.S.Catalog.Tasks.Count == 2);
        Assert.Equal("Rencana baru", new AppService(new DataStore(h.Data), new Reads(_ => null)).Catalog.Tasks[1].Task);
        Assert.Null(await h.S.RefreshMasterTasksAsync(false, false));
        Assert.Single(h.S.Catalog.Tasks);
    }

    [AvaloniaFact]
    public async Task A_refused_sign_in_says_so()
    {
        using var h = new Harness();
        await using var google = await Google(h, 0, "--refuse-sign-in", "true");
        h.Start();
        h.Nav("Pengaturan");
        h.Click("Masuk dengan Google");
        Assert.Contains("access_denied", await h.Answer("Gagal masuk ke Google", "OK"));
        Assert.False(h.S.Google.IsSignedIn);
    }

    [Fact]
    public void The_e_mail_comes_from_the_id_tokens_payload()
    {
        // Builds a token by hand: base64url of the JSON (padding stripped, + and / swapped for -
        // and _) placed between a fixed header segment and an empty signature. EmailFrom is
        // therefore tested without any network, and null input gives null.
        string payload = Convert.ToBase64String("{\"email\":\"ayu@belajar.id\",\"sub\":\"1\"}"u8.ToArray()).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.Equal("ayu@belajar.id", GoogleAccount.EmailFrom($"eyJhbGciOiJub25lIn0.{payload}."));
        Assert.Null(GoogleAccount.EmailFrom(null));
    }
}
