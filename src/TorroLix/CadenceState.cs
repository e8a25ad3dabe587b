/*
 * Holds start and finish times of a run as two strings.
 */
namespace TorroLix {
 sealed class CadenceState {
  public string startedAt; public string finishedAt;
 }
}
