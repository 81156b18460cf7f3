/*
 * Builds small modal windows with a title, a wrapped message and right-aligned buttons, as a
 * replacement for native message boxes. Message and Confirm both go through Show. Show wires the
 * buttons, the Escape key and the window's Closed event to one TaskCompletionSource. The awaited
 * result is true only when the OK button closed the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Fenmelia.Core;

namespace Fenmelia.App;

/// <summary>
/// Dialog modal ala Mac: judul, pesan jelas, tombol aksi. Tak ada MessageBox native.
/// </summary>
public static class Dialogs
{
    /// <summary>
    /// The bool from Show is discarded, so callers only wait for the dialog to close.
    /// </summary>
    public static Task Message(Window owner, string title, string message) =>
        Show(owner, title, message, "OK", null);

    public static async Task<bool> Confirm(
        Window owner, string title, string message, string ok, bool destructive = false) =>
        await Show(owner, title, message, ok, "Batal", destructive);

    private static Task<bool> Show(
        Window owner, string title, string message, string ok, string? cancel,
        bool destructive = false)
    {
        var window = new Window
        {
            Title = title,
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Background = Ui.Brush(Ui.IsDark ? Color.Parse("#2B2B2B") : Colors.White)
        };
        // Starts false. Escape, the cancel button and the title-bar close all leave it false, and
        // only the OK handler sets it to true before closing.
        var result = false;
        var actions = Ui.Row(10);
        actions.HorizontalAlignment = HorizontalAlignment.Right;
        // Message passes a null cancel label, so its dialog has the OK button alone.
        if (cancel is not null)
            actions.Children.Add(Ui.Button(cancel, () => window.Close(), Ui.ButtonKind.Normal, null, true));
        var okButton = Ui.Button(ok, () => { result = true; window.Close(); },
            destructive ? Ui.ButtonKind.Danger : Ui.ButtonKind.Primary, null, true);
        // Makes Enter press OK, while Escape is handled separately below as a cancel.
        okButton.IsDefault = true;
        actions.Children.Add(okButton);

        window.Content = new Border
        {
            Padding = new Thickness(24),
            Child = Ui.Column(16,
                Ui.Text(title, 18, FontWeight.Bold, null, true),
                Ui.Text(message, 14, FontWeight.Normal, null, true),
                actions)
        };
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Escape) window.Close();
        };
        var tcs = new TaskCompletionSource<bool>();
        // Every way of closing raises Closed, so this is the single place the task completes with
        // whatever result holds at that moment.
        window.Closed += (_, _) => tcs.TrySetResult(result);
        // The task returned by ShowDialog is not used. Callers await tcs.Task instead, which gives
        // the bool.
        window.ShowDialog(owner);
        return tcs.Task;
    }
}
