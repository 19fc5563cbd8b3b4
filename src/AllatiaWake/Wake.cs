using System;
using System.Collections.Generic;
using WorkforceHelper;

namespace AllatiaWake {
  // The wake rules: {"v":1, "relay":"ws://…" or "wss://…", "token":"…", "wakeOn":["kind", …]}.
  public sealed class WakeFile {
    public string Relay = "";
    public string Token = "";
    public List<string> WakeOn = new List<string>();
  }

  public static class WakeRules {
    /// <summary>Null when a field is missing or malformed.</summary>
    public static WakeFile Parse(string text) {
      Dictionary<string, object> map;
      try { map = MiniJson.Parse(text) as Dictionary<string, object>; } catch (Exception) { return null; }
      if (map == null || MiniJson.Num(map, "v") != 1) return null;
      var wake = new WakeFile();
      object value;
      wake.Relay = map.TryGetValue("relay", out value) ? value as string : null;
      Uri relay;
      if (wake.Relay == null || !Uri.TryCreate(wake.Relay, UriKind.Absolute, out relay)
        || (relay.Scheme != "ws" && relay.Scheme != "wss")) return null;
      wake.Token = map.TryGetValue("token", out value) ? value as string : null;
      if (string.IsNullOrEmpty(wake.Token)) return null;
      List<object> kinds = map.TryGetValue("wakeOn", out value) ? value as List<object> : null;
      if (kinds == null || kinds.Count == 0) return null;
      foreach (object kind in kinds) {
        if (!(kind is string)) return null;
        wake.WakeOn.Add((string)kind);
      }
      return wake;
    }
  }

  // One session with the relay. The relay speaks first ({"type":"hello"}); the core subscribes
  // with its token and is Ready once the relay says {"type":"ready"}. Each event is acked, and
  // one of a wakeOn kind that arrives while Ready wakes the app.
  public sealed class WakeCore {
    readonly WakeFile wake;
    readonly Func<long> now;
    readonly Action<string> log;

    public bool Ready { get; private set; }

    public WakeCore(WakeFile wake, Func<long> now, Action<string> log) {
      this.wake = wake;
      this.now = now;
      this.log = log;
    }

    public void NewSession() {
      Ready = false;
    }

    public string ProbeFrame() {
      var frame = new Dictionary<string, object>();
      frame["type"] = "probe";
      frame["at"] = now();
      return Json.Write(frame);
    }

    /// <summary>The reply to send, or null; wake says whether the app should start.</summary>
    public string OnFrame(string text, out bool wake) {
      wake = false;
      Dictionary<string, object> frame;
      try { frame = MiniJson.Parse(text) as Dictionary<string, object>; } catch (Exception) { return null; }
      object raw;
      string type = frame != null && frame.TryGetValue("type", out raw) ? raw as string : null;
      var reply = new Dictionary<string, object>();
      if (type == "hello") {
        reply["type"] = "subscribe";
        reply["token"] = this.wake.Token;
        return Json.Write(reply);
      }
      if (type == "ready") {
        if (!Ready) log("subscribed");
        Ready = true;
        return null;
      }
      if (type != "event") return null;
      object kind, id;
      frame.TryGetValue("kind", out kind);
      frame.TryGetValue("id", out id);
      wake = Ready && kind is string && this.wake.WakeOn.Contains((string)kind);
      log("event " + kind + (wake ? ": waking the app" : ""));
      reply["type"] = "ack";
      reply["id"] = id;
      return Json.Write(reply);
    }
  }
}
