/*
 * Unit-level checks of the rules the jobs rely on. Each check calls a single method of the
 * connector library, and the Code helper turns success or failure into a string that is compared
 * with an expected code. Most tests build their input in place. The last tests also use the paired
 * enrollment and temporarily move files in the shared data folder, putting them back in finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TalriNix;
using TorroLix;
using Xunit;

// The rules that the jobs rest on: wire forms, the embedded contracts and their schema check, lease and ticket binding,
// source values, and the paid cycle's drain of an undelivered tracked generation.
public class RuleTests
{
    /// <summary>
    /// Starts the shared UI thread and data folder, which the later tests need for pairing.
    /// </summary>
    public RuleTests() { Connector.Init(); }

    /// <summary>
    /// Turns an outcome into one string: "ok" on success, the code field of an Unavailable or
    /// BatchError, and otherwise the message. The specific catches must come before the general
    /// one.
    /// </summary>
    static string Code(Action check)
    {
        try { check(); return "ok"; }
        catch (Unavailable e) { return e.code; }
        catch (BatchError e) { return e.code; }
        catch (Exception e) { return e.Message; }
    }

    [Fact]
    public void WireFormsAcceptOnlyTheirOwnShape()
    {
        // Each value is checked against a column with precision 19, scale 2 and a wire length of
        // at most 5.
        Func<string, object, string> value = (kind, v) => Code(() => Reader.Value(new ColumnSpec { name = "x", kind = kind, precision = 19, scale = 2, wireMaxLength = 5 }, v));
        // A key with a leading zero is refused. With scale 2, "10.5" is refused for money. A date
        // needs the T and milliseconds.
        Assert.Equal("ok", value("key", "1001")); Assert.Equal("raw_value_invalid", value("key", "01001"));
        Assert.Equal("ok", value("money", "-10.50")); Assert.Equal("raw_value_invalid", value("money", "10.5"));
        Assert.Equal("ok", value("date", "2026-10-05T10:15:00.123")); Assert.Equal("raw_value_invalid", value("date", "2026-10-05 10:15"));
        Assert.Equal("ok", value("flag", "OTHER")); Assert.Equal("raw_value_invalid", value("flag", "Y"));
        Assert.Equal("ok", value("refundReference", "MCC-RF-AAAAAAAAAAAAAAAAAA")); Assert.Equal("raw_value_invalid", value("refundReference", "MCC-RF-1"));
        // "PARK-1" has six characters, one over the limit of 5, so it fails on length, not shape.
        // A tab fails on shape. A null money value fails as unexpected_null.
        Assert.Equal("value_length", value("text", "PARK-1")); Assert.Equal("raw_value_invalid", value("text", "A\tB"));
        Assert.Equal("value_type", value("bool", "T")); Assert.Equal("unexpected_null", value("money", null));
    }

    [Fact]
    public void TrackedGraphContractReadsEachSetAfterTheSetsItsPredicateNames()
    {
        // TCN and TR count as already known. Each set in setOrder may name only aliases seen
        // before it in its predicate, and its own alias must be uppercase and new.
        Contract c = Reader.Load(); var seen = new HashSet<string> { "TCN", "TR" };
        Assert.Equal("C", c.sets["sale"].alias); Assert.Equal("P", c.sets["payment"].alias);
        foreach (string name in c.setOrder)
        {
            foreach (Match m in Regex.Matches(Reader.Predicates[name], @"\{([A-Z]+)\}")) Assert.Contains(m.Groups[1].Value, seen);
            Assert.Matches("^[A-Z]+$", c.sets[name].alias); Assert.True(seen.Add(c.sets[name].alias), name);
        }
        // The branch probe has two sets, and the configuration evidence reports the pinned
        // contract hash.
        Assert.Equal(2, BranchProbe.Load().sets.Count); Assert.Equal(ConfigurationPin.Sha256, new ConfigurationEvidence().contractHash);
    }

    [Fact]
    public void SchemaCheckRefusesAChangedOrMissingColumn()
    {
        Contract c = Reader.Load();
        // Builds a metadata table from the contract. Each row passes through change, and the first
        // drop rows are left out, before the schema check runs.
        Func<Func<object[], object[]>, int, string> check = (change, drop) => Code(() =>
        {
            Table t = new Table { Columns = new[] { "TableName", "ColumnName", "SystemType", "MaxLengthBytes", "PrecisionValue", "ScaleValue", "NullableValue" } };
            foreach (Metadata m in c.metadata.Skip(drop)) t.Rows.Add(change(new object[] { m.table, m.column, m.systemType, m.maxLengthBytes, m.precision, m.scale, m.nullable }));
            Reader.Schema(new List<Table> { t }, c);
        });
        Assert.Equal("ok", check(r => r, 0));
        // Changing only the length column of the "Ref" row to 40 gives schema_mismatch. Dropping
        // the first metadata row gives a missing column instead.
        Assert.Equal("schema_mismatch", check(r => (string)r[1] == "Ref" ? new object[] { r[0], r[1], r[2], 40, r[4], r[5], r[6] } : r, 0));
        Assert.Equal("schema_missing_column", check(r => r, 1));
    }

    [Fact]
    public void LeaseAndTicketMustBindToThisServerAndTheirClock()
    {
        // now is in Unix seconds. hex is 64 characters, and its last 32 serve as the lease and
        // order ids.
        Config config = new Config { SourceHost = "VM", Instance = "A2006" }; long now = 1796000000; string hex = new string('a', 64);
        Func<long, long, Dictionary<string, object>> lease = (expires, page) => new Dictionary<string, object> { { "ok", true }, { "schema", 3 }, { "coverageScope", "leased_orders" }, { "idle", false }, { "probeOnly", false },
            { "sourceHost", "VM" }, { "instance", "A2006" }, { "workshop", "park" }, { "book", "AED_PARK" }, { "leaseId", hex.Substring(32) }, { "sequence", 1 }, { "profileRevision", 1 }, { "policyHash", hex },
            { "expiresAt", expires }, { "manifestHash", hex }, { "profile", new Dictionary<string, object> { { "liabilityAccount", "440-10000" } } }, { "branchErrors", new object[0] },
            { "members", new object[] { new Dictionary<string, object> { { "page", page }, { "orderId", hex.Substring(32) }, { "targetHash", hex } } } } };
        // A lease expiring 180 seconds ahead is accepted. One expiring 300 seconds ahead is
        // refused as lease_clock. A single member whose page is 1 instead of 0 is refused.
        Assert.Equal("ok", Code(() => BatchWire.Lease(lease(now + 180, 0), config, now, s => { })));
        Assert.Equal("lease_clock", Code(() => BatchWire.Lease(lease(now + 300, 0), config, now, s => { })));
        Assert.Equal("batch_member_invalid", Code(() => BatchWire.Lease(lease(now + 180, 1), config, now, s => { })));
        var demand = new SetupDemand { requestId = hex.Substring(32), branchId = "park" };
        Func<string, string, Dictionary<string, object>> ticket = (expires, contract) => new Dictionary<string, object> { { "ok", true }, { "schema", 1 }, { "requestId", demand.requestId }, { "ticketId", hex.Substring(32) },
            { "branchId", "park" }, { "sourceHost", "VM" }, { "instance", "A2006" }, { "book", "AED_PARK" }, { "issuedAt", "2026-12-10T10:00:00Z" }, { "expiresAt", expires }, { "contractHash", contract }, { "financialCapabilitiesEnabled", false } };
        // At 10:01, a ticket expiring at 10:05, four minutes ahead, is accepted. One expiring at
        // 10:06, five minutes ahead, is refused, as is a ticket whose contract hash is not the
        // pin.
        DateTime at = new DateTime(2026, 12, 10, 10, 1, 0, DateTimeKind.Utc);
        Assert.Equal("ok", Code(() => SetupWire.Ticket(ticket("2026-12-10T10:05:00Z", ConfigurationPin.Sha256), config, demand, at)));
        Assert.Contains("ticket_binding", Code(() => SetupWire.Ticket(ticket("2026-12-10T10:06:00Z", ConfigurationPin.Sha256), config, demand, at)));
        Assert.Contains("ticket_binding", Code(() => SetupWire.Ticket(ticket("2026-12-10T10:05:00Z", hex), config, demand, at)));
    }

    [Fact]
    public void SourceValuesAreRefusedRatherThanRoundedOrRepeated()
    {
        // 12.34 is padded to four decimals, while 12.345 is refused for review rather than
        // rounded.
        Assert.Equal("12.3400", TopupReader.SourceDecimal(12.34m, 4));
        Assert.Contains("precision review", Code(() => TopupReader.SourceDecimal(12.345m, 4)));
        // A repeated code or a code with a short suffix fails the whole list.
        Assert.Equal(2, GiftReader.ValidateCodes(new[] { "GALSAREN-REWARD-001", "GALSAREN-REWARD-002" }).Length);
        Assert.Contains("invalid or repeated", Code(() => GiftReader.ValidateCodes(new[] { "GALSAREN-REWARD-001", "GALSAREN-REWARD-001" })));
        Assert.Contains("invalid or repeated", Code(() => GiftReader.ValidateCodes(new[] { "GALSAREN-REWARD-01" })));
        // A blank existing plate counts as empty, so the lowercase name is uppercased and kept.
        // "Walk-in member" has no plate shape, so the result is empty.
        Assert.Equal("", ZenneLia.SourcePlate.Resolve("", "Walk-in member")); Assert.Equal("WXY 1234", ZenneLia.SourcePlate.Resolve(" ", "wxy 1234"));
    }

    [Fact]
    public void PreviousAutoCountSyncEnrollmentMovesOnlyForItsOwnAgent()
    {
        // The current enrollment is moved aside so that Load has to look at the previous
        // enrollment file. The previous file sits beside the data folder's grandparent.
        string current = Path.Combine(Local.Folder, "server.dpapi"), kept = current + ".kept", previous = Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(Local.Folder)), "TalraZo", "AutoCountSync", "rh-park-aed-tlesb-v1", "connection.dpapi");
        if (File.Exists(current)) File.Move(current, kept);
        try
        {
            Func<string, Config> enrollment = agent => new Config { Endpoint = Local.Endpoint, AgentId = agent, Key = Local.RandomKey(), SourceHost = Environment.MachineName.ToUpperInvariant(), Instance = "A2006" };
            Local.Protect(previous, enrollment("rh-park-aed-other"));
            // An enrollment for another agent is refused, and nothing is written to the current
            // path.
            Assert.Equal("Unexpected previous enrollment.", Code(() => Local.Load())); Assert.False(File.Exists(current));
            Local.Protect(previous, enrollment("rh-park-aed-tlesb-v1"));
            // An enrollment for the expected agent is loaded and also written to the current path.
            // The finally block deletes both files and restores the kept one.
            Assert.Equal("rh-park-aed-tlesb-v1", Local.Load().AgentId); Assert.Equal("rh-park-aed-tlesb-v1", Local.Unprotect<Config>(current).AgentId);
        }
        finally { File.Delete(previous); File.Delete(current); if (File.Exists(kept)) File.Move(kept, current); }
    }

    /// <summary>
    /// A batch endpoint that records each decoded page and accepts it, echoing its sequence,
    /// snapshot and page. It reports complete when page + 1 equals pages, so page 0 of 1 is
    /// complete.
    /// </summary>
    sealed class Mirror : IBatchEndpoint
    {
        public readonly List<Dictionary<string, object>> Pages = new List<Dictionary<string, object>>();
        public Dictionary<string, object> Call(string action, string body, CancellationToken token)
        {
            var page = Local.Json.Deserialize<Dictionary<string, object>>(body); Pages.Add(page);
            return new Dictionary<string, object> { { "ok", true }, { "sequence", page["sequence"] }, { "snapshotId", page["snapshotId"] }, { "page", page["page"] }, { "complete", Convert.ToInt32(page["page"]) + 1 == Convert.ToInt32(page["pages"]) } };
        }
    }

    [Fact]
    public void PaidCycleDrainsATrackedGenerationThatTheCrmDidNotTake()
    {
        Config config = Connector.Paired(); Server server = new Server(config);
        // Gives the river profile a ticket id of 32 'b' characters so that Sync is rejected with
        // GraphRejected.
        GraphProfile river = TrackedSource.Profiles(server, s => { }).First(p => p.workshop == "river"); river.ticketId = new string('b', 32);
        Assert.Throws<GraphRejected>(() => TrackedSource.Sync(server, river, CancellationToken.None));
        // The drain then sends exactly one page carrying that ticket id and deletes river's
        // pending file.
        Mirror mirror = new Mirror(); LegacyDrain.Run(config, Path.Combine(Local.Folder, "tracked-source-v2"), mirror, CancellationToken.None);
        Assert.Equal(river.ticketId, Assert.Single(mirror.Pages)["ticketId"]);
        Assert.False(File.Exists(Path.Combine(Local.Folder, "tracked-source-v2", "river", "pending.dpapi")));
    }
}
