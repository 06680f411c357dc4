/*
 * Static entry points that can be chained to edit a window's system menu: GetSystemMenu gives the
 * menu, GetMenuItemCount an index, RemoveMenu drops that entry and DrawMenuBar repaints.
 */
using System;
using System.Runtime.InteropServices;

namespace Prinetix.SharedLibrary.General.WindowsAPIs
{
    /// <summary>
    /// Windows API calls: user32 window and menu functions, and the C runtime's memcpy (which Mono maps to libc).
    /// </summary>
    public static class WindowsInvoke
    {
        /// <summary>
        /// With MF_BYPOSITION, RemoveMenu reads uPosition as a zero-based index, so the last entry
        /// is GetMenuItemCount minus one.
        /// </summary>
        public const uint MF_BYPOSITION = 0x400;
        public const uint MF_REMOVE = 0x1000;

        [DllImport("user32.dll")]
        public static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll")]
        public static extern int GetMenuItemCount(IntPtr hMenu);

        [DllImport("user32.dll")]
        public static extern bool RemoveMenu(IntPtr hMenu, uint uPosition, uint uFlags);

        [DllImport("user32.dll")]
        public static extern bool DrawMenuBar(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int GetTopWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("user32.dll")]
        public static extern bool IsWindowVisible(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int GetWindowTextA(IntPtr hWnd, string lpString, int nMaxCount);

        [DllImport("msvcrt.dll", EntryPoint = "memcpy", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr CopyMemory(IntPtr dest, IntPtr src, UIntPtr count);

        /// <summary>
        /// The uint count is widened to the native size type, so one call copies at most 4294967295
        /// bytes; both pointers must be valid for count bytes and the two regions must not overlap.
        /// </summary>
        public static void memcpy(IntPtr dest, IntPtr src, uint count)
        {
            CopyMemory(dest, src, (UIntPtr)count);
        }
    }
}
