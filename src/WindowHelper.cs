/*
 * Lists the top-level windows that could be cast, using EnumWindows. Each window is kept only if
 * it is not one of this process's own windows and IsCastable accepts it: visible, titled, not a
 * tool window, unowned and not cloaked. Each kept window is wrapped in a WindowItem with its
 * title, its process name and a square icon. No state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Text;

namespace ProjectorCast
{
    internal class WindowItem
    {
        public IntPtr Handle;
        public string Title;
        public string ProcessName;
        /// <summary>
        /// Null when neither the window nor its class gives a small icon; otherwise an iconSize by
        /// iconSize bitmap.
        /// </summary>
        public Image Icon;
    }

    internal static class WindowHelper
    {
        /// <summary>The top-level windows a user would cast, in Z order.</summary>
        public static List<WindowItem> GetWindows(int iconSize)
        {
            List<WindowItem> result = new List<WindowItem>();
            int ownPid = Process.GetCurrentProcess().Id;
            Native.EnumWindows(delegate(IntPtr hWnd, IntPtr lParam)
            {
                uint pid;
                Native.GetWindowThreadProcessId(hWnd, out pid);
                string title = GetTitle(hWnd);
                // Returning true keeps EnumWindows going, so a skipped window does not end the
                // listing.
                if (pid == ownPid || !IsCastable(hWnd, title)) return true;
                result.Add(new WindowItem { Handle = hWnd, Title = title, ProcessName = ProcessNameOf(pid), Icon = GetIcon(hWnd, iconSize) });
                return true;
            }, IntPtr.Zero);
            return result;
        }

        static bool IsCastable(IntPtr hWnd, string title)
        {
            if (!Native.IsWindowVisible(hWnd) || title.Length == 0) return false;
            if ((Native.GetWindowLong(hWnd, Native.GWL_EXSTYLE) & Native.WS_EX_TOOLWINDOW) != 0) return false;
            // Owned windows, such as dialogs, are left out.
            if (Native.GetWindow(hWnd, Native.GW_OWNER) != IntPtr.Zero) return false;
            int cloaked;
            // A failed DWM query (nonzero HRESULT) counts as not cloaked, so the window is kept; a
            // cloaked window is dropped even though IsWindowVisible reported it.
            return Native.DwmGetWindowAttribute(hWnd, Native.DWMWA_CLOAKED, out cloaked, sizeof(int)) != 0 || cloaked == 0;
        }

        static string GetTitle(IntPtr hWnd)
        {
            int len = Native.GetWindowTextLength(hWnd);
            if (len <= 0) return "";
            // One extra character leaves room for the terminating null, which GetWindowText counts
            // in its buffer size.
            StringBuilder sb = new StringBuilder(len + 1);
            Native.GetWindowText(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        static string ProcessNameOf(uint pid)
        {
            // The process may exit after enumeration; the name is then empty.
            try { using (Process p = Process.GetProcessById((int)pid)) return p.ProcessName; }
            catch { return ""; }
        }

        static Image GetIcon(IntPtr hWnd, int size)
        {
            IntPtr icon;
            // The 100 ms timeout and the abort-if-hung flag stop a hung window from stalling the
            // listing; on failure the class small icon is tried.
            Native.SendMessageTimeout(hWnd, Native.WM_GETICON, (IntPtr)Native.ICON_SMALL2, IntPtr.Zero, 0x2 /* SMTO_ABORTIFHUNG */, 100, out icon);
            if (icon == IntPtr.Zero) icon = new IntPtr(Native.GetClassLong(hWnd, Native.GCL_HICONSM));
            if (icon == IntPtr.Zero) return null;
            using (Icon i = Icon.FromHandle(icon))
            using (Bitmap b = i.ToBitmap())
                return new Bitmap(b, size, size);
        }
    }
}
