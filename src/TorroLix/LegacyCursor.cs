/*
 * A plain mutable holder of four public fields, with no methods to validate or update them.
 */
namespace TorroLix {
 internal sealed class LegacyCursor{public string snapshotId; public long sequence; public int nextPage; public bool complete;}
}
