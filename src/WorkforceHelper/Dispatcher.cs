using System;
using System.Collections.Generic;
using System.Text;

namespace WorkforceHelper
{
    /// <summary>
    /// Routes one decoded request to its operation and turns every outcome into one reply line.
    /// </summary>
    public static class Dispatcher
    {
        /// <summary>
        /// Every error reply is built here, so the message cap applies to each failure alike.
        /// </summary>
        static Dictionary<string, object> Error(string code, string message)
        {
            var e = new Dictionary<string, object>();
            e["code"] = code;
            // A message shown by Windows or an app may carry anything, so it is capped.
            e["message"] = Args.Clip(message, 600);
            return e;
        }

        /// <summary>
        /// Sent once when the helper starts, before any request.
        /// </summary>
        public static string Ready(bool dpiAware)
        {
            var e = new Dictionary<string, object>();
            e["ready"] = true;
            e["protocol"] = 4;
            e["pid"] = System.Diagnostics.Process.GetCurrentProcess().Id;
            e["dpiAware"] = dpiAware;
            return Json.Write(e);
        }

        /// <summary>A completed operation.</summary>
        public static string Ok(object id, object result)
        {
            var e = new Dictionary<string, object>();
            e["id"] = id;
            e["ok"] = true;
            e["result"] = result;
            return Json.Write(e);
        }

        /// <summary>A refusal or a failure, with the stable code the model reads.</summary>
        public static string Fail(object id, string code, string message)
        {
            return Fail(id, code, message, null);
        }

        /// <summary>
        /// A refusal that names the app behind it.
        /// </summary>
        public static string Fail(object id, string code, string message, Dictionary<string, object> app)
        {
            var e = new Dictionary<string, object>();
            e["id"] = id;
            e["ok"] = false;
            // A null code becomes "internal" and a null message gets a generic text, so the reply
            // always carries both.
            var error = Error(code ?? "internal", message ?? "The computer-use helper failed.");
            // The app is attached only when the caller passes one, so ordinary failures omit the
            // key.
            if (app != null) error["app"] = app;
            e["error"] = error;
            return Json.Write(e);
        }

        static Dictionary<string, object> Done()
        {
            var e = new Dictionary<string, object>();
            e["done"] = true;
            return e;
        }

        public static string Handle(Dictionary<string, object> request)
        {
            var id = Args.Get(request, "id");
            try
            {
                var op = Args.Str(request, "op", "");
                // A request without args gets an empty dictionary, so each op falls back to its
                // defaults.
                var a = Args.Obj(request, "args") ?? new Dictionary<string, object>();
                return Ok(id, Run(op, a));
            }
            catch (AppWindowException ex)
            {
                // Keeps the app behind the refusal in the reply, which the plain HelperException
                // path drops.
                return Fail(id, ex.Code, ex.Message, ex.App);
            }
            catch (HelperException ex)
            {
                return Fail(id, ex.Code, ex.Message);
            }
            // An element that disappears between the read and the act is a recorded outcome, not a crash.
            catch (System.Windows.Automation.ElementNotAvailableException)
            {
                return Fail(id, "not_found", "The element disappeared while it was used; the action may have run. Observe again and check before repeating it.");
            }
            catch (System.Windows.Automation.ElementNotEnabledException)
            {
                return Fail(id, "conflict", "The element is disabled.");
            }
            catch (InvalidOperationException ex)
            {
                return Fail(id, "conflict", "The element refused the action: " + Args.Clip(ex.Message, 200));
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                return Fail(id, "unavailable", "Windows refused: " + Args.Clip(ex.Message, 200));
            }
            catch (TimeoutException)
            {
                return Fail(id, "timeout", "The application did not respond in time.");
            }
            catch (Exception ex)
            {
                // Last resort: the exception type name is kept so an unexpected failure can still
                // be told apart.
                return Fail(id, "internal", ex.GetType().Name + ": " + Args.Clip(ex.Message, 300));
            }
        }

