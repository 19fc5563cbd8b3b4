// The waker's pure core — no processes, no files. The service side (spawn, supervision,
// ladder) and the helper side (its own soft gate) go through these, so the rules every watch-
// man must agree on exist exactly once:
//
//   WakerRegistration — what waker.json is allowed to say.
//   WakerPolicy       — when the apps may be woken.
//   WakerBackoff      — how long to wait between restarts.
//   WakerCommandLine  — the Windows quoting that stops a folder named "Program Files" from
//                       splitting the relaunch in two.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TelroNo
{
    /// <summary>
    /// What <c>waker.json</c> is allowed to say.
    /// </summary>
    public sealed class WakerRegistration
    {
        /// <summary>
        /// Size, count and length limits for waker.json and its args, so a hostile or corrupt file
        /// costs a bounded amount of parsing and a bounded command line.
        /// </summary>
        public const int MaxBytes = 65536;
        public const int MaxArgs = 8;
        public const int MaxArgLength = 200;

        /// <summary>We relaunch <strong>our</strong> helper's name and nothing else's — never
        /// <c>powershell.exe</c>, never a path the registration chose.</summary>
        public const string HelperFileName = "AllatiaWakeHelper.exe";

        public string FileName = "";
        public string Exe = "";
        public string Script = "";
        public string Data = "";
        public string Helper = "";
        public List<string> Args = new List<string>();

        /// <summary>Where the wake file is — inside the registration's own data directory.</summary>
        public string WakeFile { get { return Path.Combine(Data, "wake.json"); } }
        /// <summary>The app's liveness record, read only.</summary>
        public string RunStateFile { get { return Path.Combine(Data, "run-state.json"); } }
        /// <summary>Who is waiting — the app's record of a live helper's pid.</summary>
        public string SleeperFile { get { return Path.Combine(Data, "sleeper.json"); } }

        /// <summary>A path is ours only if it is an absolute path on a real drive. UNC, device
        /// names and drive-relative paths are refused at the door — an unchecked UNC path is a
        /// remotely triggerable hang.</summary>
        public static bool IsAbsolute(string path)
        {
            // An embedded NUL would cut the path short once it reaches Win32, so it is refused
            // outright.
            if (string.IsNullOrEmpty(path) || path.IndexOf('\0') >= 0) return false;
            // Three characters is the shortest accepted form, "C:\"; "C:" and "C:x" fail here.
            if (path.Length < 3) return false;
            char drive = path[0];
            // A UNC path ("\\server\share") or device path starts with a backslash and is rejected
            // at this letter test.
            if (!((drive >= 'A' && drive <= 'Z') || (drive >= 'a' && drive <= 'z'))) return false;
            // The third character must be a separator, so a drive-relative "C:foo" is refused.
            return path[1] == ':' && (path[2] == '\\' || path[2] == '/');
        }

        /// <summary>
        /// Parse and check. <paramref name="exists"/> is injected so this stays mockable.
        /// <paramref name="reason"/> names why a blocked registration is blocked, for the log —
        /// a deny you cannot diagnose is indistinguishable from a bug.
        /// </summary>
        public static WakerRegistration Parse(string fileName, string text, long length,
                                              Func<string, bool> exists, out string reason)
        {
            reason = null;
            // Both the reported file length and the text length are checked before parsing, so an
            // oversized file is refused without ever being parsed.
            if (length > MaxBytes || (text != null && text.Length > MaxBytes)) { reason = "too_large"; return null; }
            Dictionary<string, object> map;
            try { map = WorkforceHelper.Json.Parse(text ?? "") as Dictionary<string, object>; }
            catch (Exception) { map = null; }
            if (map == null) { reason = "bad_json"; return null; }
            object version;
            // The parser yields numbers as double, so only a numeric 1 passes; "1" as a string, 2
            // or a missing "v" all fail.
            if (!map.TryGetValue("v", out version) || !(version is double) || (double)version != 1) { reason = "bad_version"; return null; }

            string exe = Str(map, "exe");
            string script = Str(map, "script");
            string data = Str(map, "data");
            // Shape checks run before any existence probe below, so exists() is never handed a UNC
            // or relative path.
            if (!IsAbsolute(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { reason = "bad_exe"; return null; }
            if (!IsAbsolute(script)) { reason = "bad_script"; return null; }
            if (!IsAbsolute(data)) { reason = "bad_data"; return null; }

            List<string> args = new List<string>();
            object raw;
            // A missing or null "args" means no arguments; any other non-list value is refused.
            if (map.TryGetValue("args", out raw) && raw != null)
            {
                List<object> list = raw as List<object>;
                if (list == null || list.Count > MaxArgs) { reason = "bad_args"; return null; }
                foreach (object item in list)
                {
                    string arg = item as string;
                    // Every item must be a string; a number or nested object in the list fails the
                    // whole registration.
                    if (arg == null || arg.Length > MaxArgLength || arg.IndexOf('\0') >= 0)
                    { reason = "bad_args"; return null; }
                    args.Add(arg);
                }
            }
            // A null probe counts as "exe missing" rather than skipping the check.
            if (exists == null || !exists(exe)) { reason = "exe_missing"; return null; }
            if (!exists(script)) { reason = "script_missing"; return null; }

            WakerRegistration registration = new WakerRegistration();
            registration.FileName = fileName;
            registration.Exe = exe;
            registration.Script = script;
            registration.Data = data;
            registration.Args = args;
            // The native spawner is optional: name our own helper or we use none.
            string candidate = Str(map, "helper");
            // A bad, foreign-named or absent helper is dropped silently, not refused; Helper stays
            // "" and the registration still wakes the old way.
            if (candidate != null && IsAbsolute(candidate)
                && string.Equals(Path.GetFileName(candidate), HelperFileName, StringComparison.OrdinalIgnoreCase)
                && exists(candidate))
            { registration.Helper = candidate; }
            return registration;
        }

        private static string Str(Dictionary<string, object> map, string key)
        {
            object value;
            if (!map.TryGetValue(key, out value)) return null;
            return value as string;
        }
    }

    /// <summary>
    /// The waker's soft gate: when may it wake anyone? The authoritative checks live in the
    /// app, so this only has to be conservative, never wrong the other way.
    /// </summary>
    public sealed class WakerFacts
    {
        public string ExeName = "";
        public string HelperName = "";
        public bool WakeFileExists;
        public string RunState;
        public long RunAt;
        public long RunPid;
        public string RunBy = "";
        public long SleeperPid;
        /// <summary>Our own helper, excluded so a waiting helper does not stop the next relaunch.</summary>
        public long OwnHelperPid;
        public bool InstallerRunning;
        /// <summary>pid → image name; <c>null</c> when unknown, which must read as "do not wake".</summary>
        public Func<long, string> ImageOf;

        /// <summary>
        /// The app's own run-state.json — nothing of ours, just the bytes it wrote.
        /// </summary>
        public void ApplyRunState(string json)
        {
            Dictionary<string, object> map = WakerJson.Map(json);
            if (map == null) return;
            string state = WakerJson.Text(map, "state");
            // Any other state, or unreadable JSON, leaves every field as it was.
            if (state != "running" && state != "quit") return;
            RunState = state;
            // Number() reads a bad or missing "at" as 0, which puts the record far outside the
            // update window in Decide.
            RunAt = WakerJson.Number(map, "at");
            RunPid = WakerJson.Number(map, "pid");
            RunBy = WakerJson.Text(map, "by") ?? "";
        }

        public void ApplySleeper(string json)
        {
            Dictionary<string, object> map = WakerJson.Map(json);
            if (map == null) return;
            SleeperPid = WakerJson.Number(map, "pid");
        }

        /// <summary>
        /// True only when the pid is live and its image is the app's exe; a missing probe or an
        /// unknown image answers false.
        /// </summary>
        public bool IsExe(long pid)
        {
            if (pid <= 0 || ImageOf == null) return false;
            string image = ImageOf(pid);
            return image != null && string.Equals(image, ExeName, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsHelper(long pid)
        {
            if (pid <= 0 || ImageOf == null) return false;
            string image = ImageOf(pid);
            if (image == null) return false;
            // The app's own exe counts as a waiting helper too, not only the named helper image.
            return string.Equals(image, ExeName, StringComparison.OrdinalIgnoreCase)
                || (HelperName.Length > 0 && string.Equals(image, HelperName, StringComparison.OrdinalIgnoreCase));
        }
    }

    internal static class WakerJson
    {
        public static Dictionary<string, object> Map(string json)
        {
            // Empty and oversized input read as "no map", the same as bad JSON.
            if (string.IsNullOrEmpty(json) || json.Length > WakerRegistration.MaxBytes) return null;
            try { return WorkforceHelper.Json.Parse(json) as Dictionary<string, object>; }
            catch (Exception) { return null; }
        }

        public static string Text(Dictionary<string, object> map, string key)
        {
            object value;
            if (!map.TryGetValue(key, out value)) return null;
            return value as string;
        }

        /// <summary>A strict positive number: non-numbers, zero, negatives and anything at or
        /// beyond 9e15 read as 0 — a blind <c>(long)</c> of such a value is a bug.</summary>
        public static long Number(Dictionary<string, object> map, string key)
        {
            object value;
            if (!map.TryGetValue(key, out value) || !(value is double)) return 0;
            double number = (double)value;
            // The negated comparisons also catch NaN. 9e15 sits below 2^53, so every accepted
            // value is within the range a double holds exactly; the cast truncates, e.g. 3.7
            // becomes 3 and 0.5 was already refused.
            if (!(number > 0) || !(number < 9e15)) return 0;
            return (long)number;
        }
    }

    /// <summary>
    /// Restart backoff: repeated quick deaths cost a growing wait, so a waker that cannot work
    /// burns a few starts an hour rather than several a second.
    /// </summary>
    public sealed class WakerBackoff
    {
        /// <summary>A death inside this window after a start counts as quick.</summary>
        public const long QuickMs = 60000;
        /// <summary>Fifteen seconds, doubled per quick death, capped at half an hour.</summary>
        public const long BaseMs = 15000;
        public const long MaxMs = 1800000;

        /// <summary>The helper is tried this many consecutive times; at two consecutive quick
        /// deaths it is declared broken and the old path resumes.</summary>
        public const int NativeTries = 2;
        /// <summary>No exit code was sampled (or sampling has nothing to say yet).</summary>
        public const long UnknownExit = -1;

        public long LastStartMs;
        public int QuickDeaths;
        public long HelperPid;
        private bool lastNative;
        private int nativeQuick;
        public bool NativeBroken;

        /// <summary>Until a registration names one, the waker stays the old
        /// PowerShell path, and everything that works keeps working.</summary>
        public bool UseNative(WakerRegistration registration)
        {
            // An empty Helper means the registration named none that passed Parse. Nothing in this
            // class clears NativeBroken once set.
            return registration.Helper.Length > 0 && !NativeBroken;
        }

        /// <summary>Count a quick death against the native arm and judge it.</summary>
        private void Judge(bool quick)
        {
            // Only a start made on the native arm counts for or against it; a success on that arm
            // resets its count.
            if (!lastNative) return;
            if (!quick) { nativeQuick = 0; return; }
            nativeQuick++;
            if (nativeQuick >= NativeTries) NativeBroken = true;
        }

        public static long WaitMs(int quickDeaths)
        {
            // Clamped to 0..16 so the shift stays small and a negative count reads as 0. 0 → 15 s,
            // 1 → 30 s, 2 → 60 s; 7 gives 1,920,000 and is capped to 1,800,000 (30 min).
            int steps = Math.Max(0, Math.Min(quickDeaths, 16));
            return Math.Min(MaxMs, BaseMs << steps);
        }

        private bool judged = true;
        /// <summary>Whether the last start has been judged. True before any start, so
        /// <see cref="Observe(long, bool, long)"/> never charges a death that never happened.</summary>
        public bool Judged { get { return judged; } }

        public void Started(long nowMs, long pid) { Started(nowMs, pid, false); }

        public void Started(long nowMs, long pid, bool native)
        {
            LastStartMs = nowMs;
            HelperPid = pid;
            judged = false;
            lastNative = native;
        }

        public void Failed(long nowMs) { Failed(nowMs, false); }

        /// <summary>
        /// A start that never got a process is charged at once as a quick death; LastStartMs still
        /// moves so the backoff is measured from this attempt.
        /// </summary>
        public void Failed(long nowMs, bool native)
        {
            LastStartMs = nowMs;
            HelperPid = 0;
            judged = true;
            QuickDeaths++;
            lastNative = native;
            Judge(true);
        }

        public void Observe(long nowMs, bool helperAlive) { Observe(nowMs, helperAlive, UnknownExit); }

        /// <summary>
        /// Judge once per actual start. A helper that dies quickly with a non-zero code counts
        /// against the native arm; one that survived sixty seconds starts the count over.
        /// Polling charges a start at most once.
        /// </summary>
        public void Observe(long nowMs, bool helperAlive, long exitCode)
        {
            // Already judged, or never started: nothing to charge.
            if (judged || LastStartMs <= 0) return;
            long alive = nowMs - LastStartMs;
            if (helperAlive)
            {
                // A helper still alive inside the window is left unjudged so a later poll can
                // decide it.
                if (alive >= QuickMs) { QuickDeaths = 0; judged = true; Judge(false); }
                return;
            }
            judged = true;
            // Any quick death grows the backoff, but only a non-zero exit counts against the
            // native arm; UnknownExit (-1) is non-zero and so counts.
            if (alive < QuickMs) QuickDeaths++; else QuickDeaths = 0;
            Judge(alive < QuickMs && exitCode != 0);
        }
    }

    /// <summary>The pure decision — injectable wake test, clock and liveness probe.</summary>
    public static class WakerPolicy
    {
        /// <summary>auto-update marks a restart <c>by: "update"</c> immediately before quitting;
        /// inside this window the marker vouches for the quit.</summary>
        public const long UpdateWindowMs = 600000;

        /// <summary>Returns a stop reason (one the caller logs), or <c>null</c> to go on to wake.</summary>
        public static string Decide(WakerFacts facts, WakerBackoff backoff, long nowMs)
        {
            // Checks run in this order, and the first hit names the logged reason; backoff is
            // tested last so it only delays a wake that was otherwise due.
            if (!facts.WakeFileExists) return "no_wake_file";

            // A live app needs no waking.
            if (facts.RunState == "running" && facts.IsExe(facts.RunPid)) return "app_running";

            // The app quit on purpose to install; this is that, not a sleep.
            if (facts.RunState == "quit" && facts.RunBy == "update")
            {
                long age = nowMs - facts.RunAt;
                // A marker up to a minute in the future is still accepted; past ten minutes it no
                // longer vouches for the quit.
                if (age >= -60000 && age < UpdateWindowMs) return "updating";
            }

            // Another waiting helper does the job — including ours from a previous start.
            if (facts.IsHelper(facts.SleeperPid) || facts.IsHelper(facts.OwnHelperPid))
                return "helper_running";

            // Never step over an installer.
            if (facts.InstallerRunning) return "installer";

            // E.g. LastStartMs 1000 with 2 quick deaths waits 60 s: nothing wakes before 61000.
            if (backoff != null && backoff.LastStartMs > 0 && nowMs < backoff.LastStartMs + WakerBackoff.WaitMs(backoff.QuickDeaths)) return "backoff";
            return null;
        }

        /// <summary>The installers' own names: any "setup", any "uninstall", and exactly
        /// "un_a" or "au_".</summary>
        public static bool LooksLikeInstaller(string processName)
        {
            if (string.IsNullOrEmpty(processName)) return false;
            string value = processName.Trim();
            // The ".exe" is stripped first so "au_.exe" meets the exact match; "setup" and
            // "uninstall" match anywhere in the name.
            if (value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) value = value.Substring(0, value.Length - 4);
            string lower = value.ToLowerInvariant();
            return lower.Contains("setup")
                || lower.Contains("uninstall")
                || lower == "un_a" || lower == "au_";
        }
    }

    /// <summary>
    /// Building the relaunch line. A plain space-joined string is re-split by CreateProcess,
    /// so a path under <c>C:\Program Files</c> falls apart into <c>C:\Program</c> +
    /// <c>Files\...</c>. Quote by the real Windows rule instead — quote only arguments that
    /// need it, double backslashes that precede a quote, then escape the quote.
    /// </summary>
    public static class WakerCommandLine
    {
        public static string Quote(string arg, bool force)
        {
            if (arg == null) arg = "";
            // An empty argument is always quoted, as "", so it survives as an argument instead of
            // vanishing.
            if (!force && arg.Length > 0 && arg.IndexOfAny(new char[] { ' ', '\t', '\n', '\v', '"' }) < 0) return arg;
            StringBuilder builder = new StringBuilder();
            builder.Append('"');
            for (int i = 0; i < arg.Length; i++)
            {
                int backslashes = 0;
                // Backslashes only matter before a quote or the closing quote; elsewhere they are
                // copied as they are.
                while (i < arg.Length && arg[i] == '\\') { backslashes++; i++; }
                // Trailing backslashes are doubled so the closing quote stays a quote: C:\dir\
                // becomes "C:\dir\\".
                if (i == arg.Length) { builder.Append('\\', backslashes * 2); break; }
                if (arg[i] == '"')
                {
                    // n backslashes before a quote become 2n+1, the last one escaping the quote:
                    // a\"b becomes "a\\\"b".
                    builder.Append('\\', backslashes * 2 + 1);
                    builder.Append('"');
                }
                else
                {
                    builder.Append('\\', backslashes);
                    builder.Append(arg[i]);
                }
            }
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// <c>"exe" "script" "wake" -- args</c>: the exe, script and wake paths are always
        /// quoted; the app's own arguments only when they need it.
        /// </summary>
        public static string Build(string exe, string script, string wakeFile, IList<string> args)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Quote(exe, true)).Append(' ')
                   .Append(Quote(script, true)).Append(' ')
                   .Append(Quote(wakeFile, true)).Append(" --");
            if (args != null) foreach (string arg in args) builder.Append(' ').Append(Quote(arg, false));
            return builder.ToString();
        }

        /// <summary>The native spawner's relaunch: no script path at all — just our own helper,
        /// the wake file and the app's exe. Same Quote rule, and no <c>powershell.exe</c>
        /// anywhere in it.</summary>
        public static string BuildNative(string helper, string exe, string wakeFile, IList<string> args)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(Quote(helper, true)).Append(' ')
                   .Append(Quote(wakeFile, true)).Append(" --app ")
                   .Append(Quote(exe, true)).Append(" --");
            if (args != null) foreach (string arg in args) builder.Append(' ').Append(Quote(arg, false));
            return builder.ToString();
        }
    }

    /// <summary>
    /// The child's environment block: copy the target user's whole environment, drop the keys
    /// that would change what the child IS, set the ones it needs, sort, and terminate with TWO
    /// NULs.
    /// </summary>
    public static class WakerEnvironment
    {
        public const string RunAsNode = "ELECTRON_RUN_AS_NODE";
        public const string GcConcurrent = "COMPlus_gcConcurrent";
        public const string GcConcurrentValue = "0";
        public const string GcGen0Size = "COMPlus_GCgen0size";
        public const string GcGen0SizeValue = "100000";

        private static string NameOf(string entry)
        {
            // A name may itself begin with '=', so the search for the separator starts after it:
            // "=C:=C:\x" yields "=C:".
            int sep = entry.IndexOf('=', entry.Length > 0 && entry[0] == '=' ? 1 : 0);
            return sep > 0 ? entry.Substring(0, sep) : entry;
        }

        public static string Build(IEnumerable<string> entries)
        {
            return Build(entries, true);
        }

        /// <summary>
        /// The child's environment block. <paramref name="runAsNode"/> carries
        /// <c>ELECTRON_RUN_AS_NODE=1</c> for the Electron broker; otherwise the user's
        /// environment is carried unchanged apart from the GC settings.
        /// </summary>
        public static string Build(IEnumerable<string> entries, bool runAsNode)
        {
            List<string> clean = new List<string>();
            if (entries != null) foreach (string entry in entries)
            {
                // Entries without a separator are dropped.
                if (string.IsNullOrEmpty(entry) || entry.IndexOf('=', entry[0] == '=' ? 1 : 0) < 0) continue;
                // An inherited ELECTRON_RUN_AS_NODE is always removed and is present only when
                // this call adds it.
                if (string.Equals(NameOf(entry), RunAsNode, StringComparison.OrdinalIgnoreCase)) continue;
                // The user's own GC settings are replaced only on the non-broker path; with
                // runAsNode they pass through untouched.
                if (!runAsNode && (string.Equals(NameOf(entry), GcConcurrent, StringComparison.OrdinalIgnoreCase)
                                || string.Equals(NameOf(entry), GcGen0Size, StringComparison.OrdinalIgnoreCase))) continue;
                clean.Add(entry);
            }
            if (runAsNode) clean.Add(RunAsNode + "=1");
            else { clean.Add(GcConcurrent + "=" + GcConcurrentValue); clean.Add(GcGen0Size + "=" + GcGen0SizeValue); }
            // A Windows environment block is kept in case-insensitive name order.
            clean.Sort(delegate(string a, string b)
            {
                return string.Compare(NameOf(a), NameOf(b), StringComparison.OrdinalIgnoreCase);
            });
            StringBuilder block = new StringBuilder();
            // Each entry ends with a NUL and one more NUL closes the block.
            foreach (string entry in clean) block.Append(entry).Append('\0');
            block.Append('\0');
            return block.ToString();
        }
    }
}
