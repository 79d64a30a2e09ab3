using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    public class ScanTests
    {
        // The test's own copy of the game stand-in under a blacklisted name.
        private static Process StartCheat()
        {
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "security-tests-cheat")).FullName;
            string cheat = Path.Combine(folder, "cheatengine-x86_64");
            File.Copy(Path.Combine(Client.Stubs, "hl.exe"), cheat, true);
            return Process.Start(new ProcessStartInfo(cheat) { UseShellExecute = false });
        }

        [Fact]
        public void ScanTimerReportsAndKillsCheatProcess()
        {
            using (Client client = new Client(true))
            using (Process cheat = StartCheat())
            {
                client.WaitFor(() => cheat.HasExited);
                Assert.Contains(client.Log, l => l.Contains("[DANGER] CHEAT DETECTAT ÎN SISTEM: cheatengine") && l.EndsWith("(PID: " + cheat.Id + ")"));
                Assert.Contains("CyriRex Anti-Cheat Alert", client.Dialogs);
                client.WaitFor(() => client.Server.Reports.Any(r => (string)r["detectionType"] == "CHEAT_PROCESS_DETECTED" && (bool)r["autoBan"]));
            }
        }

        [Fact]
        public void ManualScanSaysCleanOnlyWhenItFoundNothing()
        {
            const string clean = "[SUCCESS] Scanare manuală finalizată: 0 amenințări găsite. Sistem 100% Curat.";
            using (Client client = new Client())
            {
                client.StopTimers();
                client.Click("scanNowButton");
                Assert.Contains(client.Log, l => l.EndsWith(clean));
                Assert.Equal(new[] { "CyriRex Anti-Cheat" }, client.Dialogs);

                using (Process cheat = StartCheat())
                {
                    client.WaitFor(() => Process.GetProcesses().Any(p => p.Id == cheat.Id && p.ProcessName.Contains("cheatengine")));
                    client.Click("scanNowButton");
                    Assert.True(cheat.WaitForExit(5000));
                }
                Assert.Single(client.Log, l => l.EndsWith(clean));
                Assert.Equal(new[] { "CyriRex Anti-Cheat", "CyriRex Anti-Cheat Alert" }, client.Dialogs);
            }
        }
    }
}
