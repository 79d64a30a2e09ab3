using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using VellaTec;
using VellaTec.Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// The real MainForm, created and shown as Program does, optionally with the master server
    /// stand-in running. Every dialog it opens (alerts, the file dialog) is closed by a timer and
    /// its caption recorded. Disposing stops the form's timers, which the form does not own, and
    /// kills any game the test left running.
    /// </summary>
    internal sealed class Client : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs"));
        public readonly List<string> Dialogs = new List<string>();
        public readonly MainForm Form;
        public readonly MasterServer Server;
        public readonly System.Windows.Forms.Timer DialogCloser = new System.Windows.Forms.Timer { Interval = 200 };

        public Client(bool withServer = false)
        {
            if (withServer)
            {
                Server = new MasterServer();
                Server.Start();
            }
            DialogCloser.Tick += (s, e) =>
            {
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => !(f is MainForm)).ToList())
                {
                    Dialogs.Add(dialog.Text);
                    dialog.Close();
                }
            };
            DialogCloser.Start();
            Form = new MainForm(new string[0]);
            Form.Show();
        }

        public object this[string field]
        {
            get { return typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form); }
            set { typeof(MainForm).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Form, value); }
        }

        public string Text(string label) => ((Control)this[label]).Text;

        public List<string> Log => ((ListBox)this["logListBox"]).Items.Cast<object>().Select(o => o.ToString()).ToList();

        public void Click(string button) => ((Button)this[button]).PerformClick();

        public void StopTimers()
        {
            ((System.Windows.Forms.Timer)this["scanTimer"]).Stop();
            ((System.Windows.Forms.Timer)this["heartbeatTimer"]).Stop();
        }

        /// <summary>Pumps the form's messages until the condition holds; fails after the timeout.</summary>
        public void WaitFor(Func<bool> condition, int seconds = 15)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "timed out; log:\n" + string.Join("\n", Log));
                Application.DoEvents();
                Thread.Sleep(50);
            }
        }

        public static string CommandLine(int pid) => File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0').Replace('\0', ' ');

        public void Dispose()
        {
            StopTimers();
            DialogCloser.Stop();
            Form.Close();
            Form.Dispose();
            Server?.Stop();
            foreach (Process game in Process.GetProcessesByName("hl"))
                game.Kill();
        }
    }
}
