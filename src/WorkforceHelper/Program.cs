using System;
using System.Collections.Generic;
using System.Text;

namespace WorkforceHelper
{
    /// <summary>
    /// The helper's start: a ready line, then one reply line for each request line on stdin.
    /// </summary>
    public static class Program
    {
        // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2: coordinates are real pixels on every monitor.
        static readonly IntPtr PerMonitorAwareV2 = new IntPtr(-4);

        public static int Main(string[] args)
        {
            bool dpiAware;
            // Before Windows 10 1703 only the older, system-wide awareness is there.
            try { dpiAware = Native.SetProcessDpiAwarenessContext(PerMonitorAwareV2); }
            catch (EntryPointNotFoundException) { dpiAware = Native.SetProcessDPIAware(); }
            Presence.Start();
            var input = new System.IO.StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var output = new System.IO.StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
            output.WriteLine(Dispatcher.Ready(dpiAware));
            output.Flush();
            string line;
            while ((line = input.ReadLine()) != null)
            {
                Dictionary<string, object> request;
                try { request = Json.Parse(line) as Dictionary<string, object>; }
                catch (FormatException) { request = null; }
                output.WriteLine(request == null
                    ? Dispatcher.Fail(null, "bad_request", "Each line must be one JSON object.")
                    : Dispatcher.Handle(request));
                output.Flush();
            }
            Input.Release();
            return 0;
        }
    }
}
