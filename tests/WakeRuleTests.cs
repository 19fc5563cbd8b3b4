/*
 * Tests the helper's pure rules without processes or sockets: reading run-state and wake rules,
 * Life's decisions about running apps, other helpers and due work, and WakeCore's frame replies.
 * Liveness checks and the clock are passed in as delegates.
 */
extern alias wake;
using System;
using System.Collections.Generic;
using wake::AllatiaWake;
using Xunit;

namespace Tests {
  public class LifeTests {
    [Fact]
    public void AppRunsOnlyWhenTheRecordSaysSoAndThePidLives() {
      // Only a running or quit record parses; empty text, malformed JSON and a starting state give
      // null. The app counts as running only when the state is running and the pid check passes.
      var running = RunStateFile.Parse("{\"state\":\"running\",\"pid\":42,\"at\":5}");
      Assert.Equal(42, running.RunPid);
      Assert.True(Life.AppRunning(running, pid => pid == 42));
      Assert.False(Life.AppRunning(running, pid => false));
      Assert.False(Life.AppRunning(RunStateFile.Parse("{\"state\":\"quit\",\"pid\":42}"), pid => true));
      Assert.Null(RunStateFile.Parse(""));
      Assert.Null(RunStateFile.Parse("{\"state\":\"starting\",\"pid\":42}"));
      Assert.Null(RunStateFile.Parse("{bad"));
    }

    [Fact]
    public void OtherHelperIsALiveMarkThatIsNotOurs() {
      // True only for a mark that exists, is not our own pid and belongs to a live process.
      Assert.False(Life.OtherHelper(null, 1, pid => true));
      Assert.False(Life.OtherHelper(1, 1, pid => true));
      Assert.False(Life.OtherHelper(2, 1, pid => false));
      Assert.True(Life.OtherHelper(2, 1, pid => pid == 2));
    }

    [Fact]
    public void DueWorkStartsTheAppOnlyIfItWasNotRunSince() {
      var ranAt = RunStateFile.Parse("{\"state\":\"quit\",\"at\":1000}");
      // No due time gives null, and so does a due time of 1000 when the app last ran at 1000. A
      // future due time of 9000 is kept, while a past one after the last run, 1001, becomes now
      // (5000) plus CatchUpMs.
      Assert.Null(Life.DueStartAt(null, 5000, null));
      Assert.Null(Life.DueStartAt(1000, 5000, ranAt));
      Assert.Equal(9000.0, Life.DueStartAt(9000, 5000, ranAt));
      Assert.Equal((double)(5000 + Life.CatchUpMs), Life.DueStartAt(1001, 5000, ranAt));
    }

    [Fact]
    public void DueDelayIsNeverNegativeNorPastWhatATimerTakes() {
      // The delay is due minus now, floored at 0 and capped at 4294967294 ms, the largest due time
      // System.Threading.Timer accepts.
      Assert.Equal(0, Life.DueDelay(100, 200));
      Assert.Equal(300, Life.DueDelay(500, 200));
      Assert.Equal(4294967294L, Life.DueDelay(1e13, 0));
    }

    [Fact]
    public void QuoteAlwaysQuotes() {
      Assert.Equal("\"--background\"", Life.Quote("--background"));
    }
  }

  public class WakeRulesTests {
    [Fact]
    public void ParseReadsTheRules() {
      var wake = WakeRules.Parse("{\"v\":1,\"relay\":\"wss://relay.test/w\",\"token\":\"t\",\"wakeOn\":[\"call\",\"chat\"]}");
      Assert.Equal("wss://relay.test/w", wake.Relay);
      Assert.Equal("t", wake.Token);
      Assert.Equal(new List<string> { "call", "chat" }, wake.WakeOn);
    }

    [Theory]
    [InlineData("not json")]
    [InlineData("{\"v\":2,\"relay\":\"ws://r/\",\"token\":\"t\",\"wakeOn\":[\"call\"]}")]
    [InlineData("{\"v\":1,\"token\":\"t\",\"wakeOn\":[\"call\"]}")]
    [InlineData("{\"v\":1,\"relay\":\"http://r/\",\"token\":\"t\",\"wakeOn\":[\"call\"]}")]
    [InlineData("{\"v\":1,\"relay\":\"ws://r/\",\"token\":\"\",\"wakeOn\":[\"call\"]}")]
    [InlineData("{\"v\":1,\"relay\":\"ws://r/\",\"token\":\"t\",\"wakeOn\":\"call\"}")]
    [InlineData("{\"v\":1,\"relay\":\"ws://r/\",\"token\":\"t\",\"wakeOn\":[]}")]
    [InlineData("{\"v\":1,\"relay\":\"ws://r/\",\"token\":\"t\",\"wakeOn\":[\"call\",3]}")]
    public void ParseRefusesMissingOrMalformedFields(string text) {
      // Each case breaks one rule: the text must be JSON, v must be 1, and relay must be present
      // and ws-style. The token must be non-empty, and wakeOn must be a non-empty array of
      // strings.
      Assert.Null(WakeRules.Parse(text));
    }
  }

  public class WakeCoreTests {
    [Fact]
    public void SubscribesAndWakesOnlyWhenReadyForAWakeOnKind() {
      // Before ready, an event is acknowledged by id but does not wake. After ready, only kinds in
      // wakeOn wake, the probe carries the clock value 77, pong and garbage get no reply, and
      // NewSession clears Ready.
      var log = new List<string>();
      var core = new WakeCore(WakeRules.Parse("{\"v\":1,\"relay\":\"ws://r/\",\"token\":\"t\",\"wakeOn\":[\"call\"]}"),
        () => 77, log.Add);
      bool wake;
      Assert.Equal("{\"type\":\"subscribe\",\"token\":\"t\"}", core.OnFrame("{\"type\":\"hello\"}", out wake));
      Assert.Equal("{\"type\":\"ack\",\"id\":\"e1\"}", core.OnFrame("{\"type\":\"event\",\"kind\":\"call\",\"id\":\"e1\"}", out wake));
      Assert.False(wake);
      Assert.Null(core.OnFrame("{\"type\":\"ready\"}", out wake));
      Assert.True(core.Ready);
      Assert.Equal("{\"type\":\"probe\",\"at\":77}", core.ProbeFrame());
      core.OnFrame("{\"type\":\"event\",\"kind\":\"chat\",\"id\":\"e2\"}", out wake);
      Assert.False(wake);
      core.OnFrame("{\"type\":\"event\",\"kind\":\"call\",\"id\":\"e3\"}", out wake);
      Assert.True(wake);
      Assert.Null(core.OnFrame("{\"type\":\"pong\"}", out wake));
      Assert.Null(core.OnFrame("garbage", out wake));
      core.NewSession();
      Assert.False(core.Ready);
    }
  }
}
