/*
 * Checks the window's lifetime. Program.Main is run on its own STA thread and its status label is
 * polled. A second test checks that closing an automatic window hides it and that the tray's exit
 * item disposes it.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TorroLix;
using Xunit;

// Jobs 1 and 12 of ../shared/JOBS.md: the window opens from Program.Main; closing hides it while automatic, the tray exits.
public class WindowTests
{
    [Fact]
    public void MainOpensTheWindowWithItsFirstStatusLine()
    {
        // Enrollment is checked first, because it decides which status line is expected.
        Connector.Init(); bool enrolled = Local.Load() != null;
        Thread ui = new Thread(() => Program.Main(new string[0])); ui.SetApartmentState(ApartmentState.STA); ui.Start();
        Form window = null; string status = "Starting…";
        // Polls for up to 30 seconds until the label at Top 255 no longer reads "Starting…".
        for (int i = 0; i < 300 && status == "Starting…"; i++)
        {
            Thread.Sleep(100); window = Application.OpenForms.OfType<SetupWindow>().FirstOrDefault();
            if (window != null && window.IsHandleCreated) status = (string)window.Invoke((Func<string>)(() => window.Controls.OfType<Label>().First(l => l.Top == 255).Text));
        }
        Assert.Equal(enrolled ? "Server enrollment ready. Gift stock access is read only." : "Install the connector, then use a connection code from CRM branch setup.", status);
        // Closing the window must let Main return within 10 seconds.
        window.Invoke((Action)window.Close); Assert.True(ui.Join(10000));
    }

    [Fact]
    public void ClosingHidesTheAutomaticConnectorAndTheTrayExitsIt()
    {
        using (Window w = new Window(true))
        {
            // With automatic checks on, Close leaves the form neither disposed nor visible.
            w.Run(() => { w.Get<Settings>("settings").Automatic = true; w.Form.Close(); });
            Assert.False(w.Run(() => w.Form.IsDisposed || w.Form.Visible));
            // The tray menu's second item exits, which disposes the form.
            w.Run(() => w.Get<NotifyIcon>("tray").ContextMenuStrip.Items[1].PerformClick());
            Assert.True(w.Form.IsDisposed);
        }
    }
}
