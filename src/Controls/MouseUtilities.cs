/*
 * Reads the cursor's screen position through the Win32 GetCursorPos call and converts it into the
 * coordinate space of a given WPF visual, so callers can get the mouse point outside a mouse
 * event.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows;

namespace Rendario.Infra.LogViewer.Controls
{
    public class MouseUtilities
    {
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        static extern bool GetCursorPos(ref Win32Point pt);

        [DllImport("user32.dll")]
        static extern bool ScreenToClient(IntPtr hwnd, ref Win32Point pt);
        public static Point GetMousePosition(Visual relativeTo)
        {
            Win32Point mouse = new Win32Point();
            GetCursorPos(ref mouse);
            // PointFromScreen works only while the visual is attached to a presentation source;
            // otherwise WPF throws.
            return relativeTo.PointFromScreen(new Point(mouse.X, mouse.Y));
        }

        /// <summary>
        /// Two sequential 32-bit fields match the layout of the Win32 POINT structure that
        /// GetCursorPos fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public Int32 X;
            public Int32 Y;
        };
    }
}
