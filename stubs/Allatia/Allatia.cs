// Stand-in for the app Allatia.exe, for runs and tests on this machine only. Started by the wake
// helper, it takes its first argument that is not an option ("--…") as its data folder. After a
// second of start-up, as the app takes, it writes run-state.json there as the app does
// ({"state":"running","pid",…,"at",…}, with the arguments it got), stays up ALLATIA_STUB_MS
// milliseconds (3000 by default), then writes "quit" and exits.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using WorkforceHelper;

namespace AllatiaStub {
  public static class Program {
    static void State(string dir, string state, string[] args) {
      var record = new Dictionary<string, object>();
      record["state"] = state;
      record["pid"] = Process.GetCurrentProcess().Id;
      record["at"] = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
      record["args"] = new List<object>(args);
      string file = Path.Combine(dir, "run-state.json");
      File.WriteAllText(file + ".tmp", Json.Write(record), new UTF8Encoding(false));
      if (File.Exists(file)) File.Delete(file);
      File.Move(file + ".tmp", file);
    }

    public static int Main(string[] args) {
      string dir = null;
      foreach (string arg in args) if (!arg.StartsWith("--")) { dir = arg; break; }
      if (dir == null || !Directory.Exists(dir)) {
        Console.Error.WriteLine("usage: Allatia.exe [--background] <data folder>");
        return 2;
      }
      int ms;
      if (!int.TryParse(Environment.GetEnvironmentVariable("ALLATIA_STUB_MS"), out ms)) ms = 3000;
      Thread.Sleep(1000);
      State(dir, "running", args);
      Thread.Sleep(ms);
      State(dir, "quit", args);
      return 0;
    }
  }
}
