/*
 * Takes a dated snapshot of receipts, deposits, refunds and deposit refunds from the legacy SQL
 * source for one collections profile and delivers it page by page to the "ingest" endpoint. Sync
 * first finishes any upload left pending, then checks the saved sequence and reads a per-day
 * population count followed by the four document tables in one source session. Prepare cuts the
 * entries into 250-entry pages, writes each page as a protected file and then a pending manifest,
 * and Deliver uploads them in order. The population field is filled during the read and consumed
 * by Prepare, so Snapshot must run before Prepare. A confirmed upload advances state.json to the
 * manifest's sequence and removes the pending files.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorroLix
{
    public sealed class CollectionsReader
    {
        /// <summary>
        /// Linked needs the detail lines to sum to the payment, no withholding tax, and no detail
        /// pointing at a deposit that is missing, not 'F' or not MYR. It also needs the payment
        /// fully covered by deposits or a posted CB row of source type RP that points back to it,
        /// plus at most one cash bill, which must share the payment's cancel state. Plate prefers
        /// the cash bill's branch code over the payment's.
        /// </summary>
        private const string PaymentSql =
@"
SELECT TOP(100001) p.DocKey,p.DocNo,p.DocDate,p.Cancelled,p.CurrencyCode,p.LocalPaymentAmt Amount,
 COALESCE(d.DepositApplied,0) DepositApplied,COALESCE(d.ReturnedCheque,0) ReturnedCheque,
 CASE WHEN p.GLTrxID IS NOT NULL AND p.DocStatus='A' THEN 1 ELSE 0 END Posted,
 CASE WHEN d.DetailTotal=p.LocalPaymentAmt AND d.InvalidDeposit=0 AND COALESCE(p.WithholdingTax,0)=0
 AND (p.LocalPaymentAmt=COALESCE(d.DepositApplied,0) OR (cb.DocKey=p.CBKey AND cb.SourceKey=p.DocKey AND cb.SourceType='RP' AND cb.Cancelled=p.Cancelled AND cb.GLTrxID IS NOT NULL))
 AND (COALESCE(c.N,0)=0 OR (c.N=1 AND c.Cancelled=p.Cancelled)) THEN 1 ELSE 0 END Linked,
 CASE WHEN c.N=1 THEN c.DocNo ELSE '' END CashBill,CASE WHEN c.N=1 THEN 1 ELSE 0 END CashBillLinked,
 COALESCE(NULLIF(c.BranchCode,''),p.BranchCode,'') Plate,
 CASE WHEN c.N=1 THEN c.DebtorName ELSE '' END CashBillDebtorName,'' DepositKey
FROM dbo.ARPayment p LEFT JOIN dbo.CB cb ON cb.DocKey=p.CBKey
OUTER APPLY(SELECT COUNT(*) N,MIN(DocNo) DocNo,MIN(BranchCode) BranchCode,MIN(DebtorName) DebtorName,MIN(Cancelled) Cancelled FROM dbo.CS WHERE ReferPaymentDocKey=p.DocKey)c
OUTER APPLY(SELECT SUM(x.LocalPaymentAmt) DetailTotal,SUM(CASE WHEN x.DepositDocKey IS NOT NULL THEN x.LocalPaymentAmt ELSE 0 END) DepositApplied,
 MAX(CASE WHEN x.IsRCHQ='T' THEN 1 ELSE 0 END) ReturnedCheque,
 SUM(CASE WHEN x.DepositDocKey IS NOT NULL AND (dp.DocKey IS NULL OR dp.Cancelled<>'F' OR dp.CurrencyCode<>'MYR') THEN 1 ELSE 0 END) InvalidDeposit
 FROM dbo.ARPaymentDTL x LEFT JOIN dbo.ARDeposit dp ON dp.DocKey=x.DepositDocKey WHERE x.DocKey=p.DocKey)d
WHERE p.DocDate>=@start AND p.DocDate<@end ORDER BY p.DocKey;";

        /// <summary>
        /// Detail lines are converted with ToBankRate before summing, and Linked also requires
        /// ToHomeRate=1 and an OR cash book row of source type RS whose LocalNetTotal equals the
        /// deposit amount.
        /// </summary>
        private const string DepositSql =
@"
SELECT TOP(100001) p.DocKey,p.DocNo,p.DocDate,p.Cancelled,p.CurrencyCode,p.PaymentAmt Amount,CAST(0 AS decimal(19,2)) DepositApplied,
 CASE WHEN p.GLTrxID IS NOT NULL AND cb.GLTrxID IS NOT NULL THEN 1 ELSE 0 END Posted,
 CASE WHEN p.ToHomeRate=1 AND cb.DocKey=p.CBKey AND cb.SourceType='RS' AND cb.SourceKey=p.DocKey AND cb.DocType='OR' AND cb.Cancelled=p.Cancelled AND cb.LocalNetTotal=p.PaymentAmt AND d.DetailTotal=p.PaymentAmt THEN 1 ELSE 0 END Linked,
 COALESCE(d.ReturnedCheque,0) ReturnedCheque,'' CashBill,0 CashBillLinked,'' Plate,'' DepositKey
FROM dbo.ARDeposit p LEFT JOIN dbo.CB cb ON cb.DocKey=p.CBKey
OUTER APPLY(SELECT SUM(x.PaymentAmt*x.ToBankRate) DetailTotal,MAX(CASE WHEN x.IsRCHQ='T' THEN 1 ELSE 0 END) ReturnedCheque FROM dbo.ARDepositPaymentDTL x WHERE x.DocKey=p.DocKey)d
WHERE p.DocDate>=@start AND p.DocDate<@end ORDER BY p.DocKey;";

        /// <summary>
        /// Linked requires a PV cash book row pointing back to the refund and detail lines that sum
        /// to LocalPaymentAmt, and Posted also needs that row to have a GL transaction.
        /// </summary>
        private const string RefundSql =
@"
SELECT TOP(100001) p.DocKey,p.DocNo,p.DocDate,p.Cancelled,p.CurrencyCode,p.LocalPaymentAmt Amount,CAST(0 AS decimal(19,2)) DepositApplied,
 CASE WHEN p.GLTrxID IS NOT NULL AND p.DocStatus='A' AND cb.GLTrxID IS NOT NULL THEN 1 ELSE 0 END Posted,
 CASE WHEN cb.DocKey=p.CBKey AND cb.SourceKey=p.DocKey AND cb.Cancelled=p.Cancelled AND cb.DocType='PV' AND d.DetailTotal=p.LocalPaymentAmt THEN 1 ELSE 0 END Linked,
 COALESCE(d.ReturnedCheque,0) ReturnedCheque,'' CashBill,0 CashBillLinked,COALESCE(p.BranchCode,'') Plate,'' DepositKey
FROM dbo.ARRefund p LEFT JOIN dbo.CB cb ON cb.DocKey=p.CBKey
OUTER APPLY(SELECT SUM(x.LocalPaymentAmt) DetailTotal,MAX(CASE WHEN x.IsRCHQ='T' THEN 1 ELSE 0 END) ReturnedCheque FROM dbo.ARRefundDTL x WHERE x.DocKey=p.DocKey)d
WHERE p.DocDate>=@start AND p.DocDate<@end ORDER BY p.DocKey;";

        /// <summary>
        /// The row key is RefundKey, while DocKey names the deposit and is returned as DepositKey.
        /// Cancelled falls back to 'F' and currency to 'UNKNOWN' when the cash book or deposit row
        /// is absent.
        /// </summary>
        private const string DepositRefundSql =
@"
SELECT TOP(100001) p.RefundKey DocKey,p.DocNo,p.DocDate,COALESCE(cb.Cancelled,'F') Cancelled,COALESCE(dp.CurrencyCode,'UNKNOWN') CurrencyCode,p.RefundAmt Amount,CAST(0 AS decimal(19,2)) DepositApplied,
 CASE WHEN cb.GLTrxID IS NOT NULL THEN 1 ELSE 0 END Posted,
 CASE WHEN dp.DocKey=p.DocKey AND dp.ToHomeRate=1 AND cb.DocKey=p.CBKey AND cb.SourceType='RU' AND cb.SourceKey=p.RefundKey AND cb.DocType='PV' AND cb.LocalNetTotal=p.RefundAmt AND d.DetailTotal=p.RefundAmt THEN 1 ELSE 0 END Linked,
 COALESCE(d.ReturnedCheque,0) ReturnedCheque,'' CashBill,0 CashBillLinked,'' Plate,CONVERT(varchar(24),p.DocKey) DepositKey
FROM dbo.ARDepositRefund p LEFT JOIN dbo.ARDeposit dp ON dp.DocKey=p.DocKey LEFT JOIN dbo.CB cb ON cb.DocKey=p.CBKey
OUTER APPLY(SELECT SUM(x.PaymentAmt*x.ToBankRate) DetailTotal,MAX(CASE WHEN x.IsRCHQ='T' THEN 1 ELSE 0 END) ReturnedCheque FROM dbo.ARDepositRefundPaymentDTL x WHERE x.RefundKey=p.RefundKey)d
WHERE p.DocDate>=@start AND p.DocDate<@end ORDER BY p.RefundKey;";
        /// <summary>
        /// population is set by ReadPopulation inside Snapshot and read by Prepare; Snapshot clears
        /// it to null first.
        /// </summary>
        private readonly Server server; private readonly CollectionProfile profile; private readonly string folder; private object population;
        /// <summary>
        /// Returns the SHA-256 of the UTF-8 bytes as 64 lowercase hex characters without
        /// separators.
        /// </summary>
        public static string Digest(string value) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// The default outbox is Local.Folder/collections/&lt;workshop&gt;; the workshop pattern
        /// checked below allows no path separators.
        /// </summary>
        public CollectionsReader(Server s, CollectionProfile p) : this(s, p, Path.Combine(Local.Folder, "collections", p.workshop)) { }
        internal CollectionsReader(Server s, CollectionProfile p, string outbox) {
            server = s; profile = p;
            // Any failing check throws before the outbox folder is created.
            if (!Regex.IsMatch(p.workshop ?? "", @"^[a-z0-9-]{2,80}$") || !Regex.IsMatch(p.book ?? "", @"^AED_[A-Z0-9_]{1,76}$") || !ValidStart(p.coverageStart)) throw new InvalidOperationException("Invalid collections branch mapping.");
            folder = outbox; Directory.CreateDirectory(folder);
        }
        /// <summary>
        /// Accepts only exact yyyy-MM-dd text with a year from 2000 to 2099.
        /// </summary>
        private static bool ValidStart(string value) { DateTime parsed; return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) && parsed.Year >= 2000 && parsed.Year <= 2099; }
        public static CollectionProfile[] Profiles(Server s) {
            Dictionary<string, object> p = s.Request("config", null, true);
            // Profiles are accepted only when the server reports schema 1 and the same source host
            // and instance as the local config.
            if (Convert.ToInt32(p["schema"]) != 1 || Convert.ToString(p["sourceHost"]) != s.Config.SourceHost || Convert.ToString(p["instance"]) != s.Config.Instance) throw new InvalidOperationException("Collections source identity differs.");
            // Serializing and deserializing again turns the loosely typed JSON value into
            // CollectionProfile objects.
            return Local.Json.Deserialize<CollectionProfile[]>(Local.Json.Serialize(p["profiles"]));
        }
        /// <summary>
        /// DBNull becomes an empty string; other values are converted with the invariant culture
        /// and trimmed.
        /// </summary>
        private static string Text(DataRow r, string name) { return r[name] == DBNull.Value ? "" : Convert.ToString(r[name], CultureInfo.InvariantCulture).Trim(); }
        internal static string ExportPlate(DataRow r) {
            // Only the payment query has a CashBillDebtorName column, so the other tables pass an
            // empty debtor name.
            return ZenneLia.SourcePlate.Resolve(Text(r, "Plate"), r.Table.Columns.Contains("CashBillDebtorName") ? Text(r, "CashBillDebtorName") : "");
        }
        /// <summary>
        /// A null amount aborts the whole snapshot; otherwise the value is written with four
        /// decimals, so 12.5 becomes "12.5000".
        /// </summary>
        private static string Money(DataRow r, string name) { if (r[name] == DBNull.Value) throw new InvalidOperationException("A collections amount is missing. No partial snapshot published."); return Convert.ToDecimal(r[name], CultureInfo.InvariantCulture).ToString("0.0000", CultureInfo.InvariantCulture); }
        private void Read(ILegacySession session, CancellationToken token, string table, string sql, List<Dictionary<string, object>> events, DateTime end) {
            // @end is the day after end, so documents timed at any hour of the end day fall below
            // the exclusive bound.
            System.Data.DataTable rows = session.Select(sql, 100000, delegate(SqlParameterCollection p) { p.Add("@start", SqlDbType.DateTime).Value = DateTime.ParseExact(profile.coverageStart, "yyyy-MM-dd", CultureInfo.InvariantCulture); p.Add("@end", SqlDbType.DateTime).Value = end.AddDays(1); }, token);
            foreach (DataRow r in rows.Rows) {
                token.ThrowIfCancellationRequested();
                // The check runs before each Add across all four tables, so at most 100000 entries
                // are collected in total.
                if (events.Count >= 100000) throw new InvalidOperationException("Collections read limit reached. No partial snapshot published.");
                string cancelled = Text(r, "Cancelled");
                // Only 'T' or 'F' is accepted, and anything else aborts the read.
                if (cancelled != "T" && cancelled != "F") throw new InvalidOperationException("Unknown collection cancellation state.");
                var row = new Dictionary<string,object>(); row["book"]=profile.book; row["workshop"]=profile.workshop; row["table"]=table; row["key"]=Text(r,"DocKey"); row["number"]=Text(r,"DocNo"); row["date"]=Convert.ToDateTime(r["DocDate"]).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture); row["cancelled"]=cancelled=="T"; row["posted"]=Convert.ToInt32(r["Posted"])==1; row["sourceLinkVerified"]=Convert.ToInt32(r["Linked"])==1; row["localAmount"]=Money(r,"Amount"); row["appliedDepositLocal"]=Money(r,"DepositApplied"); row["currency"]=Text(r,"CurrencyCode"); row["returnedCheque"]=Convert.ToInt32(r["ReturnedCheque"])!=0; row["cashBillNumber"]=Text(r,"CashBill"); row["cashBillLinkVerified"]=Convert.ToInt32(r["CashBillLinked"])==1; row["plate"]=ExportPlate(r); row["depositKey"]=Text(r,"DepositKey");
                events.Add(row);
            }
        }
        /// <summary>
        /// Counts documents per table per day in the same window as Read, giving the server an
        /// independent figure to check entry counts against.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502", Justification = "A bounded SQL page is intentionally kept in one reviewable pass.")]
        private void ReadPopulation(ILegacySession session, CancellationToken token, DateTime end) {
            var years = new List<Dictionary<string,object>>(); long totalRows = 0;
            foreach (string table in new[] { "ARPayment","ARDeposit","ARRefund","ARDepositRefund" }) {
                // The table name is concatenated from the fixed four-name list above, and the
                // window parameters match those built in Read.
                System.Data.DataTable rows = session.Select("SELECT CONVERT(date,DocDate) ReceiptDate,COUNT_BIG(*) N FROM dbo." + table + " WHERE DocDate>=@start AND DocDate<@end GROUP BY CONVERT(date,DocDate) ORDER BY ReceiptDate", 15000, delegate(SqlParameterCollection p) { p.Add("@start", SqlDbType.DateTime).Value = DateTime.ParseExact(profile.coverageStart, "yyyy-MM-dd", CultureInfo.InvariantCulture); p.Add("@end", SqlDbType.DateTime).Value = end.AddDays(1); }, token);
                foreach (DataRow r in rows.Rows) {
                    token.ThrowIfCancellationRequested();
                    long n = Convert.ToInt64(r["N"], CultureInfo.InvariantCulture); DateTime d = Convert.ToDateTime(r["ReceiptDate"], CultureInfo.InvariantCulture).Date;
                    // n is added to totalRows inside the condition, so the 100000 cap covers all
                    // four tables together. For example, 60000 ARPayment rows plus 50000 ARDeposit
                    // rows throw. Days before coverageStart or after end also throw.
                    if (n < 1 || n > 100000 || (totalRows += n) > 100000 || years.Count >= 15000 || d < DateTime.ParseExact(profile.coverageStart, "yyyy-MM-dd", CultureInfo.InvariantCulture) || d > end) throw new InvalidOperationException("Collections population exceeds the approved source window or limit. No snapshot published.");
                    years.Add(new Dictionary<string,object>{{"date",d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)},{"table",table},{"count",(int)n}});
                }
            }
            population = new { basis = "independent_sql_count_v1", years = years };
        }
        /// <summary>
        /// Population counts are read first, then the tables in the fixed order payment, deposit,
        /// refund, deposit refund, all in one source session, so entries are grouped by table and
        /// ordered by key within each.
        /// </summary>
        private List<Dictionary<string,object>> Snapshot(DateTime end) { population = null; return server.ReadSource(profile.book, true, delegate(ILegacySession session, CancellationToken token) { var events = new List<Dictionary<string,object>>(); ReadPopulation(session, token, end); Read(session, token, "ARPayment", PaymentSql, events, end); Read(session, token, "ARDeposit", DepositSql, events, end); Read(session, token, "ARRefund", RefundSql, events, end); Read(session, token, "ARDepositRefund", DepositRefundSql, events, end); return events; }); }
        private void Deliver(CollectionPending p) {
            // Guid "N" format produces 32 lowercase hex digits, and 400 pages of 250 entries
            // covers the 100000-entry limit.
            if (!Regex.IsMatch(p.SnapshotId ?? "", "^[a-f0-9]{32}$") || p.Pages < 1 || p.Pages > 400) throw new InvalidOperationException("Pending collections manifest is invalid.");
            bool complete = false;
            for (int i = 0; i < p.Pages; i++) {
                string payload = Local.Unprotect<string>(PagePath(p.SnapshotId, i));
                Dictionary<string,object> ack = server.Request("ingest", payload, true);
                // Each acknowledgment must repeat the manifest's sequence, snapshot id and current
                // page index, or delivery stops with the files kept.
                if (Convert.ToInt64(ack["sequence"]) != p.Sequence || Convert.ToString(ack["snapshotId"]) != p.SnapshotId || Convert.ToInt32(ack["page"]) != i) throw new InvalidOperationException("Collections acknowledgment differs. Pending upload retained.");
                // Only the last page's complete flag counts after the loop.
                complete = Convert.ToBoolean(ack["complete"]); server.SafeBoundary();
            }
            if (!complete) throw new InvalidOperationException("CRM has not confirmed the complete collections upload. Retrying next check.");
            // state.json is written before the manifest and pages are deleted. If a crash leaves
            // the manifest behind, the next Sync redelivers it with the same sequence, which then
            // matches the saved state.
            Local.Atomic(Path.Combine(folder, "state.json"), Encoding.UTF8.GetBytes(Local.Json.Serialize(new State { Sequence = p.Sequence }))); File.Delete(Path.Combine(folder, "pending.dpapi"));
            for (int i = 0; i < p.Pages; i++) File.Delete(PagePath(p.SnapshotId, i));
        }
        private string PagePath(string id, int page) { return Path.Combine(folder, "pages", id + "-" + page.ToString("D4") + ".dpapi"); }
        public string Sync() {
            string pending = Path.Combine(folder, "pending.dpapi"); long sequence = profile.sequence;
            // A leftover upload is finished before any new read; if Deliver throws, Sync stops and
            // the pending files remain for the next run.
            if (File.Exists(pending)) { CollectionPending p = Local.Unprotect<CollectionPending>(pending); Deliver(p); sequence = p.Sequence; }
            string statePath = Path.Combine(folder, "state.json");
            // The saved sequence must equal the profile's sequence, or the pending manifest's
            // sequence when one was just delivered.
            if (File.Exists(statePath)) { long saved = Local.Json.Deserialize<State>(File.ReadAllText(statePath)).Sequence; if (saved != sequence) throw new InvalidOperationException("Collections sequence differs; retain protected state for recovery."); }
            // The coverage end is today's date in Singapore Standard Time, while sourceAt records
            // the UTC read time.
            DateTime end = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Singapore Standard Time").Date; string sourceAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture); List<Dictionary<string,object>> events = Snapshot(end);
            // Prepare stores sequence + 1, which Deliver writes to state.json on success.
            CollectionPending prepared = Prepare(events, sourceAt, end, sequence); Deliver(prepared); return profile.branchName + ": collections confirmed (" + events.Count + " receipt/deposit/refund entries)";
        }
        internal CollectionPending Prepare(List<Dictionary<string,object>> events, string sourceAt, DateTime end, long sequence) {
            if (events == null || events.Count > 100000) throw new InvalidOperationException("Collections event limit exceeded.");
            var pages = new List<string>();
            // Entries are cut into pages of 250, so 600 entries give pages of 250, 250 and 100.
            for (int index = 0; index < events.Count; index += 250) { pages.Add(Local.Json.Serialize(events.GetRange(index, Math.Min(250, events.Count - index)))); server.SafeBoundary(); }
            // An empty read still produces one "[]" page so the snapshot can be delivered.
            if (pages.Count == 0) pages.Add("[]");
            // The rollup is the digest of all page digests joined in page order, so it changes if
            // any page or the page order changes.
            StringBuilder digest = new StringBuilder(); foreach (string page in pages) { digest.Append(Digest(page)); server.SafeBoundary(); } string rollup = Digest(digest.ToString()); string id = Guid.NewGuid().ToString("N"); var payloads = new List<string>();
            // Every payload repeats the full header and carries its page as a serialized JSON
            // string under events.
            for (int i = 0; i < pages.Count; i++) { payloads.Add(Local.Json.Serialize(new { schemaVersion=1, sourceHost=server.Config.SourceHost, instance=server.Config.Instance, workshop=profile.workshop, book=profile.book, sequence=sequence + 1, snapshotId=id, sourceAt=sourceAt, coverageStart=profile.coverageStart, coverageEnd=end.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), entryCount=events.Count, readBasis=population, pageCount=pages.Count, rollupSha256=rollup,page=i,events=pages[i]})); server.SafeBoundary(); }
            for (int i = 0; i < payloads.Count; i++) { Local.Protect(PagePath(id, i), payloads[i]); server.SafeBoundary(); }
            // The manifest is written only after every page file, so an existing pending.dpapi
            // points to pages that were already written.
            var next = new CollectionPending { Sequence = sequence + 1, SnapshotId = id, Pages = payloads.Count }; Local.Protect(Path.Combine(folder, "pending.dpapi"), next); return next;
        }
    }
}
