/*
 * Either runs one of two read-only top-up diagnostics and exits, or opens the setup window while
 * holding a named mutex so that only one monitor runs at a time. A copy started from somewhere
 * other than the installed path uses a different mutex name, so it never blocks on the installed
 * monitor's mutex.
 */
using System;
using System.IO;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TorroLix
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length == 1 && args[0] == "--topup-readiness")
            {
                // On failure, shows the text from Local.SafeError and ends the process with exit
                // code 4, so a caller can detect the error.
                try { TopupReader.SaveReadinessReport(); }
                catch (Exception ex) { MessageBox.Show(Local.SafeError(ex), "Top-up read-only readiness"); Environment.Exit(4); }
                return;
            }
            if (args.Length == 1 && args[0] == "--topup-lineage")
            {
                // Refuses to run without a loaded config that has an agent id, then prints the
                // reportPath entry returned by SaveReport.
                try { Config cfg = Local.Load(); if (cfg == null || String.IsNullOrEmpty(cfg.AgentId)) throw new InvalidOperationException("Use the enrolled AutoCount server account for the read-only lineage check."); Console.WriteLine(TopupLineageDiagnostics.SaveReport(new Server(cfg))["reportPath"]); }
                catch (Exception ex) { MessageBox.Show(Local.SafeError(ex), "Top-up lineage counts"); Environment.Exit(4); }
                return;
            }
            // Both paths are made absolute and compared without regard to case, so a difference
            // only in letter case still counts as the installed copy.
            bool preview = !String.Equals(Path.GetFullPath(Application.ExecutablePath), Path.GetFullPath(SetupWindow.InstalledPath()), StringComparison.OrdinalIgnoreCase);
            bool created;
            // created is true only when this call made the mutex and was granted initial
            // ownership.
            using (Mutex single = new Mutex(true, preview ? "Local\\GALSARENGiftPreview-2026.10.13.1" : "Local\\GALSARENGiftMonitorRH", out created))
            {
                bool owns = created;
                // When launched with --run, waits up to 10 seconds for the current owner to
                // release; an abandoned mutex counts as acquired.
                if (!owns && args.Length == 1 && args[0] == "--run")
                {
                    try { owns = single.WaitOne(10000); }
                    catch (AbandonedMutexException) { owns = true; }
                }
                if (!owns)
                {
                    MessageBox.Show("The gift monitor is already running. Pause and close the previous gift monitor before opening this version. The sales connector can stay running.");
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SetupWindow());
            }
        }
    }
}
