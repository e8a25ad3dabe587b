/*
 * Picks the plate for an order. A non-blank existing plate is returned trimmed. Otherwise the
 * cash-sale debtor name is trimmed and uppercased, and it is kept only if it has the shape of a
 * plate; if not, the result is empty.
 */
using System;
using System.Text.RegularExpressions;

namespace ZenneLia {
  public static class SourcePlate {
    /// <summary>
    /// This needs one to three letters, a run of digits, and an optional letter suffix, with
    /// optional spaces between them. It is anchored at both ends. For example, "WXY 1234" matches
    /// and "WALK-IN MEMBER" does not.
    /// </summary>
    private static readonly Regex PlateOnly = new Regex(@"\A[A-Z]{1,3} *[0-9]{1,4}(?: *[A-Z]{1,3})?\z", RegexOptions.CultureInvariant);
    public static string Resolve(string existingPlate, string cashSaleDebtorName) {
      string existing = (existingPlate ?? String.Empty).Trim();
      if (existing.Length > 0) return existing;
      string candidate = (cashSaleDebtorName ?? String.Empty).Trim().ToUpperInvariant();
      if (candidate.Length > 40 || !PlateOnly.IsMatch(candidate)) return String.Empty;
      return candidate;
    }
  }
}
