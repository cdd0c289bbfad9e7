/*
 * Gives the borderless window the system's translucent backdrop through Windows' DWM attributes: a
 * dark frame, the transient-window (acrylic) backdrop and the frame extended over the whole client
 * area. Returns false where Windows refuses, and the window then paints its Page brush.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace HookshotBuilder;

internal static class Glass
{
    const int UseImmersiveDarkMode = 20, SystemBackdropType = 38, TransientWindow = 3;

    [StructLayout(LayoutKind.Sequential)]
    struct Margins { public int Left, Right, Top, Bottom; }

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref Margins margins);

    public static bool Apply(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        var source = HwndSource.FromHwnd(hwnd);
        if (source?.CompositionTarget == null) return false;
        int dark = 1, backdrop = TransientWindow;
        DwmSetWindowAttribute(hwnd, UseImmersiveDarkMode, ref dark, sizeof(int));
        // Windows before 11 22H2 has no backdrop attribute and answers with an error.
        if (DwmSetWindowAttribute(hwnd, SystemBackdropType, ref backdrop, sizeof(int)) != 0) return false;
        var all = new Margins { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        if (DwmExtendFrameIntoClientArea(hwnd, ref all) != 0) return false;
        source.CompositionTarget.BackgroundColor = Colors.Transparent;
        return true;
    }
}
