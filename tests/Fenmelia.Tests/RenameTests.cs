/*
 * Tests the rename flow, both through the window and directly on AppService. Screenshot text
 * yields suggested titles, and a draft previews its dated file name. Applying asks for
 * confirmation and renames the file on disk. Applied titles come back as suggestions for later
 * screenshots. UI tests build dates from the real current month with Day and Date, while the plain
 * tests reuse MonthRuleTests.Service in October 2026.
 */
using Avalonia.Input;

namespace Fenmelia.Tests;

public class RenameTests
{
    /// <summary>
    /// The first test shows the " - Google Meet" line becoming the meeting suggestion, and the
    /// second line matching a Kamus title.
    /// </summary>
    private const string Meeting = "Rapat Koordinasi GTK - Google Meet\nModul pelatihan guru";

    private static TextBox NameBox(Harness h) => h.Find<TextBox>().First();

    [AvaloniaFact]
    public async Task Screenshot_text_suggests_names_and_the_applied_rename_is_learned()
    {
        using var h = new Harness();
        string raw = h.Put($"Screenshot {DateTime.Now:yyyy-MM}-02 at 10.00.00.png", Meeting);
        h.Start();
        h.Nav("Rename");
        // The text notice shows first and the suggestions arrive later, so the test waits for the
        // ▣ meeting entry.
        Assert.Contains("teks screenshot…", h.Text());
        await Until(() => h.Text().Contains("▣ Rapat Koordinasi GTK"));
        Assert.Contains("✦ Menyusun Modul Pelatihan Guru", h.Text());
        h.Nav("Pengaturan");
        // The 280-wide combo is the name style. Index 1, which the restart test shows is
        // NameStyle.Dictionary, turns the ✦ Kamus title from "Menyusun" into "Penyusunan".
        h.Find<ComboBox>().Single(c => c.Width == 280).SelectedIndex = 1;
        h.Nav("Rename");
        Assert.Contains("✦ Penyusunan Modul Pelatihan Guru", h.Text());

        NameBox(h).Focus();
        // Typed text is previewed as is with the Day(2) prefix. Clicking the "Koordinasi Rapat
        // GTK" suggestion copies that text into the box.
        NameBox(h).Text = "rapat koor";
        Pump();
        Assert.Contains($"Akan menjadi: {Day(2)}_rapat koor.png", h.Text());
        h.Click("Koordinasi Rapat GTK");
        Assert.Equal("Koordinasi Rapat GTK", NameBox(h).Text);
        h.Click("▣ Rapat Koordinasi GTK");
        // A new picker date moves the prefix from Day(2) to Day(3), while the chosen title stays.
        h.Find<CalendarDatePicker>().Single().SelectedDate = Date(3);
        Pump();
        Assert.Contains($"Akan menjadi: {Day(3)}_Rapat Koordinasi GTK.png", h.Text());

        h.Click("Terapkan Rename");
        await h.Answer("Konfirmasi rename satu screenshot?", "Ganti Nama");
        string renamed = Path.Combine(h.Folder, $"{Day(3)}_Rapat Koordinasi GTK.png");
        Assert.True(File.Exists(renamed) && !File.Exists(raw));
        Assert.Contains($"Diganti nama: {Day(3)}_Rapat Koordinasi GTK.png", h.Text());
        Assert.Equal("Rename", Label(h.Find<Button>().First(b => Label(b).Contains("Rename"))).Trim('✎', ' '));
        // With the page's only ToggleSwitch off, the renamed record is listed as "Sesuai format".
        h.Find<ToggleSwitch>().Single().IsChecked = false;
        Pump();
        Assert.Contains("Sesuai format", h.Text());

        // After rescanning, a second screenshot with the same text is offered the applied title
        // with the ↺ mark.
        h.Put($"Screenshot {DateTime.Now:yyyy-MM}-04 at 10.00.00.png", Meeting);
        h.Click("Pindai Ulang");
        await Until(() => h.Text().Contains("↺ Rapat Koordinasi GTK"));
    }

    [AvaloniaFact]
    public void Empty_and_taken_names_cannot_be_applied_and_a_draft_can_be_dropped()
    {
        using var h = new Harness();
        h.Put($"{Day(1)}_Rapat Koordinasi.png");
        h.Put("foto.png");
        h.Start();
        h.Nav("Rename");
        Assert.Contains("Isi nama aktivitas.", h.Text());
        Assert.False(h.Button("Terapkan Rename").IsEnabled);

        // This title differs from the existing file's only in case, yet it is reported as taken in
        // the same month and Apply stays disabled.
        NameBox(h).Text = "rapat koordinasi";
        Pump();
        Assert.Contains($"Nama ini sudah dipakai “{Day(1)}_Rapat Koordinasi.png” di bulan yang sama.", h.Text());
        Assert.False(h.Button("Terapkan Rename").IsEnabled);
        // Pressing Enter while Apply is disabled opens no dialog, so the window owns no windows
        // afterwards.
        NameBox(h).RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Pump();
        Assert.Empty(h.W.OwnedWindows);

        h.Nav("Dashboard");
        h.Nav("Rename");
        // After leaving the page and returning, "Batalkan perubahan" empties the name box.
        h.Click("Batalkan perubahan");
        Assert.Equal("", NameBox(h).Text);
    }

