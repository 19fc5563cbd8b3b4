/*
 * Starts per-user helper processes on a timer in the active console session, for the one user
 * whose SID it was given. Each tick, run while holding gate, checks that this user is at the
 * console. It then reads up to 16 JSON registrations from the user's local application data while
 * impersonating the user. For each valid registration it asks WakerPolicy whether to start a
 * helper, then starts either the native Helper or the Exe with its Script on winsta0\default.
 * Backoff state, the last logged note and the helper's process handle are kept per registration
 * file name; entries for files that vanish are dropped. Stop ends the ticks for good.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading;

namespace TelroNo
{
    /// <summary>
    /// Waits quietly and, on every tick, starts the helpers that the signed-in
    /// console user registered, under that user's session. Polling is deliberate.
    /// </summary>
    public sealed class WakerSupervisor
    {
        /// <summary>
        /// The first tick runs 5000 ms after Start, then one every 15 s.
        /// </summary>
        public const int PeriodMs = 15000;
        /// <summary>
        /// Files past the 16th in sorted order are neither read nor marked seen, so Forget drops
        /// any state they had.
        /// </summary>
        const int MaxRegistrations = 16;

        readonly string userSid;
        Timer timer;
        /// <summary>
        /// Once set, it stays set: Start does nothing and every later Tick returns at once.
        /// </summary>
        bool stopped;
        readonly object gate = new object();
        /// <summary>
        /// Created the first time a valid registration is seen. Removed by Forget when its file is
        /// no longer listed.
        /// </summary>
        readonly Dictionary<string, WakerBackoff> backoffs = new Dictionary<string, WakerBackoff>();
        // Only the last note per registration is kept, so a waker that is busy
        // for a minute says it is busy once and then stays quiet.
        readonly Dictionary<string, string> notes = new Dictionary<string, string>();
        /// <summary>
        /// At most one open process handle per file name, for the most recently started helper.
        /// These handles are owned here and closed only through Release.
        /// </summary>
        readonly Dictionary<string, IntPtr> handles = new Dictionary<string, IntPtr>();

        public WakerSupervisor(string userSid)
        {
            this.userSid = userSid;
        }

        public void Start()
        {
            lock (gate)
            {
                // Repeated calls do nothing, and a stopped supervisor can never be started again.
                if (stopped || timer != null) return;
                timer = new Timer(_ => Tick(), null, 5000, PeriodMs);
            }
        }

        public void Stop()
        {
            lock (gate)
            {
                // Taking gate waits for any running tick to finish. A timer callback or poke that
                // is already queued then sees stopped and returns.
                stopped = true;
                if (timer != null)
                {
                    timer.Dispose();
                    timer = null;
                }
                // The keys are copied because Release removes entries from handles during the
                // loop.
                foreach (var key in new List<string>(handles.Keys)) Release(key);
            }
        }

        /// <summary>
        /// Runs a tick now rather than at the next scheduled one.
        /// </summary>
        public void Poke()
        {
            // If a tick already holds gate, this one returns at once without waiting. Its work
            // then waits for the next timer tick.
            ThreadPool.QueueUserWorkItem(_ => Tick());
        }

        public void Tick()
        {
            // The callback runs on the thread pool and can be re-entered while a
            // tick is still running; that later tick simply skips.
            if (!Monitor.TryEnter(gate)) return;
            try
            {
                if (stopped) return;
                TickLocked();
            }
            catch (Exception e)
            {
                // A supervisor bug must never take the broker down with it.
                Note("", "tick failed: " + e.GetType().Name + ": " + e.Message, true);
            }
            finally
            {
                Monitor.Exit(gate);
            }
        }

        void TickLocked()
        {
            // When no console session exists, nothing is started and the per-file state is kept as
            // it is.
            uint session = WakerNative.WTSGetActiveConsoleSessionId();
            if (session == WakerNative.NoSession)
            {
                Note("", "no console session", false);
                return;
            }

            IntPtr user;
            // Starts as zero so the finally block still has a value to close when no primary copy
            // was made.
            IntPtr primary = IntPtr.Zero;
            // On failure the method returns before the try block, so no user token is closed.
            if (!WakerNative.QueryUserToken(session, out user))
            {
                Note("", "nobody signed in at the console", false);
                return;
            }

            try
            {
                string sid = WakerNative.SidOf(user);
                // SIDs are compared case-insensitively. A different user at the console leaves all
                // per-file state untouched until the configured user returns.
                if (!string.Equals(sid, userSid, StringComparison.OrdinalIgnoreCase))
                {
                    Note("", "another user at the console", false);
                    return;
                }

                string tokenNote;
                primary = WakerNative.PrimaryCopy(user, out tokenNote);
                // Thanks to Note's duplicate check, this line is logged only when the token
                // description changes.
                Note("", "console user " + (tokenNote.Length > 0 ? tokenNote + " token" : "signed in"), false);

                List<Entry> entries = ReadAsUser(primary);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Filled in lazily, so the process list is read at most once per tick and only
                // when a valid registration reaches that step.
                bool? installing = null;

                foreach (Entry entry in entries)
                {
                    // Invalid files are marked as seen too. Their "ignored" note is then kept, and
                    // the same reason is not logged again on every tick.
                    seen.Add(entry.FileName);
                    if (entry.Registration == null)
                    {
                        Note(entry.FileName, "ignored: " + entry.Invalid, false);
                        continue;
                    }

                    WakerRegistration registration = entry.Registration;
                    WakerBackoff backoff;
                    if (!backoffs.TryGetValue(entry.FileName, out backoff))
                    {
                        backoff = new WakerBackoff();
                        backoffs[entry.FileName] = backoff;
                    }
                    WakerFacts facts = entry.Facts;
                    facts.ExeName = Path.GetFileName(registration.Exe);
                    facts.HelperName = registration.Helper.Length > 0 ? Path.GetFileName(registration.Helper) : "";
                    facts.ImageOf = WakerNative.ImageOf;

                    long now = NowMs();
                    IntPtr processHandle;
                    handles.TryGetValue(entry.FileName, out processHandle);
                    // Passes the pid recorded for this file's helper. While IsHelper reports true,
                    // no exit code is read from the process handle.
                    bool isOurPid = facts.IsHelper(backoff.HelperPid);
                    // While our helper is still running, UnknownExit is passed in place of an exit code.
                    backoff.Observe(now, isOurPid, isOurPid ? WakerBackoff.UnknownExit : WakerNative.ExitCodeOf(processHandle));
                    // Once the backoff has judged the last run, the process handle is no longer
                    // needed and is closed.
                    if (backoff.Judged) Release(entry.FileName);
                    facts.OwnHelperPid = backoff.HelperPid;

                    if (!installing.HasValue) installing = InstallerRunning(session);
                    facts.InstallerRunning = installing.Value;

                    // Null means start now; any other value is the reason for not starting. The
                    // "backoff" reason is not logged, so waiting out a backoff stays quiet.
                    string reason = WakerPolicy.Decide(facts, backoff, now);
                    if (reason != null)
                    {
                        if (reason != "backoff") Note(entry.FileName, reason, false);
                        continue;
                    }

                    bool useNative = backoff.UseNative(registration);
                    try
                    {
                        string application = useNative ? registration.Helper : registration.Exe;
                        string commandLine = useNative
                            ? WakerCommandLine.BuildNative(
                                registration.Helper,
                                registration.Exe,
                                registration.WakeFile,
                                registration.Args)
                            : WakerCommandLine.Build(registration.Exe, registration.Script,
                                registration.WakeFile, registration.Args);
                        // The second argument is true only for the Exe-and-Script path.
                        string environment = WakerEnvironment.Build(WakerNative.UserEnvironment(primary), !useNative);
                        // The helper runs with the user's primary token on the interactive
                        // desktop, with the Exe's directory as its working directory.
                        int helperPid = WakerNative.Start(primary, application, commandLine,
                            Path.GetDirectoryName(registration.Exe), "winsta0\\default", environment,
                            out processHandle);
                        // Closes any handle from an earlier start before storing the new one, so
                        // each key keeps at most one handle.
                        Release(entry.FileName);
                        handles[entry.FileName] = processHandle;
                        backoff.Started(now, helperPid, useNative);
                        // Written directly instead of through Note, so the next skip reason
                        // differs from "started" and gets logged.
                        notes[entry.FileName] = "started";
                        Program.Log("waker " + entry.FileName + " started " + (useNative ? "native" : "node")
                            + " helper " + helperPid + " in session " + session);
                    }
                    catch (Exception e)
                    {
                        // The short note is stored while the full exception goes to the log on
                        // every failure. The next start depends on what Failed records.
                        backoff.Failed(now, useNative);
                        notes[entry.FileName] = "start failed";
                        Program.Log("waker " + entry.FileName + " start failed: "
                            + e.GetType().Name + ": " + e.Message);
                    }
                }

                // Entries are dropped only after a tick that got this far, so ticks with no
                // console user or another user keep the state.
                Forget(seen);
            }
            finally
            {
                // The primary copy is closed first, then the token it was made from.
                WakerNative.Close(primary);
                WakerNative.Close(user);
            }
        }

        void Release(string key)
        {
            IntPtr handle;
            if (!handles.TryGetValue(key, out handle)) return;
            handles.Remove(key);
            WakerNative.Close(handle);
        }

        void Forget(HashSet<string> seen)
        {
            // The key lists are copied before removing. Note key "" is never removed because it is
            // not a file name.
            foreach (var key in new List<string>(handles.Keys))
                if (!seen.Contains(key)) Release(key);
            foreach (var key in new List<string>(backoffs.Keys))
                if (!seen.Contains(key)) backoffs.Remove(key);
            foreach (var key in new List<string>(notes.Keys))
                if (key.Length > 0 && !seen.Contains(key)) notes.Remove(key);
        }

        List<Entry> ReadAsUser(IntPtr token)
        {
            // The folder is found from the token and SID before impersonating. An empty result
            // gives an empty list, and Forget then drops all per-file state.
            string local = WakerNative.LocalAppData(token, userSid);
            var result = new List<Entry>();
            if (string.IsNullOrEmpty(local)) return result;

            // Registrations are only ever read as that user, from their own
            // local application data.
            using (var identity = new WindowsIdentity(token))
            using (var scope = identity.Impersonate())
            {
                string directory = Path.Combine(local, "BelsaVo", "wakers");
                if (!Directory.Exists(directory)) return result;
                string[] files = Directory.GetFiles(directory, "*.json");
                // Sorting gives a stable order, so the same 16 files are chosen on every tick
                // whatever order the directory returns.
                Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                foreach (string path in files)
                {
                    if (result.Count >= MaxRegistrations) break;
                    var entry = new Entry();
                    entry.FileName = Path.GetFileName(path);
                    try
                    {
                        long size = new FileInfo(path).Length;
                        // Files larger than MaxBytes are not read; Parse gets null content with
                        // the real size and sets the Invalid reason. File.Exists is passed so
                        // Parse checks paths while still impersonating.
                        string content = size > WakerRegistration.MaxBytes ? null : File.ReadAllText(path);
                        entry.Registration = WakerRegistration.Parse(
                            entry.FileName, content, size, File.Exists, out entry.Invalid);
                    }
                    catch (Exception) { entry.Invalid = "unreadable"; }

                    if (entry.Registration != null)
                    {
                        var facts = new WakerFacts();
                        facts.WakeFileExists = File.Exists(entry.Registration.WakeFile);
                        // Run state and sleeper files are read only when the wake file exists;
                        // otherwise those facts keep their defaults.
                        if (facts.WakeFileExists)
                        {
                            facts.ApplyRunState(ReadSmall(entry.Registration.RunStateFile));
                            facts.ApplySleeper(ReadSmall(entry.Registration.SleeperFile));
                        }
                        entry.Facts = facts;
                    }
                    result.Add(entry);
                }
                return result;
            }
        }

        /// <summary>
        /// Returns null when the file is missing, larger than MaxBytes or unreadable, so callers
        /// get no content instead of an exception.
        /// </summary>
        static string ReadSmall(string file)
        {
            try
            {
                FileInfo info = new FileInfo(file);
                if (!info.Exists || info.Length > WakerRegistration.MaxBytes) return null;
                return File.ReadAllText(file);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// True when a process in the console session looks like an installer.
        /// </summary>
        static bool InstallerRunning(uint session)
        {
            Process[] processes;
            try { processes = Process.GetProcesses(); }
            catch (Exception) { return false; }
            bool found = false;
            foreach (Process process in processes)
            {
                try
                {
                    // The loop keeps going after a match, so every Process object is disposed.
                    // Processes whose session or name can't be read are skipped.
                    if (!found && process.SessionId == (int)session
                        && WakerPolicy.LooksLikeInstaller(process.ProcessName))
                        found = true;
                }
                catch (Exception) { }
                finally { process.Dispose(); }
            }
            return found;
        }

        void Note(string key, string reason, bool always)
        {
            string previous;
            // Example: "no console session" is logged on the first tick, then not again every 15
            // s, until a different reason for the same key replaces it.
            if (!always && notes.TryGetValue(key, out previous) && previous == reason) return;
            notes[key] = reason;
            Program.Log("waker " + (key.Length > 0 ? key + " " : "") + reason);
        }

        static long NowMs()
        {
            // Milliseconds since the Unix epoch in UTC, so it keeps counting across local clock
            // and time-zone changes.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// One file from the wakers folder. Either Registration with Facts is set, or Registration
        /// is null and Invalid holds the reason.
        /// </summary>
        sealed class Entry
        {
            public string FileName;
            public string Invalid;
            public WakerRegistration Registration;
            public WakerFacts Facts;
        }
    }
}
