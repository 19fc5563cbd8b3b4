using System;
using System.Collections.Generic;
using TelroNo;
using Xunit;

namespace Tests
{
    public class ShellJobTests
    {
        [Fact]
        public void MainRefusesAShellJobWithoutARootedImage()
        {
            Assert.Equal(2, Program.Main(new[] { ShellJob.Role }));
            Assert.Equal(2, Program.Main(new[] { ShellJob.Role, "tool.exe", "x" }));
        }
    }

    public class WakerRegistrationTests
    {
        static string Registration(string exe, string script, string data, string args)
        {
            return "{\"v\":1,\"exe\":\"" + exe + "\",\"script\":\"" + script + "\",\"data\":\"" + data + "\""
                + (args != null ? ",\"args\":" + args : "") + "}";
        }

        static bool Exists(string path)
        {
            return !path.Contains("missing");
        }

        [Theory]
        [InlineData("{\"v\":1}", 70000, "too_large")]
        [InlineData("[1]", 3, "bad_json")]
        [InlineData("{\"v\":\"1\"}", 9, "bad_version")]
        [InlineData("{\"v\":1,\"exe\":\"app.exe\",\"script\":\"C:/a/s.js\",\"data\":\"C:/d\"}", 0, "bad_exe")]
        [InlineData("{\"v\":1,\"exe\":\"C:/a/app.bat\",\"script\":\"C:/a/s.js\",\"data\":\"C:/d\"}", 0, "bad_exe")]
        [InlineData("{\"v\":1,\"exe\":\"C:/a/app.exe\",\"script\":\"//server/s.js\",\"data\":\"C:/d\"}", 0, "bad_script")]
        [InlineData("{\"v\":1,\"exe\":\"C:/a/app.exe\",\"script\":\"C:/a/s.js\",\"data\":\"C:d\"}", 0, "bad_data")]
        [InlineData("{\"v\":1,\"exe\":\"C:/a/app.exe\",\"script\":\"C:/a/s.js\",\"data\":\"C:/d\",\"args\":\"-x\"}", 0, "bad_args")]
        [InlineData("{\"v\":1,\"exe\":\"C:/a/app.exe\",\"script\":\"C:/a/s.js\",\"data\":\"C:/d\",\"args\":[1]}", 0, "bad_args")]
        [InlineData("{\"v\":1,\"exe\":\"C:/a/app.exe\",\"script\":\"C:/a/s.js\",\"data\":\"C:/d\",\"args\":[\"1\",\"2\",\"3\",\"4\",\"5\",\"6\",\"7\",\"8\",\"9\"]}", 0, "bad_args")]
        [InlineData("{\"v\":1,\"exe\":\"C:/missing/app.exe\",\"script\":\"C:/a/s.js\",\"data\":\"C:/d\"}", 0, "exe_missing")]
        [InlineData("{\"v\":1,\"exe\":\"C:/a/app.exe\",\"script\":\"C:/missing/s.js\",\"data\":\"C:/d\"}", 0, "script_missing")]
        public void ParseRefusesWithItsReason(string text, long length, string reason)
        {
            string why;
            Assert.Null(WakerRegistration.Parse("w.json", text, length, Exists, out why));
            Assert.Equal(reason, why);
        }

        [Fact]
        public void ParseKeepsOnlyAHelperOfOurName()
        {
            string why;
            string text = Registration("C:/a/app.exe", "C:/a/s.js", "C:/d", "[\"--x\"]");
            WakerRegistration foreign = WakerRegistration.Parse("w.json",
                text.Replace("}", ",\"helper\":\"C:/a/powershell.exe\"}"), 0, Exists, out why);
            Assert.Null(why);
            Assert.Equal("", foreign.Helper);
            Assert.Equal(new List<string> { "--x" }, foreign.Args);
            WakerRegistration ours = WakerRegistration.Parse("w.json",
                text.Replace("}", ",\"helper\":\"C:/a/AllatiaWakeHelper.exe\"}"), 0, Exists, out why);
            Assert.Equal("C:/a/AllatiaWakeHelper.exe", ours.Helper);
        }
    }

    public class WakerPolicyTests
    {
        [Fact]
        public void DecideNamesTheFirstReasonThatHolds()
        {
            const long now = 10000000;
            var facts = new WakerFacts();
            facts.ExeName = "App.exe";
            facts.HelperName = "AllatiaWakeHelper.exe";
            facts.ImageOf = pid => pid == 10 ? "app.exe" : pid == 20 ? "AllatiaWakeHelper.exe" : null;
            facts.RunState = "running";
            facts.RunPid = 10;
            facts.SleeperPid = 20;
            facts.InstallerRunning = true;
            var backoff = new WakerBackoff();
            backoff.Failed(now - 1000);

            Assert.Equal("no_wake_file", WakerPolicy.Decide(facts, backoff, now));
            facts.WakeFileExists = true;
            Assert.Equal("app_running", WakerPolicy.Decide(facts, backoff, now));
            facts.ApplyRunState("{\"state\":\"quit\",\"by\":\"update\",\"at\":" + (now - 1000) + "}");
            Assert.Equal("updating", WakerPolicy.Decide(facts, backoff, now));
            facts.RunAt = now - WakerPolicy.UpdateWindowMs;
            Assert.Equal("helper_running", WakerPolicy.Decide(facts, backoff, now));
            facts.SleeperPid = 30;
            Assert.Equal("installer", WakerPolicy.Decide(facts, backoff, now));
            facts.InstallerRunning = false;
            Assert.Equal("backoff", WakerPolicy.Decide(facts, backoff, now));
            Assert.Null(WakerPolicy.Decide(facts, backoff, now + WakerBackoff.WaitMs(1)));
        }

