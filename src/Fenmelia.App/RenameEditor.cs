/*
 * Builds the card for renaming one screenshot record, with a thumbnail and a one-month date picker
 * beside suggestions, a name field and an apply button. Every edit, whether typed text, a clicked
 * chip or suggestion, or a picked date, is written to the service's draft for the record.
 * UpdatePlanned then recomputes the planned filename and any same-month title conflict, and
 * enables apply only when a name is planned and nothing conflicts. Apply asks for confirmation
 * before calling the service to rename, and any returned error is shown inline.
 */
using Fenmelia.Core;
using global::Avalonia;
using global::Avalonia.Controls;
using global::Avalonia.Input;
using global::Avalonia.Layout;
using global::Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace Fenmelia.App;

public sealed class RenameEditor : Border
{
    private readonly MainWindow main;
    private readonly ActivityRecord r;
    private readonly TextBox name = new() { Watermark = "Nama aktivitas, mis. Mengikuti Rapat Koordinasi GTK", FontSize = 15, Padding = new Thickness(12, 9), CornerRadius = new CornerRadius(10) };
    private readonly StackPanel typingSuggestions;
    private readonly TextBlock planned, error;
    private readonly Button apply;
    /// <summary>
    /// Evaluated through main on each access, so it always uses the service the window currently
    /// holds.
    /// </summary>
    private AppService S => main.Service;

    public RenameEditor(MainWindow main, ActivityRecord r)
    {
        this.main = main; this.r = r;
        typingSuggestions = Ui.Column(2);
        planned = Ui.Caption("");
        error = Ui.Text("", 13, brush: Ui.WarningBrush, wrap: true);
        Padding = new Thickness(16); CornerRadius = new CornerRadius(14); Background = r.IsLocallyLogged ? Ui.LoggedFill : Ui.CardFill; BorderBrush = Ui.CardBorder; BorderThickness = new Thickness(1);
        // Field and picker start from the service's draft, not the record, so an edit that has not
        // been applied is shown again when the card is rebuilt.
        var draft = S.Draft(r);
        name.Text = draft.Title;
        apply = Ui.Button("Terapkan Rename", () => Apply(), Ui.ButtonKind.Primary);
        var grid = Ui.SpacedGrid("300,*", 20);
        grid.Children.Add(Ui.At(Ui.Column(10, Ui.Thumbnail(r.CurrentFilePath, r.ContentHash, 300, 176), DatePicker(draft)), 0));
        var body = Ui.Column(10);
        var file = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        file.Children.Add(Ui.At(Ui.Text(r.CurrentFilename, 15, FontWeight.SemiBold), 0));
        file.Children.Add(Ui.At(Ui.Pill(r.RenameStatus == RenameStatus.Renamed ? "Sesuai format" : "Perlu rename", r.RenameStatus == RenameStatus.Renamed ? Ui.Success : Ui.Warning), 1));
        body.Children.Add(file);

        var recs = S.Recommendations(r);
        // Screenshot suggestions are held back while OCR is still needed, and the caption tells a
        // record being read now from one still queued.
        if (S.NeedsOcr(r))
            body.Children.Add(Ui.Caption(S.OcrInProgress.Contains(r.Id) ? "Membaca teks screenshot…" : "Menunggu pembacaan teks screenshot…"));
        else if (recs is { Candidates.Count: > 0 })
        {
            body.Children.Add(Ui.Text("Saran dari screenshot", 12.5, FontWeight.Bold, Ui.Secondary));
            var chips = new WrapPanel(); foreach (var c in recs.Candidates) chips.Children.Add(Chip(c));
            body.Children.Add(chips);
        }
        else body.Children.Add(Ui.Caption("Belum ada saran dari screenshot. Ketik nama aktivitas; saran dari kamus muncul saat mengetik."));
        body.Children.Add(name); body.Children.Add(typingSuggestions); body.Children.Add(planned); body.Children.Add(error);
        var acts = Ui.Row(10, apply);
        // The discard button appears only when a draft is stored; removing it and calling
        // RenderAll rebuilds the card without that draft.
        if (S.Drafts.ContainsKey(r.Id)) acts.Children.Add(Ui.Button("Batalkan perubahan", () => { S.Drafts.Remove(r.Id); main.RenderAll(); }, Ui.ButtonKind.Subtle));
        body.Children.Add(acts);
        grid.Children.Add(Ui.At(body, 1));
        Child = grid;
        // Returns early when the text already equals the draft title, as after a chip or
        // suggestion click, so that click's SetDraft call is not followed by a second one from
        // here.
        name.TextChanged += (_, _) => { if (name.Text == S.Draft(r).Title) return; S.SetDraft(r, name.Text ?? "", null, null); UpdateTyping(); UpdatePlanned(); };
        // Enter works only while apply is enabled, so it passes the same no-change and conflict
        // checks as the button; the task is discarded and failures appear through the error text.
        name.KeyDown += (_, e) => { if (e.Key == Key.Enter && apply.IsEnabled) { e.Handled = true; _ = Apply(); } };
        UpdatePlanned();
    }

