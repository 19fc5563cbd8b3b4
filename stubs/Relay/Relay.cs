// Stand-in for the meeting server (the wake relay), for runs and tests on this machine only.
// It speaks the wake helper's protocol over real WebSockets on 127.0.0.1:
//   mono Relay.exe <port>          (0 takes a free port; "listening <port>" says which)
// On each connection it says hello, answers subscribe with ready and a probe with pong, and
// closes an older subscriber of the same token with 4009. A line "event <token> <kind>" on its
// stdin pushes an event to that token's subscriber. What happens is printed on stdout.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AllatiaWake;
using WorkforceHelper;

namespace Relay {
  public static class Program {
    static readonly Dictionary<string, WsClient> subscribers = new Dictionary<string, WsClient>();
    static int events;

    static void Say(string line) {
      lock (subscribers) {
        Console.Out.WriteLine(line);
        Console.Out.Flush();
      }
    }

    static string Frame(string type, string key, object value) {
      var frame = new Dictionary<string, object>();
      frame["type"] = type;
      if (key != null) frame[key] = value;
      return Json.Write(frame);
    }

    public static int Main(string[] args) {
      int port;
      if (args.Length < 1 || !int.TryParse(args[0], out port)) {
        Console.Error.WriteLine("usage: Relay.exe <port>");
        return 2;
      }
      var listener = new TcpListener(IPAddress.Loopback, port);
      listener.Start();
      Say("listening " + ((IPEndPoint)listener.LocalEndpoint).Port);
      new Thread(() => {
        while (true) {
          TcpClient tcp = listener.AcceptTcpClient();
          new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
        }
      }) { IsBackground = true }.Start();
      string line;
      while ((line = Console.In.ReadLine()) != null) {
        string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length != 3 || words[0] != "event") { Say("unknown command: " + line); continue; }
        WsClient target;
        lock (subscribers) subscribers.TryGetValue(words[1], out target);
        if (target == null) { Say("no subscriber " + words[1]); continue; }
        var frame = new Dictionary<string, object>();
        frame["type"] = "event";
        frame["kind"] = words[2];
        frame["id"] = "e" + Interlocked.Increment(ref events);
        try { target.SendText(Json.Write(frame)); Say("sent " + frame["id"]); }
        catch (Exception e) { Say("send failed: " + e.GetType().Name); }
      }
      return 0;
    }

    static void Serve(TcpClient tcp) {
      string token = null;
      WsClient ws = null;
      try {
        NetworkStream stream = tcp.GetStream();
        string key = WsClient.Header(WsClient.ReadHead(stream).Split(new string[] { "\r\n" }, StringSplitOptions.None), "Sec-WebSocket-Key");
        string answer = key == null
          ? "HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\n\r\n"
          : "HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + WsClient.Accept(key) + "\r\n\r\n";
        byte[] bytes = Encoding.ASCII.GetBytes(answer);
        stream.Write(bytes, 0, bytes.Length);
        if (key == null) { tcp.Close(); return; }
        ws = new WsClient(tcp, stream, false);
        ws.SendText(Frame("hello", null, null));
        while (true) {
          string text = ws.ReadText();
          if (text == null) continue;
          var frame = Json.Parse(text) as Dictionary<string, object>;
          object type, value;
          if (frame == null || !frame.TryGetValue("type", out type)) continue;
          if ((string)type == "subscribe" && frame.TryGetValue("token", out value) && value is string) {
            WsClient older;
            lock (subscribers) {
              token = (string)value;
              if (subscribers.TryGetValue(token, out older)) older.Close(4009);
              subscribers[token] = ws;
            }
            ws.SendText(Frame("ready", null, null));
            Say("subscribed " + token);
          } else if ((string)type == "probe") {
            frame.TryGetValue("at", out value);
            ws.SendText(Frame("pong", "at", value));
            Say("probe");
          } else if ((string)type == "ack") {
            frame.TryGetValue("id", out value);
            Say("ack " + value);
          }
        }
      } catch (WsClosed e) {
        Say("closed " + e.Code);
      } catch (Exception e) {
        Say("dropped " + e.GetType().Name);
      } finally {
        lock (subscribers) {
          WsClient current;
          if (token != null && subscribers.TryGetValue(token, out current) && current == ws) subscribers.Remove(token);
        }
        tcp.Close();
      }
    }
  }
}
