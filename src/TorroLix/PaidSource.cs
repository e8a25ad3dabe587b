/*
 * Wraps each paid-source read and branch probe in a SourceSafety Enter/Exit pair. Exit runs in a
 * finally block whatever the read does.
 */
using System.Threading;
using System.Threading.Tasks;
using TalriNix;

namespace TorroLix
{
    internal static class PaidSource
    {
        internal static Task<Result> Read(Target t, TrackedOrder o, CancellationToken token)
        { return Read(() => Reader.ReadAsync(t, o, token)); }
        /// <summary>
        /// Exit receives true only when the read returned a non-null result with cleanupConfirmed
        /// set. A null result or an exception passes false.
        /// </summary>
        internal static async Task<Result> Read(System.Func<Task<Result>> read)
        { SourceSafety.Enter(); var r=false; try { var v=await read().ConfigureAwait(false); r=v!=null&&v.cleanupConfirmed; return v; } finally { SourceSafety.Exit(r);} }
        internal static Task<BranchEvidence> Probe(Target t, CancellationToken token)
        { return Probe(() => BranchProbe.ReadAsync(t,token)); }
        internal static async Task<BranchEvidence> Probe(System.Func<Task<BranchEvidence>> read)
        { SourceSafety.Enter(); var r=false; try { var v=await read().ConfigureAwait(false); r=v!=null&&v.cleanupConfirmed; return v; } finally { SourceSafety.Exit(r);} }
    }
}
