using System;
using System.Collections.Generic;
using System.Windows.Automation;

namespace WorkforceHelper
{
    /// <summary>
    /// What an action may touch: never the host's own processes, only the allowed apps, and
    /// nothing once the person has used the computer since the caller looked.
    /// </summary>
    public static class Guard
    {
        /// <summary>The host's own processes (pid → true).</summary>
        public static readonly Dictionary<int, bool> AppPids = new Dictionary<int, bool>();
        /// <summary>Lower-case process names; null when there is no allow-list.</summary>
        public static HashSet<string> Apps;

        /// <summary>
        /// The generation an action runs under: the one the caller observed (args.generation),
        /// else the current one.
        /// </summary>
        public static long Cleared(Dictionary<string, object> a)
        {
            SecureDesktop.RequireDefault();
            long current = Presence.Generation;
            if (Args.Has(a, "generation") && Args.Num(a, "generation", 0) != current) throw HumanActive();
            return current;
        }

        /// <summary>Throws once the person has acted since <paramref name="generation"/>.</summary>
        public static void Still(long generation)
        {
            if (Presence.Generation != generation) throw HumanActive();
        }

        static HelperException HumanActive()
        {
            return new HelperException("human_active",
                "The person has used the computer since you looked. Observe again before acting.");
        }

        public static void Element(IntPtr hwnd, AutomationElement.AutomationElementInformation current, long generation)
        {
            // The element's own process decides; a control without one falls back to its window's.
            App(current.ProcessId != 0 ? current.ProcessId : Native.PidOf(hwnd));
            Still(generation);
        }

        /// <summary>Refuses the window under a point, as <see cref="App"/> does.</summary>
        public static void Window(int x, int y)
        {
            App(Native.PidOf(Native.RootAt(x, y)));
        }

        /// <summary>Refuses the foreground window, where keys go, as <see cref="App"/> does.</summary>
        public static void Foreground()
        {
            App(Native.PidOf(Native.GetForegroundWindow()));
        }

        /// <summary>AppWindowException for one of the host's processes or an app outside Apps.</summary>
        public static void App(int pid)
        {
            bool own = AppPids.ContainsKey(pid);
            // The process name is looked up only when a rule needs it.
            if (!own && Apps == null) return;
            string name = Windows.AppName(pid);
            if (!own && Apps.Contains(name.ToLowerInvariant())) return;
            var app = new Dictionary<string, object>();
            app["pid"] = pid;
            app["name"] = name;
            throw new AppWindowException(own ? "This window belongs to the assistant itself and is not touched."
                : "The app " + name + " is not one that was allowed.", app);
        }
    }
}
