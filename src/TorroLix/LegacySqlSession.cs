/*
 * Reads a local SQL Server database through a read-only, shared-memory connection and returns
 * capped SELECT results as DataTables. The intended order is Open, Begin, one or more Select
 * calls, then Rollback and Dispose. Command timeouts come from a stopwatch started when the
 * session is built, so later commands get less time. Two plain data holders follow.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace TorroLix {
    internal sealed class LegacySqlSession:ILegacySession,IDisposable {
        private readonly SqlConnection connection; private readonly string book; private readonly Stopwatch watch=Stopwatch.StartNew();
        /// <summary>
        /// The lpc: prefix selects the shared-memory protocol. Pooling=false gives each session its
        /// own physical connection, and Enlist=false keeps it out of any ambient transaction.
        /// </summary>
        internal LegacySqlSession(Config c,string selectedBook){book=selectedBook;var b=new SqlConnectionStringBuilder{DataSource="lpc:.\\"+c.Instance,InitialCatalog=book,IntegratedSecurity=true,ConnectTimeout=10,ApplicationName="GALSAREN bounded existing source reader",ApplicationIntent=ApplicationIntent.ReadOnly,Pooling=false,Enlist=false};connection=new SqlConnection(b.ConnectionString);}
        /// <summary>
        /// The check throws unless the server reports the expected database name and a
        /// shared-memory transport.
        /// </summary>
        public async Task Open(CancellationToken token) {await connection.OpenAsync(token).ConfigureAwait(false);using(var command=new SqlCommand("SELECT CASE WHEN DB_NAME()=@book AND CONVERT(varchar(40),CONNECTIONPROPERTY('net_transport'))='Shared memory' THEN 1 ELSE 0 END",connection)) {command.CommandTimeout=Seconds(18000);command.Parameters.Add("@book",SqlDbType.NVarChar,128).Value=book;if(Convert.ToInt32(await command.ExecuteScalarAsync(token).ConfigureAwait(false),System.Globalization.CultureInfo.InvariantCulture)!=1)throw new InvalidOperationException("Local AutoCount source identity did not match.");}}
        /// <summary>
        /// Timeout is the time left until end, in whole seconds rounded up and clamped to 1..18.
        /// For example, at 12500 ms elapsed, (18000-12500)/1000 = 5.5 gives 6; past 18000 ms it
        /// stays at 1.
        /// </summary>
        private int Seconds(long end){return(int)Math.Max(1,Math.Min(18,Math.Ceiling((end-watch.ElapsedMilliseconds)/1000.0)));}
        /// <summary>
        /// Serializable isolation keeps every Select in one consistent view, and blocked locks fail
        /// after 1000 ms. The transaction stays open for Rollback to end.
        /// </summary>
        public async Task Begin(CancellationToken token) {using(var command=new SqlCommand("SET LOCK_TIMEOUT 1000; SET TRANSACTION ISOLATION LEVEL SERIALIZABLE; BEGIN TRANSACTION;",connection)) {command.CommandTimeout=Seconds(18000);await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);}}
        /// <summary>
        /// The prefix test is ordinal and case-sensitive. maxRows must be 1..100000. The call
        /// blocks until SelectAsync finishes.
        /// </summary>
        public DataTable Select(string sql,int maxRows,Action<SqlParameterCollection> parameters,CancellationToken token) {if(!sql.TrimStart().StartsWith("SELECT ",StringComparison.Ordinal)&&!sql.TrimStart().StartsWith("SELECT TOP",StringComparison.Ordinal))throw new InvalidOperationException("Only fixed source SELECT queries are permitted.");if(maxRows<1||maxRows>100000)throw new InvalidOperationException("Source row limit is invalid.");return SelectAsync(sql,maxRows,parameters,token).GetAwaiter().GetResult();}
        /// <summary>
        /// Exceeding maxRows throws instead of truncating, so at most maxRows+1 rows are read. Any
        /// failure cancels the command, ignoring cancel errors, and then rethrows.
        /// </summary>
        private async Task<DataTable> SelectAsync(string sql,int maxRows,Action<SqlParameterCollection> parameters,CancellationToken token) {using(var command=new SqlCommand(sql,connection)) {command.CommandTimeout=Seconds(18000);if(parameters!=null)parameters(command.Parameters);using(var reader=await command.ExecuteReaderAsync(token).ConfigureAwait(false)) {try {var result=new DataTable();if(reader.FieldCount>80)throw new InvalidOperationException("Source field limit exceeded.");for(int i=0;i<reader.FieldCount;i++)result.Columns.Add(reader.GetName(i),reader.GetFieldType(i));while(await reader.ReadAsync(token).ConfigureAwait(false)) {token.ThrowIfCancellationRequested();if(result.Rows.Count>=maxRows)throw new InvalidOperationException("Source row limit reached. No partial snapshot published.");var values=new object[reader.FieldCount];reader.GetValues(values);result.Rows.Add(values);}if(await reader.NextResultAsync(token).ConfigureAwait(false))throw new InvalidOperationException("Unexpected source result set.");return result;} catch {try {command.Cancel();} catch {}throw;}}}}
        public async Task Rollback(CancellationToken token) {using(var command=new SqlCommand("IF @@TRANCOUNT>0 ROLLBACK TRANSACTION;",connection)) {command.CommandTimeout=2;await command.ExecuteNonQueryAsync(token).ConfigureAwait(false);}}
        /// <summary>
        /// Disposes the connection.
        /// </summary>
        public void Dispose() {connection.Dispose();}
    }

    public sealed class CollectionProfile {
        public string workshop,book,branchName,coverageStart;public long sequence;
    }
    public sealed class CollectionPending {
        public long Sequence;public string SnapshotId;public int Pages;
    }
}
