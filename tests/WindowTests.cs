using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TorroLix;
using Xunit;

public class WindowTests
{
    [Fact]
    public void MainOpensTheWindowWithItsFirstStatusLine()
    {
        Thread ui = new Thread(() => Program.Main(new string[0])); ui.SetApartmentState(ApartmentState.STA); ui.Start();
        Form window = null; string status = "";
        for (int i = 0; i < 300 && !status.StartsWith("Install the connector"); i++)
        {
            Thread.Sleep(100); window = Application.OpenForms.OfType<SetupWindow>().FirstOrDefault();
            if (window != null && window.IsHandleCreated) status = (string)window.Invoke((Func<string>)(() => window.Controls.OfType<Label>().First(l => l.Top == 255).Text));
        }
        Assert.Equal("Install the connector, then use a connection code from CRM branch setup.", status);
        window.Invoke((Action)window.Close); Assert.True(ui.Join(10000));
    }
}
