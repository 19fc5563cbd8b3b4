using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace WorkforceHelper
{
    /// <summary>
    /// Whether a person is at the computer. Low-level hooks count every mouse and keyboard event
    /// that was not injected; the helper's own SendInput events carry the injected flag and do not
    /// count.
    /// </summary>
    public static class Presence
    {
        const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
        // KBDLLHOOKSTRUCT.flags sits at offset 8 and MSLLHOOKSTRUCT.flags at offset 12.
        const int LLKHF_INJECTED = 0x10, LLMHF_INJECTED = 0x1;

        static long generation;
        static int lastHuman;
        // The delegates are kept in fields so the collector does not free them while hooked.
        static Native.HookProc keyboard, mouse;

        /// <summary>Counts human input; moves whenever the person types, clicks or moves the mouse.</summary>
        public static long Generation { get { return Interlocked.Read(ref generation); } }

        /// <summary>
        /// Installs the hooks on a thread of their own, which pumps the messages they need.
        /// </summary>
        public static void Start()
        {
            var info = new Native.LASTINPUTINFO();
            info.cbSize = Marshal.SizeOf(info);
            // Until the hooks see an event, the last input Windows knows of stands in.
            lastHuman = Native.GetLastInputInfo(ref info) ? (int)info.dwTime : Environment.TickCount;
            keyboard = (code, wParam, lParam) => Seen(code, wParam, lParam, 8, LLKHF_INJECTED);
            mouse = (code, wParam, lParam) => Seen(code, wParam, lParam, 12, LLMHF_INJECTED);
            new Thread(delegate()
            {
                IntPtr module = Native.GetModuleHandle(null);
                Native.SetWindowsHookEx(WH_KEYBOARD_LL, keyboard, module, 0);
                Native.SetWindowsHookEx(WH_MOUSE_LL, mouse, module, 0);
                Native.MSG msg;
                while (Native.GetMessage(out msg, IntPtr.Zero, 0, 0) > 0) { }
            }) { IsBackground = true, Name = "presence" }.Start();
        }

        static IntPtr Seen(int code, IntPtr wParam, IntPtr lParam, int flagsOffset, int injected)
        {
            if (code >= 0 && (Marshal.ReadInt32(lParam, flagsOffset) & injected) == 0)
            {
                lastHuman = Environment.TickCount;
                Interlocked.Increment(ref generation);
            }
            return Native.CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
        }

        public static Dictionary<string, object> Read()
        {
            var r = new Dictionary<string, object>();
            r["idleMs"] = unchecked(Environment.TickCount - lastHuman) & int.MaxValue;
            r["generation"] = Generation;
            return r;
        }
    }
}
