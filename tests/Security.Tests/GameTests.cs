/*
 * Launches the hl.exe from the stubs folder through MainForm and checks the process this starts:
 * its exact command line and working directory, the status label while it runs and after it is
 * killed, and the heartbeat that carries its PID. With no path set, a cancelled file dialog must
 * start nothing. Quick connect must put the selected server address and the session token on the
 * command line. A library preloaded into a game started outside the form must be logged, reported
 * with auto-ban and end the game.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    public class GameTests
    {
        private static readonly string Game = Path.Combine(Client.Stubs, "hl.exe");

        [Fact]
        public void LaunchStartsGameWithTokenAndScanMonitorsItUntilItEnds()
        {
            using (Client client = new Client(true))
            {
                // Setting the private csPath field skips the file dialog that the click would
                // otherwise open.
                client["csPath"] = Game;
                client.Click("launchCsButton");
                // Single fails on zero or several hl processes; tests run one at a time and
                // Client.Dispose kills any left over, so only this launch should match.
                using (Process game = Process.GetProcessesByName("hl").Single())
                {
                    int pid = game.Id;
                    // The token is read from the label by cutting off its prefix; with the server
                    // running, the label holds the handshake token and nothing more.
                    string token = client.Text("tokenLabel").Substring("Token Sesiune: ".Length);
                    // /proc cmdline separates arguments with NUL, which Client.CommandLine turns
                    // into spaces, so each argument must match exactly, with the token last.
                    Assert.Equal(Game + " -game cstrike -noforcemparms -noforcemaccel -noforcemspd +setinfo cyrirex_ac_token " + token, Client.CommandLine(pid));
                    // The game must run with the folder of its executable as its working
                    // directory.
                    Process cwd = Process.Start(new ProcessStartInfo("readlink", "/proc/" + pid + "/cwd") { UseShellExecute = false, RedirectStandardOutput = true });
                    Assert.Equal(Client.Stubs, cwd.StandardOutput.ReadToEnd().Trim());
                    client.WaitFor(() => client.Text("gameStatusLabel") == $"CS 1.6 (hl.exe): ACTIV & MONITORIZAT (PID {pid})");
                    // JavaScriptSerializer gives JSON true as bool and a small integer as int, so
                    // these casts match the heartbeat body.
                    client.WaitFor(() => client.Server.Heartbeats.TryGetValue("DemoPlayer", out var beat) && (bool)beat["isGameRunning"] && (int)beat["gamePid"] == pid);

                    game.Kill();
                    client.WaitFor(() => client.Text("gameStatusLabel") == "CS 1.6 (hl.exe): OPRIT (Așteaptă pornire)");
                    Assert.Contains(client.Log, l => l.EndsWith("Procesul CS 1.6 s-a încheiat."));
                }
            }
        }

        [Fact]
        public void CancelledFileDialogStartsNothing()
        {
            using (Client client = new Client())
            {
                // csPath is unset, so the click opens the file dialog, and the DialogCloser closes
                // it within about 200 ms, which counts as cancelled.
                client.Click("launchCsButton");
                Assert.Contains(client.Log, l => l.EndsWith("[WARN] Lansarea a fost anulată: hl.exe nu a fost specificat."));
                Assert.Empty(Process.GetProcessesByName("hl"));
            }
        }

        [Fact]
        public void QuickConnectStartsGameWithSelectedServerAndToken()
        {
            using (Client client = new Client())
            {
                // The scan and heartbeat timers are not needed here, so only the click's own work
                // runs.
                client.StopTimers();
                client["csPath"] = Game;
                ((System.Windows.Forms.ComboBox)client["serverSelectBox"]).SelectedIndex = 1;
                client.Click("connectMixButton");
                using (Process game = Process.GetProcessesByName("hl").Single())
                {
                    // Without a server this is the local token; the field is read because the
                    // label adds a suffix after it in local mode.
                    string token = (string)client["sessionToken"];
                    Assert.Equal(Game + " -game cstrike +connect 203.0.113.11:27015 +setinfo cyrirex_ac_token " + token, Client.CommandLine(game.Id));
                }
            }
        }

        [Fact]
        public void InjectedModuleInGameIsReportedAndGameKilled()
        {
            // LD_PRELOAD makes the dynamic loader map hook.dll into the game, so it appears among
            // the game's modules under that name.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "security-tests-hook")).FullName;
            string hook = Path.Combine(folder, "hook.dll");
            File.Copy(Path.Combine(Client.Stubs, "libkernel32.so"), hook, true);
            using (Client client = new Client(true))
            {
                ProcessStartInfo start = new ProcessStartInfo(Game) { UseShellExecute = false };
                start.EnvironmentVariables["LD_PRELOAD"] = hook;
                using (Process game = Process.Start(start))
                {
                    // The game exits only when the form kills it; WaitFor fails after 15 seconds
                    // otherwise.
                    client.WaitFor(() => game.HasExited);
                    Assert.Contains(client.Log, l => l.EndsWith("[DANGER] DLL INJECTAT DETECTAT ÎN HL.EXE: hook.dll"));
                    client.WaitFor(() => client.Server.Reports.Any(r => (string)r["detectionType"] == "DLL_INJECTION_DETECTED" && (bool)r["autoBan"]));
                    Assert.Contains("CyriRex Anti-Cheat Alert", client.Dialogs);
                }
            }
        }
    }
}
