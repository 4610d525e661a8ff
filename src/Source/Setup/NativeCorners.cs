/*
 * Declares P/Invoke signatures for GDI and user32 region calls, plus a struct laid out like the
 * native RECT so GetWindowRect can fill it directly.
 */
using System;
using System.Runtime.InteropServices;

namespace BraneVia
{
    // The Win32 calls that round the borderless window with a window region.
    internal static class NativeCorners
    {
        /// <summary>
        /// Sequential layout keeps the four ints in native RECT order; reordering the fields would
        /// scramble the coordinates.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRoundRectRgn(int left, int top, int right, int bottom, int widthEllipse, int heightEllipse);

        /// <summary>
        /// After a successful call the system owns the region handle, so the caller must not delete
        /// it.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowRgn(IntPtr window, IntPtr region, bool redraw);

        /// <summary>
        /// Copies the window's region into a region handle the caller has already created.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int GetWindowRgn(IntPtr window, IntPtr region);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr window, out Rect rect);

        [DllImport("gdi32.dll")]
        public static extern bool PtInRegion(IntPtr region, int x, int y);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr handle);
    }
}