        static object Run(string op, Dictionary<string, object> a)
        {
            switch (op)
            {
                case "ping":
                    return Done();
                case "config":
                    // The host names its own processes so a read or action aimed at them is refused.
                    Guard.AppPids.Clear();
                    var pids = Args.List(a, "appPids");
                    // JSON numbers arrive as double, so entries of any other type are skipped.
                    if (pids != null)
                        foreach (var p in pids) if (p is double) Guard.AppPids[(int)(double)p] = true;
                    // The allow-list of apps. Absent means there is no allow-list rather than an empty one.
                    Guard.Apps = null;
                    var apps = Args.List(a, "apps");
                    if (apps != null)
                    {
                        Guard.Apps = new HashSet<string>();
                        // Names are stored lower-cased, so any lookup against this set must
                        // lower-case too.
                        foreach (var n in apps) if (n is string) Guard.Apps.Add(((string)n).ToLowerInvariant());
                    }
                    return Done();
                case "presence":
                    return Presence.Read();
                case "screens":
                    return Screens.List();
                case "screenshot":
                    return Screens.Shot(a);
                case "windows":
                    return Windows.List();
                case "focus_window":
                    return Windows.Focus(Uia.Hwnd(a, false));
                case "tree":
                    return Uia.Tree(a);
                case "find":
                    return Uia.Find(a);
                case "focused":
                    return Uia.Focused();
                case "act":
                    return Uia.Act(a);
                case "click":
                    // count is clamped to 1..3; for example, 5 becomes a triple click.
                    Input.Click(
                        Args.ReqInt(a, "x"),
                        Args.ReqInt(a, "y"),
                        Args.Str(a, "button", "left"),
                        Args.Clamp(Args.Int(a, "count", 1), 1, 3),
                        Guard.Cleared(a));
                    // x and y are read again so the reply describes the point that was clicked,
                    // after the click.
                    return Input.At(Args.ReqInt(a, "x"), Args.ReqInt(a, "y"));
                case "move":
                    Input.MoveTo(Args.ReqInt(a, "x"), Args.ReqInt(a, "y"));
                    return Done();
                case "path":
                    return PathMotion.Run(a);
                case "scroll":
                    // The position is used only when both x and y are present; dx and dy are
                    // clamped to -50..50, so 80 becomes 50.
                    Input.Scroll(
                        Args.Has(a, "x") && Args.Has(a, "y"),
                        Args.Int(a, "x", 0), Args.Int(a, "y", 0),
                        Args.Clamp(Args.Int(a, "dx", 0), -50, 50),
                        Args.Clamp(Args.Int(a, "dy", 0), -50, 50));
                    return Done();
                case "type":
                {
                    var text = Args.Str(a, "text", "");
                    // An empty or missing text is refused along with one over 5000 characters.
                    if (text.Length == 0 || text.Length > 5000) throw new HelperException("bad_request", "text must have 1 to 5000 characters.");
                    Input.Type(text, Guard.Cleared(a));
                    return Done();
                }
                case "key":
                    // repeat is clamped to 1..50.
                    Input.Chord(Args.List(a, "vks"), Args.Clamp(Args.Int(a, "repeat", 1), 1, 50), Guard.Cleared(a));
                    return Done();
                case "release":
                    // What this still held when it was stopped, for the record.
                    var released = new Dictionary<string, object>();
                    released["released"] = Input.Release();
                    return released;
                case "cursor":
                {
                    Native.POINT pt;
                    Native.GetCursorPos(out pt);
                    var r = Presence.Read();
                    r["x"] = pt.X;
                    r["y"] = pt.Y;
                    // The window under the cursor is where the last mouse move landed.
                    var root = Native.GetAncestor(Native.WindowFromPoint(pt), 2u);
                    var length = root == IntPtr.Zero ? 0 : Native.GetWindowTextLength(root);
                    if (length > 0)
                    {
                        // One extra slot holds the terminator; a 30-character title needs 31, and
                        // anything past 511 characters is cut.
                        var buffer = new StringBuilder(Math.Min(512, length + 1));
                        Native.GetWindowText(root, buffer, buffer.Capacity);
                        // Clipped to 120 characters.
                        if (buffer.Length > 0) r["window"] = Args.Clip(buffer.ToString(), 120);
                    }
                    return r;
                }
            }
            // A missing op arrives as an empty string and ends here too.
            throw new HelperException("bad_request", "Unknown op " + op + ".");
        }
    }
}
