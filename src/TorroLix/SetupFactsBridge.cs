/*
 * Runs guarded configuration reads for setup steps and schedules setup phases around recurring
 * paid work. GuardedRead brackets each read with SourceSafety.Enter and Exit, and Step runs one
 * SetupEngine phase under a 24-second cancellation bound. SetupWorkCoordinator.Service runs paid
 * work when it is due, then up to two setup attempts. Paid work runs again after each attempt, and
 * setup is held once its phase budget can't fit or is exceeded.
 */
using System;
using System.Collections.Concurrent;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorroLix {
  public static class SetupFactsBridge {
    internal static async Task<TalriNix.ConfigurationEvidence> GuardedRead(TalriNix.Target t, CancellationToken token) {
      return await GuardedRead(() => TalriNix.ConfigurationReader.ReadAsync(t, token)).ConfigureAwait(false);
    }

    /// <summary>
    /// Exit gets true only when the read returns non-null evidence with cleanupConfirmed set; a
    /// throw or null evidence passes false.
    /// </summary>
    internal static async Task<TalriNix.ConfigurationEvidence> GuardedRead(Func<Task<TalriNix.ConfigurationEvidence>> read) {
      SourceSafety.Enter();
      bool sourceCleared = false;
      try {
        TalriNix.ConfigurationEvidence evidence = await read().ConfigureAwait(false);
        sourceCleared = evidence != null && evidence.cleanupConfirmed;
        return evidence;
      } finally {
        SourceSafety.Exit(sourceCleared);
      }
    }

    internal static SetupStepState Step(Config config, Action<string> report) {
      using (CancellationTokenSource bounded = new CancellationTokenSource(SetupWorkCoordinator.PhaseBudgetMs)) {
        try {
          Local.Validate(config, true);
          SourceSafety.AssertClosed();
          // The async read is blocked on synchronously here, so the engine sees a plain function.
          return SetupEngine.Advance(config, new SetupApi(config), new SetupStore(Path.Combine(Local.Folder, "setup-facts-v1")), (t, ct) => GuardedRead(t, ct).GetAwaiter().GetResult(), bounded.Token, () => DateTime.UtcNow, report);
        } catch (OperationCanceledException) {
          report("Setup phase reached its bound; protected pending evidence remains for exact retry.");
          return SetupStepState.Held;
        } catch {
          report("Setup phase unavailable; protected evidence retained and no policy approved.");
          return SetupStepState.Held;
        }
      }
    }
  }

  internal sealed class SetupWorkCoordinator {
    internal const int PhaseBudgetMs = 24000;
    private const long PaidAdmissionMs = 90000;
    private const long PaidDueMs = 80000;
    private readonly Func<long> clock;
    private long setupDue;
    private long paidStarted;
    private long paidDue;
    private bool running;
    private bool paidKnown;
    private bool setupHeld;
    internal SetupWorkCoordinator(Func<long> monotonic = null) {
      // Default clock in milliseconds; Math.Max keeps the divisor at least 1 when the stopwatch
      // frequency is below 1000 ticks per second.
      clock = monotonic ?? delegate { return Stopwatch.GetTimestamp() / Math.Max(1L, Stopwatch.Frequency / 1000L); };
      setupDue = clock();
    }
    private void Paid(Action paid) {
      SourceSafety.AssertClosed();
      paidStarted = clock();
      paidKnown = true;
      try { paid(); } finally {
        SourceSafety.AssertClosed();
        // Next paid run is the earlier of 30 s after finishing or 80 s after starting; for
        // example, start 0 and finish 60000 gives min(90000, 80000) = 80000.
        paidDue = Math.Min(clock() + 30000L, paidStarted + PaidDueMs);
      }
    }
    internal bool Service(Action paid, Func<SetupStepState> setup, Action<string> report) {
      // Reentrancy guard: a nested call returns false without doing work.
      if (running) return false;
      SourceSafety.AssertClosed();
      running = true;
      try {
        if (!paidKnown || clock() >= paidDue) Paid(paid);
        if (setupHeld || clock() < setupDue) return false;
        for (int attempt = 0; attempt < 2; attempt++) {
          // A setup phase must end before paidStarted + 90000; with paidStarted 0 and now 70000,
          // 70000 + 24000 ≥ 90000, so paid work reruns first.
          if (!paidKnown || clock() + PhaseBudgetMs >= paidStarted + PaidAdmissionMs) Paid(paid);
          if (clock() + PhaseBudgetMs >= paidStarted + PaidAdmissionMs) {
            // Nothing in this class clears setupHeld, so later calls run only paid work.
            setupHeld = true;
            report("Paid source work exceeded the setup scheduling margin. Setup checks are held; paid checks retain priority.");
            return false;
          }
          SourceSafety.AssertClosed();
          long started = clock();
          SetupStepState result = SetupStepState.Held;
          try { result = setup(); }
          finally {
            SourceSafety.AssertClosed();
            if (clock() - started > PhaseBudgetMs) {
              setupHeld = true;
              report("Setup phase exceeded its scheduling bound. Further setup checks are held; paid checks retain priority.");
            }
            // Paid work runs after every setup attempt, even when setup throws.
            Paid(paid);
          }
          if (setupHeld) return true;
          if (result != SetupStepState.Continue) {
            // Complete makes setup due at once; Held or any other non-Continue state waits 30 s.
            setupDue = result == SetupStepState.Complete ? clock() : clock() + 30000L;
            return true;
          }
        }
        // Reached only after two Continue results, so the next call may start setup again.
        setupDue = clock();
        return true;
      } finally { running = false; }
    }
  }
}
