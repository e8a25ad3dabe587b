/*
 * Reads voucher master and unit-of-measure rows for three fixed item codes from a branch database
 * and returns them as BranchEvidence. Run checks the target against this machine, loads two
 * contracts, opens the transport and checks identity, then within one read window runs the begin
 * command, validates both schemas and reads the two row sets that Rows turns into keyed records.
 * An opened connection is always sent the rollback command and the transport disposed. Failures in
 * these steps are caught and shown through readStatus and cleanupConfirmed, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TalriNix {
 /// <summary>
 /// readStatus stays "unavailable" and rows, counts and both hashes stay null unless Run reaches
 /// its success branch.
 /// </summary>
 public sealed class BranchEvidence {
  public int schema=2; public string sourceHost; public string instance; public string workshop; public string book; public string observedAt;
  public string readStatus="unavailable"; internal bool cleanupConfirmed;
  public string[] metadataUnsupported=new[]{"legal_company_identity","item_group_gl_mapping","payment_method_setup","voucher_tax_treatment"};
  public object[] observedLiabilityAccounts=new object[0];
  public Dictionary<string,int> counts; public Dictionary<string,object> rows; public string sourceSchemaHash; public string probeSchemaHash;
 }
 public static class BranchProbe {
  public const string ContractHash="804c4cba663c5c8112ca237e290bb7fee3954165153a94bf00dd98a357f55bcd";
  /// <summary>
  /// Refuses the embedded text unless its hash equals ContractHash, then requires schema 2, one
  /// metadata entry and exactly two sets and two projections, which Evidence and Rows look up by
  /// name.
  /// </summary>
  internal static Contract Load() {
   using(var s=typeof(BranchProbe).Assembly.GetManifestResourceStream("Galsaren.BranchProbe.contract")) {
    Reader.Require(s!=null,"probe_contract_missing");
    using(var r=new StreamReader(s,Encoding.UTF8)) {
     string text=r.ReadToEnd(); Reader.Require(Reader.Hash(text)==ContractHash,"probe_contract_mismatch");
     Contract c=Reader.Json().Deserialize<Contract>(text);
     Reader.Require(c.schema==2 && c.metadata.Length==1 && c.sets.Count==2 && c.projections.Count==2,"probe_contract_invalid");
     return c;
    }
   }
  }
  /// <summary>
  /// One Require joins every check, so any failure gives probe_target_invalid; the host must also
  /// equal the machine name, ignoring case.
  /// </summary>
  internal static void Validate(Target t,string machine) {
   Reader.Require(t!=null && t.enrollmentValidated && Regex.IsMatch(t.sourceHost??"","\\A[A-Z0-9][A-Z0-9-]{0,62}\\z") && string.Equals(machine,t.sourceHost,StringComparison.OrdinalIgnoreCase)
    && Regex.IsMatch(t.instance??"","\\A[A-Z0-9_]{1,64}\\z") && Regex.IsMatch(t.book??"","\\AAED_[A-Z0-9_]{1,76}\\z") && t.book!="AED_MCCTOPUPTEST" && Regex.IsMatch(t.workshop??"","\\A[a-z0-9-]{2,80}\\z"),"probe_target_invalid");
  }
  /// <summary>
  /// The order voucherMaster then voucherUom must match Rows, which pairs tables by position;
  /// TOP(65) is one above the 64 rows Rows accepts, so a 65th row fails as probe_row_overflow
  /// instead of being cut off silently.
  /// </summary>
  internal static Command Evidence(Contract c) {
   var b=new StringBuilder();
   foreach(string k in new[]{"voucherMaster","voucherUom"}) { SetSpec s=c.sets[k]; b.Append("SELECT TOP(65) ").Append(c.projections[k]).Append(" FROM dbo.[").Append(s.table).Append("] s WHERE s.ItemCode IN(@code1,@code2,@code3) ORDER BY s.[").Append(s.key).Append("];\n"); }
   return new Command{kind="branch_masters",sql=b.ToString(),parameters=new Dictionary<string,object>{{"@code1","Voucher00001"},{"@code2","Voucher00002"},{"@code3","Voucher00003"}},maxSets=2,maxRows=65};
  }
  /// <summary>
  /// Each row must match the column count, pass Reader.Value per column and carry a string key that
  /// Reader.Key accepts and that is unique in its set under ordinal comparison.
  /// </summary>
  internal static Dictionary<string,object> Rows(Contract c,IList<Table> tables) {
   Reader.Require(tables!=null && tables.Count==2,"probe_sets_incomplete"); var rows=new Dictionary<string,object>(); int index=0;
   foreach(string k in new[]{"voucherMaster","voucherUom"}) {
    SetSpec s=c.sets[k]; Table t=tables[index++]; var names=new List<string>();
    foreach(ColumnSpec column in s.columns) names.Add(column.name);
    Reader.Columns(t,names.ToArray()); Reader.Require(t.Rows.Count<=64,"probe_row_overflow");
    var keys=new HashSet<string>(StringComparer.Ordinal); var list=new List<object>();
    foreach(object[] values in t.Rows) {
     Reader.Require(values.Length==s.columns.Length,"probe_row_shape"); var record=new Dictionary<string,object>();
     for(int i=0;i<values.Length;i++) { Reader.Value(s.columns[i],values[i]); record.Add(s.columns[i].name,values[i]); }
     string code=record[s.key] as string; Reader.Key(code); Reader.Require(keys.Add(code),"probe_duplicate_key"); list.Add(record);
    }
    rows.Add(k,list);
   }
   return rows;
  }
  /// <summary>
  /// The stopwatch starts here, so every millisecond budget in Run counts from this call.
  /// </summary>
  public static Task<BranchEvidence> ReadAsync(Target t,CancellationToken token) {
   Stopwatch clock=Stopwatch.StartNew();
   return Run(t,Environment.MachineName,delegate { return new SqlTransport(t); },token,delegate { return DateTime.UtcNow; },delegate { return clock.ElapsedMilliseconds; });
  }
  internal static async Task<BranchEvidence> Run(Target t,string machine,Func<ITransport> factory,CancellationToken caller,Func<DateTime> utc,Func<long> elapsed) {
   var ev=new BranchEvidence{sourceHost=t==null?null:t.sourceHost,instance=t==null?null:t.instance,book=t==null?null:t.book,workshop=t==null?null:t.workshop,observedAt=utc().ToString("yyyy-MM-ddTHH:mm:ssZ",System.Globalization.CultureInfo.InvariantCulture)};
   // cleanup starts true, so a run that failed before creating a transport still confirms cleanup
   // if it ends before 20000 ms.
   ITransport sql=null; bool opened=false; bool ready=false; bool cleanup=true; Dictionary<string,object> rows=null;
   using(var total=CancellationTokenSource.CreateLinkedTokenSource(caller)) { total.CancelAfter(18000);
    try {
     Validate(t,machine); Contract c=Reader.Load(); Contract p=Load(); sql=factory();
     await sql.Open(total.Token).ConfigureAwait(false); opened=true; Reader.Budget(elapsed,total.Token,18000);
     IList<Table> identity=await sql.Read(Reader.Bound(new Command{kind="identity",sql=Reader.IdentitySql,maxSets=1,maxRows=1},elapsed,18000),total.Token).ConfigureAwait(false);
     Reader.Identity(identity,t);
     // Reads get at most 5000 ms after identity, never past 18000: identity done at 3000 gives
     // deadline 8000; done at 15000 gives 18000.
     long readDeadline=Math.Min(18000,elapsed()+5000);
     // Max(1, …) gives an overdue deadline a valid 1 ms timer instead of a negative value.
     using(var read=CancellationTokenSource.CreateLinkedTokenSource(total.Token)) { read.CancelAfter((int)Math.Max(1,readDeadline-elapsed()));
      await sql.Read(Reader.Bound(new Command{kind="begin",sql=Reader.BeginSql,maxSets=0,maxRows=0},elapsed,readDeadline),read.Token).ConfigureAwait(false);
      IList<Table> meta=await sql.Read(Reader.Bound(new Command{kind="schema",sql=Reader.MetadataSql(c),maxSets=1,maxRows=400},elapsed,readDeadline),read.Token).ConfigureAwait(false); Reader.Schema(meta,c);
      IList<Table> probeMeta=await sql.Read(Reader.Bound(new Command{kind="probe_schema",sql=Reader.MetadataSql(p),maxSets=1,maxRows=2},elapsed,readDeadline),read.Token).ConfigureAwait(false); Reader.Schema(probeMeta,p);
      var tables=await sql.Read(Reader.Bound(Evidence(p),elapsed,readDeadline),read.Token).ConfigureAwait(false);
      rows=Rows(p,tables); Reader.Budget(elapsed,read.Token,readDeadline); ev.sourceSchemaHash=c.metadataHash; ev.probeSchemaHash=p.metadataHash;
      ev.observedAt=utc().ToString("yyyy-MM-ddTHH:mm:ssZ",System.Globalization.CultureInfo.InvariantCulture); ready=true;
     }
    } catch { ready=false; }
    if(sql!=null) {
     try {
      try {
       if(opened) {
        // Its own token, not linked to the caller, lets rollback run after cancellation; it gets
        // at most 2000 ms and ends by 20000, so at 19500 it gets 500.
        using(var rollback=new CancellationTokenSource()) {
         Reader.Budget(elapsed,rollback.Token,20000L); rollback.CancelAfter((int)Math.Min(2000L,20000L-elapsed()));
         await sql.Read(Reader.Bound(new Command{kind="rollback",sql=Reader.RollbackSql,maxSets=0,maxRows=0},elapsed,20000L),rollback.Token).ConfigureAwait(false);
        }
       }
      } catch { cleanup=false; ready=false; }
     } finally {
      // Dispose runs even after a failed rollback; either failure leaves cleanup unconfirmed.
      try { sql.Dispose(); } catch { cleanup=false; ready=false; }
     }
    }
    // Fully read rows are still discarded if any cancellation fired or 20000 ms passed.
    if(caller.IsCancellationRequested || total.IsCancellationRequested || elapsed()>=20000L) ready=false;
    if(ready) { ev.rows=rows; ev.counts=new Dictionary<string,int>(); foreach(var k in rows) ev.counts.Add(k.Key,((List<object>)k.Value).Count); ev.readStatus="complete"; }
    else { ev.sourceSchemaHash=null; ev.probeSchemaHash=null; }
    ev.cleanupConfirmed=cleanup && elapsed()<20000L; return ev;
   }
  }
 }
}
