/*
 * Switches a WPF window's title bar between dark and light by setting a DWM attribute on the
 * window's native handle. Nothing happens before Windows 10, or while the window has no handle
 * yet, so the call only takes effect once the handle exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Appearance;

namespace ADTermPro.Services;

public static class WindowThemeService
{
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int attrValue, int attrSize);

    public static void ApplyTitleBarTheme(Window window, ApplicationTheme theme)
    {
        if (!OperatingSystem.IsWindowsVersionAtLeast(10))
            return;

        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == nint.Zero) return;

        var useDark = theme == ApplicationTheme.Dark ? 1 : 0;
        // A nonzero return is a failed HRESULT; the same value is then tried once with a second
        // attribute id, and that result is ignored.
        if (DwmSetWindowAttribute(hwnd, 20, ref useDark, sizeof(int)) != 0)
            DwmSetWindowAttribute(hwnd, 19, ref useDark, sizeof(int));
    }
}
