/*
 * Reads evidence rows for one tracked order from a local SQL Server book and returns them as a
 * Result. Run validates the target and order, loads an embedded contract that must match a fixed
 * hash, confirms the server identity, and opens a serializable transaction. It then checks column
 * metadata against the contract before any business table is read. Next it resolves document keys
 * set by set in the contract's setOrder, with each lookup feeding its alias into later predicates,
 * and runs one batch returning 19 result sets that Capture type-checks value by value. Failures
 * become a failure code on the Result, a rollback is attempted whenever the transport opened, and
 * the transport is disposed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TalriNix
{
    /// <summary>
    /// All members are static and no mutable state is shared; each read builds its own parameter
    /// dictionaries and key map, and Predicates is only read.
    /// </summary>
    public static class Reader
    {
        /// <summary>
        /// Lowercase hex SHA-256 that the embedded contract text must hash to in Load; any change
        /// to the resource text, even whitespace, fails with contract_hash_mismatch.
        /// </summary>
        public const string ContractHash = "1af5e454048c1bee622032ba7c5373e09580d0336d3387cae870df31e24ceb10";
        /// <summary>
        /// Single-row probe checked by Identity. TransactionCount must read 0, confirming no
        /// transaction is open before BeginSql. InstanceName is NULL on a default instance, so such
        /// a server never equals the required target instance.
        /// </summary>
        internal const string IdentitySql = "SELECT CONVERT(nvarchar(128),SERVERPROPERTY('MachineName')) AS HostName,CONVERT(nvarchar(128),SERVERPROPERTY('InstanceName')) AS InstanceName,DB_NAME() AS BookName,CONVERT(varchar(40),CONNECTIONPROPERTY('net_transport')) AS Transport,CONVERT(varchar(40),SERVERPROPERTY('ProductVersion')) AS SqlVersion,CONVERT(int,@@TRANCOUNT) AS TransactionCount";
        /// <summary>
        /// Lock waits give up after 1000 ms, this session is the preferred deadlock victim, any
        /// error aborts the transaction, and serializable isolation holds range locks on everything
        /// read until RollbackSql. As a result the key lookups and the evidence batch see one
        /// consistent state, and nothing is ever committed.
        /// </summary>
        internal const string BeginSql = "SET LOCK_TIMEOUT 1000; SET DEADLOCK_PRIORITY LOW; SET XACT_ABORT ON; SET TRANSACTION ISOLATION LEVEL SERIALIZABLE; BEGIN TRANSACTION;";
        /// <summary>
        /// The condition makes this a no-op when BEGIN never ran or XACT_ABORT already ended the
        /// transaction.
        /// </summary>
        internal const string RollbackSql = "IF @@TRANCOUNT>0 ROLLBACK TRANSACTION;";

        /// <summary>
        /// A fresh serializer per call; its limits of 2,000,000 characters and depth 50 apply both
        /// to contract parsing in Load and to the size measurement in Run.
        /// </summary>
        internal static JavaScriptSerializer Json()
        {
            return new JavaScriptSerializer { MaxJsonLength = 2000000, RecursionLimit = 50 };
        }

        /// <summary>
        /// BitConverter yields uppercase pairs like "AB-CD-...", so dashes are stripped and case
        /// lowered to give 64 lowercase hex characters comparable with ContractHash.
        /// </summary>
        public static string Hash(string text)
        {
            using (SHA256 hash = SHA256.Create()) { return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant(); }
        }

        /// <summary>
        /// Every validation failure goes through here; Run's Unavailable handler copies the
        /// exception's code into failureCategory, so these code strings are the reported failure
        /// reasons.
        /// </summary>
        internal static void Require(bool condition, string code) { if (!condition) { throw new Unavailable(code); } }

        internal static long Key(string value)
        {
            long key;
            // Accepts only a positive decimal with no sign, leading zero or whitespace. The regex
            // allows up to 19 digits and TryParse then rejects anything above long.MaxValue, so
            // "9999999999999999999" fails while "9223372036854775807" passes. Null fails the same
            // way.
            Require(value != null && Regex.IsMatch(value, @"\A[1-9][0-9]{0,18}\z") && long.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out key), "source_key_invalid");
            return long.Parse(value, CultureInfo.InvariantCulture);
        }

        internal static void Keys(string[] keys)
        {
            // A null array fails here; an empty array passes. Duplicates are compared as exact
            // strings after each entry passes Key.
            Require(keys != null && keys.Length <= 64, "tracked_key_limit");
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string key in keys) { Key(key); Require(seen.Add(key), "duplicate_tracked_key"); }
        }

        internal static void Validate(Target t, TrackedOrder o, string machine)
        {
            // Runs before any connection. The target must be enrollment-validated, its sourceHost
            // must equal the local machine name ignoring case, and instance, book and workshop
            // must fit their patterns, with one book name excluded outright.
            Require(t != null && t.enrollmentValidated && Regex.IsMatch(t.sourceHost ?? "", @"\A[A-Z0-9][A-Z0-9-]{0,62}\z") && string.Equals(machine, t.sourceHost, StringComparison.OrdinalIgnoreCase) && Regex.IsMatch(t.instance ?? "", @"\A[A-Z0-9_]{1,64}\z") && Regex.IsMatch(t.book ?? "", @"\AAED_[A-Z0-9_]{1,76}\z") && t.book != "AED_MCCTOPUPTEST" && Regex.IsMatch(t.workshop ?? "", @"\A[a-z0-9-]{2,80}\z"), "target_invalid");
            // liabilityAccount may be empty but must be non-null, at most 40 characters and free
            // of control characters.
            Require(t.liabilityAccount != null && t.liabilityAccount.Length <= 40 && !Regex.IsMatch(t.liabilityAccount, @"[\x00-\x1f\x7f]"), "profile_invalid");
            // The order's book must equal the target's, phone is 8 to 15 digits without a leading
            // zero, and the id and reference formats are fixed.
            Require(o != null && Regex.IsMatch(o.orderId ?? "", @"\A[a-f0-9]{32}\z") && Regex.IsMatch(o.reference ?? "", @"\AMCC-TU-[A-F0-9]{16}-[A-F0-9]{16}\z") && Regex.IsMatch(o.phone ?? "", @"\A[1-9][0-9]{7,14}\z") && o.book == t.book, "order_invalid");
            // Only three fixed package-code and amount pairs pass; for example, Voucher00002
            // passes only with amountCents 5000.
            Require(
                o.packageCode == "Voucher00001" && o.amountCents == 1000 ||
                o.packageCode == "Voucher00002" && o.amountCents == 5000 ||
                o.packageCode == "Voucher00003" && o.amountCents == 10000,
                "package_invalid");
            // Bound keys are optional, but when present they must be valid keys, because
            // Parameters parses them again.
            if (o.boundCashSaleKey != null) { Key(o.boundCashSaleKey); }
            if (o.boundPaymentKey != null) { Key(o.boundPaymentKey); }
            Keys(o.trackedCreditNoteKeys);
            Keys(o.trackedRefundKeys);
            // At most 64 refund requests, matching the tracked-key limit. An empty array is
            // allowed and later turns the refund reference lists into NULL.
            Require(o.refundRequests != null && o.refundRequests.Length <= 64, "refund_requests_invalid");
            HashSet<string> refundIds = new HashSet<string>(StringComparer.Ordinal), references = new HashSet<string>(StringComparer.Ordinal);
            foreach (RefundRequest request in o.refundRequests)
            {
                DateTime timestamp;
                // Ids and references must each be unique, the amount must be between 1 and the
                // order amount, and requestedAt must be UTC to the second with a Z suffix. The
                // reference pattern is the same one Value accepts for refundReference columns.
                Require(request != null && Regex.IsMatch(request.refundId ?? "", @"\A[a-f0-9]{32}\z") && Regex.IsMatch(request.reference ?? "", @"\AMCC-RF-[A-F0-9]{18}\z") && refundIds.Add(request.refundId) && references.Add(request.reference) && request.amountCents > 0 && request.amountCents <= o.amountCents && DateTime.TryParseExact(request.requestedAt, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out timestamp), "refund_requests_invalid");
            }
        }

        internal static Contract Load()
        {
            // The contract ships as a resource inside this assembly; a missing resource yields a
            // null stream and contract_unavailable.
            using (Stream stream = typeof(Reader).Assembly.GetManifestResourceStream("Galsaren.TrackedGraph.contract"))
            {
                Require(stream != null, "contract_unavailable");
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    string text = reader.ReadToEnd();
                    // The hash covers the decoded text re-encoded as UTF-8, so a byte-order mark
                    // at the resource start, which StreamReader strips, does not affect it.
                    Require(Hash(text) == ContractHash, "contract_hash_mismatch");
                    Contract contract = Json().Deserialize<Contract>(text);
                    // The shape check after the hash requires schema 2, exactly 19 ordered set
                    // names with 19 set specs and 19 projections, and at least 272 metadata
                    // columns. The 19 must agree with Evidence's maxSets and Capture's set count.
                    // A null member here throws a non-Unavailable exception, which Run reports as
                    // read_unavailable.
                    Require(contract != null && contract.schema == 2 && contract.setOrder.Length == 19 && contract.sets.Count == 19 && contract.projections.Count == 19 && contract.metadata.Length >= 272, "contract_invalid");
                    return contract;
                }
            }
        }

        /// <summary>
        /// Names are compared by position and exact case, so a reordered column fails even when the
        /// same names are present.
        /// </summary>
        internal static void Columns(Table t, params string[] names) { Require(t != null && t.Columns != null && t.Columns.Length == names.Length, "result_shape_mismatch"); for (int i = 0; i < names.Length; i++) { Require(t.Columns[i] == names[i], "result_shape_mismatch"); } }

        internal static void Identity(IList<Table> ts, Target target)
        {
            Require(ts != null && ts.Count == 1, "identity_unavailable"); Columns(ts[0], new[] { "HostName", "InstanceName", "BookName", "Transport", "SqlVersion", "TransactionCount" });
            Require(ts[0].Rows.Count == 1 && ts[0].Rows[0].Length == 6, "identity_unavailable");
            // Host matches ignoring case, instance and book must match exactly, the connection
            // must be shared memory, the product version must be in major series 11, and no
            // transaction may be open.
            object[] r = ts[0].Rows[0]; Require(string.Equals(r[0] as string, target.sourceHost, StringComparison.OrdinalIgnoreCase) && (r[1] as string) == target.instance && (r[2] as string) == target.book && (r[3] as string) == "Shared memory" && r[4] is string && ((string)r[4]).StartsWith("11.", StringComparison.Ordinal) && r[5] is int && (int)r[5] == 0, "identity_mismatch");
        }

        internal static string MetadataSql(Contract c)
        {
            List<string> predicates = new List<string>();
            foreach (Metadata item in c.metadata)
            {
                // Names are inlined into string literals rather than parameterized, so each must
                // be a letter followed by letters or digits, which keeps quotes out of the SQL
                // text.
                Require(Regex.IsMatch(item.table, @"\A[A-Za-z][A-Za-z0-9]*\z") && Regex.IsMatch(item.column, @"\A[A-Za-z][A-Za-z0-9]*\z"), "contract_invalid");
                predicates.Add("(t.name='" + item.table + "' AND c.name='" + item.column + "')");
            }
            // Only dbo tables are inspected; rows come back ordered by table name and column
            // position, though Schema does not depend on that order.
            return "SELECT t.name AS TableName,c.name AS ColumnName,TYPE_NAME(c.system_type_id) AS SystemType,CONVERT(int,c.max_length) AS MaxLengthBytes,CONVERT(int,c.precision) AS PrecisionValue,CONVERT(int,c.scale) AS ScaleValue,c.is_nullable AS NullableValue FROM sys.columns c JOIN sys.tables t ON t.object_id=c.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name='dbo' AND (" + string.Join(" OR ", predicates) + ") ORDER BY t.name,c.column_id";
        }

        internal static void Schema(IList<Table> ts, Contract c)
        {
            // A single result set with exactly these seven columns is required before any row is
            // checked.
            Require(ts != null && ts.Count == 1, "schema_unavailable"); Columns(ts[0], new[] { "TableName", "ColumnName", "SystemType", "MaxLengthBytes", "PrecisionValue", "ScaleValue", "NullableValue" });
            Dictionary<string, Metadata> expected = new Dictionary<string, Metadata>(StringComparer.Ordinal);
            // Duplicate table.column pairs in the contract throw in Dictionary.Add and end as
            // read_unavailable.
            foreach (Metadata item in c.metadata) { expected.Add(item.table + "." + item.column, item); }
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (object[] r in ts[0].Rows)
            {
                Metadata item;
                // Each row must name an expected column not already seen; a column returned twice
                // or one not in the contract gives schema_mismatch.
                Require(r.Length == 7 && r[0] is string && r[1] is string, "schema_mismatch"); string name = (string)r[0] + "." + (string)r[1]; Require(seen.Add(name) && expected.TryGetValue(name, out item), "schema_mismatch"); item = expected[name];
                // Type name, byte length, precision, scale and nullability must all equal the
                // contract values exactly.
                Require(r[2] as string == item.systemType && r[3] is int && (int)r[3] == item.maxLengthBytes && r[4] is int && (int)r[4] == item.precision && r[5] is int && (int)r[5] == item.scale && r[6] is bool && (bool)r[6] == item.nullable, "schema_mismatch");
            }
            // Catches expected columns for which no row came back.
            Require(seen.Count == expected.Count, "schema_missing_column");
        }

        internal static string List(string alias, IList<string> keys, Dictionary<string, object> parameters)
        {
            // IN(NULL) matches no row, so an empty key list yields an empty set rather than broken
            // SQL.
            if (keys.Count == 0) { return "NULL"; }
            List<string> names = new List<string>();
            // For alias "C" and keys "17","42" this adds @k_C_0=17 and @k_C_1=42 as longs and
            // returns "@k_C_0,@k_C_1". Listing the same alias again in one dictionary rewrites the
            // same names with the same values.
            for (int i = 0; i < keys.Count; i++) { string name = "@k_" + alias + "_" + i.ToString(CultureInfo.InvariantCulture); parameters[name] = Key(keys[i]); names.Add(name); }
            return string.Join(",", names);
        }

        internal static Dictionary<string, object> Parameters(Target t, TrackedOrder o)
        {
            // A fresh dictionary per command, so later additions by List and RefundReferences stay
            // within one command. Bound keys are parsed to long, or passed as null when the order
            // has none.
            return new Dictionary<string, object>
            {
                { "@reference", o.reference }, { "@phone", o.phone }, { "@packageCode", o.packageCode }, { "@liabilityAccount", t.liabilityAccount },
                { "@boundCashSaleKey", o.boundCashSaleKey == null ? null : (object)Key(o.boundCashSaleKey) }, { "@boundPaymentKey", o.boundPaymentKey == null ? null : (object)Key(o.boundPaymentKey) }
            };
        }

        internal static string Expand(string template, Dictionary<string, List<string>> keys, Dictionary<string, object> p)
        {
            // Each {NAME} of uppercase letters must already be in the map, either seeded TCN and
            // TR or an alias resolved earlier, otherwise key_scope_unavailable is raised. This
            // forces dependent sets to come later in setOrder.
            return Regex.Replace(template, @"\{([A-Z]+)\}", m => { List<string> values; Require(keys.TryGetValue(m.Groups[1].Value, out values), "key_scope_unavailable"); return List(m.Groups[1].Value, values, p); });
        }

        internal static string RefundReferences(TrackedOrder o, Dictionary<string, object> p, bool projection)
        {
            // With projection false the result is an IN list of @refundRef names, or "NULL" when
            // there are no requests. With projection true it is a CASE labelling s.Reason as NULL,
            // 'EMPTY', the matching tracked reference or 'OTHER'; for two requests it has WHEN
            // branches for @refundRef0 and @refundRef1 before the ELSE. Both modes add the same
            // parameters to p.
            StringBuilder b = new StringBuilder(projection ? "CASE WHEN s.Reason IS NULL THEN NULL WHEN DATALENGTH(CONVERT(nvarchar(max),s.Reason))=0 THEN 'EMPTY' " : "");
            for (int i = 0; i < o.refundRequests.Length; i++)
            {
                string name = "@refundRef" + i.ToString(CultureInfo.InvariantCulture);
                p[name] = o.refundRequests[i].reference;
                // Comparing byte length and binary content of the nvarchar form means a difference
                // in case or trailing spaces, which a plain = could ignore, produces 'OTHER'
                // rather than a match.
                if (projection) { b.Append("WHEN DATALENGTH(CONVERT(nvarchar(max),s.Reason))=DATALENGTH(CONVERT(nvarchar(max),").Append(name).Append(")) AND CONVERT(varbinary(max),CONVERT(nvarchar(max),s.Reason))=CONVERT(varbinary(max),CONVERT(nvarchar(max),").Append(name).Append(")) THEN ").Append(name).Append(" "); }
                else { if (i > 0) { b.Append(","); } b.Append(name); }
            }
            if (!projection) { return o.refundRequests.Length == 0 ? "NULL" : b.ToString(); }
            return b.Append("ELSE 'OTHER' END").ToString();
        }

        /// <summary>
        /// Lookup predicates keyed by set name. Braced names are key lists substituted by Expand,
        /// and @ names come from Parameters. Every name in setOrder needs an entry here, otherwise
        /// Lookup throws KeyNotFoundException and Run reports read_unavailable.
        /// </summary>
        internal static readonly Dictionary<string, string> Predicates = new Dictionary<string, string> {
            { "sale", "Ref=@reference OR DocKey=@boundCashSaleKey" },
            { "payment", "DocKey IN(SELECT ReferPaymentDocKey FROM dbo.CS WHERE DocKey IN({C})) OR DocKey=@boundPaymentKey OR (SourceType='CS' AND SourceKey IN({C}))" },
            { "paymentAllocations", "DocKey IN({P})" },
            { "invoice", "DocKey IN(SELECT ReferDocKey FROM dbo.CS WHERE DocKey IN({C})) OR DocKey IN(SELECT KnockOffDocKey FROM dbo.ARPaymentKnockOff WHERE KnockOffKey IN({K}) AND KnockOffDocType='RI') OR (SourceType='CS' AND SourceKey IN({C}))" },
            { "paymentCashBook", "DocKey IN(SELECT CBKey FROM dbo.ARPayment WHERE DocKey IN({P}))" },
            { "paymentDetails", "DocKey IN({P})" }, { "saleLines", "DocKey IN({C})" }, { "voucherMaster", "ItemCode=@packageCode" }, { "voucherUom", "ItemCode=@packageCode AND UOM='UNIT'" },
            { "creditNote", "OurInvoiceNo IN(SELECT DocNo FROM dbo.CS WHERE DocKey IN({C})) OR DocKey IN({TCN}) OR DocKey IN(SELECT DocKey FROM dbo.CNDTL WHERE FromDocType='CS' AND FromDocDtlKey IN({LP}))" }, { "creditPosting", "DocKey IN(SELECT ReferDocKey FROM dbo.CN WHERE DocKey IN({N})) OR (SourceType='CN' AND SourceKey IN({N}))" }, { "creditLines", "DocKey IN({N})" },
            { "refundAllocations", "(KnockOffDocType='RC' AND KnockOffDocKey IN({A})) OR (KnockOffDocType='RP' AND KnockOffDocKey IN({P}))" }, { "refund", "DocKey IN(SELECT DocKey FROM dbo.ARRefundKnockOff WHERE KnockOffKey IN({KR})) OR DocKey IN({TR})" }, { "allRefundAllocations", "DocKey IN({R})" }, { "refundDetails", "DocKey IN({R})" }, { "refundCashBook", "DocKey IN(SELECT CBKey FROM dbo.ARRefund WHERE DocKey IN({R}))" },
            { "allocationBreakdown", "KnockOffKey IN({KA})" }, { "invoicePaymentAllocations", "KnockOffDocType='RI' AND KnockOffDocKey IN({I})" } };

        internal static Command Lookup(Contract c, string name, Target t, TrackedOrder o, Dictionary<string, List<string>> keys)
        {
            SetSpec s = c.sets[name];
            Dictionary<string, object> p = Parameters(t, o);
            string predicate = Expand(Predicates[name], keys, p);
            // creditNote additionally matches rows whose Reason equals any tracked refund
            // reference; with no requests this becomes IN(NULL) and adds nothing.
            if (name == "creditNote") { predicate += " OR Reason IN(" + RefundReferences(o, p, false) + ")"; }
            // The table and key column come from the contract and are bracketed into the SQL.
            // TOP(65) fetches one row past the 64-key limit so ReadKeys can report
            // cardinality_overflow instead of silently truncating.
            return new Command { kind = "keys_" + name, sql = "SELECT TOP(65) CONVERT(varchar(64),[" + s.key + "]) AS SourceKey FROM dbo.[" + s.table + "] WHERE (" + predicate + ") ORDER BY [" + s.key + "]", parameters = p, maxSets = 1, maxRows = 65 };
        }

        internal static List<string> ReadKeys(IList<Table> ts)
        {
            // One set with the single SourceKey column and at most 64 rows; zero rows gives an
            // empty list, which List later turns into NULL.
            Require(ts != null && ts.Count == 1, "keys_unavailable"); Columns(ts[0], new[] { "SourceKey" }); Require(ts[0].Rows.Count <= 64, "cardinality_overflow");
            List<string> keys = new List<string>(); HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // Keys keep query order, which is ascending by key; each must be a positive key and
            // appear once.
            foreach (object[] r in ts[0].Rows) { Require(r.Length == 1 && r[0] is string, "source_key_invalid"); string key = (string)r[0]; Key(key); Require(seen.Add(key), "duplicate_source_key"); keys.Add(key); }
            return keys;
        }

        internal static Command Evidence(Contract c, Target t, TrackedOrder o, Dictionary<string, List<string>> keys)
        {
            Dictionary<string, object> p = Parameters(t, o); List<string> ctes = new List<string>();
            // One CTE per set, each filtered to its alias's resolved keys, so the batch reads only
            // documents found by the lookups.
            foreach (string name in c.setOrder) { SetSpec s = c.sets[name]; ctes.Add(s.alias + " AS (SELECT * FROM dbo.[" + s.table + "] WHERE [" + s.key + "] IN(" + List(s.alias, keys[s.alias], p) + "))"); }
            string with = "WITH " + string.Join(",\n", ctes) + "\n"; StringBuilder sql = new StringBuilder();
            // A CTE lives only within its statement, so the full WITH list is repeated before
            // every SELECT. The 19 statements run in setOrder order and share one parameter
            // dictionary. The creditNote projection has its __REFUND_REFERENCE__ marker replaced
            // by the CASE from RefundReferences.
            foreach (string name in c.setOrder) { SetSpec s = c.sets[name]; string projection = c.projections[name]; if (name == "creditNote") { projection = projection.Replace("__REFUND_REFERENCE__", RefundReferences(o, p, true)); } sql.Append(with).Append("SELECT TOP(65) ").Append(projection).Append(" FROM ").Append(s.alias).Append(" s ORDER BY s.[").Append(s.key).Append("];\n"); }
            return new Command { kind = "evidence", sql = sql.ToString(), parameters = p, maxSets = 19, maxRows = 65 };
        }

        internal static void Value(ColumnSpec c, object v)
        {
            // Null passes only for nullable columns; for any other column it fails with
            // unexpected_null.
            if (v == null) { Require(c.nullable, "unexpected_null"); return; }
            if (c.kind == "bool") { Require(v is bool, "value_type"); return; }
            // Non-bool kinds must arrive as strings no longer than 64 characters, or wireMaxLength
            // for text; an unknown kind leaves ok false and fails below.
            Require(v is string, "value_type"); string s = (string)v; Require(s.Length <= (c.kind == "text" ? c.wireMaxLength : 64), "value_length"); bool ok = false; long ignore; DateTime ignoreD; short ignoreS;
            switch (c.kind)
            {
                // Unlike Key this accepts "0"; Capture still applies Key to each set's key column,
                // which rejects it there.
                case "key": ok = Regex.IsMatch(s, @"\A(?:0|[1-9][0-9]{0,18})\z") && long.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out ignore); break;
                // Exactly scale fraction digits and at most precision minus scale integer digits;
                // with precision 18 and scale 2, "-12.50" passes while "12.5" and "012.50" fail.
                case "money": case "decimal": ok = Regex.IsMatch(s, @"\A-?(?:0|[1-9][0-9]{0," + (c.precision - c.scale - 1) + @"})\." + @"[0-9]{" + c.scale + @"}\z"); break;
                // Local date-times without an offset. FFF allows up to three fraction digits with
                // trailing zeros dropped, so both "...:05.5" and "...:05" pass.
                case "date": ok = DateTime.TryParseExact(s, new[] { "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFF" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out ignoreD); break;
                // Up to five digits with an optional minus; TryParse then rejects out-of-range
                // values such as "40000".
                case "small": ok = Regex.IsMatch(s, @"\A-?(?:0|[1-9][0-9]{0,4})\z") && short.TryParse(s, out ignoreS); break;
                // This and the kinds below accept only a closed list of labels, each including
                // OTHER.
                case "flag": ok = s == "T" || s == "F" || s == "OTHER"; break;
                case "status": ok = s == "A" || s == "OTHER"; break;
                case "currency": ok = s == "MYR" || s == "OTHER"; break;
                case "source": ok = Array.IndexOf(new[] { "RC", "RP", "CN", "CS", "RF", "PV", "OR", "RI", "EMPTY", "OTHER" }, s) >= 0; break;
                case "present": ok = s == "NULL" || s == "EMPTY" || s == "PRESENT"; break;
                case "voucher": ok = s == "V001" || s == "V002" || s == "V003" || s == "OTHER"; break;
                case "uom": ok = s == "UNIT" || s == "OTHER"; break;
                case "group": ok = s == "MCCTOPUP" || s == "OTHER"; break;
                case "account": ok = s == "EXPECTED_LIABILITY" || s == "OTHER"; break;
                case "refundReference": ok = s == "EMPTY" || s == "OTHER" || Regex.IsMatch(s, @"\AMCC-RF-[A-F0-9]{18}\z"); break;
                case "text": ok = !Regex.IsMatch(s, @"[\x00-\x1f\x7f]"); break;
            }
            Require(ok, "raw_value_invalid");
        }

        internal static Dictionary<string, object> Capture(Contract c, IList<Table> ts, Dictionary<string, List<string>> keys, int sharing)
        {
            Require(ts != null && ts.Count == 19, "incomplete_result_sets"); Dictionary<string, object> sets = new Dictionary<string, object>(); Dictionary<string, int> counts = new Dictionary<string, int>();
            for (int index = 0; index < c.setOrder.Length; index++)
            {
                // Result sets arrive in setOrder order, so index i is checked against setOrder[i].
                // Row count must equal the number of resolved keys for that alias.
                string name = c.setOrder[index]; SetSpec s = c.sets[name]; List<string> schemaNames = new List<string>(); foreach (ColumnSpec col in s.columns) { schemaNames.Add(col.name); } Columns(ts[index], schemaNames.ToArray()); Require(ts[index].Rows.Count == keys[s.alias].Count, "incomplete_rows");
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal); List<object> rows = new List<object>();
                foreach (object[] r in ts[index].Rows)
                {
                    Require(r.Length == s.columns.Length, "result_shape_mismatch"); Dictionary<string, object> row = new Dictionary<string, object>();
                    for (int i = 0; i < r.Length; i++) { Value(s.columns[i], r[i]); row.Add(s.columns[i].name, r[i]); }
                    // The key column must be a unique resolved key, so the evidence rows and the
                    // key lookups describe exactly the same documents.
                    string key = (string)row[s.key]; Key(key); Require(seen.Add(key) && keys[s.alias].Contains(key), "row_identity_mismatch"); rows.Add(row);
                }
                sets.Add(name, rows); counts.Add(name, rows.Count);
            }
            // sharing is the count of dbo.CS rows referencing the resolved P keys, taken from
            // Run's sharing query.
            counts.Add("linkedCashSales", sharing);
            // The boolean entries are constants, identical on every capture.
            return new Dictionary<string, object> { { "counts", counts }, { "rows", sets }, { "reviewOnly", true }, { "financialCapabilitiesEnabled", false }, { "sourceSemanticsVerified", false }, { "refundLineageVerified", false }, { "paymentSettlementVerified", false }, { "groupGlMappingVerified", false }, { "sourceScopeComplete", false }, { "completeOriginalSaleCoverage", false } };
        }

        /// <summary>
        /// Cancellation is checked first and reported as read_timeout; a passed deadline instead
        /// gives deadline_exceeded.
        /// </summary>
        internal static void Budget(Func<long> elapsed, CancellationToken token, long end) { token.ThrowIfCancellationRequested(); Require(elapsed() < end, "deadline_exceeded"); }

        internal static Command Bound(Command c, Func<long> elapsed, long end)
        {
            Require(elapsed() < end, "deadline_exceeded");
            // Remaining milliseconds rounded up to whole seconds and clamped to 1..5. With end
            // 18000 and elapsed 15400 this is (2600+999)/1000 = 3; with 12000 ms left it caps at
            // 5.
            c.timeout = Math.Max(1, Math.Min(5, (int)((end - elapsed() + 999L) / 1000L)));
            return c;
        }

        /// <summary>
        /// The stopwatch starts here, so every deadline in Run counts milliseconds from this call,
        /// and reads go through a SqlTransport built for the target.
        /// </summary>
        public static Task<Result> ReadAsync(Target t, TrackedOrder o, CancellationToken token) { Stopwatch clock = Stopwatch.StartNew(); return Run(t, o, Environment.MachineName, () => new SqlTransport(t), token, () => DateTime.UtcNow, () => clock.ElapsedMilliseconds); }

        /// <summary>
        /// Takes the machine name, transport factory and both clocks as arguments. Failures inside
        /// the read are caught in order (Unavailable, cancellation, SqlException, anything else)
        /// and leave capture null with readStatus "unavailable".
        /// </summary>
        internal static async Task<Result> Run(Target t, TrackedOrder o, string machine, Func<ITransport> factory, CancellationToken caller, Func<DateTime> utc, Func<long> elapsed)
        {
            // Built before validation, so even a failed read reports the order id and a timestamp;
            // sourceSchemaHash stays null unless the schema check passes.
            Result r = new Result { orderId = o == null ? null : o.orderId, observedAt = utc().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), sourceSchemaHash = null };
            // cleanup turns false only when rollback or dispose fails.
            ITransport transport = null; bool opened = false, cleanup = true; Dictionary<string, object> capture = null; string state = "unavailable";
            using (CancellationTokenSource total = CancellationTokenSource.CreateLinkedTokenSource(caller))
            {
                // An overall cap of 18000 ms on top of the caller's token.
                total.CancelAfter(18000);
                try
                {
                    // opened is set only after Open succeeds, so the rollback later is sent only
                    // over an open connection.
                    Validate(t, o, machine); Contract c = Load(); transport = factory(); await transport.Open(total.Token).ConfigureAwait(false); opened = true; Budget(elapsed, total.Token, 18000);
                    IList<Table> identity = await transport.Read(Bound(new Command { kind = "identity", sql = IdentitySql, maxSets = 1, maxRows = 1 }, elapsed, 18000), total.Token).ConfigureAwait(false); Identity(identity, t);
                    // The transaction phase gets at most 5000 ms and never runs past the 18000 ms
                    // cap; identity done at 2300 ms gives end 7300.
                    long end = Math.Min(18000, elapsed() + 5000);
                    using (CancellationTokenSource phase = CancellationTokenSource.CreateLinkedTokenSource(total.Token))
                    {
                    // The phase token cancels at that end, at least 1 ms ahead.
                    phase.CancelAfter((int)Math.Max(1, end - elapsed()));
                    await transport.Read(Bound(new Command { kind = "begin", sql = BeginSql, maxSets = 0, maxRows = 0 }, elapsed, end), phase.Token).ConfigureAwait(false);
                    IList<Table> schemaSets = await transport.Read(Bound(new Command { kind = "schema", sql = MetadataSql(c), maxSets = 1, maxRows = 400 }, elapsed, end), phase.Token).ConfigureAwait(false); Schema(schemaSets, c); Budget(elapsed, phase.Token, end);
                    r.sourceSchemaHash = c.metadataHash;
                    // Seeds the TCN and TR placeholders from the order; the loop below adds every
                    // other entry under its set's alias.
                    Dictionary<string, List<string>> keys = new Dictionary<string, List<string>> { { "TCN", new List<string>(o.trackedCreditNoteKeys) }, { "TR", new List<string>(o.trackedRefundKeys) } };
                    foreach (string name in c.setOrder)
                    {
                        // Sets resolve in setOrder so later predicates can use earlier aliases; a
                        // repeated alias throws in Dictionary.Add and ends as read_unavailable.
                        Command l = Lookup(c, name, t, o, keys); keys.Add(c.sets[name].alias, ReadKeys(await transport.Read(Bound(l, elapsed, end), phase.Token).ConfigureAwait(false))); Budget(elapsed, phase.Token, end);
                    }
                    // Uses its own parameter dictionary; more than 64 matching rows fail with
                    // cardinality_overflow in ReadKeys.
                    Dictionary<string, object> sp = Parameters(t, o); string paid = List("P", keys["P"], sp); IList<Table> shared = await transport.Read(Bound(new Command { kind = "sharing", sql = "SELECT TOP(65) CONVERT(varchar(64),DocKey) AS SourceKey FROM dbo.CS WHERE ReferPaymentDocKey IN(" + paid + ") ORDER BY DocKey", parameters = sp, maxSets = 1, maxRows = 65 }, elapsed, end), phase.Token).ConfigureAwait(false);
                    int sharing = ReadKeys(shared).Count; IList<Table> ts = await transport.Read(Bound(Evidence(c, t, o, keys), elapsed, end), phase.Token).ConfigureAwait(false); capture = Capture(c, ts, keys, sharing); Budget(elapsed, phase.Token, end);
                    // The serialized capture must fit in 1,000,000 UTF-8 bytes.
                    Require(Encoding.UTF8.GetByteCount(Json().Serialize(capture)) <= 1000000, "capture_size_limit");
                    // Exactly one C key is complete; zero is missing and more is ambiguous, and
                    // both drop the capture without setting a failure category. observedAt moves
                    // to the end of a successful read.
                    state = keys["C"].Count == 0 ? "missing" : keys["C"].Count == 1 ? "complete" : "ambiguous"; if (state != "complete") { capture = null; } r.observedAt = utc().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                    }
                }
                catch (Unavailable exception) { r.failureCategory = exception.code; capture = null; state = "unavailable"; }
                catch (OperationCanceledException) { r.failureCategory = "read_timeout"; capture = null; state = "unavailable"; }
                catch (System.Data.SqlClient.SqlException) { r.failureCategory = "sql_read_unavailable"; capture = null; state = "unavailable"; }
                catch (Exception) { r.failureCategory = "read_unavailable"; capture = null; state = "unavailable"; }
                // Cleanup runs after every outcome of the try, including the caught failures.
                if (transport != null)
                {
                    try
                    {
                    // This token is not linked to the caller or the 18000 ms cap, so rollback is
                    // still attempted after a timeout. It gets at most 2000 ms and must start
                    // before 20000 ms; otherwise Budget throws and the handler records
                    // rollback_unavailable.
                    if (opened) { using (CancellationTokenSource rb = new CancellationTokenSource()) { Budget(elapsed, rb.Token, 20000); rb.CancelAfter((int)Math.Min(2000, 20000 - elapsed())); await transport.Read(Bound(new Command { kind = "rollback", sql = RollbackSql, maxSets = 0, maxRows = 0 }, elapsed, 20000), rb.Token).ConfigureAwait(false); } }
                    }
                    catch { cleanup = false; capture = null; state = "unavailable"; r.failureCategory = "rollback_unavailable"; }
                    finally { try { transport.Dispose(); } catch { cleanup = false; capture = null; state = "unavailable"; r.failureCategory = "close_unavailable"; } }
                }
                // Any cancellation, or passing 20000 ms, overrides every outcome, even a complete
                // capture, with read_timeout.
                if (caller.IsCancellationRequested || total.IsCancellationRequested || elapsed() >= 20000) { capture = null; state = "unavailable"; r.failureCategory = "read_timeout"; }
                // cleanupConfirmed needs both a successful rollback and dispose and completion
                // within 20000 ms.
                r.cleanupConfirmed = cleanup && elapsed() < 20000; r.capture = capture; r.readStatus = state;
            }
            return r;
        }
    }
}
