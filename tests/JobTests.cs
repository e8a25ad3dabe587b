using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TorroLix;
using Xunit;

// Jobs 2-11 of ../shared/JOBS.md from their starts, against the stand-ins (stubs/start), in the order a user takes them.
[TestCaseOrderer("JobOrder", "IxraLix.Tests")]
public class JobTests
{
    /// <summary>
    /// Starts the shared UI thread before any window is made.
    /// </summary>
    public JobTests() { Connector.Init(); }

    [Fact]
    public void Job02_InstallCopiesTheConnectorAndReachesTheShortcutStep()
    {
        using (Window w = new Window(false))
        {
            // Installing copies the executable and then fails at the shortcut step with
            // NotImplementedException. The test asserts both the copy and that message.
            string log = w.Click("Install / update on this PC");
            Assert.True(File.Exists(SetupWindow.InstalledPath()));
            Assert.Contains("Setup could not complete (NotImplementedException)", log);
        }
    }

    [Fact]
    public void Job03_OpenCrmBranchSetupOpensTheBranchPage()
    {
        // A temporary file name is reserved and then deleted, so the file's existence means the
        // page was fetched. BROWSER is set to curl writing to that path.
        string page = Path.GetTempFileName(); File.Delete(page); Environment.SetEnvironmentVariable("BROWSER", "curl -fsSo " + page);
        // The button is clicked directly without Click's busy wait, and the window is disposed
        // straight away. The fetch is then polled for up to 10 seconds.
        using (Window w = new Window(false)) w.Run(() => w.Form.Controls.OfType<System.Windows.Forms.Button>().First(b => b.Text == "Open CRM branch setup").PerformClick());
        for (int i = 0; i < 100 && !File.Exists(page); i++) Thread.Sleep(100);
        Assert.Contains(Connector.Code, File.ReadAllText(page));
    }

    [Fact]
    public void Job04_ConnectServerChecksTheInputAndPairsWithTheShownCode()
    {
        // Removing the saved enrollment makes the test pair from scratch.
        File.Delete(Path.Combine(Local.Folder, "server.dpapi"));
        using (Window w = new Window(true))
        {
            Assert.Contains("Enter the local SQL instance and the current connection code from CRM setup.", w.Click("Connect server"));
            w.Type("code", new string('0', 48));
            Assert.Contains("CRM HTTPS 403: pair_code_invalid.", w.Click("Connect server"));
            w.Type("code", Connector.Code);
            Assert.Contains("Server connected. Run Check now to discover account books.", w.Click("Connect server"));
        }
        // A paired agent id is "srv-" followed by 12 lowercase hex digits.
        Assert.Matches("^srv-[a-f0-9]{12}$", Local.Load().AgentId);
    }

    [Fact]
    public void Job05_CheckNowCommitsEachBranchLeaseWithTheOrdersRead()
    {
        Connector.Paired(); int mark = Connector.Mark();
        using (Window w = new Window(true))
        {
            string log = w.Click("Check now");
            Assert.Contains("park: 4 leased order results committed", log);
            Assert.Contains("river: 1 leased order results committed", log);
        }
        // Takes park ingest bodies that carry resultsJson, decodes each one, and maps the first
        // result's orderId to its readStatus. ToDictionary throws if an orderId repeats.
        var read = Connector.Since(mark, "ingest").Select(r => (Dictionary<string, object>)r["body"]).Where(b => b.ContainsKey("resultsJson") && (string)b["workshop"] == "park")
            .Select(b => Local.Json.Deserialize<Dictionary<string, object>[]>((string)b["resultsJson"])[0]).ToDictionary(r => (string)r["orderId"], r => (string)r["readStatus"]);
        Assert.Equal("complete", read["6f1c0d2a9b8e4c7d8a1b2c3d4e5f6a70"]); Assert.Equal("complete", read["0a9b8c7d6e5f40312233445566778899"]);
        Assert.Equal("ambiguous", read["1b2c3d4e5f60718293a4b5c6d7e8f901"]); Assert.Equal("missing", read["2c3d4e5f60718293a4b5c6d7e8f9012a"]);
    }

    [Fact]
    public void Job06_CheckNowCapturesSetupFactsForTheRequestedBranch()
    {
        Connector.Paired(); int mark = Connector.Mark();
        using (Window w = new Window(true)) Assert.Contains(": authenticated setup facts received.", w.Click("Check now"));
        // The last ingest request after the mark is taken as the setup-facts upload. Its
        // artifactJson is decoded again.
        var artifact = Local.Json.Deserialize<Dictionary<string, object>>((string)((Dictionary<string, object>)Connector.Since(mark, "ingest").Last()["body"])["artifactJson"]);
        // The artifact must be complete and carry exactly 14 count entries.
        Assert.Equal("complete", artifact["readStatus"]); Assert.Equal(14, ((Dictionary<string, object>)artifact["counts"]).Count);
    }

