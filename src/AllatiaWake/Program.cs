/*
 * Keeps a helper running beside a directory of app state files, and starts the app when a relay
 * connection wakes it or when scheduled work falls due. Run reads the arguments, checks the app
 * path, confirms the app is not already running and takes a mutex for the directory. It then
 * writes sleeper.json, arms the due timer and watches run-state.json before Connections blocks in
 * its reconnect loop. End is the single stop shared by the timer, the watcher and the loop: it
 * sets the ended flag, releases the backoff wait and aborts the current socket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace AllatiaWake {
  public static class Program {
    const string AppImage = "Allatia.exe";
    // Reconnect backoff: 1s 2s 5s 15s 30s, capped at 60s.
    static readonly int[] BackoffMs = { 1000, 2000, 5000, 15000, 30000, 60000 };

    /// <summary>
    /// Directory of the wake-rules file; Read and Log resolve every name against it, and it stays
    /// empty until Run sets it.
    /// </summary>
    static string dir = "";
    static string appExe = "";
    static string ownImage = "AllatiaWakeHelper.exe";
    static readonly List<string> appArgs = new List<string>();
    /// <summary>
    /// Volatile because timer callbacks, watcher events and the connection loop all read it on
    /// different threads.
    /// </summary>
    static volatile bool ended;
    static readonly ManualResetEvent endSignal = new ManualResetEvent(false);
    static readonly object startGate = new object();
    /// <summary>
    /// Guarded by startGate and never cleared, so the helper launches the app at most once.
    /// </summary>
    static bool starting;
    /// <summary>
    /// Holds the live socket so End can abort a blocking ReadText from another thread.
    /// </summary>
    static WsClient client;
    static string markFile = "";
    static long startedAt;
    static Mutex single;
    static Timer dueTimer;
    static FileSystemWatcher watcher;
    static long NowMs() {
      return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
    }

    /// <summary>
    /// Returns "" for a missing file, one over 64 KB, or any error. The share flags let the app
    /// replace or delete the file while it is being read.
    /// </summary>
    static string Read(string name) {
      try {
        string p = Path.Combine(dir, name);
        var fi = new FileInfo(p);
        if (!fi.Exists || fi.Length > 64 * 1024) return "";
        using (var s = new FileStream(p, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
      } catch (Exception) { return ""; }
    }

    /// <summary>
    /// Yields null when the text is not a JSON object or parsing throws.
    /// </summary>
    static Dictionary<string, object> Map(string text) {
      try { return MiniJson.Parse(text) as Dictionary<string, object>; } catch (Exception) { return null; }
    }

    // <dir>\logs\sleeper.log, deleted and started afresh past 256 KB.
    static void Log(string line) {
      try {
        string logs = Path.Combine(dir, "logs");
        Directory.CreateDirectory(logs);
        string file = Path.Combine(logs, "sleeper.log");
        var fi = new FileInfo(file);
        // The size check runs before the append, so the file can exceed 256 KB by one line before
        // it is reset.
        if (fi.Exists && fi.Length > 256 * 1024) File.Delete(file);
        File.AppendAllText(file, DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + " " + line + "\n", new UTF8Encoding(false));
      } catch (Exception) { }
    }

    static bool AppAlive(long pid) { return Procs.Alive(pid, Path.GetFileName(appExe), AppImage); }
    /// <summary>
    /// A helper pid counts as alive when it runs this helper's image or the app image.
    /// </summary>
    static bool HelperAlive(long pid) { return Procs.Alive(pid, ownImage, AppImage); }

    static bool Running() {
      // AppRunning's second argument checks liveness only.
      return Life.AppRunning(RunStateFile.Parse(Read("run-state.json")), AppAlive);
    }

    static long? MarkPid() {
      double? p = MiniJson.Num(Map(Read("sleeper.json")), "pid");
      // A fractional pid is truncated by the cast.
      return p == null ? (long?)null : (long)p;
    }

    static void Unmark() {
      try {
        long? pid = MarkPid();
        // Deletes the marker only while it still names this process, so a newer helper's marker is
        // left in place.
        if (markFile.Length > 0 && pid != null && pid == Process.GetCurrentProcess().Id) File.Delete(markFile);
      } catch (Exception) { }
    }

    // ELECTRON_RUN_AS_NODE is filtered before the app spawns its Node core. On Windows the
    // managed helper's own environment carries COMPlus_gcConcurrent=0 / COMPlus_GCgen0size,
    // so we hand the child an environment without them.
    static void StartApp(List<string> extra) {
      // The check and the flag share one lock, so the due timer and the connection loop cannot
      // both launch the app.
      lock (startGate) {
        if (starting || Running()) return;
        starting = true;
      }
      try {
        var argsb = new StringBuilder();
        // Extra arguments go first, then the ones after "--", each passed through Life.Quote and
        // joined by single spaces.
        foreach (string a in extra) argsb.Append(argsb.Length > 0 ? " " : "").Append(Life.Quote(a));
        foreach (string a in appArgs) argsb.Append(argsb.Length > 0 ? " " : "").Append(Life.Quote(a));
        var psi = new ProcessStartInfo(appExe, argsb.ToString());
        psi.UseShellExecute = false;
        psi.WorkingDirectory = Path.GetDirectoryName(appExe);
        psi.EnvironmentVariables.Remove("ELECTRON_RUN_AS_NODE");
        // These are removed only when they hold exactly the values named, so any other setting
        // passes through to the child.
        if (psi.EnvironmentVariables["COMPlus_gcConcurrent"] == "0") psi.EnvironmentVariables.Remove("COMPlus_gcConcurrent");
        if (psi.EnvironmentVariables["COMPlus_GCgen0size"] == "100000") psi.EnvironmentVariables.Remove("COMPlus_GCgen0size");
        // Dispose releases only this process's handle; the launched app keeps running.
        Process.Start(psi).Dispose();
      } catch (Exception e) { Log("app launch failed: " + e.GetType().Name); }
    }

    static void End() {
      if (ended) return;
      ended = true;
      Log("ending");
      endSignal.Set();
      WsClient ws = client;
      if (ws != null) ws.Abort();
    }

    public static int Main(string[] argv) {
      try { return Run(argv); }
      catch (Exception e) { Log("failed: " + e.GetType().Name); return 1; }
    }

    static int Run(string[] argv) {
      // A Windows argv has no interpreter entry at [0]; argv[0] is the wake-rules path.
      string rooted = argv.Length > 0 ? argv[0] : "";
      // Arguments after argv[0]: "--" sends everything after it to appArgs, "--app" takes the next
      // value (a later one wins), and anything else is ignored.
      for (int i = 1; i < argv.Length; i++) {
        if (argv[i] == "--") { for (int j = i + 1; j < argv.Length; j++) appArgs.Add(argv[j]); break; }
        if (argv[i] == "--app" && i + 1 < argv.Length) appExe = argv[++i];
      }
      // A missing or relative rules path ends the helper quietly with 0.
      if (rooted.Length == 0 || !Path.IsPathRooted(rooted)) return 0;
      dir = Path.GetDirectoryName(Path.GetFullPath(rooted));
      ownImage = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
      startedAt = NowMs();

      WakeFile wake = WakeRules.Parse(Read(Path.GetFileName(rooted)));
      // Never runs bare: a typo or transient name becomes nothing to exec, not cmd.exe.
      bool appOk = appExe.Length >= 7 && appExe[1] == ':'
        && (appExe[2] == '\\' || appExe[2] == '/')
        && appExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        && File.Exists(appExe);
      // appOk needs a drive-letter path ending in .exe that exists: "C:\A\app.exe" passes, while
      // "app.exe" and "\\host\app.exe" fail at the ':' check.
      if (wake == null || !appOk || Running()) return 0;

      bool created;
      // The directory is lowercased before hashing, so two casings of one path map to the same
      // mutex name. The name takes the first 16 characters of the encoded digest.
      string key = B64.Hex(Digest.Sha1(Encoding.UTF8.GetBytes(dir.ToLowerInvariant()))).Substring(0, 16);
      single = new Mutex(true, @"Local\AllatiaWakeHelper-" + key, out created);
      // The helper also stops when sleeper.json names another helper that Life.OtherHelper reports
      // alive.
      if (!created || Life.OtherHelper(MarkPid(), Process.GetCurrentProcess().Id, HelperAlive)) return 0;

      markFile = Path.Combine(dir, "sleeper.json");
      // The app signals the helper by replacing sleeper.json; mirror it with temp + rename.
      try {
        // The temp name carries the pid so two helpers never write the same temp file. The delete
        // comes first because File.Move fails when the target exists.
        string tmp = markFile + "." + Process.GetCurrentProcess().Id + ".tmp";
        File.WriteAllText(tmp, "{\"pid\":" + Process.GetCurrentProcess().Id + ",\"at\":" + startedAt + "}\n", new UTF8Encoding(false));
        if (File.Exists(markFile)) File.Delete(markFile);
        File.Move(tmp, markFile);
      } catch (Exception) { }
      // Runs Unmark at process exit as well as after Connections, covering exits that skip the
      // normal return.
      AppDomain.CurrentDomain.ProcessExit += (s, a) => Unmark();

      ArmDue();

      try {
        // Any change, creation or rename of run-state.json ends the helper once the app is found
        // running.
        watcher = new FileSystemWatcher(dir, "run-state.json");
        watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite;
        FileSystemEventHandler fn = (s, a) => { if (Running()) End(); };
        watcher.Changed += fn;
        watcher.Created += fn;
        watcher.Renamed += (s, a) => { if (Running()) End(); };
        watcher.EnableRaisingEvents = true;
      } catch (Exception) { }

      Log("started (pid " + Process.GetCurrentProcess().Id + ")");
      Connections(wake);
      Unmark();
      return 0;
    }

    // Work that fell due while we were away: start the app shortly, then retire either way.
    static void ArmDue() {
      // A null target means nothing is due, and no timer is armed.
      double? target = Life.DueStartAt(MiniJson.Num(Map(Read("next-due.json")), "at"), startedAt, RunStateFile.Parse(Read("run-state.json")));
      if (target == null) return;
      Log("scheduled work starts the app at " + new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(target.Value).ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture));
      var captured = target.Value;
      TimerCallback cb = (state) => {
        if (ended) return;
        // A callback that fires early re-arms the one-shot timer for the remaining delay instead
        // of starting the app.
        if (NowMs() < captured) { dueTimer.Change(Life.DueDelay(captured, NowMs()), Timeout.Infinite); return; }
        if (!Running()) { Log("scheduled work is due: starting the app"); StartApp(new List<string> { "--background" }); }
        Thread.Sleep(1000);
        // Ends the helper whether or not the app had to be started.
        End();
      };
      dueTimer = new Timer(cb, null, Life.DueDelay(captured, NowMs()), Timeout.Infinite);
    }

    static int TimingSwitch(string name, int fallback) {
      string raw = Environment.GetEnvironmentVariable(name);
      int n;
      // NumberStyles.None rejects signs and spaces, so "500" gives 500, while "-5", " 500" and
      // "100" (below 200) all give the fallback.
      return raw != null && Int32.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out n) && n >= 200 && n <= 3600000 ? n : fallback;
    }

    static void Connections(WakeFile wake) {
      var core = new WakeCore(wake, NowMs, Log);
      int attempt = 0;
      int watchdogMs = TimingSwitch("ALLATIA_WAKE_WATCHDOG_MS", 90000);
      int probeMs = TimingSwitch("ALLATIA_WAKE_PROBE_MS", 60000);
      while (!ended) {
        Timer probe = null;
        try {
          core.NewSession();
          var ws = WsClient.Connect(wake.Relay, watchdogMs);
          client = ws;
          Procs.Trim();
          // Probes go out only while the core is ready. Send errors are swallowed, so a dead
          // socket surfaces through ReadText.
          probe = new Timer(_ => {
            try { if (core.Ready && !ended) ws.SendText(core.ProbeFrame()); } catch (Exception) { }
          }, null, probeMs, probeMs);
          while (!ended) {
            string text = ws.ReadText();
            if (text == null) continue;
            bool woken;
            string reply = core.OnFrame(text, out woken);
            // A ready session resets the backoff, so the next drop waits 1 s again.
            if (core.Ready) attempt = 0;
            if (reply != null) ws.SendText(reply);
            if (woken) {
              StartApp(new List<string>());
              Thread.Sleep(500);
              ws.Close(1000);
              End();
            }
          }
        } catch (WsClosed e) {
          // Close code 4009 ends the helper; any other close falls through to a reconnect.
          if (e.Code == 4009) { Log("another wake helper took over"); End(); }
          else Log("the meeting server closed the connection (" + e.Code + ")");
        } catch (Exception e) { Log("connection ended: " + e.GetType().Name + (e is System.IO.IOException ? ": " + e.Message : "")); }
        finally { if (probe != null) probe.Dispose(); }
        client = null;
        if (ended) break;
        // The attempt index is capped at the last slot: attempt 0 waits 1000 ms, attempt 3 waits
        // 15000 ms, and attempt 9 waits 60000 ms.
        int wait = BackoffMs[Math.Min(attempt, BackoffMs.Length - 1)];
        attempt++;
        Procs.Trim();
        // End sets endSignal, which cuts the backoff wait short.
        endSignal.WaitOne(wait);
      }
    }
  }
}
