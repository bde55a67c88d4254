using System.Windows.Interop;
using System.Windows.Threading;

namespace CalreZa;

/// <summary>
/// The round minimap over the game: topmost, click-through and never activated. While the menu
/// shows it takes the mouse and can be dragged; where it is dropped is saved.
/// </summary>
public sealed class MiniWindow : Window
{
    readonly Settings settings;
    readonly MapView map;
    readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    bool menu;

    public MiniWindow(MapData data, Settings settings)
    {
        this.settings = settings;
        map = new MapView(data, settings) { Mini = true, Width = settings.Size, Height = settings.Size };
        WindowStyle = WindowStyle.None; AllowsTransparency = true; Background = Brushes.Transparent;
        Topmost = true; ShowInTaskbar = false; ShowActivated = false;
        Width = Height = settings.Size; Opacity = settings.Opacity; Content = map;
        SourceInitialized += (_, _) => ClickThrough(!menu);
        // Handled before the map sees the press, so a drag never drops a pin.
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (!menu) return;
            e.Handled = true; DragMove();
            // Saved as a share of the free room in the work area (0..1), as Placement reads it.
            var area = Area();
            settings.MiniX = Math.Clamp((Left - area.Left) / (area.Width - Width), 0, 1);
            settings.MiniY = Math.Clamp((Top - area.Top) / (area.Height - Height), 0, 1);
            settings.Save(); Refresh();
        };
        // GameOnly follows the foreground window, so it is polled.
        timer.Tick += (_, _) => ShowOrHide();
        Closed += (_, _) => timer.Stop();
    }

    /// <summary>Applies Mini, Size, Opacity, Dark and the place from the settings.</summary>
    public void Refresh()
    {
        map.Width = map.Height = Width = Height = settings.Size;
        Opacity = settings.Opacity; map.InvalidateVisual();
        var place = Placement(settings, Area(), Width, Height);
        Left = place.X; Top = place.Y;
        timer.Start(); ShowOrHide();
    }
    /// <summary>While the menu shows the minimap can be dragged; hidden menu, clicks pass through to the game.</summary>
    public void MenuShown(bool shown) { menu = shown; ClickThrough(!shown); ShowOrHide(); }
    public void UpdatePlayer(PlayerState? player) => map.UpdatePlayer(player);

    /// <summary>
    /// A saved MiniX/MiniY is a share of the room left beside the window, else the Corner of the
    /// work area; either is kept inside the area, and a window larger than it sticks to its top left.
    /// </summary>
    public static Point Placement(Settings s, Rect workArea, double width, double height)
    {
        double x, y;
        if (s.MiniX is double mx && s.MiniY is double my) { x = workArea.Left + mx * (workArea.Width - width); y = workArea.Top + my * (workArea.Height - height); }
        else
        {
            x = s.Corner is "tr" or "br" ? workArea.Right - width : workArea.Left;
            y = s.Corner is "bl" or "br" ? workArea.Bottom - height : workArea.Top;
        }
        // Max over Min rather than Math.Clamp, which throws when the window is wider than the area.
        return new(Math.Max(workArea.Left, Math.Min(x, workArea.Right - width)), Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - height)));
    }

    void ShowOrHide()
    {
        // With GameOnly it shows over the game, and while the menu is open so that it can be dragged.
        var show = settings.Mini && (!settings.GameOnly || menu || NativeWindows.ForegroundProcess().StartsWith("TheIsle", StringComparison.OrdinalIgnoreCase));
        if (show && !IsVisible) Show(); else if (!show && IsVisible) Hide();
    }
    void ClickThrough(bool on)
    {
        // Before the handle exists SourceInitialized applies it.
        var hwnd = new WindowInteropHelper(this).Handle;
        if (hwnd == IntPtr.Zero) return;
        var style = NativeWindows.GetWindowLongPtr(hwnd, NativeWindows.ExStyle).ToInt64() | NativeWindows.NoActivate;
        NativeWindows.SetWindowLongPtr(hwnd, NativeWindows.ExStyle, new IntPtr(on ? style | NativeWindows.Transparent : style & ~NativeWindows.Transparent));
    }
    /// <summary>The work area of the monitor the minimap is on, in WPF units.</summary>
    Rect Area()
    {
        var area = NativeWindows.WorkArea(new WindowInteropHelper(this).EnsureHandle());
        return PresentationSource.FromVisual(this)?.CompositionTarget is { } target ? Rect.Transform(area, target.TransformFromDevice) : area;
    }
}
