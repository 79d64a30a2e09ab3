/*
 * Checks what MainForm does when it is created: the HWID and token labels in local mode, the
 * handshake token and the heartbeat that carries it when the MasterServer runs, and the debugger
 * check. IsPlainToken is called by reflection with values that must be refused because they would
 * split or change the game command line. The tracer test attaches strace to the test host itself,
 * waits until the kernel shows the tracer, and only then creates the form. It then expects one
 * debugger alert at startup and one more from a manual scan.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using VellaTec;
using Xunit;

namespace Security.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartsInLocalModeWithoutMasterServer()
        {
            using (Client client = new Client())
            {
                // The HWID is PZ- followed by two groups of eight upper-case hex digits.
                Assert.Matches("^HWID: PZ-[0-9A-F]{8}-[0-9A-F]{8}$", client.Text("hwidLabel"));
                // Without a server, the local token is PZ_LOCAL_SEC_ plus eight non-space
                // characters, followed by the local-mode suffix.
                Assert.Matches(@"^Token Sesiune: PZ_LOCAL_SEC_\S{8} \(Mod Autonom\)$", client.Text("tokenLabel"));
                Assert.Contains("PROTECȚIE LOCALĂ ACTIVĂ", client.Text("statusIndicatorLabel"));
                Assert.Contains(client.Log, l => l.EndsWith("[INFO] Verificare Debugger: CURAT (Niciun debugger atașat)."));
            }
        }

        [Fact]
        public void HandshakeShowsTokenIssuedByMasterServer()
        {
            using (Client client = new Client(true))
            {
                string hwid = (string)client["hwid"];
                // Single finds the session by this client's hwid and fails if the server recorded
                // more than one handshake for it.
                string token = client.Server.Sessions.Single(s => s.Value == hwid).Key;
                Assert.Equal("Token Sesiune: " + token, client.Text("tokenLabel"));
                Assert.Contains("PROTEJAT & AUTENTIFICAT", client.Text("statusIndicatorLabel"));
            }
        }

        [Fact]
        public void HeartbeatCarriesSessionToken()
        {
            using (Client client = new Client(true))
            {
                string hwid = (string)client["hwid"];
                // Heartbeats are keyed by username, so this waits for one that carries this
                // client's hwid.
                client.WaitFor(() => client.Server.Heartbeats.TryGetValue("DemoPlayer", out var beat) && (string)beat["hwid"] == hwid);
                Assert.Equal(client.Server.Sessions.Single(s => s.Value == hwid).Key, client.Server.Heartbeats["DemoPlayer"]["sessionToken"]);
            }
        }

        [Fact]
        public void IsPlainTokenRefusesWhatWouldSplitTheGameCommandLine()
        {
            MethodInfo isPlainToken = typeof(MainForm).GetMethod("IsPlainToken", BindingFlags.NonPublic | BindingFlags.Static);
            // Refused values: null, empty, a leading dash, a space, a control character, a double
            // quote, a plus sign and a semicolon.
            foreach (string bad in new[] { null, "", "-abc", "ab c", "ab\u0001c", "ab\"c", "ab+c", "ab;c" })
                Assert.False((bool)isPlainToken.Invoke(null, new object[] { bad }), bad);
            // Letters, digits and an underscore, as in a handshake token, pass.
            Assert.True((bool)isPlainToken.Invoke(null, new object[] { "SESS_a1b2" }));
        }

        [Fact]
        public void AttachedTracerIsReportedAtStartupAndByManualScan()
        {
            // strace attaches by PID to this test process, following all its threads and
            // discarding its output.
            Process strace = Process.Start(new ProcessStartInfo("strace", "-f -o /dev/null -p " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
            try
            {
                // TracerPid stops being 0 once the attach is done; the Client must be created
                // after this because the debugger check runs while the form starts.
                Assert.True(SpinWait.SpinUntil(() => !Regex.IsMatch(File.ReadAllText("/proc/self/status"), @"TracerPid:\s+0\n"), 10000));
                using (Client client = new Client(true))
                {
                    Assert.Contains(client.Log, l => l.EndsWith("[ALERT] AVERTIZARE SECURITATE: Debugger detectat activ!"));
                    client.WaitFor(() => client.Server.Reports.Any(r => (string)r["detectionType"] == "DEBUGGER_ATTACHED" && (string)r["hwid"] == (string)client["hwid"]));
                    client.StopTimers();
                    client.Click("scanNowButton");
                    // Two alerts: one from startup and one from the manual scan; the stopped
                    // timers add none.
                    Assert.Equal(2, client.Log.Count(l => l.Contains("[ALERT] AVERTIZARE SECURITATE: Debugger detectat activ!")));
                    // When a debugger is found, the manual scan logs no completion line.
                    Assert.DoesNotContain(client.Log, l => l.Contains("Scanare manuală finalizată"));
                }
            }
            finally
            {
                // An interrupted strace detaches from the test host before it exits.
                Process.Start("kill", "-INT " + strace.Id).WaitForExit();
                // Waits until strace has detached and exited before the next test runs.
                strace.WaitForExit();
            }
        }
    }
}
