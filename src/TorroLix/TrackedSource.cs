/*
 * Collects paid-source evidence for each tracked branch and delivers it to the CRM source mirror
 * in numbered generations. Profiles fetches the branch configuration and checks it against the
 * local server settings. Sync first finishes any pending generation left by an earlier run. It
 * then probes the branch and reads every tracked order, turning the results into one page per
 * order. Those pages are written to protected files with a pending manifest and sent through
 * Deliver, which moves state.json to the new sequence. CheckBranchReadiness only probes each
 * branch and uploads that evidence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorroLix {
    public sealed class GraphPolicy {
        public string liabilityAccount;
    }
    public sealed class GraphProfile {
        public string workshop;
        public string book;
        public string branchName; public string sourceHost; public string instance; public string ticketId; public string trackedSetHash;
        public long sequence;
        public TalriNix.TrackedOrder[] trackedOrders;
        public GraphPolicy profile;
    }
    /// <summary>
    /// Manifest kept in pending.dpapi: it names the snapshot whose page files are waiting, the
    /// sequence they will advance to and the page count Deliver must send.
    /// </summary>
    public sealed class GraphPending {
        public long sequence; public string ticketId; public string snapshotId; public string trackedSetHash; public int pages; public int orderCount;
    }
    /// <summary>
    /// Raised only for an expired ticket, so Sync can tell a retryable rejection apart from other
    /// transport failures.
    /// </summary>
    internal sealed class GraphRejected : Exception { internal readonly string code; internal GraphRejected(string c){ code = c; } }
    public static class TrackedSource {
        const string Endpoint = "https://crm.example/loyalty-source-mirror.php";

        /// <summary>
        /// A 409 response with code ticket_expired becomes GraphRejected. Every other failure is
        /// rethrown unchanged.
        /// </summary>
        static Dictionary<string, object> Request(Server server, string action, string body, CancellationToken token = default(CancellationToken)) {
            try {
                return LegacyHttp.Request(server.Config,
                    Endpoint + "?action=" + action, body, 1500000, 6000000, token);
            } catch (LegacyHttpFailure failure) {
                if (failure.status == 409 && failure.code == "ticket_expired") throw new GraphRejected(failure.code);
                throw;
            }
        }

        public static GraphProfile[] Profiles(Server s, Action<string> report = null, CancellationToken token = default(CancellationToken)) {
            Dictionary<string, object> raw = Request(s, "config", null, token);
            // The response must carry schema 2 and name the same source host and instance as the
            // local configuration. Otherwise no profile is used.
            if (Convert.ToInt32(raw["schema"]) != 2 || Convert.ToString(raw["sourceHost"]) != s.Config.SourceHost ||
                Convert.ToString(raw["instance"]) != s.Config.Instance)
                throw new InvalidOperationException("Tracked source configuration identity differs.");
            GraphProfile[] profiles = Local.Json.Deserialize<GraphProfile[]>(Local.Json.Serialize(raw["profiles"]));
            // A missing profile array or one with more than 64 entries is rejected before any
            // profile is validated.
            if (profiles == null || profiles.Length > 64) throw new InvalidOperationException("Tracked branch count exceeds its limit.");
            HashSet<string> workshops = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> books = new HashSet<string>(StringComparer.Ordinal);
            foreach (GraphProfile p in profiles) {
                Validate(s, p);
                // Workshops and books must each be unique across profiles, so one branch can never
                // map to two books or share a book with another branch.
                if (!workshops.Add(p.workshop) || !books.Add(p.book)) throw new InvalidOperationException("Tracked source branch or book is ambiguous.");
            }
            if (!raw.ContainsKey("branchErrors")) throw new InvalidOperationException("Tracked source branch status is missing.");
            // Without a report callback, the first unavailable-branch line is thrown. With one,
            // each line is passed on and the valid profiles are still returned.
            foreach (string line in ErrorLines(raw["branchErrors"], profiles)) {
                if (report == null) throw new InvalidOperationException(line);
                report(line);
            }
            return profiles;
        }

        internal static void Validate(Server s, GraphProfile p) {
            // Example: workshop "north-1" and book "AED_MAIN" pass. Ticket IDs need 32 lowercase
            // hex characters and set hashes need 64. One listed book name is refused outright, and
            // a profile may track at most 200 orders.
            if (p == null || p.sourceHost != s.Config.SourceHost || p.instance != s.Config.Instance ||
                p.sequence < 0 || !Regex.IsMatch(p.workshop ?? "", "\\A[a-z0-9-]{2,80}\\z") ||
                !Regex.IsMatch(p.book ?? "", "\\AAED_[A-Z0-9_]{1,76}\\z") || p.book == "AED_MCCTOPUPTEST" ||
                !Regex.IsMatch(p.ticketId ?? "", "\\A[a-f0-9]{32}\\z") ||
                !Regex.IsMatch(p.trackedSetHash ?? "", "\\A[a-f0-9]{64}\\z") || p.profile == null ||
                p.trackedOrders == null || p.trackedOrders.Length > 200)
                throw new InvalidOperationException("Tracked source profile is invalid.");
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var o in p.trackedOrders) {
                // Order IDs must be unique within a profile. Each order is then checked against
                // the target built for that branch.
                if (o == null || !ids.Add(o.orderId)) throw new InvalidOperationException("Tracked order set is invalid.");
                TalriNix.Reader.Validate(TargetFor(s, p), o, s.Config.SourceHost);
            }
        }

        internal static string[] ErrorLines(object raw, GraphProfile[] profiles) {
            var status = Local.Json.Deserialize<Dictionary<string, object>[]>(Local.Json.Serialize(raw));
            // Status entries and profiles together are capped at 64, the same limit as the profile
            // count.
            if (status == null || profiles == null || status.Length + profiles.Length > 64)
                throw new InvalidOperationException("Tracked branch status count is invalid.");
            var accepted = new HashSet<string>(StringComparer.Ordinal);
            var books = new HashSet<string>(StringComparer.Ordinal);
            // Seeding the sets with the profile workshops and books means a status entry is
            // rejected if it names a branch that was also delivered as a valid profile, or one
            // named by an earlier entry.
            foreach (var p in profiles) { accepted.Add(p.workshop); books.Add(p.book); }
            var lines = new List<string>();
            foreach (var entry in status) {
                object workshopValue, bookValue, codeValue;
                // Each entry must have exactly the three string keys workshop, book and code, pass
                // the same name patterns as profiles and use one of the five listed codes.
                if (entry == null || entry.Count != 3 || !entry.TryGetValue("workshop", out workshopValue) ||
                    !entry.TryGetValue("book", out bookValue) || !entry.TryGetValue("code", out codeValue) ||
                    !(workshopValue is string) || !(bookValue is string) || !(codeValue is string) ||
                    !Regex.IsMatch((string)workshopValue, "\\A[a-z0-9-]{2,80}\\z") ||
                    !Regex.IsMatch((string)bookValue, "\\AAED_[A-Z0-9_]{1,76}\\z") || (string)bookValue == "AED_MCCTOPUPTEST" ||
                    Array.IndexOf(new[] { "tracked_source_capacity", "refund_request_capacity", "tracked_source_mapping_changed", "source_mirror_mapping_changed", "branch_source_configuration_unavailable" }, (string)codeValue) < 0 ||
                    !accepted.Add((string)workshopValue) || !books.Add((string)bookValue))
                    throw new InvalidOperationException("Tracked branch status is invalid.");
                lines.Add((string)workshopValue + " / " + (string)bookValue + ": UNAVAILABLE (" + (string)codeValue + "). This branch was not checked; paid credit remains held in CRM.");
            }
            return lines.ToArray();
        }

        static TalriNix.Target TargetFor(Server s, GraphProfile p) {
            // The local configuration is validated again each time a target is built, before it is
            // used for reads.
            Local.Validate(s.Config, true);
            return new TalriNix.Target { sourceHost = s.Config.SourceHost, instance = s.Config.Instance, book = p.book, workshop = p.workshop, liabilityAccount = p.profile.liabilityAccount ?? "", enrollmentValidated = true };
        }

        public static string[] CheckBranchReadiness(Server s) {
            SourceSafety.AssertClosed();
            List<string> lines = new List<string>();
            // One 120-second deadline covers the configuration fetch and every branch probe
            // together, so later branches get whatever time is left.
            using (CancellationTokenSource deadline = new CancellationTokenSource(120000)) {
                // Passing lines.Add makes unavailable branches appear as report lines instead of
                // stopping the check.
                foreach (GraphProfile p in Profiles(s, lines.Add, deadline.Token)) {
                    try {
                        SourceSafety.AssertClosed();
                        TalriNix.BranchEvidence e = PaidSource.Probe(TargetFor(s, p), deadline.Token).GetAwaiter().GetResult();
                        Request(s, "branch-probe", Local.Json.Serialize(e), deadline.Token);
                        lines.Add(p.branchName + ": " + (e.readStatus == "complete"
                            ? "current schema and voucher master evidence uploaded; review paid readiness in CRM."
                            : "source probe unavailable; paid readiness remains held."));
                    } catch {
                        lines.Add(p.branchName + ": source probe unavailable or not acknowledged; review CRM connection status.");
                    }
                }
            }
            return lines.ToArray();
        }

        static string Folder(GraphProfile p) {
            return System.IO.Path.Combine(Local.Folder, "tracked-source-v2", p.workshop);
        }

        static string Page(string folder, string id, int page) {
            // The page index is padded to four digits, so page 3 of snapshot id becomes
            // "id-0003.dpapi".
            return System.IO.Path.Combine(folder, "pages", id + "-" + page.ToString("D4", CultureInfo.InvariantCulture) + ".dpapi");
        }

        static void Deliver(Server s, GraphProfile profile, string folder, GraphPending pending, CancellationToken token) {
            if (pending.sequence < 1 || pending.pages < 1 || pending.pages > 200 ||
                !Regex.IsMatch(pending.snapshotId ?? "", "\\A[a-f0-9]{32}\\z"))
                throw new InvalidOperationException("Protected tracked-source manifest is invalid.");
            bool complete = false;
            // Pages are sent in order. Each acknowledgment must echo the manifest's sequence,
            // snapshot and page index, or delivery stops with the files kept.
            for (int page = 0; page < pending.pages; page++) {
                string raw = Local.Unprotect<string>(Page(folder, pending.snapshotId, page));
                var response = Request(s, "ingest", raw, token);
                if (Convert.ToInt64(response["sequence"]) != pending.sequence ||
                    Convert.ToString(response["snapshotId"]) != pending.snapshotId || Convert.ToInt32(response["page"]) != page)
                    throw new InvalidOperationException("Tracked source acknowledgment differs; protected evidence retained.");
                // The value is overwritten on every page, so only the last page's acknowledgment
                // decides whether the generation counts as complete.
                complete = response.ContainsKey("complete") && response["complete"] is bool && (bool)response["complete"];
            }
            if (!complete) throw new InvalidOperationException("Tracked generation is not complete; protected evidence retained.");
            // The new sequence is written to state.json before the manifest and pages are deleted,
            // so it is recorded before the evidence that produced it is removed.
            Local.Atomic(System.IO.Path.Combine(folder, "state.json"), Encoding.UTF8.GetBytes(Local.Json.Serialize(new State { Sequence = pending.sequence })));
            System.IO.File.Delete(System.IO.Path.Combine(folder, "pending.dpapi"));
            for (int page = 0; page < pending.pages; page++) System.IO.File.Delete(Page(folder, pending.snapshotId, page));
        }

        internal static List<string> Pages(List<TalriNix.Result> results) {
            // Each result becomes its own page and must stay within 1,200,000 UTF-8 bytes.
            if (results == null || results.Count > 200) throw new InvalidOperationException("Tracked source order count exceeds its limit.");
            var pages = new List<string>();
            foreach (var result in results) {
                if (result == null) throw new InvalidOperationException("Tracked source order is missing.");
                string page = Local.Json.Serialize(new[] { result });
                if (Encoding.UTF8.GetByteCount(page) > 1200000) throw new InvalidOperationException("One order exceeds source transport limits.");
                pages.Add(page);
            }
            // With no orders, a single empty-array page is still produced, because Deliver refuses
            // a manifest with fewer than one page.
            if (pages.Count == 0) pages.Add("[]");
            return pages;
        }

        public static string Sync(Server server, GraphProfile profile, CancellationToken cycle) {
            SourceSafety.AssertClosed();
            Validate(server, profile);
            string folder = Folder(profile);
            System.IO.Directory.CreateDirectory(folder);
            string pending = System.IO.Path.Combine(folder, "pending.dpapi");
            // durable tracks the highest sequence known to be delivered. It starts at the server's
            // value and moves forward only when a leftover generation is delivered.
            long durable = profile.sequence;
            if (System.IO.File.Exists(pending)) {
                GraphPending p = Local.Unprotect<GraphPending>(pending);
                try { Deliver(server, profile, folder, p, cycle); durable = p.sequence; }
                catch (GraphRejected rejected) {
                    // A rejected leftover is set aside only when its ticket expired, it was
                    // exactly the next sequence, and the server has since issued a different
                    // ticket. Any other rejection stops the sync.
                    if (rejected.code != "ticket_expired" || p.sequence != profile.sequence + 1 || p.ticketId == profile.ticketId)
                        throw new InvalidOperationException("Tracked source retry requires review; protected evidence retained.");
                    string rejectedFolder = System.IO.Path.Combine(folder, "rejected");
                    System.IO.Directory.CreateDirectory(rejectedFolder);
                    // Only the manifest is moved to the rejected folder, with a random suffix so
                    // repeated rejections of one snapshot do not collide. Its page files stay in
                    // the pages folder.
                    System.IO.File.Move(pending, System.IO.Path.Combine(rejectedFolder, p.snapshotId + "-" + Guid.NewGuid().ToString("N") + ".dpapi"));
                }
            }
            string statePath = System.IO.Path.Combine(folder, "state.json");
            // The local state must match the sequence reached, so a state.json written by a
            // delivery the server does not yet reflect stops the sync.
            if (System.IO.File.Exists(statePath) && Local.Json.Deserialize<State>(System.IO.File.ReadAllText(statePath)).Sequence != durable)
                throw new InvalidOperationException("Tracked source sequence differs; retain this installation for recovery.");
            // Example: profile sequence 4 and a leftover generation 5 delivered gives durable 5.
            // The cycle ends here and new evidence waits for the configuration that reports 5.
            if (durable != profile.sequence) return profile.branchName + ": protected tracked generation delivered; fresh configuration next cycle.";

            var evidence = new List<TalriNix.Result>();
            TalriNix.Target target = TargetFor(server, profile);
            var branch = PaidSource.Probe(target, cycle).GetAwaiter().GetResult();
            Request(server, "branch-probe", Local.Json.Serialize(branch), cycle);
            foreach (TalriNix.TrackedOrder order in profile.trackedOrders) {
                // Once the cycle is cancelled, each remaining order gets an "unavailable" result
                // stamped with the current UTC time instead of being read, so every tracked order
                // still appears in the generation.
                var result = cycle.IsCancellationRequested
                    ? new TalriNix.Result { orderId = order.orderId, readStatus = "unavailable", observedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) }
                    : PaidSource.Read(target, order, cycle).GetAwaiter().GetResult();
                evidence.Add(result);
            }
            var pages = Pages(evidence);
            // The snapshot hash is the hash of all per-page hashes concatenated in page order, so
            // it changes if any page or the page order changes.
            StringBuilder pageHash = new StringBuilder();
            foreach (string page in pages) pageHash.Append(TalriNix.Reader.Hash(page));
            string snapshot = Guid.NewGuid().ToString("N"), observed = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture), pageHashes = TalriNix.Reader.Hash(pageHash.ToString());
            for (int i = 0; i < pages.Count; i++) {
                string page = Local.Json.Serialize(new { schema = 2, sourceHost = server.Config.SourceHost, instance = server.Config.Instance, workshop = profile.workshop, book = profile.book, ticketId = profile.ticketId, trackedSetHash = profile.trackedSetHash, sequence = durable + 1, snapshotId = snapshot, observedAt = observed, pages = pages.Count, trackedOrderCount = evidence.Count, snapshotHash = pageHashes, page = i, payload = pages[i] });
                // The full page envelope is capped at 1,500,000 bytes, on top of the
                // 1,200,000-byte limit on each payload.
                if (Encoding.UTF8.GetByteCount(page) > 1500000) throw new InvalidOperationException("Tracked source page exceeds transport limit.");
                Local.Protect(Page(folder, snapshot, i), page);
            }
            // Durable generation evidence before transport.
            GraphPending generation = new GraphPending { sequence = durable + 1, ticketId = profile.ticketId, snapshotId = snapshot, trackedSetHash = profile.trackedSetHash, pages = pages.Count, orderCount = evidence.Count };
            Local.Protect(pending, generation);
            Deliver(server, profile, folder, generation, cycle);
            // Only results whose readStatus is "complete" are counted as captured. Unavailable
            // results still count toward the total.
            int captured = 0;
            foreach (TalriNix.Result result in evidence) if (result.readStatus == "complete") captured++;
            return profile.branchName + ": " + captured + "/" + evidence.Count + " tracked orders captured; CRM applies source holds and financial gates.";
        }
    }
}
