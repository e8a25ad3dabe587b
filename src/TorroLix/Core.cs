/*
 * Reads account-book data from a local SQL Server instance over shared memory and exchanges it
 * with a remote HTTPS service, keeping the enrollment settings encrypted for the current Windows
 * user. Local holds the file, validation and connection helpers. Load either reads the current
 * enrollment file or migrates one earlier enrollment into it, and Validate checks it against this
 * machine. Server wraps every database read and every HTTP request so that SafeBoundary runs
 * afterwards, whether the call succeeds or throws. Pair stores the server-assigned AgentId,
 * Discover reports books and their active locations, and Profiles checks the server's mapping
 * before returning its profiles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TorroLix
{
    public static class Local
    {
        public const string Version = "2026.10.13.1";
        public const string Endpoint = "https://talrazo.com/mccc-autocount-api.php";
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalraZo", "AutoCountGiftServer");
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 8000000, RecursionLimit = 80 };
        /// <summary>
        /// Writes to a sibling ".new" file first, then swaps it in with File.Replace when the
        /// target exists or File.Move when it does not, so a failed write leaves the previous file
        /// in place instead of half-written.
        /// </summary>
        public static void Atomic(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + ".new";
            File.WriteAllBytes(temp, data);
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        /// <summary>
        /// Serializes to JSON, then encrypts with DPAPI in CurrentUser scope, so Unprotect only
        /// succeeds under the same Windows user.
        /// </summary>
        public static void Protect(string path, object value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(value));
            Atomic(path, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
        }
        public static T Unprotect<T>(string path)
        {
            byte[] bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);
            return Json.Deserialize<T>(Encoding.UTF8.GetString(bytes));
        }
        /// <summary>
        /// 32 random bytes become 64 lowercase hex characters, the exact form Validate requires for
        /// Key.
        /// </summary>
        public static string RandomKey()
        {
            byte[] b = new byte[32];
            using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// Null fields are compared as empty strings, so they fail the patterns instead of
        /// throwing. Instance must be 1–64 upper-case letters, digits or underscores, and
        /// SourceHost must equal this machine's name upper-cased. AgentId is checked only when
        /// paired is true. Every failure raises the same message.
        /// </summary>
        public static void Validate(Config c, bool paired)
        {
            if (c == null
                || c.Endpoint != Endpoint
                || c.SourceHost != Environment.MachineName.ToUpperInvariant()
                || !Regex.IsMatch(c.Instance ?? "", "^[A-Z0-9_]{1,64}$")
                || !Regex.IsMatch(c.Key ?? "", "^[a-f0-9]{64}$")
                || (paired && !Regex.IsMatch(c.AgentId ?? "", "^[a-z0-9-]{3,80}$")))
                throw new InvalidOperationException("This protected enrollment belongs to another server or needs setup.");
        }
        /// <summary>
        /// Returns null only when neither file exists. For the current file, whether it is paired
        /// is inferred from AgentId being set. The older file must be fully paired with one
        /// specific AgentId and is re-saved under the current path, so later calls take the first
        /// branch.
        /// </summary>
        public static Config Load()
        {
            string path = Path.Combine(Folder, "server.dpapi");
            if (File.Exists(path))
            {
                Config current = Unprotect<Config>(path);
                Validate(current, !string.IsNullOrEmpty(current.AgentId));
                return current;
            }
            string original = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalraZo", "AutoCountSync", "rh-park-aed-tlesb-v1", "connection.dpapi");
            if (!File.Exists(original)) return null;
            Config c = Unprotect<Config>(original);
            Validate(c, true);
            if (c.AgentId != "rh-park-aed-tlesb-v1") throw new InvalidOperationException("Unexpected previous enrollment.");
            Protect(path, c);
            return c;
        }
        /// <summary>
        /// Passes when the target is absent or matches the source in both length and SHA-256. The
        /// length test short-circuits, so the files are hashed only when their sizes agree.
        /// </summary>
        internal static void RequireVersionTarget(string source, string target)
        {
            if (!File.Exists(target)) return;
            using (SHA256 sha = SHA256.Create())
            using (FileStream left = File.OpenRead(source))
            using (FileStream right = File.OpenRead(target))
            {
                if (left.Length != right.Length || !string.Equals(BitConverter.ToString(sha.ComputeHash(left)), BitConverter.ToString(sha.ComputeHash(right)), StringComparison.Ordinal))
                    throw new InvalidOperationException("A different connector build already exists for this version. Keep the current installation and use a new reviewed version.");
            }
        }
        /// <summary>
        /// Connects with Windows authentication and read-only intent through the lpc: shared-memory
        /// prefix to the named local instance. The server itself then confirms the database name
        /// and transport, and on a mismatch the connection is disposed before throwing. On success
        /// the caller owns and must dispose the returned connection.
        /// </summary>
        public static SqlConnection Open(Config config, string book)
        {
            SqlConnectionStringBuilder b = new SqlConnectionStringBuilder { DataSource = "lpc:.\\" + config.Instance, InitialCatalog = book, IntegratedSecurity = true, ConnectTimeout = 10, ApplicationName = "GALSAREN Gift Stock Read Only", ApplicationIntent = ApplicationIntent.ReadOnly };
            SqlConnection open = new SqlConnection(b.ConnectionString);
            open.Open();
            using (SqlCommand identity = new SqlCommand("SELECT CASE WHEN DB_NAME()=@book AND CONVERT(varchar(40),CONNECTIONPROPERTY('net_transport'))='Shared memory' THEN 1 ELSE 0 END", open))
            { identity.Parameters.Add("@book", SqlDbType.NVarChar, 128).Value = book; if (Convert.ToInt32(identity.ExecuteScalar()) != 1) { open.Dispose(); throw new InvalidOperationException("Local AutoCount source identity did not match."); } }
            // With a 5000 ms lock timeout, a read blocked by locks fails after five seconds
            // instead of waiting indefinitely.
            using (SqlCommand cmd = new SqlCommand("SET LOCK_TIMEOUT 5000", open)) cmd.ExecuteNonQuery();
            return open;
        }
        /// <summary>
        /// Only InvalidOperationException messages are shown verbatim. SQL errors reveal just their
        /// error number, and other exceptions just their type name.
        /// </summary>
        public static string SafeError(Exception e)
        {
            if (e is SqlException) return "AutoCount read failed (SQL " + ((SqlException)e).Number + "). Check this Windows user's access to the book.";
            if (e is System.Net.WebException) return "CRM HTTPS connection failed. Saved checks remain available for retry.";
            if (e is InvalidOperationException) return e.Message;
            return "Setup could not complete (" + e.GetType().Name + "). Retain this installation for recovery.";
        }
    }

    public sealed class Server
    {
        /// <summary>
        /// SafePump is optional. When set, SafeBoundary calls it between two
        /// SourceSafety.AssertClosed checks.
        /// </summary>
        public readonly Config Config; internal Action SafePump;
        /// <summary>
        /// Lists online databases whose names start with "AED_", where [_] escapes the LIKE
        /// wildcard. The query takes one row more than the limit passed to Select. A single name
        /// outside the pattern aborts the whole listing.
        /// </summary>
        private static readonly Func<ILegacySession, CancellationToken, List<string>> Accounts = delegate(ILegacySession session, CancellationToken token)
        {
            List<string> rows = new List<string>();
            DataTable table = session.Select("SELECT TOP (65) name FROM sys.databases WHERE state=0 AND name LIKE 'AED[_]%' ORDER BY name", 64, null, token);
            foreach (DataRow row in table.Rows)
            { token.ThrowIfCancellationRequested(); string book = Convert.ToString(row[0]); if (!Regex.IsMatch(book, "^AED_[A-Za-z0-9_]{1,76}$")) throw new InvalidOperationException("An account book name needs review."); rows.Add(book); }
            return rows;
        };
        private static readonly Func<ILegacySession, CancellationToken, List<string>> Locations = delegate(ILegacySession session, CancellationToken token)
        {
            List<string> rows = new List<string>();
            // Same shape as Accounts: 101 rows are queried against a limit of 100, and each value
            // is trimmed.
            DataTable table = session.Select("SELECT TOP (101) Location FROM dbo.Location WHERE IsActive='T' ORDER BY Location", 100, null, token);
            foreach (DataRow row in table.Rows) { token.ThrowIfCancellationRequested(); rows.Add(Convert.ToString(row[0]).Trim()); }
            return rows;
        };
        /// <summary>
        /// Setting ServicePointManager to TLS 1.2 affects every HTTP connection in the process, not
        /// just this instance.
        /// </summary>
        public Server(Config c) { Local.Validate(c, !string.IsNullOrEmpty(c.AgentId)); Config = c; System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12; }
        internal void SafeBoundary() { SourceSafety.AssertClosed(); if (SafePump != null) SafePump(); SourceSafety.AssertClosed(); }
        /// <summary>
        /// The finally block makes SafeBoundary run even when the read throws.
        /// </summary>
        internal T ReadSource<T>(string book, bool transaction, Func<ILegacySession, CancellationToken, T> read)
        {
            try { return LegacySource.Run(Config, book, transaction, read); }
            finally { SafeBoundary(); }
        }
        /// <summary>
        /// When collections is true, a different endpoint is used. The action is appended to the
        /// query string as is.
        /// </summary>
        public Dictionary<string, object> Request(string action, string body, bool collections = false)
        {
            try { return LegacyHttp.Request(Config, (collections ? "https://talrazo.com/collections-source.php" : Local.Endpoint) + "?action=" + action, body, 8000000, 8000000, CancellationToken.None)
            ; }
            finally { SafeBoundary(); }
        }
        public void Pair()
        {
            // A response without "serverId" throws KeyNotFoundException before Config is changed.
            Dictionary<string, object> result = Request("gift-pair", Local.Json.Serialize(new { code = Config.PairCode, key = Config.Key, sourceHost = Config.SourceHost, instance = Config.Instance }));
            Config.AgentId = Convert.ToString(result["serverId"]);
            Config.PairCode = null;
            // Validating as paired before saving means an unusable serverId throws without writing
            // the file, although Config in memory has already changed.
            Local.Validate(Config, true);
            Local.Protect(Path.Combine(Local.Folder, "server.dpapi"), Config);
        }
        public int Discover()
        {
            // The book list comes from master. Each book is then opened separately.
            List<string> books = ReadSource("master", false, Accounts);
            List<object> sources = new List<object>();
            foreach (string book in books)
            {
                List<string> locations = new List<string>(); bool accessible = true;
                try
                {
                    locations = ReadSource(book, false, Locations);
                }
                catch (SqlException) { accessible = false; locations.Clear(); }
                catch (OperationCanceledException) { accessible = false; locations.Clear(); }
                sources.Add(new { book, locations, accessible }); SafeBoundary();
            }
            Request("gift-server-discovery", Local.Json.Serialize(new { sourceHost = Config.SourceHost, instance = Config.Instance, sources, catalogueSchema = 2, currentAppVersion = Local.Version }));
            // The count includes inaccessible books.
            return sources.Count;
        }
        public Profile[] Profiles()
        {
            Dictionary<string, object> result = Request("gift-server-config", null);
            // Rejects the response if its host or instance differs from this installation's. A
            // missing key throws KeyNotFoundException.
            if (Convert.ToString(result["sourceHost"]) != Config.SourceHost || Convert.ToString(result["instance"]) != Config.Instance) throw new InvalidOperationException("CRM server mapping differs from this installation.");
            if (!result.ContainsKey("catalogueSchema") || Convert.ToInt32(result["catalogueSchema"]) < 2) throw new InvalidOperationException("Update CRM gift catalogue support before using this connector.");
            // Re-serializing the "profiles" value turns the generic dictionaries into typed
            // Profile objects.
            return Local.Json.Deserialize<Profile[]>(Local.Json.Serialize(result["profiles"]));
        }
    }
}
