/*
 * Holds a fixed SHA-256 hex string that the contract hash and setup tickets must equal.
 */
namespace TalriNix {
    internal static class ConfigurationPin {
        internal const string Sha256 = "e2e988e7d2f76c209a8935044cfcf0bb61aaef9b1ea6d7e7d4d268f30d02f674";
    }
}