    [Fact]
    public void Job07_EnableReachesTheStartupShortcutAndPauseSavesTheSetting()
    {
        Connector.Paired();
        using (Window w = new Window(true))
        {
            // The first click enables automatic checks and then fails at the startup shortcut. The
            // second click toggles them off, and that choice is saved to settings.json.
            Assert.Contains("Setup could not complete (NotImplementedException)", w.Click("Enable automatic checks"));
            Assert.Contains("Automatic checks paused.", w.Click("Enable automatic checks"));
        }
        Assert.Contains("\"Automatic\":false", File.ReadAllText(Path.Combine(Local.Folder, "settings.json")));
    }

    [Fact]
    public void Job08_FiveMinuteCycleUploadsGiftsCollectionsTopUpsAndTrackedOrders()
    {
        // Runs the private Work handler directly rather than waiting for the timer, and collects
        // the log it adds.
        Connector.Paired(); int mark = Connector.Mark(); string log;
        using (Window w = new Window(true)) log = w.Call("Work");
        Assert.Contains("2 account books discovered; 2 branch mappings.", log);
        Assert.Contains("Park workshop: checked 3/3 approved gift masters, 3 issues", log);
        Assert.Contains("Park workshop: collections confirmed (11 receipt/deposit/refund entries)", log);
        Assert.Contains("Park workshop: 6 top-up evidence entries checked", log);
        Assert.Contains("Riverside workshop: 1 top-up evidence entries checked", log);
        Assert.Contains("harbour / AED_HARBOUR: UNAVAILABLE (tracked_source_capacity)", log);
        Assert.Contains("Park workshop: 2/4 tracked orders captured", log);
        // Gathers every park event from ingest bodies that have an events array, keyed by order
        // number. A repeated number throws.
        var events = Connector.Since(mark, "ingest").Select(r => (Dictionary<string, object>)r["body"]).Where(b => b.ContainsKey("events") && (string)b["workshop"] == "park")
            .SelectMany(b => Local.Json.Deserialize<Dictionary<string, object>[]>((string)b["events"])).ToDictionary(e => (string)e["number"]);
        Assert.False((bool)events["OR-002005"]["sourceLinkVerified"]); Assert.True((bool)events["OR-002006"]["cancelled"]);
        // The plates follow SourcePlate.Resolve: one order gets "WXY 1234" and another gets an
        // empty plate.
        Assert.Equal("WXY 1234", events["OR-002002"]["plate"]); Assert.Equal("", events["OR-002001"]["plate"]);
    }

    [Fact]
    public void Job09_VoucherReadinessUploadsEachBranchProbe()
    {
        Connector.Paired();
        using (Window w = new Window(true))
        {
            string log = w.Click("Check voucher readiness");
            Assert.Contains("Park workshop: current schema and voucher master evidence uploaded", log);
            Assert.Contains("Riverside workshop: current schema and voucher master evidence uploaded", log);
        }
    }

    /// <summary>
    /// Redirects the console while Main runs, restoring it in finally even if Main throws. The
    /// trimmed output is taken as the path of the JSON report file.
    /// </summary>
    static Dictionary<string, object> Report(string command)
    {
        Connector.Paired(); StringWriter output = new StringWriter(); TextWriter console = Console.Out; Console.SetOut(output);
        try { Program.Main(new[] { command }); } finally { Console.SetOut(console); }
        return Local.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(output.ToString().Trim()));
    }

    [Fact]
    public void Job10_ReadinessReportIsWrittenAndUploaded()
    {
        Dictionary<string, object> report = Report("--topup-readiness");
        // Both the readiness flag and the count of uploaded diagnostics, 2, come from the report
        // file.
        Assert.True((bool)report["allMappedColumnsReadable"]); Assert.Equal(2, report["diagnosticUploaded"]);
    }

    [Fact]
    public void Job11_LineageReportCountsEachBookAndIsUploaded()
    {
        Dictionary<string, object> report = Report("--topup-lineage");
        // Two books complete and two reports uploaded.
        Assert.Equal(2, report["completedBooks"]); Assert.Equal(2, report["uploadedReports"]);
    }
}

/// <summary>
/// Orders test cases by method name with an ordinal comparison. The zero-padded numbers then sort
/// numerically, for example "Job09" before "Job10" because '0' &lt; '1'.
/// </summary>
public class JobOrder : Xunit.Sdk.ITestCaseOrderer
{
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> cases) where T : Xunit.Abstractions.ITestCase { return cases.OrderBy(c => c.TestMethod.Method.Name, StringComparer.Ordinal); }
}
