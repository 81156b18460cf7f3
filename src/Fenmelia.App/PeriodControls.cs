/*
 * Builds a row with a month picker, listing the service's available periods by title, and a rescan
 * button that rereads the month folders and then shows a toast.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Fenmelia.Core;

namespace Fenmelia.App;

/// <summary>Pemilih bulan + tombol pindai-ulang.</summary>
public static class PeriodControls
{
    public static Control Build(MainWindow main)
    {
        var s = main.Service;
        var periods = s.AvailablePeriods;
        // If the current period is not in the list, IndexOf gives -1 and nothing is selected.
        var combo = new ComboBox
        {
            ItemsSource = periods.Select(p => p.Title).ToList(),
            SelectedIndex = periods.IndexOf(s.Period),
            MinWidth = 170,
        };
        combo.SelectionChanged += async (_, _) =>
        {
            // Index -1 means no selection; reselecting the current period is skipped.
            if (combo.SelectedIndex >= 0 && periods[combo.SelectedIndex] != s.Period)
                await s.SelectPeriodAsync(periods[combo.SelectedIndex]);
        };
        return Ui.Row(8, combo, Ui.Button("⟳  Pindai Ulang", async () =>
        {
            await s.RescanAsync();
            main.Toast("Folder bulan dipindai ulang.", false);
        }, Ui.ButtonKind.Normal, "Baca ulang folder bulan (file baru / diganti nama di Explorer)", true));
    }
}
