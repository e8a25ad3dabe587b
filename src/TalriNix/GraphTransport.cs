/*
 * Reads tracked data from a local SQL Server instance through a read-only connection and returns
 * every non-empty result set as a Table of column names and row arrays. SqlTransport builds its
 * connection from a Target in the constructor, so Open must be awaited before Read. Read binds the
 * parameters, streams each result set and checks result-set, column, row and string-length limits
 * as it goes. If any step fails, the command is cancelled before the exception continues.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;

namespace TalriNix {
    internal interface ITransport : IDisposable {
        Task Open(CancellationToken token);
        Task<IList<Table>> Read(Command command, CancellationToken token);
    }

    internal sealed class SqlTransport : ITransport {
        readonly SqlConnection connection;
        internal SqlTransport(Target t) { connection = new SqlConnection(Settings(t).ConnectionString); }
        /// <summary>
        /// Uses the shared-memory "lpc:" prefix to reach the named instance on the local machine,
        /// with Windows integrated security, a 5-second connect timeout, read-only intent, no
        /// pooling and no enlistment in an ambient transaction.
        /// </summary>
        internal static SqlConnectionStringBuilder Settings(Target t) {
            return new SqlConnectionStringBuilder { DataSource = "lpc:.\\" + t.instance, InitialCatalog = t.book, IntegratedSecurity = true, ConnectTimeout = 5, ApplicationIntent = ApplicationIntent.ReadOnly, ApplicationName = "GALSAREN Tracked Topup Read Only", Enlist = false, Pooling = false, MultipleActiveResultSets = false };
        }
        public Task Open(CancellationToken token) { return connection.OpenAsync(token); }
        internal static void Parameters(SqlCommand cmd, Dictionary<string, object> values) {
            foreach (var p in values) {
                bool numeric = p.Key.StartsWith("@k_", StringComparison.Ordinal) || p.Key == "@boundCashSaleKey" || p.Key == "@boundPaymentKey";
                var parameter = cmd.Parameters.Add(p.Key, numeric ? SqlDbType.BigInt : SqlDbType.NVarChar, numeric ? 0 : 80);
                parameter.Value = p.Value ?? DBNull.Value;
            }
        }
        public async Task<IList<Table>> Read(Command spec, CancellationToken token) {
            using (var statement = new SqlCommand(spec.sql, connection)) {
                statement.CommandTimeout = spec.timeout;
                Parameters(statement, spec.parameters);
                using (var reader = await statement.ExecuteReaderAsync(token).ConfigureAwait(false)) {
                    try {
                        var result = new List<Table>();
                        do {
                            token.ThrowIfCancellationRequested();
                            // Inside a do-while, continue jumps to the NextResultAsync condition,
                            // so a result set with no columns is skipped without counting toward
                            // maxSets.
                            if (reader.FieldCount == 0) continue;
                            // The limit is checked before the table is built, so a result set
                            // beyond maxSets, or one wider than 80 columns, fails before any of
                            // its rows are read.
                            Reader.Require(result.Count < spec.maxSets && reader.FieldCount <= 80, "result_limit");
                            Table table = new Table {
                                Columns = new string[reader.FieldCount]
                            };
                            for (int i = 0; i < reader.FieldCount; i++) table.Columns[i] = reader.GetName(i);
                            while (await reader.ReadAsync(token).ConfigureAwait(false)) {
                                Reader.Require(table.Rows.Count < spec.maxRows, "row_limit");
                                object[] row = new object[reader.FieldCount];
                                for (int i = 0; i < row.Length; i++) {
                                    object value = reader.GetValue(i);
                                    if (value == DBNull.Value) value = null;
                                    Reader.Require(!(value is string) || ((string)value).Length <= 256, "raw_length");
                                    row[i] = value;
                                }
                                table.Rows.Add(row);
                            }
                            result.Add(table);
                        } while (await reader.NextResultAsync(token).ConfigureAwait(false));
                        return result;
                    } catch {
                        // Cancelling the command stops the server sending the remaining rows
                        // before the reader is disposed. Errors from Cancel are swallowed so the
                        // original exception is the one rethrown.
                        try { statement.Cancel(); } catch { }
                        throw;
                    }
                }
            }
        }
        public void Dispose() { connection.Dispose(); }
    }
}
