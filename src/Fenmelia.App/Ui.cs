/*
 * Static helpers that build Avalonia controls in one shared look: a palette, text styles, cards,
 * pills, buttons, layout shortcuts and image loading. Every brush property builds a new
 * SolidColorBrush and reads IsDark on each access. Controls created after a theme change therefore
 * get the new variant, while controls that already exist keep the brushes they were given.
 * Thumbnail keeps decoded bitmaps in a static dictionary keyed by the caller's key.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Fenmelia.Core;

namespace Fenmelia.App;

/// <summary>
/// Small design system on top of Avalonia: flat cards, pill tags, gray typography,
/// blue for actions, green for success.
/// </summary>
public static class Ui
{
    public static readonly Color Accent = Color.Parse("#0078D4");
    public static readonly Color Success = Color.Parse("#2E9E4F");
    public static readonly Color Warning = Color.Parse("#E07B12");
    public static readonly Color Danger = Color.Parse("#D13438");

    /// <summary>
    /// False when there is no current Application.
    /// </summary>
    public static bool IsDark => Application.Current?.ActualThemeVariant == ThemeVariant.Dark;

    /// <summary>
    /// Opacity is set on the brush rather than folded into the colour's alpha.
    /// </summary>
    public static IBrush Brush(Color c, double opacity = 1) => new SolidColorBrush(c, opacity);
    public static IBrush AccentBrush => Brush(Accent);
    public static IBrush SuccessText => Brush(IsDark ? Color.Parse("#8CE99A") : Success);
    public static IBrush WarningBrush => Brush(Warning);
    /// <summary>
    /// Black or white at reduced opacity instead of a fixed gray, so it tints toward whatever
    /// background lies under it.
    /// </summary>
    public static IBrush Secondary => Brush(IsDark ? Colors.White : Colors.Black, IsDark ? 0.62 : 0.58);
    public static IBrush Primary => Brush(IsDark ? Colors.White : Color.Parse("#1B1B1B"));
    public static IBrush CardFill => Brush(Colors.White, IsDark ? 0.06 : 0.78);
    public static IBrush CardBorder => Brush(IsDark ? Colors.White : Colors.Black, IsDark ? 0.10 : 0.07);
    public static IBrush SentText => Brush(IsDark ? Colors.White : Success);
    public static IBrush LoggedFill => Brush(IsDark ? Color.Parse("#7FE08A") : Color.Parse("#D3FFBD"), IsDark ? 0.20 : 0.7);
    public static IBrush FieldFill => Brush(IsDark ? Colors.White : Colors.Black, IsDark ? 0.08 : 0.045);
    public static IBrush WindowFill => Brush(IsDark ? Color.Parse("#202020") : Color.Parse("#EEF3F6"));

    // MARK: Text

    public static TextBlock Text(string text, double size = 14, FontWeight weight = FontWeight.Normal, IBrush? brush = null, bool wrap = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = weight,
        Foreground = brush ?? Primary,
        TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = wrap ? TextTrimming.None : TextTrimming.CharacterEllipsis
    };

    /// <summary>
    /// A bold Text that is not wrapped, so long titles are trimmed with an ellipsis unless they
    /// contain explicit line breaks.
    /// </summary>
    public static TextBlock Title(string text, double size = 30) => Text(text, size, FontWeight.Bold);

    /// <summary>Footnote-style multi-line caption in the secondary gray.</summary>
    public static TextBlock Caption(string text, bool wrap = true) => Text(text, 12.5, FontWeight.Normal, Secondary, wrap);

    // MARK: Containers

    public static Border Card(Control child, IBrush? fill = null, double padding = 20, double radius = 14) => new()
    {
        Child = child,
        Padding = new Thickness(padding),
        CornerRadius = new CornerRadius(radius),
        Background = fill ?? CardFill,
        BorderBrush = CardBorder,
        BorderThickness = new Thickness(1),
        BoxShadow = IsDark ? default : BoxShadows.Parse("0 4 14 0 #12000000"),
    };

    /// <summary>A rounded label in a translucent tint of the given color.</summary>
    public static Border Pill(string text, Color tint, string? glyph = null) => new()
    {
        Child = Text((glyph is null ? "" : glyph + "  ") + text, 12.5, FontWeight.SemiBold,
            Brush(tint == Success && IsDark ? Colors.White : tint)),
        Padding = new Thickness(10, 4),
        CornerRadius = new CornerRadius(999),
        Background = Brush(tint, IsDark ? 0.22 : 0.13),
        BorderBrush = Brush(tint, 0.35),
        BorderThickness = new Thickness(1),
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right
    };

    // MARK: Buttons

    public enum ButtonKind { Normal, Primary, Danger, Subtle }

    /// <summary>
    /// The click event arguments are dropped and onClick is called. Primary relies on the theme's
    /// "accent" style class rather than setting colours here.
    /// </summary>
    public static Button Button(string text, Action onClick, ButtonKind kind = ButtonKind.Normal, string? tooltip = null, bool enabled = true)
    {
        Button b = new()
        {
            Content = text,
            Padding = new Thickness(14, 7),
            CornerRadius = new CornerRadius(8),
            IsEnabled = enabled,
            FontWeight = kind == ButtonKind.Primary ? FontWeight.SemiBold : FontWeight.Normal
        };
        switch (kind)
        {
            case ButtonKind.Primary: b.Classes.Add("accent"); break;
            case ButtonKind.Danger: b.Foreground = Brush(Danger); break;
            case ButtonKind.Subtle: b.Background = Brushes.Transparent; b.BorderThickness = new Thickness(0); break;
        }
        b.Click += (_, _) => onClick();
        if (tooltip is not null) ToolTip.SetTip(b, tooltip);
        return b;
    }

    // MARK: Layout helpers

    public static StackPanel Row(double spacing = 10, params Control[] children)
    {
        // Vertically centred so children of different heights line up on a common middle.
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = spacing, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        panel.Children.AddRange(children);
        return panel;
    }

    public static StackPanel Column(double spacing = 8, params Control[] children)
    {
        StackPanel panel = new() { Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    /// <summary>
    /// Applies column spacing by raising the left margin of each child outside column 0 to at least
    /// spacing, and larger margins stay as they are. For example, with spacing 12 a column-2 child
    /// with left margin 4 becomes 12. This runs on attach, so children added later are not adjusted
    /// until the next attach.
    /// </summary>
    public static Grid SpacedGrid(string columns, double spacing, Thickness? margin = null)
    {
        Grid g = new() { ColumnDefinitions = new ColumnDefinitions(columns), Margin = margin ?? default };
        g.AttachedToVisualTree += (_, _) =>
        {
            foreach (Control c in g.Children)
            {
                if (Grid.GetColumn(c) > 0 && c.Margin.Left < spacing)
                    c.Margin = new Thickness(spacing, c.Margin.Top, c.Margin.Right, c.Margin.Bottom);
            }
        };
        return g;
    }

    /// <summary>
    /// Returns the same control so it can be placed inline in Children.Add. Row and span are always
    /// reset too, to 0 and 1 by default.
    /// </summary>
    public static T At<T>(this T c, int column, int row = 0, int columnSpan = 1) where T : Control
    {
        Grid.SetColumn(c, column);
        Grid.SetRow(c, row);
        Grid.SetColumnSpan(c, columnSpan);
        return c;
    }

    // MARK: Assets

    public static Bitmap? Asset(string name)
    {
        // Loads an embedded resource from the named assembly's Assets folder, and any failure
        // yields null.
        try { return new Bitmap(AssetLoader.Open(new Uri("avares://Fenmelia Report Assistant/Assets/" + name))); }
        catch { return null; }
    }

    /// <summary>
    /// Entries are added and never removed by this class, and failed decodes are cached as null.
    /// </summary>
    private static readonly Dictionary<string, Bitmap?> thumbs = [];

    /// <summary>
    /// A screenshot thumbnail, decoded at 720 px wide and cached per key;
    /// double-click opens the full image.
    /// </summary>
    public static Control Thumbnail(string path, string cacheKey, double width, double height)
    {
        // Lookup is by cacheKey, not by path, so a reused key returns the old bitmap even if the
        // file has changed, and a cached null is not retried.
        if (!thumbs.TryGetValue(cacheKey, out Bitmap? image))
        {
            try
            {
                using FileStream stream = File.OpenRead(path);
                // Decoding at 720 pixels wide keeps the aspect ratio and bounds the memory used
                // per cached image.
                image = Bitmap.DecodeToWidth(stream, 720);
            }
            catch { image = null; }
            thumbs[cacheKey] = image;
        }
        Border frame = new()
        {
            Width = width,
            Height = height,
            CornerRadius = new CornerRadius(10),
            ClipToBounds = true,
            Background = FieldFill,
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = image is null
                ? Text("🖼", 22, brush: Secondary)
                : new Avalonia.Controls.Image { Source = image, Stretch = Stretch.UniformToFill }
        };
        // Only the glyph placeholder is centred, because the image fills the frame with
        // UniformToFill.
        if (image is null && frame.Child is TextBlock glyph)
        {
            glyph.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            glyph.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        }
        ToolTip.SetTip(frame, "Klik dua kali untuk membuka gambar ukuran penuh");
        // Failures when opening the file are swallowed, so a double-click on a missing file does
        // nothing.
        frame.DoubleTapped += (_, _) => { try { Shell.Open(path); } catch { } };
        return frame;
    }
}
