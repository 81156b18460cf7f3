/*
 * Covers the first run and the main pages through the window: onboarding from an empty setup to
 * the dashboard, month choice and day filtering over month folders, and settings kept across a
 * restart. Harness(setUp: false) opens on onboarding. A second Start reopens over the same saved
 * data, which is how persistence is checked.
 */
using Avalonia.LogicalTree;

namespace Fenmelia.Tests;

public class StartTests
{
    [AvaloniaFact]
    public async Task Onboarding_picks_the_person_tribe_and_folder_then_greets_them()
    {
        using var h = new Harness(setUp: false).Start();
        // Joining the labels makes the order of the nav buttons part of the assertion.
        Assert.Contains("▦ Dashboard|✎ Rename|⚙ Pengaturan", string.Join("|", h.Find<Button>().Select(Label)));
        Assert.Contains("Selamat datang di\nFenmelia Report Assistant.", h.Text());
        h.Click("Lanjutkan");
        // Continue stays disabled until a person is picked, and then again until a tribe is
        // ticked.
        Assert.False(h.Button("Lanjutkan").IsEnabled);

        h.Find<AutoCompleteBox>().Single().Text = "ayu les";
        Pump();
        h.Find<AutoCompleteBox>().Single().SelectedItem = "Ayu Lestari";
        Pump();
        // Selecting a suggested person fills in the role, level and squad line.
        Assert.Contains("✓  Communications · Senior · Squad Guru", h.Text());
        Assert.False(h.Button("Lanjutkan").IsEnabled);
        h.Find<CheckBox>().Single(c => (string?)c.Content == "Guru").IsChecked = true;
        Pump();
        h.Click("Lanjutkan");

        Directory.CreateDirectory(h.Master);
        // The folder picker's answer is queued in Pickers.Next before the click, and the path
        // shows once the pick completes.
        Pickers.Next.Enqueue([h.Master]);
        h.Click("Pilih Folder Induk…");
        await Until(() => h.Text().Contains(h.Master));
        h.Click("Lanjutkan");
        // Each of the three setup steps can be skipped to reach the ready screen.
        foreach (string step in new[] { "Pasang Google Drive for desktop.", "Link Google Drive", "Google Sheet" })
        {
            Assert.Contains(step, h.Text());
            h.Click("Lewati untuk sekarang");
        }
        Assert.Contains("Siap digunakan.", h.Text());
        h.Click("Mulai");

        // Afterwards no OnboardingView remains, and the dashboard greets the chosen person with
        // the tribe and folder.
        Assert.Empty(h.Find<OnboardingView>());
        Assert.Contains("Halo, Ayu Lestari.", h.Text());
        Assert.Contains("Tribe Guru", h.Text());
        Assert.Contains(h.Master, h.Text());
    }

    [AvaloniaFact]
    public async Task Months_list_the_folders_and_show_their_screenshots_by_day()
    {
        using var h = new Harness();
        int year = DateTime.Now.Year;
        string october = Path.Combine(h.Master, "10.Oktober");
        Directory.CreateDirectory(Path.Combine(h.Master, "09.September"));
        h.Put("10-01_Rapat Koordinasi.png", folder: october);
        h.Put($"Screenshot {year}-10-02 at 10.00.00.png", folder: october);
        h.Start();

        var combo = h.Find<ComboBox>().First();
        // Month folders are labelled with the real current year and listed in month order.
        Assert.Equal(new[] { $"September {year}", $"Oktober {year}" }, ((IEnumerable<string>)combo.ItemsSource!).Take(2));
        combo.SelectedIndex = 1;
        await Until(() => h.Text().Contains("Rapat Koordinasi"));
        Assert.Contains("2 screenshot · dikelompokkan per tanggal", h.Text());
        // The Rename counter reads 1, because only the screenshot-pattern file still needs
        // renaming.
        Assert.Equal("1", h.Find<TextBlock>().First(t => t.Text == "Rename").Parent!.GetLogicalChildren().OfType<TextBlock>().Last().Text);

        h.Put("10-05_Menyusun Laporan.png", folder: october);
        File.Move(Path.Combine(october, "10-01_Rapat Koordinasi.png"), Path.Combine(october, "10-01_Rapat Koordinasi GTK.png"));
        // The rescan picks up both the new file and the rename made outside the app. The moved
        // file stays a single record, so the count is 3.
        h.Click("Pindai Ulang");
        Assert.Contains("Menyusun Laporan", h.Text());
        Assert.Contains("10-01_Rapat Koordinasi GTK.png", h.Text());
        Assert.Equal(3, h.S.PeriodRecords.Count);

        // The day button "5" filters the list to that day. After "Tampilkan Semua" clears the
        // filter, clicking the " 1 Oktober" entry hides that day's file while the day 5 file stays
        // listed.
        h.Click(h.Find<Button>().First(b => Find<TextBlock>(b).FirstOrDefault()?.Text == "5"));
        Assert.Contains("1 screenshot · ", h.Text());
        Assert.DoesNotContain("10-01_Rapat Koordinasi GTK.png", h.Text());
        h.Click("Tampilkan Semua");
        h.Click(h.Find<Button>().First(b => Find<TextBlock>(b).Any(t => t.Text!.Contains(" 1 Oktober"))));
        Assert.DoesNotContain("10-01_Rapat Koordinasi GTK.png", h.Text());
        Assert.Contains("10-05_Menyusun Laporan.png", h.Text());
    }

    [AvaloniaFact]
    public void Rename_and_settings_pages_open_and_settings_survive_a_restart()
    {
        using var h = new Harness().Start();
        h.Click("Rename");
        Assert.Contains("Rename aktivitas.", h.Text());
        h.Click("Pengaturan");
        Assert.Contains("Profil & kepala dokumen", h.Text());

        h.Find<CheckBox>().Single(c => (string?)c.Content == "Pemda").IsChecked = true;
        // The NumericUpDown with Maximum 10 sets DailyTarget, and index 6 of the 150-wide combo
        // becomes SprintStart month 7. The squad combo is found by its items or its selection.
        h.Find<NumericUpDown>().Single(n => n.Maximum == 10).Value = 3;
        h.Find<ComboBox>().Single(c => c.Width == 280).SelectedIndex = 1;
        h.Find<ComboBox>().Single(c => c.Width == 150).SelectedIndex = 6;
        h.Find<ComboBox>().First(c => ((IEnumerable<object>)c.ItemsSource!).Contains("Eka Wulandari") || c.SelectedItem as string == "Squad Guru").SelectedItem = "Squad Pemda";
        Pump();

        // Calling Start again reopens over the saved data, so the values checked below, including
        // index 6 of the sprint combo, come from storage.
        h.Start();
        var s = h.S.Settings;
        Assert.Equal(["Guru", "Pemda"], s.ProfileTribes);
        Assert.Equal((3, NameStyle.Dictionary, 7, "Squad Pemda"), (s.DailyTarget, s.NameStyle, s.SprintStart.Month, s.ProfileSquad));
        h.Click("Pengaturan");
        Assert.Equal(6, h.Find<ComboBox>().Single(c => c.Width == 150).SelectedIndex);
    }
}
