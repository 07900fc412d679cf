/*
 * Win32 SetWindowPos import plus the handle and flags that callers pass to make a window topmost.
 */
using System.Runtime.InteropServices;

namespace EvvoFen.Host;

internal static class NativeMethods
{
    private const uint SWP_NOSIZE = 0x0001;
    private const uint SWP_NOMOVE = 0x0002;

    internal static readonly IntPtr HWND_TOPMOST = new(-1);
    /// <summary>
    /// These flags make SetWindowPos ignore its x, y, cx and cy arguments.
    /// </summary>
    internal const uint TopmostFlags = SWP_NOMOVE | SWP_NOSIZE;

    [DllImport("user32.dll")]
    internal static extern bool SetWindowPos(
        IntPtr hWnd, IntPtr hWndInsertAfter,
        int x, int y, int cx, int cy, uint uFlags);
}
