/*
 * Renders the rename page for the selected period as a scrolling column. It shows a header with
 * period controls, a toggle with a count of misnamed screenshots, and one RenameEditor per record.
 * Each Render rebuilds everything from S.PeriodRecords and S.Drafts. The record named by
 * Main.RenameFocus is outlined in the accent colour and scrolled into view. The pending-only
 * filter lives on this page instance, so it survives re-renders.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Fenmelia.Core;

namespace Fenmelia.App;

/// <summary>
/// Rencana rename seluruh bulan.
/// </summary>
public sealed class RenamePage : Page
{
    /// <summary>
    /// Kept across Render calls; only the focus check below and the toggle change it.
    /// </summary>
    private bool onlyPending = true;

    public RenamePage(MainWindow main) : base(main) { }

    public override void Render()
    {
        var records = S.PeriodRecords.ToList();
        var focus = Main.RenameFocus;
        // An already renamed record would be hidden by the pending-only filter. When the focused
        // record is one of those, the page switches to showing all records so the focus target
        // appears.
        if (focus is { } id &&
            records.Any(r => r.Id == id && r.RenameStatus == RenameStatus.Renamed))
            onlyPending = false;
        // A record counts as pending if it needs a rename, still has an unconfirmed date, or has
        // an unsaved draft in S.Drafts.
        var shown = onlyPending
            ? records.Where(r => r.RenameStatus == RenameStatus.NeedsRename ||
                                 r.DateNeedsConfirmation || S.Drafts.ContainsKey(r.Id)).ToList()
            : records;

        var list = Ui.Column(20);
        list.Margin = new Avalonia.Thickness(36, 30);
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        header.Children.Add(Ui.At(Ui.Column(4,
            Ui.Caption("Rename", true),
            Ui.Title("Rename aktivitas."),
            Ui.Text("Format nama: MM-DD_Nama Aktivitas. Setiap rename dikonfirmasi per file.",
                14, FontWeight.Normal, Ui.Secondary, false)), 0));
        header.Children.Add(Ui.At(PeriodControls.Build(Main), 1));
        list.Children.Add(header);

        var toggle = new ToggleSwitch
        {
            IsChecked = onlyPending,
            OnContent = "Hanya yang perlu rename",
            OffContent = "Semua screenshot bulan ini"
        };
        // Changing the filter drops the focus so the next Render does not force the filter back
        // off, then rebuilds the page.
        toggle.IsCheckedChanged += (_, _) =>
        {
            onlyPending = toggle.IsChecked ?? false;
            Main.RenameFocus = null;
            Render();
        };
        list.Children.Add(Ui.Row(16, toggle,
            Ui.Caption($"{records.Count(r => r.RenameStatus == RenameStatus.NeedsRename)} dari " +
                       $"{records.Count} screenshot belum sesuai format", false)));

        // With the filter off, shown is records itself, so an empty list there means no
        // screenshots at all. With the filter on, an empty list and some records means every name
        // already fits the format.
        if (shown.Count == 0)
            list.Children.Add(Ui.Card(Ui.Text(records.Count == 0
                ? "Belum ada screenshot di bulan ini."
                : "Semua screenshot bulan ini sudah sesuai format. 🎉", 14, FontWeight.Normal, null, true)));

        Avalonia.Controls.Control? focused = null;
        foreach (var item in shown)
        {
            var editor = new RenameEditor(Main, item);
            if (item.Id == focus)
            {
                focused = editor;
                editor.BorderBrush = Ui.AccentBrush;
                editor.BorderThickness = new Avalonia.Thickness(2);
            }
            list.Children.Add(editor);
        }

        Content = new ScrollViewer { Content = list };
        // Posted at Background priority so the new ScrollViewer content has been laid out before
        // the editor is scrolled into view.
        if (focused is not null)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => focused.BringIntoView(),
                Avalonia.Threading.DispatcherPriority.Background);
    }
}
