using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace WorkforceHelper
{
    /// <summary>
    /// The top-level windows: listed, described and brought to the front.
    /// </summary>
    public static class Windows
    {
        const int SW_RESTORE = 9;

        public static Dictionary<string, object> List()
        {
            var found = new List<object>();
            IntPtr foreground = Native.GetForegroundWindow();
            // One process name lookup per pid, however many windows it has.
            var names = new Dictionary<int, string>();
            Native.EnumWindows((hwnd, data) =>
            {
                if (Native.IsWindowVisible(hwnd) && Native.GetWindowTextLength(hwnd) > 0)
                    found.Add(Describe(hwnd, foreground, names));
                return true;
            }, IntPtr.Zero);
            var r = new Dictionary<string, object>();
            r["windows"] = found;
            return r;
        }

        /// <summary>Brings the window to the foreground, under the app guard.</summary>
        public static Dictionary<string, object> Focus(IntPtr hwnd)
        {
            Guard.App(Native.PidOf(hwnd));
            if (Native.IsIconic(hwnd)) Native.ShowWindow(hwnd, SW_RESTORE);
            // Windows lets only the foreground thread hand the foreground on, so this thread joins
            // its input for the moment of the switch.
            uint pid;
            uint mine = Native.GetCurrentThreadId();
            uint theirs = Native.GetWindowThreadProcessId(Native.GetForegroundWindow(), out pid);
            bool attached = theirs != 0 && theirs != mine && Native.AttachThreadInput(mine, theirs, true);
            try { Native.SetForegroundWindow(hwnd); }
            finally { if (attached) Native.AttachThreadInput(mine, theirs, false); }
            return Describe(hwnd, Native.GetForegroundWindow(), null);
        }

        /// <summary>
        /// {hwnd, title, pid, app, rect, foreground, minimized}. <paramref name="names"/> caches
        /// process names by pid when given.
        /// </summary>
        public static Dictionary<string, object> Describe(IntPtr hwnd, IntPtr foreground, Dictionary<int, string> names)
        {
            var r = new Dictionary<string, object>();
            r["hwnd"] = hwnd.ToInt64();
            int length = Native.GetWindowTextLength(hwnd);
            var title = new StringBuilder(Math.Min(512, length + 1));
            if (length > 0) Native.GetWindowText(hwnd, title, title.Capacity);
            r["title"] = Args.Clip(title.ToString(), 200);
            int pid = Native.PidOf(hwnd);
            string name;
            if (names == null || !names.TryGetValue(pid, out name))
            {
                name = AppName(pid);
                if (names != null) names[pid] = name;
            }
            r["pid"] = pid;
            r["app"] = name;
            Native.RECT rect;
            if (Native.GetWindowRect(hwnd, out rect))
                r["rect"] = Screens.Box(rect);
            r["foreground"] = hwnd == foreground;
            if (Native.IsIconic(hwnd)) r["minimized"] = true;
            return r;
        }

        /// <summary>The process's image name, e.g. "notepad.exe"; "" when it cannot be read.</summary>
        public static string AppName(int pid)
        {
            try
            {
                using (Process process = Process.GetProcessById(pid)) return process.ProcessName + ".exe";
            }
            catch (Exception) { return ""; }
        }
    }
}
