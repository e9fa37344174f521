/*
 * Turns a native window handle into a WPF WindowState by asking user32 in turn whether the handle
 * is a window, minimized, then maximized.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin
{
    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsZoomed(IntPtr hWnd);

        /// <summary>
        /// The state of a native window, or null when the handle names no window.
        /// </summary>
        public static WindowState? GetWindowState(IntPtr hwnd)
        {
            // A closed or invalid handle yields null before any state is read.
            if (!IsWindow(hwnd))
                return null;

            if (IsIconic(hwnd))
                return WindowState.Minimized;

            // A live window that is neither minimized nor maximized counts as Normal.
            return IsZoomed(hwnd) ? WindowState.Maximized : WindowState.Normal;
        }
    }
}
