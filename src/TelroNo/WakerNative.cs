// Everything that needs the OS, in one place: the active session, the logged-in user's own
// token and profile, and process start/observe with the pid and exit code we need.
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace TelroNo
{
    internal static class WakerNative
    {
        [DllImport("kernel32.dll")] public static extern uint WTSGetActiveConsoleSessionId();
        /// <summary>
        /// The value WTSGetActiveConsoleSessionId returns when no session is attached to the
        /// console.
        /// </summary>
        public const uint NoSession = 0xFFFFFFFF;

        private const uint TOKEN_ALL_ACCESS = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const int TokenElevationType = 18;
        private const int TokenLinkedToken = 19;
        private const int TokenElevationTypeFull = 2;
        private const uint CREATE_UNICODE_ENVIRONMENT = 0x400;
        private const uint CREATE_NO_WINDOW = 0x08000000;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
        private const uint STILL_ACTIVE = 259;
        /// <summary>
        /// The KNOWNFOLDERID for LocalAppData.
        /// </summary>
        private static readonly Guid LocalAppDataFolder = new Guid("F1B32785-6FBA-4FCF-9D55-7B8E7F157091");

        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder name, ref int size);
        [DllImport("wtsapi32.dll", SetLastError = true)] private static extern bool WTSQueryUserToken(uint session, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr duplicate);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int info, int length, out int returned);
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int infoClass, out IntPtr info, int length, out int returned);
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(
            IntPtr token, string application, string commandLine, IntPtr processAttributes, IntPtr threadAttributes,
            bool inheritHandles, uint flags, IntPtr environment, string currentDirectory,
            ref STARTUPINFO startup, out PROCESS_INFORMATION info);
        [DllImport("userenv.dll", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
        [DllImport("userenv.dll", SetLastError = true)] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern int SHGetKnownFolderPath(
            [MarshalAs(UnmanagedType.LPStruct)] Guid folder, uint flags, IntPtr token, out IntPtr path);
        [DllImport("ole32.dll")] private static extern void CoTaskMemFree(IntPtr memory);

        public static bool QueryUserToken(uint session, out IntPtr token)
        {
            token = IntPtr.Zero;
            // A success that hands back no token is treated as failure; on success the caller owns
            // the token and must Close it.
            return WTSQueryUserToken(session, out token) && token != IntPtr.Zero;
        }

        public static void Close(IntPtr handle) { if (handle != IntPtr.Zero) CloseHandle(handle); }

        public static string SidOf(IntPtr token)
        {
            using (WindowsIdentity identity = new WindowsIdentity(token))
            {
                return identity.User != null ? identity.User.Value : "";
            }
        }

        /// <summary>
        /// A PRIMARY duplicate of the user's token: from a Session-0 LocalSystem service
        /// WTSQueryUserToken's token is duplicated as a primary token before it is used to
        /// start anything. UAC-enabled interactive users carry an elevation pair: the linked
        /// limited half is lifted before duplicating, so the child runs unelevated; without a
        /// pair the token's own level is kept.
        /// </summary>
        public static IntPtr PrimaryCopy(IntPtr token, out string note)
        {
            note = "";
            IntPtr effective = token;
            IntPtr linked = IntPtr.Zero;
            IntPtr duplicate = IntPtr.Zero;
            try
            {
                int elevation;
                int returned;
                // A full elevation type means this is the elevated half of a UAC pair.
                if (GetTokenInformation(token, TokenElevationType, out elevation, 4, out returned) && elevation == TokenElevationTypeFull)
                {
                    // The linked token is a new handle owned here and closed in the finally below.
                    if (GetTokenInformation(token, TokenLinkedToken, out linked, IntPtr.Size, out returned) && linked != IntPtr.Zero)
                    {
                        // The caller owns the returned duplicate and must close it.
                        if (DuplicateTokenEx(linked, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out duplicate))
                        { note = "limited"; return duplicate; }
                        // If duplicating the limited half fails, the full token is duplicated
                        // instead and the note says so.
                        duplicate = IntPtr.Zero;
                    }
                    note = "full (no limited half)";
                }
                // Win32Exception picks up the last Win32 error set by DuplicateTokenEx.
                if (!DuplicateTokenEx(effective, TOKEN_ALL_ACCESS, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out duplicate))
                    throw new Win32Exception();
                return duplicate;
            }
            finally { if (linked != IntPtr.Zero) CloseHandle(linked); }
        }

        /// <summary>The user's LocalAppData directory: SHGetKnownFolderPath through the user's
        /// token first, then the registry's ProfileList entry for the SID. From Session 0,
        /// Environment.GetFolderPath would answer with the service's own directory.</summary>
        public static string LocalAppData(IntPtr token, string userSid)
        {
            IntPtr raw;
            try
            {
                // Zero is S_OK; the returned buffer belongs to the caller and is freed with
                // CoTaskMemFree even if it reads empty.
                if (SHGetKnownFolderPath(LocalAppDataFolder, 0, token, out raw) == 0 && raw != IntPtr.Zero)
                {
                    try
                    {
                        string value = Marshal.PtrToStringUni(raw);
                        if (!string.IsNullOrEmpty(value)) return value;
                    }
                    finally { CoTaskMemFree(raw); }
                }
            }
            catch (Exception) { /* fall through to the registry */ }
            // No ProfileList key, or no ProfileImagePath under it, gives null.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + userSid))
            {
                string profile = key == null ? null : key.GetValue("ProfileImagePath") as string;
                if (string.IsNullOrEmpty(profile)) return null;
                // ProfileImagePath may hold %VARIABLES%; they are expanded against this process's
                // environment.
                return Path.Combine(Environment.ExpandEnvironmentVariables(profile), "AppData", "Local");
            }
        }

        /// <summary>The image file name of a live process, or <c>null</c> when it is gone or
        /// cannot be queried.</summary>
        public static string ImageOf(long pid)
        {
            // A pid outside the DWORD range cannot name a process.
            if (pid <= 0 || pid > 0xFFFFFFFFL) return null;
            IntPtr process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, (uint)pid);
            if (process == IntPtr.Zero) return null;
            try
            {
                uint code;
                // An opened handle can still belong to a process that has exited; only
                // STILL_ACTIVE counts as live.
                if (!GetExitCodeProcess(process, out code) || code != STILL_ACTIVE) return null;
                StringBuilder name = new StringBuilder(1024);
                // Size is in characters; a path longer than 1024 fails the query and gives null.
                int size = name.Capacity;
                if (!QueryFullProcessImageName(process, 0, name, ref size)) return null;
                // Only the file name is kept, e.g. C:\x\App.exe gives App.exe, the form WakerFacts
                // compares case-insensitively.
                return Path.GetFileName(name.ToString());
            }
            finally { CloseHandle(process); }
        }

        /// <summary>The user's environment as <c>NAME=value</c> entries — what the desktop user
        /// had; the caller decides what the child needs on top.</summary>
        public static List<string> UserEnvironment(IntPtr token)
        {
            IntPtr block;
            // inherit false: the block holds the user's variables, not this service's.
            if (!CreateEnvironmentBlock(out block, token, false)) throw new Win32Exception();
            try
            {
                List<string> entries = new List<string>();
                int offset = 0;
                while (true)
                {
                    // Entries are NUL-terminated UTF-16; an empty string is the final NUL. "A=1"
                    // advances the offset by 8 bytes.
                    string entry = Marshal.PtrToStringUni(new IntPtr(block.ToInt64() + offset));
                    if (string.IsNullOrEmpty(entry)) break;
                    entries.Add(entry);
                    offset += (entry.Length + 1) * 2;
                }
                return entries;
            }
            finally { DestroyEnvironmentBlock(block); }
        }

        /// <summary>Start the child as the user. Returns the kernel pid; the process handle is
        /// returned through <paramref name="process"/> so exit status stays observable.</summary>
        public static int Start(IntPtr userToken, string exe, string commandLine, string currentDirectory,
                                string desktop, string environmentBlock, out IntPtr process)
        {
            process = IntPtr.Zero;
            // The block is freed once CreateProcessAsUser returns.
            IntPtr block = Marshal.StringToHGlobalUni(environmentBlock);
            try
            {
                STARTUPINFO startup = new STARTUPINFO();
                startup.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                startup.lpDesktop = desktop;
                PROCESS_INFORMATION info;
                // The block is UTF-16, so CREATE_UNICODE_ENVIRONMENT is required; no handles are
                // inherited from the service.
                if (!CreateProcessAsUser(userToken, exe, commandLine, IntPtr.Zero, IntPtr.Zero,
                    false, CREATE_UNICODE_ENVIRONMENT | CREATE_NO_WINDOW, block, currentDirectory,
                    ref startup, out info))
                {
                    throw new Win32Exception();
                }
                // The thread handle is not needed; the process handle passes to the caller, who
                // must Close it.
                CloseHandle(info.hThread);
                process = info.hProcess;
                return info.dwProcessId;
            }
            finally { Marshal.FreeHGlobal(block); }
        }

        /// <summary>The child's exit code once it is gone, otherwise <c>-1</c> ("unknown").</summary>
        public static long ExitCodeOf(IntPtr process)
        {
            uint code;
            if (process == IntPtr.Zero || !GetExitCodeProcess(process, out code) || code == STILL_ACTIVE) return WakerBackoff.UnknownExit;
            return code;
        }

        /// <summary>
        /// Field order and sizes must match the Win32 layout exactly for the marshaller.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        /// <summary>
        /// Unicode so the string fields marshal as wide-character pointers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }
    }
}