    private Control DatePicker(RenameDraft draft)
    {
        // The calendar is limited to one month: the record's period key, else the month containing
        // the draft date, else the service's current period. A period with Month 2 in a leap year
        // allows days 1 to 29.
        var period = ReportPeriod.FromKey(r.PeriodKey) ?? (draft.Date is { } d ? ReportPeriod.Containing(d) : main.Service.Period);
        var first = new DateTime(period.Year, period.Month, 1);
        var picker = new CalendarDatePicker { SelectedDate = draft.Date, DisplayDateStart = first, DisplayDateEnd = first.AddMonths(1).AddDays(-1), Watermark = "Pilih tanggal", SelectedDateFormat = CalendarDatePickerFormat.Custom, CustomDateFormatString = "dddd, d MMMM yyyy", HorizontalAlignment = HorizontalAlignment.Stretch };
        picker.SelectedDateChanged += (_, _) =>
        {
            if (picker.SelectedDate is not { } pickedDate) return;
            // Picking the day already in the draft is ignored, so the draft is not rewritten.
            if (pickedDate.Date == S.Draft(r).Date?.Date) return;
            // The day is stored at 12:00; the check above compares only .Date, so the hour never
            // affects it.
            S.SetDraft(r, date: pickedDate.Date.AddHours(12)); UpdatePlanned();
        };
        var p = Ui.Column(4, picker);
        if (draft.Date is null) p.Children.Add(Ui.Text("Tanggal belum dikenali", 13, brush: Ui.WarningBrush));
        else if (r.DateNeedsConfirmation) p.Children.Add(Ui.Text("Periksa tanggal, lalu terapkan rename untuk mengonfirmasi.", 12.5, brush: Ui.WarningBrush, wrap: true));
        return p;
    }

    private Control Chip(ActivityRecommendation c)
    {
        // The prefix marks the source: ↺ for previously used names, ▣ for meeting titles and ✦ for
        // any other source. Low-confidence candidates get a fainter fill, .06 against .14 accent
        // opacity.
        var content = Ui.Text((c.Source == RecommendationSource.Previous ? "↺ " : c.Source == RecommendationSource.MeetingTitle ? "▣ " : "✦ ") + c.Title, 13, brush: null, wrap: true);
        var b = new Button { Content = content, Padding = new Thickness(12, 6), Margin = new Thickness(0, 0, 8, 8), CornerRadius = new CornerRadius(999), MaxWidth = 520, Background = Ui.Brush(Ui.Accent, c.LowConfidence ? .06 : .14), BorderBrush = Ui.Brush(Ui.Accent, .35), BorderThickness = new Thickness(1) };
        ToolTip.SetTip(b, c.Source == RecommendationSource.Previous ? "Nama yang pernah Anda pakai" : c.Source == RecommendationSource.MeetingTitle ? "Judul rapat yang terlihat di screenshot" : c.LowConfidence ? "Saran kamus (kecocokan rendah)" : "Saran kamus");
        // The draft is set before name.Text changes, so the TextChanged handler finds a matching
        // title and returns.
        b.Click += (_, _) => { S.SetDraft(r, chosen: c); name.Text = c.Title; UpdatePlanned(); };
        return b;
    }

    private void UpdateTyping()
    {
        typingSuggestions.Children.Clear();
        // The list is cleared on every change but rebuilt only while the field has focus, with at
        // most 5 suggestions requested.
        if (!name.IsFocused) return;
        foreach (var c in S.NameSuggestions(r, name.Text ?? "", 5))
        {
            var b = new Button { Content = Ui.Text(c.Title, 13.5, brush: null, wrap: true), HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(12, 6), CornerRadius = new CornerRadius(8), Background = Ui.FieldFill, BorderThickness = new Thickness(0) };
            b.Click += (_, _) => { S.SetDraft(r, chosen: c); name.Text = c.Title; typingSuggestions.Children.Clear(); UpdatePlanned(); };
            typingSuggestions.Children.Add(b);
        }
    }

    private void UpdatePlanned()
    {
        var p = S.PlannedName(r);
        // The conflict check uses the raw field text and excludes this record.
        var conflict = S.RecordUsingTitle(name.Text ?? "", r);
        // A null planned name reads as a missing name when the field is blank, otherwise as no
        // change.
        planned.Text = p is null ? (string.IsNullOrWhiteSpace(name.Text) ? "Isi nama aktivitas." : "Tidak ada perubahan.") : "Akan menjadi: " + p;
        error.Text = conflict is null ? "" : "Nama ini sudah dipakai “" + conflict.CurrentFilename + "” di bulan yang sama. Gunakan nama lain.";
        apply.IsEnabled = p is not null && conflict is null;
    }

    private async Task Apply()
    {
        var p = S.PlannedName(r);
        // The planned name is read again at click time, and the method returns silently when there
        // is none.
        if (p is null) return;
        if (!await Dialogs.Confirm(main, "Konfirmasi rename satu screenshot?", $"Dari: {r.CurrentFilename}\nMenjadi: {p}", "Ganti Nama")) return;
        // A non-null string from ApplyRenameDraft is an error message; it is shown in the card and
        // ends the method before the toast.
        if (S.ApplyRenameDraft(r.Id) is { } e) { error.Text = e; return; }
        main.Toast("Diganti nama: " + r.CurrentFilename); main.RenameFocus = null;
    }
}
