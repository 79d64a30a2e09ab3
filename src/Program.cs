/*
 * Runs the message loop for a MainForm built from the command-line arguments.
 */
using System;
using System.Windows.Forms;

namespace VellaTec
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.Run(new MainForm(args));
        }
    }
}
