using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;

namespace WorkforceHelper
{
    /// <summary>
    /// Mouse and keyboard input through SendInput. Before each press the action checks that its
    /// generation still stands; what is pressed is released whatever happens after.
    /// </summary>
    public static class Input
    {
        const int WHEEL_DELTA = 120;
        const ushort VK_RETURN = 0x0D;

        // What this helper holds down right now: virtual-key codes and button names.
        static readonly List<object> held = new List<object>();

        static void Send(Native.INPUT input)
        {
            if (Native.SendInput(1, new Native.INPUT[] { input }, Marshal.SizeOf(typeof(Native.INPUT))) != 1)
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        static void Mouse(uint flags, int data)
        {
            var input = new Native.INPUT();
            input.type = Native.INPUT_MOUSE;
            input.u.mi.dwFlags = flags;
            input.u.mi.mouseData = data;
            Send(input);
        }

        static void Key(ushort vk, ushort scan, uint flags)
        {
            var input = new Native.INPUT();
            input.type = Native.INPUT_KEYBOARD;
            input.u.ki.wVk = vk;
            input.u.ki.wScan = scan;
            input.u.ki.dwFlags = flags;
            Send(input);
        }

        static void Button(string button, bool down)
        {
            uint flags;
            if (button == "left") flags = down ? Native.MOUSEEVENTF_LEFTDOWN : Native.MOUSEEVENTF_LEFTUP;
            else if (button == "right") flags = down ? Native.MOUSEEVENTF_RIGHTDOWN : Native.MOUSEEVENTF_RIGHTUP;
            else flags = down ? Native.MOUSEEVENTF_MIDDLEDOWN : Native.MOUSEEVENTF_MIDDLEUP;
            Mouse(flags, 0);
            if (down) held.Add(button); else held.Remove(button);
        }

        static void VirtualKey(ushort vk, bool down)
        {
            Key(vk, 0, down ? 0 : Native.KEYEVENTF_KEYUP);
            if (down) held.Add((int)vk); else held.Remove((int)vk);
        }

        public static void MoveTo(int x, int y)
        {
            if (!Native.SetCursorPos(x, y)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        public static void Click(int x, int y, string button, int count, long generation)
        {
            if (button != "left" && button != "right" && button != "middle")
                throw new HelperException("bad_request", "button must be left, right or middle.");
            Guard.Window(x, y);
            MoveTo(x, y);
            for (int i = 0; i < count; i++)
            {
                Guard.Still(generation);
                Button(button, true);
                Button(button, false);
            }
        }

        /// <summary>The point and the window there, as it stands after a click.</summary>
        public static Dictionary<string, object> At(int x, int y)
        {
            var r = new Dictionary<string, object>();
            r["x"] = x;
            r["y"] = y;
            IntPtr root = Native.RootAt(x, y);
            if (root != IntPtr.Zero) r["window"] = Windows.Describe(root, Native.GetForegroundWindow(), null);
            return r;
        }

        /// <summary>
        /// Turns the wheel one notch at a time, vertical (dy, positive is down) then horizontal
        /// (dx, positive is right).
        /// </summary>
        public static void Scroll(bool atPoint, int x, int y, int dx, int dy)
        {
            if (atPoint) MoveTo(x, y);
            long generation = Presence.Generation;
            int planned = Math.Abs(dx) + Math.Abs(dy);
            for (int turned = 0; turned < planned; turned++)
            {
                if (Presence.Generation != generation) throw new WheelStoppedException(turned, planned);
                if (turned < Math.Abs(dy)) Mouse(Native.MOUSEEVENTF_WHEEL, dy > 0 ? -WHEEL_DELTA : WHEEL_DELTA);
                else Mouse(Native.MOUSEEVENTF_HWHEEL, dx > 0 ? WHEEL_DELTA : -WHEEL_DELTA);
                // A pause per notch gives the view time to move and the person time to be noticed.
                Thread.Sleep(40);
            }
        }

        /// <summary>The text as Unicode key events; a line break is the Enter key.</summary>
        public static void Type(string text, long generation)
        {
            Guard.Foreground();
            foreach (char c in text)
            {
                if (c == '\r') continue;
                Guard.Still(generation);
                if (c == '\n')
                {
                    VirtualKey(VK_RETURN, true);
                    VirtualKey(VK_RETURN, false);
                    continue;
                }
                Key(0, c, Native.KEYEVENTF_UNICODE);
                Key(0, c, Native.KEYEVENTF_UNICODE | Native.KEYEVENTF_KEYUP);
            }
        }

        /// <summary>
        /// The keys pressed in order and released in reverse, repeat times. Every code must be a
        /// whole number from 1 to 254.
        /// </summary>
        public static void Chord(List<object> vks, int repeat, long generation)
        {
            if (vks == null || vks.Count == 0) throw new HelperException("bad_request", "vks must list 1 or more key codes.");
            var codes = new List<ushort>();
            foreach (object vk in vks)
            {
                double code = vk is double ? (double)vk : 0;
                if (code < 1 || code > 254 || code != Math.Floor(code))
                    throw new HelperException("bad_request", "Each key code must be a number from 1 to 254.");
                codes.Add((ushort)code);
            }
            Guard.Foreground();
            for (int r = 0; r < repeat; r++)
            {
                int pressed = 0;
                try
                {
                    foreach (ushort code in codes)
                    {
                        Guard.Still(generation);
                        VirtualKey(code, true);
                        pressed++;
                    }
                }
                finally
                {
                    for (int i = pressed - 1; i >= 0; i--) VirtualKey(codes[i], false);
                }
            }
        }

        /// <summary>Lets go of whatever this helper still holds, and says what that was.</summary>
        public static List<object> Release()
        {
            var released = new List<object>(held);
            for (int i = released.Count - 1; i >= 0; i--)
            {
                try
                {
                    if (released[i] is string) Button((string)released[i], false);
                    else VirtualKey((ushort)(int)released[i], false);
                }
                catch (Win32Exception) { }
            }
            held.Clear();
            return released;
        }
    }
}
