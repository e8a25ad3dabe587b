/*
 * Holds paid source work back while an SQL read is open. SourceSafety admits one reader at a time
 * and blocks for good after an unconfirmed cleanup; CadenceCoordinator checks that gate, then
 * spaces runs 30 seconds apart and saves start and finish times.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading;

namespace TorroLix {
internal sealed class CadenceCoordinator {
    private readonly Func<DateTime> utc;
    private readonly Func<long> monotonic;
    private readonly string path;
    private long due;
    private bool running;
    internal CadenceCoordinator(string statePath, Func<DateTime> clock, Func<long> elapsed = null) {
        path = statePath; utc = clock;
        // The default clock turns Stopwatch ticks into milliseconds, and Math.Max keeps the
        // divisor at 1 or more.
        monotonic = elapsed ?? (() => System.Diagnostics.Stopwatch.GetTimestamp() / Math.Max(1L, System.Diagnostics.Stopwatch.Frequency / 1000L));
        due = monotonic();
    }
    internal bool ServicePaidIfDue(Action run, Action<string> report, bool force = false) {
        SourceSafety.AssertClosed();
        // force skips only the timing check. A closed gate still throws, and a run in progress
        // still returns false.
        if (running || (!force && monotonic() < due)) return false;
        running = true;
        CadenceState s = new CadenceState { startedAt = At(utc()) };
        // The start record is saved before run, so a failed save skips run and is reported as a
        // failed attempt.
        try { Save(s); run(); return true; }
        catch (Exception) {
            report("Paid source attempt failed; protected evidence remains and another check is due after the bounded retry interval.");
            return false;
        }
        finally {
            // Spacing restarts after every attempt: finishing at 1000 ms sets due to 31000, so an
            // unforced call at 20000 returns false.
            s.finishedAt = At(utc()); due = monotonic() + 30000;
            try { Save(s); } catch { report("Paid scheduling state could not be saved; protected source outboxes remain authoritative."); }
            running = false;
        }
    }
    private static string At(DateTime d) { return d.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture); }
    private void Save(CadenceState s) { Local.Atomic(path, Encoding.UTF8.GetBytes(Local.Json.Serialize(s))); }
}
internal static class SourceSafety {
    private static int readers;
    private static volatile bool poisoned;
    internal static void Enter() { if (poisoned || Interlocked.CompareExchange(ref readers, 1, 0) != 0) throw new InvalidOperationException("Source cleanup is uncertain or another reader is active. Restart after reviewing connector recovery."); }
    /// <summary>
    /// An unconfirmed cleanup sets poisoned, which nothing here clears, so every later Enter and
    /// AssertClosed throws.
    /// </summary>
    internal static void Exit(bool cleanupConfirmed) { if (!cleanupConfirmed) poisoned = true; Interlocked.Exchange(ref readers, 0); }
    internal static void AssertClosed() { if (poisoned || Volatile.Read(ref readers) != 0) throw new InvalidOperationException("Source cleanup is uncertain or a SQL reader remains open. Paid scheduling is held."); }
}}
