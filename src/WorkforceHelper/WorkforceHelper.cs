using System;
using System.Collections.Generic;
using System.Text;
using System.Security.Principal;

namespace WorkforceHelper
{
    public class HelperException : Exception
    {
        /// <summary>
        /// A machine-readable code next to the message, such as "human_active" or
        /// "protected_desktop".
        /// </summary>
        public readonly string Code;
        public HelperException(string code, string message) : base(message) { Code = code; }
    }

    public class WheelStoppedException : HelperException
    {
        /// <summary>
        /// Holds the turned and planned notch counts so callers can report how far the wheel got.
        /// </summary>
        public readonly Dictionary<string, object> Wheel = new Dictionary<string, object>();

        public WheelStoppedException(int turned, int planned)
            : base("human_active", "The person moved the mouse while the wheel was turning: " + turned
                + " of " + planned + " notches had turned and stay turned. Look at the view before scrolling again.")
        {
            Wheel["turned"] = turned;
            Wheel["planned"] = planned;
        }
    }

    /// <summary>
    /// What the active Windows desktop is, asked from the thread rather than
    /// assumed. Nobody can watch a secure desktop, so once one is active the
    /// helper stops.
    /// </summary>
    public static class SecureDesktop
    {
        // user32.GetUserObjectInformation indexes.
        const int UOI_NAME = 2;
        const int UOI_IO = 6;
        const int TokenUIAccess = 26;     // advapi32.TOKEN_INFORMATION_CLASS

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern IntPtr GetThreadDesktop(uint thread);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", CharSet = System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        static extern bool NameOf(IntPtr desktop, int index, StringBuilder name, int size, out int needed);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetUserObjectInformationW", ExactSpelling = true)]
        static extern bool InputFlag(IntPtr desktop, int index, out int receivesInput, int size, out int needed);

        [System.Runtime.InteropServices.DllImport("advapi32.dll")]
        static extern bool GetTokenInformation(IntPtr token, int info, out int value, int size, out int needed);

        // Only an ordinary token counts: not SYSTEM, not an administrator and
        // without uiAccess.
        static bool OrdinaryToken()
        {
            using (WindowsIdentity self = WindowsIdentity.GetCurrent())
            {
                if (self.IsSystem || new WindowsPrincipal(self).IsInRole(WindowsBuiltInRole.Administrator))
                    return false;
                int value, needed;
                // Reads TokenUIAccess as a 4-byte value. A failed call counts as not ordinary.
                return GetTokenInformation(self.Token, TokenUIAccess, out value, 4, out needed) && value == 0;
            }
        }

        /// <summary>
        /// Work may go ahead only for an ordinary token on the Default desktop
        /// while that desktop receives input.
        /// </summary>
        public static bool Allows(string name, bool receivesInput, bool ordinaryToken)
        {
            // The comparison is ordinal, so only "Default" in exactly this case passes.
            return ordinaryToken && receivesInput && string.Equals(name, "Default", StringComparison.Ordinal);
        }

        /// <summary>
        /// Throws unless the thread's desktop is one that work may go ahead on.
        /// </summary>
        public static void RequireDefault()
        {
            try
            {
                IntPtr desktop = GetThreadDesktop(Native.GetCurrentThreadId());
                StringBuilder name = new StringBuilder(256);
                int needed, input;
                // NameOf takes a size in bytes, so 256 UTF-16 characters make 512. Allows receives
                // true because OrdinaryToken was already checked earlier in this chain.
                if (OrdinaryToken() && desktop != IntPtr.Zero
                    && NameOf(desktop, UOI_NAME, name, name.Capacity * 2, out needed)
                    && InputFlag(desktop, UOI_IO, out input, 4, out needed)
                    && Allows(name.ToString(), input != 0, true))
                    return;
            }
            catch (Exception) { }
            // A failed call, a zero desktop or any exception all end here, so work never proceeds
            // when the desktop cannot be determined.
            throw new HelperException("protected_desktop",
                "The active Windows desktop is unavailable in Secure mode.");
        }
    }

    public class AppWindowException : HelperException
    {
        public readonly Dictionary<string, object> App;
        public AppWindowException(string message, Dictionary<string, object> app) : base("app_window", message) { App = app; }
    }
}