        [Fact]
        public void InstallersAreKnownByName()
        {
            Assert.True(WakerPolicy.LooksLikeInstaller("AppSetup.exe"));
            Assert.True(WakerPolicy.LooksLikeInstaller("Uninstall App"));
            Assert.True(WakerPolicy.LooksLikeInstaller("au_.exe"));
            Assert.False(WakerPolicy.LooksLikeInstaller("sau_x"));
        }
    }

    public class WakerBackoffTests
    {
        [Fact]
        public void WaitDoublesPerQuickDeathUpToHalfAnHour()
        {
            Assert.Equal(15000, WakerBackoff.WaitMs(-3));
            Assert.Equal(60000, WakerBackoff.WaitMs(2));
            Assert.Equal(1800000, WakerBackoff.WaitMs(7));
        }

        [Fact]
        public void TwoQuickFailingDeathsOnTheNativeArmBreakIt()
        {
            var registration = new WakerRegistration();
            registration.Helper = "C:/a/AllatiaWakeHelper.exe";
            var backoff = new WakerBackoff();
            backoff.Started(1000, 7, true);
            // A clean quick exit grows the wait but does not count against the arm.
            backoff.Observe(2000, false, 0);
            Assert.Equal(1, backoff.QuickDeaths);
            backoff.Started(3000, 8, true);
            backoff.Observe(4000, false, 1);
            Assert.True(backoff.UseNative(registration));
            // Judged once: a later poll charges nothing more.
            backoff.Observe(5000, false, 1);
            Assert.Equal(2, backoff.QuickDeaths);
            backoff.Failed(6000, true);
            Assert.False(backoff.UseNative(registration));
        }

        [Fact]
        public void AHelperThatSurvivesAMinuteStartsTheCountOver()
        {
            var backoff = new WakerBackoff();
            backoff.Failed(1000);
            backoff.Started(2000, 9);
            backoff.Observe(2000 + WakerBackoff.QuickMs - 1, true);
            Assert.False(backoff.Judged);
            backoff.Observe(2000 + WakerBackoff.QuickMs, true);
            Assert.True(backoff.Judged);
            Assert.Equal(0, backoff.QuickDeaths);
        }
    }

    public class WakerCommandLineTests
    {
        [Fact]
        public void QuoteFollowsTheWindowsRule()
        {
            Assert.Equal("plain", WakerCommandLine.Quote("plain", false));
            Assert.Equal("\"\"", WakerCommandLine.Quote("", false));
            Assert.Equal("\"C:\\Program Files\\A\\app.exe\"", WakerCommandLine.Quote("C:\\Program Files\\A\\app.exe", false));
            Assert.Equal("\"C:\\dir\\\\\"", WakerCommandLine.Quote("C:\\dir\\", true));
            Assert.Equal("\"a\\\\\\\"b\"", WakerCommandLine.Quote("a\\\"b", false));
        }

        [Fact]
        public void BuildNativeNamesHelperWakeFileAndApp()
        {
            Assert.Equal("\"C:\\P F\\AllatiaWakeHelper.exe\" \"C:\\d\\wake.json\" --app \"C:\\P F\\App.exe\" -- --x \"a b\"",
                WakerCommandLine.BuildNative("C:\\P F\\AllatiaWakeHelper.exe", "C:\\P F\\App.exe", "C:\\d\\wake.json",
                    new List<string> { "--x", "a b" }));
        }
    }

    public class WakerEnvironmentTests
    {
        [Fact]
        public void BlockIsSortedCleanedAndDoublyTerminated()
        {
            var entries = new[] { "b=2", "ELECTRON_RUN_AS_NODE=1", "noequals", "=C:=C:\\x", "COMPlus_gcConcurrent=1", "A=1" };
            Assert.Equal("=C:=C:\\x\0A=1\0b=2\0COMPlus_gcConcurrent=0\0COMPlus_GCgen0size=100000\0\0",
                WakerEnvironment.Build(entries, false));
            Assert.Equal("=C:=C:\\x\0A=1\0b=2\0COMPlus_gcConcurrent=1\0ELECTRON_RUN_AS_NODE=1\0\0",
                WakerEnvironment.Build(entries, true));
        }
    }
}
