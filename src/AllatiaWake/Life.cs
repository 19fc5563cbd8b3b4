using System;
using TelroNo;

namespace AllatiaWake {
  // The app's run-state.json {state, at, pid, by}, read by the waker's own rule.
  public static class RunStateFile {
    /// <summary>
    /// Null for empty or unreadable text, and for a state other than "running" or "quit".
    /// </summary>
    public static WakerFacts Parse(string text) {
      var facts = new WakerFacts();
      facts.ApplyRunState(text);
      return facts.RunState == null ? null : facts;
    }
  }

  // The helper's decisions about its own life, kept apart from files and processes.
  public static class Life {
    /// <summary>
    /// How long after the helper's start work that fell due while the app was away starts it.
    /// </summary>
    public const long CatchUpMs = 2000;
    /// <summary>The longest due time a Timer takes.</summary>
    const long MaxTimerMs = 4294967294L;

    public static bool AppRunning(WakerFacts runState, Func<long, bool> alive) {
      return runState != null && runState.RunState == "running" && alive(runState.RunPid);
    }

    /// <summary>The Windows quoting of the waker's relaunch line, always quoted.</summary>
    public static string Quote(string arg) {
      return WakerCommandLine.Quote(arg, true);
    }

    /// <summary>True when the mark names another helper that is still alive.</summary>
    public static bool OtherHelper(long? markPid, long ownPid, Func<long, bool> alive) {
      return markPid != null && markPid.Value != ownPid && alive(markPid.Value);
    }

    /// <summary>
    /// When scheduled work should start the app: null without a due time or when the app ran at
    /// or after it; the due time when it lies ahead; shortly after the helper's start when it
    /// fell due while the app was away.
    /// </summary>
    public static double? DueStartAt(double? dueAt, long startedAt, WakerFacts runState) {
      if (dueAt == null || (runState != null && runState.RunAt >= dueAt.Value)) return null;
      if (dueAt.Value > startedAt) return dueAt.Value;
      return startedAt + CatchUpMs;
    }

    /// <summary>A Timer's delay to target: 0 once it has passed.</summary>
    public static long DueDelay(double target, long now) {
      return (long)Math.Max(0, Math.Min(MaxTimerMs, target - now));
    }
  }
}
