using System.Runtime.InteropServices;

namespace CalreZa;

/// <summary>
/// The user32 calls of the minimap (click-through style, game in front, monitor), the HOME hotkey
/// and push-to-talk.
/// </summary>
public static class NativeWindows
{
    public const int ExStyle = -20, WmHotkey = 0x0312, VkHome = 0x24, VkT = 0x54;
    /// <summary>WS_EX_TRANSPARENT lets clicks through; WS_EX_NOACTIVATE never takes the focus from the game.</summary>
    public const long Transparent = 0x20, NoActivate = 0x08000000;
    /// <summary>MOD_NOREPEAT: a held key toggles once.</summary>
    public const uint NoRepeat = 0x4000;

    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")] public static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")] public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value);
    [DllImport("user32.dll")] public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);
    [DllImport("user32.dll")] public static extern bool UnregisterHotKey(IntPtr hWnd, int id);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr hWnd, uint flags);
    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
    struct Box { public int Left, Top, Right, Bottom; }
    struct MonitorInfo { public int Size; public Box Monitor, Work; public uint Flags; }

    /// <summary>The high bit is set while the key is held, whichever window has the focus.</summary>
    public static bool KeyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
    /// <summary>The process name of the window in the foreground; "" when it is gone.</summary>
    public static string ForegroundProcess()
    {
        GetWindowThreadProcessId(GetForegroundWindow(), out var id);
        try { using var process = Process.GetProcessById((int)id); return process.ProcessName; }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException) { return ""; }
    }
    /// <summary>The work area (screen less the taskbar) of the monitor nearest the window, in device pixels.</summary>
    public static Rect WorkArea(IntPtr hWnd)
    {
        // 2 is MONITOR_DEFAULTTONEAREST, so a window off every screen still gets a monitor.
        var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
        GetMonitorInfo(MonitorFromWindow(hWnd, 2), ref info);
        return new Rect(info.Work.Left, info.Work.Top, info.Work.Right - info.Work.Left, info.Work.Bottom - info.Work.Top);
    }
}
