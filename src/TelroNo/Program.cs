/*
 * Runs as one of two roles picked by the first argument. As a Windows service, Broker passes the
 * SID from its command line to a WakerSupervisor, starts it in OnStart, stops it in OnStop and
 * pokes it on a logon, console connect or unlock. As the shell job, ShellJob starts the command
 * given in args[1] onward inside a job object, waits for it and returns its exit code. End of the
 * shell job's own standard input terminates the whole job. Log is the shared append-only file log
 * that the broker and the supervisor write to.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;

namespace TelroNo
{
    /// <summary>
    /// TelroNo.exe: the shell-job role when args[0] names it, otherwise the broker service for the
    /// one user whose SID the service's command line gives.
    /// </summary>
    static class Program
    {
        internal static int Main(string[] args)
        {
            // The shell-job role exits with the code from ShellJob.Run. Every other first
            // argument, or none, selects the service role.
            if (args.Length > 0 && args[0] == ShellJob.Role) return ShellJob.Run(args);
            // args[0] is taken as the user SID, or "" when there are no arguments. ServiceBase.Run
            // blocks until the service is stopped.
            ServiceBase.Run(new Broker(args.Length > 0 ? args[0] : ""));
            return 0;
        }

        /// <summary>
        /// One UTC-stamped line in %ProgramData%\BelsaVo\logs\broker.log, deleted and started
        /// afresh past 1 MB. Never throws.
        /// </summary>
        internal static void Log(string line)
        {
            try
            {
                // CommonApplicationData is machine-wide, so the service role and the shell-job
                // role write to the same log.
                string logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "BelsaVo", "logs");
                Directory.CreateDirectory(logs);
                string file = Path.Combine(logs, "broker.log");
                FileInfo info = new FileInfo(file);
                // The size is checked before appending, so the file may grow past 1,048,576 bytes
                // by the line just written; the next call then clears it.
                if (info.Exists && info.Length > 1024 * 1024) File.Delete(file);
                // The timestamp uses invariant culture with literal T and Z, so every line has the
                // same sortable ISO 8601 UTC form with milliseconds. UTF8Encoding(false) writes no
                // byte-order mark on each append.
                File.AppendAllText(file, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
                    + " " + line + "\n", new UTF8Encoding(false));
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// The broker: supervises the wake helpers while the service runs, and looks again at once
    /// when someone signs in, connects to the console or unlocks it.
    /// </summary>
    sealed class Broker : ServiceBase
    {
        /// <summary>
        /// Compared against the SID of whoever holds the console, and the only user whose
        /// registrations are read.
        /// </summary>
        readonly string userSid;
        /// <summary>
        /// Stays null until OnStart runs, which is why OnStop and OnSessionChange check it first.
        /// </summary>
        WakerSupervisor supervisor;

        internal Broker(string userSid)
        {
            this.userSid = userSid;
            ServiceName = "TelroNo";
            // Without this flag the service control manager never delivers session events, and
            // OnSessionChange is never called.
            CanHandleSessionChangeEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            Program.Log("broker started for " + userSid);
            supervisor = new WakerSupervisor(userSid);
            supervisor.Start();
        }

        protected override void OnStop()
        {
            // The supervisor is not cleared, so a later session event may still call Poke; Tick
            // then sees that it is stopped and returns.
            if (supervisor != null) supervisor.Stop();
            Program.Log("broker stopped");
        }

        protected override void OnSessionChange(SessionChangeDescription change)
        {
            // Only these three reasons can put a new or returning user at the console. Logoff,
            // lock and disconnect wait for the next timer tick.
            if (supervisor != null && (change.Reason == SessionChangeReason.SessionLogon
                || change.Reason == SessionChangeReason.ConsoleConnect
                || change.Reason == SessionChangeReason.SessionUnlock))
                supervisor.Poke();
        }
    }

    /// <summary>
    /// Starts one command in a job object, with only NUL as input plus copies of this process's
    /// stdout and stderr, and returns its exit code. Stdin is the control channel: when it closes,
    /// the job is terminated.
    /// </summary>
    static class ShellJob
    {
        /// <summary>
        /// Main compares args[0] to this string, ordinally and case-sensitively, to choose this
        /// role over the service role.
        /// </summary>
        internal const string Role = "shell-job-v1";
        internal const string Capability = "allatia-shell-job-v1";

        // The ExtendedLimits struct is positional; a typed field keeps that
        // layout inspectable rather than hiding it in opaque bytes.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct ExtendedLimits
        {
            /// <summary>
            /// Field order and types must match the Win32 JOBOBJECT_EXTENDED_LIMIT_INFORMATION
            /// layout exactly. The six ulong counters take the place of the embedded IO_COUNTERS.
            /// </summary>
            internal BasicLimits Basic;
            internal ulong ReadOperationCount, WriteOperationCount, OtherOperationCount;
            internal ulong ReadTransferCount, WriteTransferCount, OtherTransferCount;
            internal UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct BasicLimits
        {
            /// <summary>
            /// Mirrors JOBOBJECT_BASIC_LIMIT_INFORMATION. Only Flags is ever set; the other fields
            /// stay zero.
            /// </summary>
            internal long ProcessTime, JobTime;
            internal uint Flags;
            internal UIntPtr MinimumWorkingSet, MaximumWorkingSet;
            internal uint ActiveProcessLimit;
            internal UIntPtr Affinity;
            internal uint Priority, Scheduling;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateJobObject(IntPtr security, string name);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool SetInformationJobObject(
            IntPtr job, int kind, ref ExtendedLimits info, uint length);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool TerminateJobObject(IntPtr job, uint code);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StartupInfo
        {
            /// <summary>
            /// Mirrors STARTUPINFOW. Size must hold the byte size of the whole StartupInfoEx when
            /// an attribute list is passed.
            /// </summary>
            internal int Size;
            internal IntPtr Reserved, Desktop, Title;
            internal uint X, Y, XSize, YSize, XChars, YChars, Fill, Flags;
            internal ushort Show, ReservedSize;
            internal IntPtr Reserved2, Input, Output, Error;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct ProcessInfo
        {
            /// <summary>
            /// Filled by CreateProcess. Both handles belong to the caller and are closed in
            /// Launch's finally block.
            /// </summary>
            internal IntPtr Process, Thread;
            internal uint ProcessId, ThreadId;
        }

        // Inherited stdio goes through an explicit list of the handles the
        // child may have, so nothing else the broker holds is passed on.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct StartupInfoEx
        {
            internal StartupInfo Info;
            /// <summary>
            /// Points at the attribute list built in Launch, which carries the job and the handle
            /// list.
            /// </summary>
            internal IntPtr List;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool InitializeProcThreadAttributeList(
            IntPtr list, int count, int flags, ref IntPtr size);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool UpdateProcThreadAttribute(
            IntPtr list, int flags, IntPtr key, IntPtr value, IntPtr size,
            IntPtr prev, IntPtr retSize);

        [DllImport("kernel32.dll")]
        static extern void DeleteProcThreadAttributeList(IntPtr list);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SecurityAttributes
        {
            /// <summary>
            /// Mirrors SECURITY_ATTRIBUTES. InheritHandle = 1 makes the returned handle
            /// inheritable, which the handle list requires.
            /// </summary>
            internal int Length;
            internal IntPtr Descriptor;
            internal int InheritHandle;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr CreateFile(
            string name, uint access, uint share, ref SecurityAttributes security,
            uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcess(
            string image, StringBuilder command, IntPtr procAttributes,
            IntPtr threadAttributes, bool inherit, uint flags, IntPtr env,
            string cwd, ref StartupInfoEx startup, out ProcessInfo child);

        [DllImport("kernel32.dll")]
        static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll")]
        static extern IntPtr GetStdHandle(int id);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool DuplicateHandle(
            IntPtr sourceProcess, IntPtr source, IntPtr targetProcess,
            out IntPtr target, uint access, bool inherit, uint options);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint WaitForSingleObject(IntPtr handle, uint ms);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetExitCodeProcess(IntPtr process, out uint code);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        internal static int Run(string[] args)
        {
            // Exit code 2 means a bad call: no program was given, or its path is not rooted.
            // args[1] is used both as the image path and as the first command-line word.
            if (args.Length < 2 || !Path.IsPathRooted(args[1])) return 2;
            // Only Win32Exception becomes exit code 1 with a message on stderr. Any other
            // exception escapes Run.
            try { return Launch(args); }
            catch (Win32Exception error)
            {
                Console.Error.WriteLine(
                    "Could not start or wait for the Windows shell job (Win32 "
                    + error.NativeErrorCode + ").");
                return 1;
            }
        }

        static int Launch(string[] args)
        {
            // An unnamed job with default security. Its handle is shared through the closure with
            // the stdin watcher thread below.
            IntPtr job = CreateJobObject(IntPtr.Zero, null);
            if (job == IntPtr.Zero) throw LastError();
            // The killer and the success path race over one job handle; a lock
            // keeps the killer from terminating a handle that is being closed.
            object jobGate = new object();

            ProcessInfo child = new ProcessInfo();
            IntPtr allocatedList = IntPtr.Zero, allocatedHandles = IntPtr.Zero;
            IntPtr allocatedJob = IntPtr.Zero;
            bool listReady = false;
            // -1 is INVALID_HANDLE_VALUE. Starting there lets the finally block tell a NUL handle
            // that was opened from one that was not.
            IntPtr nul = new IntPtr(-1);
            IntPtr childOutput = IntPtr.Zero, childError = IntPtr.Zero;
            try
            {
                ExtendedLimits limits = new ExtendedLimits();
                // 0x2000 is JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE. If this process dies or closes the
                // job handle while the child runs, every process in the job is killed.
                limits.Basic.Flags = 0x2000;
                int limitSize = Marshal.SizeOf(typeof(ExtendedLimits));
                // 9 selects JobObjectExtendedLimitInformation, which needs the extended struct and
                // its exact marshalled size.
                if (!SetInformationJobObject(job, 9, ref limits, (uint)limitSize)) throw LastError();

                // The end of standard input, whether the parent closed it or
                // died, is the kill signal for the whole job.
                Stream parent = Console.OpenStandardInput();
                // The thread is a background thread, so it never keeps the process alive after
                // Launch returns.
                new Thread(delegate()
                {
                    try { while (parent.ReadByte() != -1) { } }
                    catch (IOException) { }
                    lock (jobGate)
                    {
                        // job is a captured local. Once the success path or the finally block has
                        // zeroed it, a late end of stdin does nothing here.
                        if (job == IntPtr.Zero) return;
                        TerminateJobObject(job, 1);
                        // Environment.Exit runs while the lock is held, so the process ends with
                        // code 1 before the success path can close the handle.
                        Environment.Exit(1);
                    }
                }) { IsBackground = true }.Start();

                SecurityAttributes inherit = new SecurityAttributes();
                inherit.Length = Marshal.SizeOf(typeof(SecurityAttributes));
                inherit.InheritHandle = 1;
                // Opens NUL for GENERIC_READ with read and write sharing and OPEN_EXISTING, as an
                // inheritable handle, to be the child's stdin. This keeps the child away from the
                // stdin that carries the kill signal.
                nul = CreateFile("NUL", 0x80000000, 3, ref inherit, 3, 0, IntPtr.Zero);
                if (nul == new IntPtr(-1)) throw LastError();
                // -11 and -12 are STD_OUTPUT_HANDLE and STD_ERROR_HANDLE. Inheritable duplicates
                // are needed because the handle list only accepts inheritable handles.
                childOutput = InheritableStdHandle(-11);
                childError = InheritableStdHandle(-12);
                // UpdateProcThreadAttribute takes a pointer to the values, not the values
                // themselves, so the job handle and the three stdio handles are copied into
                // unmanaged memory. That memory must stay alive until CreateProcess returns.
                allocatedJob = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(allocatedJob, job);
                allocatedHandles = Marshal.AllocHGlobal(3 * IntPtr.Size);
                Marshal.WriteIntPtr(allocatedHandles, 0, nul);
                Marshal.WriteIntPtr(allocatedHandles, IntPtr.Size, childOutput);
                Marshal.WriteIntPtr(allocatedHandles, 2 * IntPtr.Size, childError);
                IntPtr listSize = IntPtr.Zero;
                // The first call is expected to fail and only report the needed size, so its
                // return value is ignored and only listSize is checked.
                InitializeProcThreadAttributeList(IntPtr.Zero, 2, 0, ref listSize);
                if (listSize == IntPtr.Zero) throw LastError();
                allocatedList = Marshal.AllocHGlobal(listSize);
                if (!InitializeProcThreadAttributeList(allocatedList, 2, 0, ref listSize)) throw LastError();
                // Set only after a successful initialisation, so DeleteProcThreadAttributeList
                // never runs on memory that was allocated but not initialised.
                listReady = true;
                IntPtr handlePtrSize = new IntPtr(IntPtr.Size);
                // 0x0002000D is PROC_THREAD_ATTRIBUTE_JOB_LIST, which puts the child in the job
                // from creation, before it can start processes of its own. 0x00020002 is
                // PROC_THREAD_ATTRIBUTE_HANDLE_LIST, which limits inheritance to the three listed
                // handles.
                if (!UpdateProcThreadAttribute(allocatedList, 0, new IntPtr(0x0002000D),
                        allocatedJob, handlePtrSize, IntPtr.Zero, IntPtr.Zero)
                    || !UpdateProcThreadAttribute(allocatedList, 0, new IntPtr(0x00020002),
                        allocatedHandles, new IntPtr(3 * IntPtr.Size), IntPtr.Zero, IntPtr.Zero))
                    throw LastError();

                StartupInfoEx startup = new StartupInfoEx();
                startup.List = allocatedList;
                // SizeOf(startup) is the size of StartupInfoEx, not of the inner struct. Windows
                // uses this to see that an attribute list is present.
                startup.Info.Size = Marshal.SizeOf(startup);
                // 0x100 is STARTF_USESTDHANDLES. Without it the Input, Output and Error fields
                // would be ignored.
                startup.Info.Flags = 0x100;
                startup.Info.Input = nul;
                startup.Info.Output = childOutput;
                startup.Info.Error = childError;
                StringBuilder command = new StringBuilder();
                // Each argument, the program path included, is quoted, so an argument with spaces
                // or quotes reaches the child's argv unchanged.
                for (int i = 1; i < args.Length; i++)
                {
                    if (i > 1) command.Append(' ');
                    Quote(command, args[i]);
                }
                // 0x08000000 is CREATE_NO_WINDOW and 0x00080000 is EXTENDED_STARTUPINFO_PRESENT.
                // Inherit must be true for the handle list to apply at all. The null environment
                // and null working directory give the child this process's own.
                if (!CreateProcess(args[1], command, IntPtr.Zero, IntPtr.Zero, true,
                        0x08000000 | 0x00080000, IntPtr.Zero, null, ref startup, out child))
                    throw LastError();
                // The wait has no timeout (0xFFFFFFFF). Any result other than WAIT_OBJECT_0 is
                // treated as a Win32 failure.
                if (WaitForSingleObject(child.Process, 0xFFFFFFFF) != 0) throw LastError();
                uint code;
                if (!GetExitCodeProcess(child.Process, out code)) throw LastError();
                lock (jobGate)
                {
                    // Clearing kill-on-close before closing the handle means processes the child
                    // left running in the job keep running after this process exits.
                    limits.Basic.Flags = 0;
                    if (!SetInformationJobObject(job, 9, ref limits, (uint)limitSize)) throw LastError();
                    CloseHandle(job);
                    job = IntPtr.Zero;
                }
                // The exit code is cast to int, so values above int.MaxValue become negative; for
                // example 0xC0000005 becomes -1073741819.
                return (int)code;
            }
            finally
            {
                // Takes the lock because the stdin watcher may be terminating the same handle. On
                // an early throw, the handle is closed here with kill-on-close still set.
                lock (jobGate)
                {
                    if (job != IntPtr.Zero) CloseHandle(job);
                    job = IntPtr.Zero;
                }
                if (child.Thread != IntPtr.Zero) CloseHandle(child.Thread);
                if (child.Process != IntPtr.Zero) CloseHandle(child.Process);
                // The attribute list is deleted before its memory is freed, and both happen only
                // after CreateProcess has returned or failed.
                if (listReady) DeleteProcThreadAttributeList(allocatedList);
                if (allocatedList != IntPtr.Zero) Marshal.FreeHGlobal(allocatedList);
                if (allocatedJob != IntPtr.Zero) Marshal.FreeHGlobal(allocatedJob);
                if (allocatedHandles != IntPtr.Zero) Marshal.FreeHGlobal(allocatedHandles);
                if (nul != new IntPtr(-1)) CloseHandle(nul);
                if (childOutput != IntPtr.Zero) CloseHandle(childOutput);
                if (childError != IntPtr.Zero) CloseHandle(childError);
            }
        }

        // The Win32 quoting rule: backslashes are literal except before a
        // quote or the closing quote, where each one is doubled.
        static void Quote(StringBuilder result, string arg)
        {
            // Worked example: C:\a b\ becomes "C:\a b\\", with the trailing backslash doubled. The
            // argument a\"b becomes "a\\\"b", with the backslash doubled and the quote escaped.
            result.Append('"');
            int backslashes = 0;
            foreach (char c in arg)
            {
                if (c == '\\') ++backslashes;
                else
                {
                    // Before a quote, the pending backslashes are doubled and one more escapes the
                    // quote. Before any other character they are written as they were counted.
                    result.Append('\\', c == '"' ? 2 * backslashes + 1 : backslashes);
                    result.Append(c);
                    backslashes = 0;
                }
            }
            // Backslashes at the end are doubled so that they do not escape the closing quote.
            result.Append('\\', 2 * backslashes);
            result.Append('"');
        }

        static IntPtr InheritableStdHandle(int id)
        {
            IntPtr process = GetCurrentProcess(), duplicate;
            // Option 2 is DUPLICATE_SAME_ACCESS, so access 0 is ignored. The copy is inheritable
            // and owned by Launch, which closes it.
            if (!DuplicateHandle(process, GetStdHandle(id), process, out duplicate, 0, true, 2))
                throw LastError();
            return duplicate;
        }

        static Win32Exception LastError()
        {
            // Must be called right after the failed P/Invoke, before any other call can overwrite
            // the last error.
            return new Win32Exception(Marshal.GetLastWin32Error());
        }
    }
}
