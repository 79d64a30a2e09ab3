/*
 * Runs copies of the hl.exe from the stubs folder under chosen names, since the process name the
 * scans see comes from the file name. A blacklisted name must be logged, alerted, reported with
 * auto-ban and killed by the scan timer. A name that only contains a blacklisted entry must
 * survive a manual scan, which then logs its clean line. When a cheat stays alive through a manual
 * scan and a scan tick while its alert is open, there must still be one alert, one report and no
 * clean line.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Security.Tests
{
    public class ScanTests
    {
        // The test's own copy of the game stand-in under the given name.
        private static Process StartCopy(string name)
        {
            // The folder is reused between tests, and overwriting the copy lets a rerun replace
            // the file left by an earlier run.
            string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "security-tests-cheat")).FullName;
            string copy = Path.Combine(folder, name);
            File.Copy(Path.Combine(Client.Stubs, "hl.exe"), copy, true);
            return Process.Start(new ProcessStartInfo(copy) { UseShellExecute = false });
        }

        [Fact]
        public void ScanTimerReportsAndKillsCheatProcess()
        {
            // The scan timer is left running here, and only it scans for the cheat.
            using (Client client = new Client(true))
            using (Process cheat = StartCopy("cheatengine"))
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
            using (Client client = new Client(true))
            {
                // With the timers stopped, only the button scans.
                client.StopTimers();
                // A name that only contains a blacklisted entry ("ida") is no cheat.
                using (Process tool = StartCopy("aida64"))
                {
                    // Waits until the process is listed under the copy's name, so that the scan
                    // finds it.
                    client.WaitFor(() => Process.GetProcesses().Any(p => p.Id == tool.Id && p.ProcessName == "aida64"));
                    // PerformClick runs the scan before returning, so the check below sees its
                    // result.
                    client.Click("scanNowButton");
                    Assert.False(tool.HasExited);
                    tool.Kill();
                }
                Assert.Contains(client.Log, l => l.EndsWith(clean));
                Assert.Equal(new[] { "CyriRex Anti-Cheat" }, client.Dialogs);

                using (Process cheat = StartCopy("cheatengine"))
                {
                    client.WaitFor(() => Process.GetProcesses().Any(p => p.Id == cheat.Id && p.ProcessName == "cheatengine"));
                    // The alert stays open past a scan tick; the cheat is still alerted and reported once.
                    client.DialogCloser.Stop();
                    // At 5000 ms the alert stays open longer than a scan tick; stopping and
                    // starting again makes the new interval count from now.
                    client.DialogCloser.Interval = 5000;
                    client.DialogCloser.Start();
                    ((System.Windows.Forms.Timer)client["scanTimer"]).Start();
                    client.Click("scanNowButton");
                    Assert.True(cheat.WaitForExit(5000));
                }
                // The second manual scan found the cheat, so the clean line must not have been
                // logged again.
                Assert.Single(client.Log, l => l.EndsWith(clean));
                Assert.Equal(new[] { "CyriRex Anti-Cheat", "CyriRex Anti-Cheat Alert" }, client.Dialogs);
                client.WaitFor(() => client.Server.Reports.Count > 0);
                // The cheat was seen by a tick and by the click, yet only one report may exist
                // once the first has arrived.
                Assert.Single(client.Server.Reports);
            }
        }
    }
}
