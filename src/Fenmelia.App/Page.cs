using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Fenmelia.Core;

namespace Fenmelia.App;

/// <summary>Base class for the app's pages: shows itself unless the user is typing in it.</summary>
public abstract class Page : UserControl
{
    protected readonly MainWindow Main;
    protected AppService S => Main.Service;
    /// <summary>
    /// Set while a LostFocus handler is attached, so repeated refreshes during typing attach it
    /// only once.
    /// </summary>
    private bool pending;

    protected Page(MainWindow main) => Main = main;

    /// <summary>Redraws the page, unless a text field on it is focused (retry when it loses focus).</summary>
    public void Refresh()
    {
        // Also skip eager redraws when the user is still typing in this page.
        if (TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() is TextBox typing &&
            typing.IsAttachedToVisualTree() && this.IsVisualAncestorOf(typing))
        {
            // Every skipped refresh folds into the single redraw that runs when the field loses
            // focus.
            if (!pending)
            {
                pending = true;
                typing.LostFocus += Deferred;
            }
            return;
        }
        Render();
    }

    /// <summary>
    /// The handler detaches itself and clears the flag, so the next skipped refresh can attach a
    /// new one.
    /// </summary>
    private void Deferred(object? sender, RoutedEventArgs e)
    {
        if (sender is TextBox box)
            box.LostFocus -= Deferred;
        pending = false;
        // Post so the focus has fully moved before redrawing.
        Avalonia.Threading.Dispatcher.UIThread.Post(Refresh);
    }

    public abstract void Render();
}

internal static class VisualExtensions
{
    /// <summary>True if <paramref name="ancestor"/> is in the visual-parent chain of <paramref name="child"/>.</summary>
    public static bool IsVisualAncestorOf(this Control ancestor, Control child)
    {
        // Starts at the child itself, so a control counts as its own ancestor.
        for (Avalonia.Visual? v = child; v != null; v = Avalonia.VisualTree.VisualExtensions.GetVisualParent(v))
            if (ReferenceEquals(v, ancestor))
                return true;
        return false;
    }

    /// <summary>
    /// A control counts as attached when a TopLevel can be found for it.
    /// </summary>
    public static bool IsAttachedToVisualTree(this Control c)
        => TopLevel.GetTopLevel(c) != null;
}
