/*
 * Runs the wake helper end to end under Mono in a fresh temporary folder, beside a relay process
 * that prints what it sees on standard output and takes commands on standard input. Stage lays out
 * the folder, starts the relay, learns its port and writes wake.json to point at it. Each test
 * then starts helpers or the app, drives the relay with Send, waits on its lines with Await and
 * checks files in the data folder. Dispose kills every process Stage started before it deletes the
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests {
  // A run folder for the real AllatiaWakeHelper.exe under Mono, with the stand-ins: the relay
  // (started here), Allatia.exe at C:\app\Allatia.exe relative to the folder, and kernel32.
  sealed class Stage : IDisposable {
    // The test runner may run a shadow copy of this assembly; the stand-ins lie beside the original.
    static readonly string Bin = Path.GetDirectoryName(new Uri(typeof(Stage).Assembly.CodeBase).LocalPath);
    public const string AppPath = @"C:\app\Allatia.exe";
    public readonly string Root = Path.Combine(Path.GetTempPath(), "wake-" + Guid.NewGuid().ToString("N"));
    public readonly string Data;
    readonly Process relay;
    /// <summary>
    /// Filled by the relay's output handler on a reader thread and drained by Await; a blocking
    /// collection lets Await wait with a timeout.
    /// </summary>
    readonly BlockingCollection<string> said = new BlockingCollection<string>();
    readonly List<Process> started = new List<Process>();

    public Stage() {
      Data = Folder("data");
      // Program.Run checks the literal path X:\…\Allatia.exe; Mono starts it by the same path with
      // '/' for '\', so both names are laid down.
      string app = Path.Combine(Folder("C:/app"), "Allatia.exe");
      File.Copy(Path.Combine(Bin, "Allatia.exe"), app);
      File.Copy(app, Path.Combine(Root, AppPath));
      // Both copies are made executable, and the constructor waits for chmod to finish before
      // anything tries to start them.
      Start("chmod", "+x \"" + app + "\" \"" + Path.Combine(Root, AppPath) + "\"", false).WaitForExit();
      relay = Start("mono", "\"" + Path.Combine(Bin, "Relay.exe") + "\" 0", true);
      // The handler is attached before BeginOutputReadLine so no early line is missed; a null line
      // marks the end of the stream and is skipped.
      relay.OutputDataReceived += (s, e) => { if (e.Data != null) said.Add(e.Data); };
      relay.BeginOutputReadLine();
      // "listening " is 10 characters, so for "listening 40123" the port is "40123"; the
      // constructor throws TimeoutException if the relay never prints that line.
      string port = Await("listening ").Substring(10);
      // Every helper started by Helper reads these rules: the relay's address and port, token t1,
      // and waking only on call events.
      File.WriteAllText(Path.Combine(Data, "wake.json"),
        "{\"v\":1,\"relay\":\"ws://127.0.0.1:" + port + "/wake\",\"token\":\"t1\",\"wakeOn\":[\"call\"]}");
    }

    public string Folder(string name) {
      string path = Path.Combine(Root, name);
      Directory.CreateDirectory(path);
      return path;
    }

    Process Start(string file, string args, bool input) {
      var info = new ProcessStartInfo(file, args);
      info.UseShellExecute = false;
      info.RedirectStandardInput = input;
      info.RedirectStandardOutput = input;
      info.WorkingDirectory = Root;
      // Set on every process, so the apps a helper starts inherit it too.
      info.EnvironmentVariables["ALLATIA_STUB_MS"] = "2000";
      Process process = Process.Start(info);
      started.Add(process);
      return process;
    }

    public Process App(string dir) {
      return Start("mono", "\"" + Path.Combine(Bin, "Allatia.exe") + "\" \"" + dir + "\"", false);
    }

    /// <summary>The helper as a registration starts it, its data folder passed on to the app.</summary>
    public Process Helper(string dir) {
      // Argument order: rules file, --app with the literal Windows-style path, then after -- the
      // folder handed on to the app.
      return Run("\"" + Path.Combine(dir, "wake.json") + "\" --app \"" + AppPath + "\" -- \"" + dir + "\"");
    }

    public Process Run(string args) {
      return Start("mono", "\"" + Path.Combine(Bin, "AllatiaWakeHelper.exe") + "\" " + args, false);
    }

    /// <summary>
    /// Lines are taken in order and non-matching ones are thrown away, so a later Await cannot see
    /// them; the 20-second limit applies to each line, not to the whole search.
    /// </summary>
    public string Await(string prefix) {
      string line;
      while (said.TryTake(out line, 20000)) if (line.StartsWith(prefix)) return line;
      throw new TimeoutException("The relay never said " + prefix);
    }

    public void Send(string line) {
      relay.StandardInput.WriteLine(line);
      relay.StandardInput.Flush();
    }

    /// <summary>run-state.json once the app has written it, or null.</summary>
    public string RunState(string dir) {
      string file = Path.Combine(dir, "run-state.json");
      for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
      return File.Exists(file) ? File.ReadAllText(file) : null;
    }

    public void Dispose() {
      foreach (Process process in started) {
        // A process can exit between the check and Kill; failures are ignored so the rest still
        // get killed.
        try { if (!process.HasExited) process.Kill(); } catch (Exception) { }
      }
      // Apps the helper started end by themselves after ALLATIA_STUB_MS.
      try { Directory.Delete(Root, true); } catch (Exception) { }
    }
  }

  public class WakeHelperRunTests {
    /// <summary>
    /// Every case, bad input included, must end within the limit with exit code 0.
    /// </summary>
    static void Ends(Process helper, int ms) {
      Assert.True(helper.WaitForExit(ms), "the helper did not end");
      Assert.Equal(0, helper.ExitCode);
    }

    [Fact]
    public void AWakeOnEventStartsTheAppAndTheHelperEnds() {
      // A chat event is acknowledged but does not wake, since wake.json lists only call, so the
      // helper is still alive 1.5 seconds later. A call event then makes the relay report closed
      // 1000, starts the app and removes sleeper.json.
      using (var stage = new Stage()) {
        Process helper = stage.Helper(stage.Data);
        stage.Await("subscribed t1");
        Assert.True(File.Exists(Path.Combine(stage.Data, "sleeper.json")));
        stage.Send("event t1 chat");
        stage.Await("ack e1");
        Assert.False(helper.WaitForExit(1500));
        Assert.False(File.Exists(Path.Combine(stage.Data, "run-state.json")));

        stage.Send("event t1 call");
        stage.Await("ack e2");
        Assert.Equal("closed 1000", stage.Await("closed"));
        Ends(helper, 10000);
        Assert.Contains("\"state\":\"running\"", stage.RunState(stage.Data));
        Assert.False(File.Exists(Path.Combine(stage.Data, "sleeper.json")));
      }
    }

    [Fact]
    public void WorkThatFellDueStartsTheAppInTheBackgroundAndTheHelperRetires() {
      using (var stage = new Stage()) {
        // Milliseconds since the Unix epoch, less one minute, so next-due.json names work that is
        // already due.
        long past = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds - 60000;
        File.WriteAllText(Path.Combine(stage.Data, "next-due.json"), "{\"at\":" + past + "}");
        Process helper = stage.Helper(stage.Data);
        Ends(helper, 15000);
        // The helper must have started the app with --background as its first argument.
        Assert.Contains("\"args\":[\"--background\",", stage.RunState(stage.Data));
      }
    }

    [Fact]
    public void TheHelperRetiresWhileTheAppRuns() {
      using (var stage = new Stage()) {
        // Once the app itself records that it is running, the subscribed helper must end on its
        // own.
        Process helper = stage.Helper(stage.Data);
        stage.Await("subscribed t1");
        stage.App(stage.Data);
        Assert.Contains("\"state\":\"running\"", stage.RunState(stage.Data));
        Ends(helper, 10000);
        // Started while the app runs, a helper leaves at once and marks nothing.
        Ends(stage.Helper(stage.Data), 10000);
        Assert.False(File.Exists(Path.Combine(stage.Data, "sleeper.json")));
      }
    }

    [Fact]
    public void AnotherHelperOnTheSameTokenTakesOver() {
      using (var stage = new Stage()) {
        // A second helper in another folder subscribes with the same token; the first must then
        // end with 0 and log the takeover while the second stays up.
        Process first = stage.Helper(stage.Data);
        stage.Await("subscribed t1");
        string other = stage.Folder("other");
        File.Copy(Path.Combine(stage.Data, "wake.json"), Path.Combine(other, "wake.json"));
        Process second = stage.Helper(other);
        stage.Await("subscribed t1");
        Ends(first, 10000);
        Assert.False(second.HasExited);
        Assert.Contains("another wake helper took over", File.ReadAllText(Path.Combine(stage.Data, "logs", "sleeper.log")));
      }
    }

    [Fact]
    public void BadInputEndsTheHelperAtOnce() {
      using (var stage = new Stage()) {
        string wake = Path.Combine(stage.Data, "wake.json");
        // No arguments, a relative rules path, a missing app, an app without a folder and, below,
        // an http relay address must each end the helper at once.
        Ends(stage.Run(""), 10000);
        Ends(stage.Run("wake.json --app \"" + Stage.AppPath + "\""), 10000);
        Ends(stage.Run("\"" + wake + "\" --app \"C:\\app\\Missing.exe\""), 10000);
        Ends(stage.Run("\"" + wake + "\" --app Allatia.exe"), 10000);
        File.WriteAllText(wake, "{\"v\":1,\"relay\":\"http://127.0.0.1/\",\"token\":\"t1\",\"wakeOn\":[\"call\"]}");
        Ends(stage.Helper(stage.Data), 10000);
        Assert.False(File.Exists(Path.Combine(stage.Data, "sleeper.json")));
      }
    }
  }
}
