using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TorroLix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The connector's data folder in a fresh temporary place, and what the CRM stand-in received (stubs/crm.py).
static class Connector
{
    public const string Code = "5f0c3a9e1d7b24c86a0e9f3b7d15c2a48e6b0d9f1a3c5e72";
    const string Received = "/var/lib/ixralix-standins/received";
    /// <summary>
    /// The static constructor runs once per test process, before any member is used. All tests
    /// therefore share the same fresh folder, and enrollment saved by one test is seen by later
    /// ones.
    /// </summary>
    static Connector() { Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "ixralix-tests-" + Guid.NewGuid().ToString("N"))); }
    public static void Init() { Window.Init(); }
    /// <summary>
    /// Returns the saved enrollment, pairing first only if there is none or its agent id is empty.
    /// Later calls reuse the first pairing.
    /// </summary>
    public static Config Paired()
    {
        Init(); Config c = Local.Load();
        // Pairing goes through the installed window's "Connect server" button, and the enrollment
        // is then reloaded from disk.
        if (c == null || string.IsNullOrEmpty(c.AgentId)) using (Window w = new Window(true)) { w.Type("code", Code); w.Click("Connect server"); c = Local.Load(); }
        return c;
    }
    /// <summary>
    /// Counts the received files so far. Pass the count to Since to see only the requests made
    /// after this point.
    /// </summary>
    public static int Mark() { return Directory.GetFiles(Received).Length; }
    /// <summary>
    /// Sorts the file names and skips the first mark of them, assuming names sort in arrival order.
    /// It then keeps only names ending "-&lt;action&gt;.json". For example, with mark 10 and three
    /// new files, only those three are checked.
    /// </summary>
    public static List<Dictionary<string, object>> Since(int mark, string action)
    {
        return Directory.GetFiles(Received).OrderBy(f => f).Skip(mark).Where(f => f.EndsWith("-" + action + ".json"))
            .Select(f => Local.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(f))).ToList();
    }
}

// The connector's window, driven as a user drives it; "installed" stands for the installed copy. All windows share one
// UI thread: Mono's WindowsFormsSynchronizationContext posts every await continuation to the first thread that made a control.
sealed class Window : IDisposable
{
    /// <summary>
    /// Reading this field runs Start exactly once, when the class is first used.
    /// </summary>
    static readonly Control ui = Start();
    public readonly SetupWindow Form;
    /// <summary>
    /// Starts a background STA thread that creates a control's handle and then runs a message loop.
    /// The wait on ready makes sure the handle exists before anyone calls Invoke on it.
    /// </summary>
    static Control Start()
    {
        Control host = null; ManualResetEvent ready = new ManualResetEvent(false);
        Thread thread = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.WaitOne(); return host;
    }
    /// <summary>
    /// Touching ui forces the static initializer, so the UI thread is started.
    /// </summary>
    public static void Init() { GC.KeepAlive(ui); }
    /// <summary>
    /// Builds and shows the form on the UI thread. The ready signal is posted with BeginInvoke from
    /// Shown, so it fires only after the Shown handlers return. The constructor fails if that takes
    /// more than 30 seconds.
    /// </summary>
    public Window(bool installed)
    {
        Connector.Init(); ManualResetEvent shown = new ManualResetEvent(false);
        Form = (SetupWindow)ui.Invoke((Func<SetupWindow>)(() => { SetupWindow form = new SetupWindow(); form.Shown += delegate { form.BeginInvoke((Action)(() => shown.Set())); }; form.Show(); return form; }));
        Assert.True(shown.WaitOne(30000));
        // Marks the form as the installed copy through its private field, then refreshes the
        // controls so the buttons reflect that state.
        if (installed) Run(() => { Field("installed").SetValue(Form, true); Method("UpdateControls").Invoke(Form, null); });
    }
    /// <summary>
    /// The reflection helpers return null for an unknown name, so a renamed private member shows up
    /// as a NullReferenceException.
    /// </summary>
    static FieldInfo Field(string name) { return typeof(SetupWindow).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance); }
    static MethodInfo Method(string name) { return typeof(SetupWindow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance); }
    public T Run<T>(Func<T> f) { return (T)Form.Invoke(f); }
    public void Run(Action a) { Form.Invoke(a); }
    public T Get<T>(string field) { return Run(() => (T)Field(field).GetValue(Form)); }
    public string Log { get { return Run(() => Get<TextBox>("log").Text); } }
    public void Type(string box, string text) { Run(() => Get<TextBox>(box).Text = text); }
    /// <summary>
    /// Returns only the log text added by this click.
    /// </summary>
    public string Click(string button)
    {
        string before = Log; Run(() => Form.Controls.OfType<Button>().First(b => b.Text == button).PerformClick());
        // Polls every 100 ms. It stops after three polls in a row with busy false, about 300 ms
        // idle, or after 1500 polls, about 150 seconds.
        for (int idle = 0, i = 0; idle < 3 && i < 1500; i++) { Thread.Sleep(100); idle = Get<bool>("busy") ? 0 : idle + 1; }
        // This assumes the log only grows during the click.
        return Log.Substring(before.Length);
    }
    public string Call(string handler)
    {
        // Calls a private async handler directly on the UI thread and waits up to 150 seconds for
        // its task.
        string before = Log; Task done = Run(() => (Task)Method(handler).Invoke(Form, null));
        Assert.True(done.Wait(150000)); return Log.Substring(before.Length);
    }
    // A closed form's timers go on ticking on the shared UI thread (the installed copy's process ends there instead).
    public void Dispose()
    {
        // Stops the form's two private timers by name on the UI thread.
        ui.Invoke((Action)(() => { foreach (string timer in new[] { "timer", "paidTimer" }) ((System.Windows.Forms.Timer)Field(timer).GetValue(Form)).Stop(); }));
        // Sets the private exiting flag before Close, unless the form is already gone, for example
        // after the tray's exit item.
        if (!Form.IsDisposed) Run(() => { Field("exiting").SetValue(Form, true); Form.Close(); });
    }
}
