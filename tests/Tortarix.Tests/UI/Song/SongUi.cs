using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.VisualTree;

namespace Tortarix.Tests.UI.Song;

/// <summary>Shows a view in a headless window and sends it pointer input at points of its controls.</summary>
internal static class SongUi
{
    public static Window Show(Control content, double width = 1400, double height = 900)
    {
        var window = new Window { Width = width, Height = height, Content = content };
        window.Show();
        window.UpdateLayout();
        return window;
    }

    /// <summary>The window point at an offset from the control's top left (its centre by default).</summary>
    public static Point At(Window window, Control control, Point? offset = null)
    {
        window.UpdateLayout();
        return control.TranslatePoint(offset ?? new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
    }

    public static void Click(Window window, Control control, Point? offset = null)
    {
        var p = At(window, control, offset);
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        window.UpdateLayout();
    }

    public static void DoubleClick(Window window, Control control, Point offset)
    {
        Click(window, control, offset);
        Click(window, control, offset);
    }

    /// <summary>Press, move and release between two window points.</summary>
    public static void Drag(Window window, Point from, Point to)
    {
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(to);
        window.MouseUp(to, MouseButton.Left);
        window.UpdateLayout();
    }

    public static IEnumerable<T> All<T>(Visual root) => root.GetVisualDescendants().OfType<T>();
}
