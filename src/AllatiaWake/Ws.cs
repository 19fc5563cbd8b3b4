using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace AllatiaWake {
  public sealed class WsClosed : Exception {
    /// <summary>The close code the peer sent; 1005 when it sent none.</summary>
    public readonly int Code;
    public WsClosed(int code) : base("The WebSocket was closed (" + code + ").") { Code = code; }
  }

  public static class B64 {
    /// <summary>Lower-case hex, two digits a byte.</summary>
    public static string Hex(byte[] bytes) {
      var text = new StringBuilder(bytes.Length * 2);
      foreach (byte b in bytes) text.Append(b.ToString("x2"));
      return text.ToString();
    }
  }

  public static class Digest {
    public static byte[] Sha1(byte[] bytes) {
      using (var sha = SHA1.Create()) return sha.ComputeHash(bytes);
    }
  }

  // One RFC 6455 connection. The client end masks what it sends; a peer's frames are unmasked as
  // they arrive. Any failed read closes the connection.
  public sealed class WsClient {
    const string KeyGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
    const int MaxHead = 16384;
    static readonly RandomNumberGenerator random = RandomNumberGenerator.Create();

    readonly TcpClient tcp;
    readonly Stream stream;
    readonly bool masks;
    readonly object sendGate = new object();
    // The fragments of a text message that is still arriving.
    readonly MemoryStream message = new MemoryStream();
    bool collecting;

    public WsClient(TcpClient tcp, Stream stream, bool masks) {
      this.tcp = tcp;
      this.stream = stream;
      this.masks = masks;
    }

    /// <summary>The Sec-WebSocket-Accept answer to a Sec-WebSocket-Key.</summary>
    public static string Accept(string key) {
      return Convert.ToBase64String(Digest.Sha1(Encoding.ASCII.GetBytes(key + KeyGuid)));
    }

    /// <summary>
    /// Connects and upgrades; a read that waits longer than watchdogMs fails with an IOException.
    /// </summary>
    public static WsClient Connect(string url, int watchdogMs) {
      var uri = new Uri(url);
      bool secure = uri.Scheme == "wss";
      var tcp = new TcpClient();
      try {
        tcp.ReceiveTimeout = watchdogMs;
        tcp.SendTimeout = watchdogMs;
        tcp.NoDelay = true;
        tcp.Connect(uri.Host, uri.Port > 0 ? uri.Port : (secure ? 443 : 80));
        Stream stream = tcp.GetStream();
        if (secure) {
          var ssl = new SslStream(stream);
          ssl.AuthenticateAsClient(uri.Host);
          stream = ssl;
        }
        var nonce = new byte[16];
        random.GetBytes(nonce);
        string key = Convert.ToBase64String(nonce);
        byte[] request = Encoding.ASCII.GetBytes("GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority
          + "\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key
          + "\r\nSec-WebSocket-Version: 13\r\n\r\n");
        stream.Write(request, 0, request.Length);
        stream.Flush();
        string[] lines = ReadHead(stream).Split(new string[] { "\r\n" }, StringSplitOptions.None);
        if (!lines[0].StartsWith("HTTP/1.1 101")) throw new IOException("The relay refused the upgrade: " + lines[0]);
        if (Header(lines, "Sec-WebSocket-Accept") != Accept(key)) throw new IOException("The relay's handshake did not match.");
        return new WsClient(tcp, stream, true);
      } catch (Exception) {
        tcp.Close();
        throw;
      }
    }

    /// <summary>An HTTP head up to its blank line, without it.</summary>
    public static string ReadHead(Stream stream) {
      var head = new StringBuilder();
      while (head.Length < 4 || head.ToString(head.Length - 4, 4) != "\r\n\r\n") {
        int b = stream.ReadByte();
        if (b < 0) throw new IOException("The connection closed during the handshake.");
        if (head.Length >= MaxHead) throw new IOException("The handshake is too long.");
        head.Append((char)b);
      }
      return head.ToString(0, head.Length - 4);
    }

    /// <summary>The value of the named header among the head's lines, or null.</summary>
    public static string Header(string[] lines, string name) {
      foreach (string line in lines) {
        int colon = line.IndexOf(':');
        if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
          return line.Substring(colon + 1).Trim();
      }
      return null;
    }

    /// <summary>
    /// A text message, or null for a control frame, a binary frame or a fragment. A ping is
    /// answered; a close frame is answered and throws WsClosed.
    /// </summary>
    public string ReadText() {
      try {
        byte[] head = ReadExactly(2);
        bool fin = (head[0] & 0x80) != 0;
        int opcode = head[0] & 0x0F;
        long length = head[1] & 0x7F;
        if (length == 126) length = BigEndian(ReadExactly(2));
        else if (length == 127) length = BigEndian(ReadExactly(8));
        byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : null;
        byte[] payload = ReadExactly(checked((int)length));
        if (mask != null) for (int i = 0; i < payload.Length; i++) payload[i] ^= mask[i % 4];
        if (opcode == 8) {
          int code = payload.Length >= 2 ? (payload[0] << 8) | payload[1] : 1005;
          Close(code == 1005 ? 1000 : code);
          throw new WsClosed(code);
        }
        if (opcode == 9) { Send(10, payload); return null; }
        if (opcode == 1) collecting = true;
        if ((opcode != 0 && opcode != 1) || !collecting) return null;
        message.Write(payload, 0, payload.Length);
        if (!fin) return null;
        collecting = false;
        string text = Encoding.UTF8.GetString(message.ToArray());
        message.SetLength(0);
        return text;
      } catch (IOException) {
        tcp.Close();
        throw;
      }
    }

    byte[] ReadExactly(int count) {
      var buffer = new byte[count];
      for (int read = 0; read < count; ) {
        int n = stream.Read(buffer, read, count - read);
        if (n <= 0) throw new IOException("The connection closed.");
        read += n;
      }
      return buffer;
    }

    static long BigEndian(byte[] bytes) {
      long value = 0;
      foreach (byte b in bytes) value = (value << 8) | b;
      return value;
    }

    /// <summary>Safe from any thread: frames never interleave.</summary>
    public void SendText(string text) {
      Send(1, Encoding.UTF8.GetBytes(text));
    }

    void Send(int opcode, byte[] payload) {
      var frame = new MemoryStream();
      frame.WriteByte((byte)(0x80 | opcode));
      int maskBit = masks ? 0x80 : 0;
      if (payload.Length < 126) frame.WriteByte((byte)(maskBit | payload.Length));
      else if (payload.Length <= 0xFFFF) {
        frame.WriteByte((byte)(maskBit | 126));
        frame.WriteByte((byte)(payload.Length >> 8));
        frame.WriteByte((byte)payload.Length);
      } else {
        frame.WriteByte((byte)(maskBit | 127));
        for (int shift = 56; shift >= 0; shift -= 8) frame.WriteByte((byte)((long)payload.Length >> shift));
      }
      var mask = new byte[4];
      if (masks) {
        random.GetBytes(mask);
        frame.Write(mask, 0, 4);
      }
      for (int i = 0; i < payload.Length; i++) frame.WriteByte((byte)(payload[i] ^ mask[i % 4]));
      lock (sendGate) {
        frame.WriteTo(stream);
        stream.Flush();
      }
    }

    /// <summary>Sends a close frame with the code, then closes the connection.</summary>
    public void Close(int code) {
      try { Send(8, new byte[] { (byte)(code >> 8), (byte)code }); } catch (Exception) { } finally { tcp.Close(); }
    }

    /// <summary>Closes the connection at once; a read blocked on another thread fails.</summary>
    public void Abort() {
      tcp.Close();
    }
  }
}
