using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace WorkforceHelper
{
    /// <summary>
    /// The monitors, and captures of them as PNG.
    /// </summary>
    public static class Screens
    {
        const uint MONITORINFOF_PRIMARY = 1;
        const int MDT_EFFECTIVE_DPI = 0;

        static List<Dictionary<string, object>> Monitors()
        {
            var found = new List<Dictionary<string, object>>();
            Native.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr dc, ref Native.RECT clip, IntPtr data) =>
            {
                var info = new Native.MONITORINFOEX();
                info.cbSize = System.Runtime.InteropServices.Marshal.SizeOf(info);
                if (!Native.GetMonitorInfo(monitor, ref info)) return true;
                var m = new Dictionary<string, object>();
                m["index"] = found.Count;
                m["name"] = info.szDevice;
                m["bounds"] = Box(info.rcMonitor);
                m["work"] = Box(info.rcWork);
                m["primary"] = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;
                uint dpiX, dpiY;
                // 96 dpi is a scale of 1; without an answer the monitor counts as unscaled.
                m["scale"] = Native.GetDpiForMonitor(monitor, MDT_EFFECTIVE_DPI, out dpiX, out dpiY) == 0 ? dpiX / 96.0 : 1.0;
                found.Add(m);
                return true;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>[x, y, width, height] of a Win32 rectangle.</summary>
        internal static List<object> Box(Native.RECT r)
        {
            return new List<object> { r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top };
        }

        public static Dictionary<string, object> List()
        {
            var r = new Dictionary<string, object>();
            r["screens"] = new List<object>(Monitors().ToArray());
            return r;
        }

        /// <summary>
        /// a.rect [x, y, w, h], else screen a.screen (default the primary one); scaled down to
        /// a.maxWidth when it is wider.
        /// </summary>
        public static Dictionary<string, object> Shot(Dictionary<string, object> a)
        {
            List<object> box = Args.List(a, "rect");
            if (box == null)
            {
                List<Dictionary<string, object>> monitors = Monitors();
                int index = Args.Int(a, "screen", -1);
                Dictionary<string, object> chosen = null;
                foreach (Dictionary<string, object> m in monitors)
                    if (index < 0 ? (bool)m["primary"] : (int)m["index"] == index) chosen = m;
                if (chosen == null) throw new HelperException("not_found", "No such screen. List the screens again.");
                box = (List<object>)chosen["bounds"];
            }
            int[] rect = new int[4];
            for (int i = 0; i < 4; i++)
            {
                if (box.Count != 4 || !(box[i] is double || box[i] is int))
                    throw new HelperException("bad_request", "rect must be [x, y, width, height].");
                rect[i] = (int)Math.Round(Convert.ToDouble(box[i]));
            }
            if (rect[2] <= 0 || rect[3] <= 0) throw new HelperException("bad_request", "rect must have a width and a height.");
            int maxWidth = Args.Int(a, "maxWidth", 0);
            int width = maxWidth > 0 && rect[2] > maxWidth ? maxWidth : rect[2];
            int height = width == rect[2] ? rect[3] : Math.Max(1, (int)((long)rect[3] * width / rect[2]));
            using (var capture = new Bitmap(rect[2], rect[3], PixelFormat.Format24bppRgb))
            {
                using (Graphics g = Graphics.FromImage(capture))
                    g.CopyFromScreen(rect[0], rect[1], 0, 0, new Size(rect[2], rect[3]));
                using (var png = new MemoryStream())
                {
                    if (width == rect[2]) capture.Save(png, ImageFormat.Png);
                    else
                        using (var scaled = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                        {
                            using (Graphics g = Graphics.FromImage(scaled))
                            {
                                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                                g.DrawImage(capture, 0, 0, width, height);
                            }
                            scaled.Save(png, ImageFormat.Png);
                        }
                    var r = new Dictionary<string, object>();
                    r["x"] = rect[0];
                    r["y"] = rect[1];
                    r["width"] = rect[2];
                    r["height"] = rect[3];
                    r["imageWidth"] = width;
                    r["imageHeight"] = height;
                    r["png"] = Convert.ToBase64String(png.ToArray());
                    return r;
                }
            }
        }
    }
}
