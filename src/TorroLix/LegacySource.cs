/*
 * Runs a caller's read against a legacy session within fixed time budgets, bracketed by
 * SourceSafety.Enter and Exit. The session is opened, optionally given a transaction, read, then
 * rolled back if it opened and disposed. Reading shares an 18-second cancellation gate with the
 * caller's token, while cleanup must finish before 20 seconds on the shared clock. Cleanup
 * failures replace any read error and mark the connector unhealthy.
 */
using System;
using System.Threading;

namespace TorroLix {
    internal static class LegacySource {
        /// <summary>
        /// The stopwatch starts before the session exists, so the budgets cover creating it too.
        /// </summary>
        internal static T Run<T>(Config config, string book, bool transaction, Func<ILegacySession, CancellationToken, T> read) {
            System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
            return Run(() => new LegacySqlSession(config, book), transaction, read, CancellationToken.None, () => watch.ElapsedMilliseconds);
        }
        internal static T Run<T>(Func<ILegacySession> factory, bool transaction, Func<ILegacySession, CancellationToken, T> read, CancellationToken caller, Func<long> elapsed) {
            SourceSafety.Enter(); ILegacySession session = null; bool opened = false, healthy = true; T result = default(T); Exception readError = null;
            using (var gate = CancellationTokenSource.CreateLinkedTokenSource(caller)) {
                // Only the read phase is bounded at 18 seconds, which leaves room for cleanup
                // before 20.
                gate.CancelAfter(18000);
                try { session = factory(); session.Open(gate.Token).GetAwaiter().GetResult(); opened = true; Check(gate.Token, elapsed, 18000); if (transaction) { session.Begin(gate.Token).GetAwaiter().GetResult(); Check(gate.Token, elapsed, 18000); } result = read(session, gate.Token); Check(gate.Token, elapsed, 18000); }
                catch (Exception error) { readError = error; }
                if (session != null) {
                    // Rollback runs even after a successful read, so nothing is committed. At
                    // 19500 ms the rollback gets min(2000, 500) = 500 ms.
                    try { if (opened) { using (var cleanup = new CancellationTokenSource()) { Check(cleanup.Token, elapsed, 20000); cleanup.CancelAfter((int)Math.Max(1, Math.Min(2000, 20000 - elapsed()))); session.Rollback(cleanup.Token).GetAwaiter().GetResult(); Check(cleanup.Token, elapsed, 20000); } } } catch { healthy = false; readError = new InvalidOperationException("Source rollback was not confirmed; paid checks are held until connector recovery."); }
                    finally { try { session.Dispose(); } catch { healthy = false; readError = new InvalidOperationException("Source disposal was not confirmed; paid checks are held until connector recovery."); } }
                }
                // This catches steps that ignored their tokens and overran.
                if (elapsed() >= 20000) { healthy = false; readError = new InvalidOperationException("Source cleanup exceeded its bound; paid checks are held until connector recovery."); }
                SourceSafety.Exit(healthy); if (readError != null) throw readError;
            }
            return result;
        }
        /// <summary>
        /// Checking the clock as well as the token catches an overrun even when a call ignored
        /// cancellation.
        /// </summary>
        internal static void Check(CancellationToken token, Func<long> elapsed, long deadline) { token.ThrowIfCancellationRequested(); if (elapsed() >= deadline) throw new OperationCanceledException("Source read deadline exceeded."); }
    }
}
