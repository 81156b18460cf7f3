/*
 * A full-window setup wizard that walks a new user through welcome, profile, master folder and
 * Google setup pages, then calls the done callback. The mutable fields step, name, tribes and
 * folder hold the wizard's state. Render rebuilds the whole visual tree from them on every step
 * change and on some input changes. Whether the Google service is configured picks between the
 * account/report path and the Drive/link/sheet path, and that changes the step list and which
 * steps can be skipped. Profile and folder choices stay local until Next commits them when leaving
 * steps 1 and 2.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Fenmelia.Core;

namespace Fenmelia.App;

public sealed class OnboardingView : Border
{
    /// <summary>
    /// main supplies the service, settings and folder picker, and done is called when the button on
    /// the final step is pressed.
    /// </summary>
    private readonly MainWindow main;
    private readonly Action done;
    private int step;
    private string name;
    /// <summary>
    /// Spread into a new list, so ticking checkboxes leaves the saved settings untouched until Next
    /// commits them at step 1.
    /// </summary>
    private readonly List<string> tribes;
    private string? folder;
    /// <summary>
    /// Kept so the name box's TextChanged handler can re-evaluate CanContinue without a full
    /// Render, which would replace the text box being typed in.
    /// </summary>
    private Button? next;

    public OnboardingView(MainWindow main, Action done)
    {
        this.main = main;
        this.done = done;
        // All three fields are prefilled from saved settings.
        AppSettings s = main.Service.Settings;
        name = s.ProfileName;
        tribes = [.. s.ProfileTribes];
        folder = s.MasterDirectory;
        // An almost opaque fill (0.985) so the wizard covers whatever lies beneath it.
        Background = Ui.Brush(Ui.IsDark ? Color.Parse("#1C1C1C") : Color.Parse("#EEF3F6"), 0.985);
        Render();
    }

    private bool GooglePath => main.Service.Google.IsConfigured;

    /// <summary>
    /// Six steps on the Google path and seven otherwise, and the summary is last in both, so
    /// Steps.Length - 1 identifies the final step.
    /// </summary>
    private string[] Steps => GooglePath
        ? ["Selamat datang", "Profil", "Folder", "Akun Google", "Laporan Google", "Selesai"]
        : ["Selamat datang", "Profil", "Folder", "Google Drive", "Link Drive", "Google Sheet", "Selesai"];

    /// <summary>
    /// Indices that get a skip button: the account and report steps on the Google path, or the
    /// Drive, link and sheet steps otherwise.
    /// </summary>
    private HashSet<int> Skippable => GooglePath ? [3, 4] : [3, 4, 5];

    private void Render()
    {
        // One column per step, with bars filled up to and including the current one. For example,
        // at step 2 the first three bars are accent and only the third label is highlighted.
        UniformGrid indicator = new() { Columns = Steps.Length };
        for (int i = 0; i < Steps.Length; i++)
        {
            indicator.Children.Add(Ui.Column(6,
                new Border { Height = 5, CornerRadius = new CornerRadius(3), Margin = new Avalonia.Thickness(0, 0, 8, 0), Background = i <= step ? Ui.AccentBrush : Ui.FieldFill },
                Ui.Text(Steps[i], 12, FontWeight.Normal, i == step ? Ui.AccentBrush : Ui.Secondary)));
        }

        // On the Google path index 5 is the summary, so it falls to the default arm, and without
        // Google the summary is index 6.
        Control content = step switch
        {
            0 => Ui.Column(16,
                Ui.Title("Selamat datang di\nFenmelia Report Assistant.", 38),
                Ui.Text("Susun bukti kerja. Siapkan laporan. Screenshot dibaca secara lokal, diberi nama sesuai format, lalu dicatat ke file Excel Log Aktivitas Harian di komputer Anda — task tetap Anda yang memilih.", 16, brush: Ui.Secondary, wrap: true)),
            1 => ProfileStep(),
            2 => FolderStep(),
            3 when GooglePath => GoogleUi.SignInStep(main),
            3 => DriveSetup.DesktopStep(true),
            4 when GooglePath => GoogleUi.ReportStep(main),
            4 => DriveSetup.LinkStep(main, main.Service.Period, true),
            5 when !GooglePath => DriveSetup.ScriptStep(main, main.Service.Period, true),
            _ => Ui.Column(14,
                Ui.Title("Siap digunakan.", 38),
                Ui.Text($"Halo, {name}. Rekomendasi nama dan daftar task mengikuti tribe {string.Join(", ", tribes)}. Folder bulan dibaca dari {System.IO.Path.GetFileName(folder ?? "")}.", 16, brush: Ui.Secondary, wrap: true),
                Ui.Text(GooglePath
                    ? (main.Service.IsGoogleReady(main.Service.Period) ? $"☁  Akun Google tersambung · laporan {main.Service.Period.Title} siap dikirim langsung ke Google Sheet." : "☁  Akun Google & folder laporan bisa disambungkan kapan saja dari Dashboard atau Pengaturan.")
                    : (main.Service.IsDriveReady(main.Service.Period) ? $"☁  Google Drive {main.Service.Period.Title} terhubung." : "☁  Link Google Drive bisa dimasukkan kapan saja dari Dashboard."), 14, wrap: true),
                Ui.Text("Semua pengaturan dapat diubah kapan saja di halaman Pengaturan.", 14))
        };

        // Action row.
        Grid actions = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        // Going back skips Next, so nothing is saved on the way back.
        if (step > 0)
        {
            actions.Children.Add(Ui.Button("Kembali", () => { step--; Render(); }).At(0));
        }
        // Skipping advances without calling Next, which has no commit logic for these steps
        // anyway.
        if (Skippable.Contains(step))
        {
            Button skip = Ui.Button("Lewati untuk sekarang", () => { step++; Render(); });
            skip.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
            skip.Margin = new Avalonia.Thickness(0, 0, 10, 0);
            actions.Children.Add(skip.At(1));
        }
        // The label is "Mulai" on the final step. Enabled state is taken from CanContinue at
        // render time, and IsDefault lets Enter trigger it.
        next = Ui.Button(step == Steps.Length - 1 ? "Mulai" : "Lanjutkan", () => Next(), Ui.ButtonKind.Primary, enabled: CanContinue);
        next.IsDefault = true;
        actions.Children.Add(next.At(2));

        StackPanel wrap = Ui.Column(40, indicator, content, actions);
        wrap.MaxWidth = 720;
        wrap.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        wrap.Margin = new Avalonia.Thickness(40);
        // With horizontal scrolling disabled, the 720-wide column wraps its text to the available
        // width instead of scrolling sideways.
        Child = new ScrollViewer { Content = wrap, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    /// <summary>
    /// The profile step needs a non-blank name and at least one tribe, the folder step needs a
    /// chosen folder, and every other step can always continue.
    /// </summary>
    private bool CanContinue => step switch
    {
        1 => name.Trim().Length > 0 && tribes.Count > 0,
        2 => folder is not null,
        _ => true
    };

    private Control ProfileStep()
    {
        TaDirectory dir = main.Service.Directory;
        // FilterMode None keeps the box from re-filtering what AsyncPopulator returns, and
        // suggestions appear only after two typed characters.
        AutoCompleteBox box = new() { Text = name, Watermark = "Nama lengkap", FontSize = 18, FilterMode = AutoCompleteFilterMode.None, MinimumPrefixLength = 2, ItemsSource = dir.People.Select(p => p.Name).ToList(), HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        box.AsyncPopulator = (q, t) => Task.FromResult<IEnumerable<object>>(dir.Suggestions(q ?? "", 6).Select(p => p.Name).ToList());
        TextBlock match = Ui.Text("", 14, FontWeight.Normal, Ui.SuccessText, true);

        // Copies the box text into name and shows the directory match. A found person shows
        // Rumpun, Level and Squad in success colour, unknown non-blank text shows a hint, and
        // blank text shows nothing.
        void Update()
        {
            name = box.Text ?? "";
            TaPerson? p = dir.PersonNamed(name);
            match.Text = p is null ? (name.Trim().Length > 0 ? "Nama tidak ada di daftar Tenaga Ahli; Rumpun, Level, dan Squad bisa diisi di Pengaturan." : "") : $"✓  {p.Rumpun} · {p.Level} · {p.Squad}";
            match.Foreground = p is null ? Ui.Secondary : Ui.SuccessText;
        }

        // next is assigned later in the same Render, before any typing can raise this event. The
        // handler is attached after construction, so the initial Text does not fire it.
        box.TextChanged += (_, _) => { Update(); next!.IsEnabled = CanContinue; };
        Update();

        WrapPanel tribeRow = new();
        foreach (string t in AppSettings.Tribes)
        {
            CheckBox cb = new() { Content = t, IsChecked = tribes.Contains(t), Margin = new Avalonia.Thickness(0, 0, 16, 0), FontSize = 15 };
            // A full Render follows so Continue's enabled state reflects the new tribe count. The
            // rebuilt box is recreated with Text = name.
            cb.IsCheckedChanged += (_, _) =>
            {
                // The Contains check keeps the list free of duplicates.
                if (cb.IsChecked == true) { if (!tribes.Contains(t)) tribes.Add(t); }
                else tribes.Remove(t);
                Render();
            };
            tribeRow.Children.Add(cb);
        }

        return Ui.Column(16,
            Ui.Title("Mari berkenalan.", 38),
            Ui.Text("Ketik nama Anda lalu pilih dari daftar Tenaga Ahli, kemudian pilih tribe. Tribe menentukan rekomendasi nama aktivitas dan daftar task.", 16, brush: Ui.Secondary, wrap: true),
            box, match,
            Ui.Text("Tribe (boleh lebih dari satu)", 15, FontWeight.SemiBold),
            tribeRow);
    }

    private Control FolderStep()
    {
        return Ui.Column(16,
            Ui.Title("Tentukan Folder Induk.", 38),
            Ui.Text("Pilih folder tahun tempat folder bulanan disimpan — mis. folder “2026” yang berisi “09.September” dan “10.Oktober”. Folder bulan baru dibuat otomatis saat impor.", 16, brush: Ui.Secondary, wrap: true),
            Ui.Card(Ui.Row(12,
                Ui.Text("📁", 22),
                Ui.Text(folder ?? "Belum dipilih", 14, wrap: true),
                Ui.Button("Pilih Folder Induk…", async () =>
                {
                    // A cancelled picker returns null and leaves folder as it was, while a
                    // selection re-renders so Continue becomes enabled.
                    string? f = await main.PickFolder("Pilih Folder Induk");
                    if (f is not null) { folder = f; Render(); }
                }, Ui.ButtonKind.Primary)), null, 20, 14));
    }

    /// <summary>
    /// Commits the current step's data, then either advances or finishes.
    /// </summary>
    private async Task Next()
    {
        AppService service = main.Service;
        if (step == 1)
        {
            // The name is stored trimmed, but the directory lookup uses the untrimmed text, and
            // Apply copies the matched person's details into settings.
            service.Settings.ProfileName = name.Trim();
            service.Settings.ProfileTribes = [.. tribes];
            TaPerson? person = service.Directory.PersonNamed(name);
            if (person is not null) service.Settings.Apply(person);
            service.SaveSettings(true);
        }
        // The directory is only set when it differs from the saved one, so revisiting step 2
        // unchanged does nothing. It is awaited so the view advances only after it completes.
        if (step == 2 && folder is not null && folder != service.Settings.MasterDirectory)
        {
            await service.SetMasterDirectoryAsync(folder);
        }

        if (step == Steps.Length - 1)
        {
            // The view does not re-render here and leaves what happens next to the caller's
            // callback.
            done();
        }
        else
        {
            step++;
            Render();
        }
    }
}