    [AvaloniaFact]
    public async Task A_date_from_the_file_time_is_confirmed_by_the_rename()
    {
        using var h = new Harness();
        // foto.png has no date in its name, so its write time supplies Date(4). The dashboard
        // shows that date in WarningBrush until it is confirmed.
        File.SetLastWriteTime(h.Put("foto.png"), Date(4));
        h.Start();
        Assert.Equal(Ui.WarningBrush.ToString(), h.Find<TextBlock>().First(t => t.Text!.StartsWith(Formats.LongDate(Date(4)))).Foreground!.ToString());
        h.Nav("Rename");
        Assert.Contains("Periksa tanggal, lalu terapkan rename untuk mengonfirmasi.", h.Text());
        NameBox(h).Text = "Menyusun Laporan";
        Pump();
        h.Click("Terapkan Rename");
        await h.Answer("Konfirmasi rename satu screenshot?", "Ganti Nama");
        // Applying the rename clears DateNeedsConfirmation and keeps Day(4) as the prefix.
        Assert.False(h.S.PeriodRecords.Single().DateNeedsConfirmation);
        Assert.True(File.Exists(Path.Combine(h.Folder, $"{Day(4)}_Menyusun Laporan.png")));
    }

    [Fact]
    public async Task Recommendations_put_learned_titles_then_meeting_titles_then_the_Kamus()
    {
        using var h = new Harness();
        // a.png holds a " | Microsoft Teams" line, a " - Zoom" line, a " - catatan" line that
        // yields nothing, and Kamus keywords. c.png has no text and gets no candidates.
        var texts = new Dictionary<string, string?>
        {
            ["a.png"] = "Sinkronisasi Data | Microsoft Teams\nRapat Koordinasi Tim - Zoom\nRapat biasa - catatan\nmodul pelatihan guru laporan",
            ["b.png"] = "Laporan harian",
            ["c.png"] = null,
        };
        foreach (var name in texts.Keys) h.Put(name, folder: MonthRuleTests.October(h));
        var s = await MonthRuleTests.Service(h, new DateTime(2026, 10, 31), name => texts[name]);
        ActivityRecommendation[] Of(string name) => s.Recommendations(s.PeriodRecords.Single(r => r.CurrentFilename == name))!.Candidates.ToArray();

        // Meeting titles come first in the order they appear in the text, then Kamus titles.
        // "Laporan harian" alone matches only the flagged "Menyusun Laporan Bulanan".
        Assert.Equal(
        [
            new("Sinkronisasi Data", RecommendationSource.MeetingTitle),
            new("Rapat Koordinasi Tim", RecommendationSource.MeetingTitle),
            new("Menyusun Modul Pelatihan Guru", RecommendationSource.Dictionary),
            new("Mengikuti Rapat Koordinasi GTK", RecommendationSource.Dictionary),
            new("Menyusun Laporan Bulanan", RecommendationSource.Dictionary, true),
        ], Of("a.png"));
        Assert.Equal([new ActivityRecommendation("Menyusun Laporan Bulanan", RecommendationSource.Dictionary, true)], Of("b.png"));
        Assert.Empty(Of("c.png"));

        s.SetDraft(s.PeriodRecords.Single(r => r.CurrentFilename == "b.png"), "Laporan Harian Tim", new DateTime(2026, 10, 5));
        // A null result means the rename succeeded. The learned title then leads d.png's list as
        // Previous, although d.png's text differs in case.
        Assert.Null(s.ApplyRenameDraft(s.PeriodRecords.Single(r => r.CurrentFilename == "b.png").Id));
        texts["d.png"] = "laporan HARIAN";
        h.Put("d.png", folder: MonthRuleTests.October(h));
        await s.RescanAsync();
        Assert.Equal(new ActivityRecommendation("Laporan Harian Tim", RecommendationSource.Previous), Of("d.png")[0]);
    }

    [Fact]
    public async Task Planned_names_need_a_title_and_a_date_and_a_change_and_never_overwrite_a_file()
    {
        using var h = new Harness();
        h.Put("10-01_Rapat.png", folder: MonthRuleTests.October(h));
        h.Put("10-02_Laporan.png", folder: MonthRuleTests.October(h));
        var s = await MonthRuleTests.Service(h, new DateTime(2026, 10, 31));
        var rapat = s.PeriodRecords[0];

        // No draft, a blank title, and "Rapat" on the record's own date all give null, because
        // each leaves either no title or no change.
        Assert.Null(s.PlannedName(rapat));
        s.SetDraft(rapat, "   ");
        Assert.Null(s.PlannedName(rapat));
        s.SetDraft(rapat, "Rapat");
        Assert.Null(s.PlannedName(rapat));
        s.SetDraft(rapat, "Laporan", new DateTime(2026, 10, 2));
        Assert.Equal("10-02_Laporan.png", s.PlannedName(rapat));
        // The planned name equals the existing "10-02_Laporan.png", so applying returns the error
        // text and the original file stays in place.
        Assert.Equal("File “10-02_Laporan.png” sudah ada di folder ini. Gunakan nama lain.", s.ApplyRenameDraft(rapat.Id));
        Assert.True(File.Exists(Path.Combine(MonthRuleTests.October(h), "10-01_Rapat.png")));
    }
}
