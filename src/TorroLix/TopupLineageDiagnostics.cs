/*
 * Produces per-book count diagnostics from an embedded SQL query checked against an embedded JSON
 * contract, uploads each book's result and saves a local report. SaveReport walks the server's
 * profiles, skips malformed or repeated books, calls Read for each one and classifies failures. It
 * then posts the rows with their digest and requires an acknowledgment that echoes them. Read
 * verifies required columns, runs the query inside a read-committed transaction and rejects any
 * output the contract does not allow, so a book yields either all its rows or none.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorroLix {
public sealed class Config{public string Endpoint,AgentId,Key,SourceHost,Instance,PairCode;}
/// <summary>
/// Branch profile; sequence is the expected gift sequence used when no pending body was delivered
/// first.
/// </summary>
public sealed class Profile{public string agentId,workshop,branchName,book,location;public long sequence;public string[] codes;}
public sealed class State{public long Sequence;}
/// <summary>
/// Sequence and serialized body of a gift submission awaiting acknowledgment.
/// </summary>
public sealed class Pending{public long Sequence;public string Body;}
public static class TopupLineageDiagnostics {
    /// <summary>
    /// Reads an embedded resource as text, throwing when the name is not found.
    /// </summary>
    public static string Resource(string name){
        using(Stream s=typeof(TopupLineageDiagnostics).Assembly.GetManifestResourceStream(name)){
            if(s==null)throw new InvalidOperationException("Aggregate diagnostic resource missing.");
            using(StreamReader r=new StreamReader(s))return r.ReadToEnd();
        }
    }
    /// <summary>
    /// The contract supplies requiredColumns, metrics, dimensions and decompositionRows, which Read
    /// consumes.
    /// </summary>
    public static Dictionary<string,object> Contract(){return Local.Json.Deserialize<Dictionary<string,object>>(Resource("Galsaren.TopUpLineage.contract"));}
    /// <summary>
    /// Allows zero to four uppercase letters or digits, so the empty string passes while null and
    /// "ab" do not; \z also rejects a trailing newline.
    /// </summary>
    public static bool ValidTypeCode(string value){return value!=null&&Regex.IsMatch(value,@"\A[A-Z0-9]{0,4}\z");}
    private static List<object> Read(Server server,string book,DateTime start,DateTime end){
        Dictionary<string,object> contract=Contract();
        // Serializing and deserializing each contract section converts it to a typed shape.
        var required=Local.Json.Deserialize<Dictionary<string,string[]>>(Local.Json.Serialize(contract["requiredColumns"]));
        var metrics=new HashSet<string>(Local.Json.Deserialize<string[]>(Local.Json.Serialize(contract["metrics"])),StringComparer.Ordinal);
        var dimensions=Local.Json.Deserialize<Dictionary<string,string[]>>(Local.Json.Serialize(contract["dimensions"]));
        List<object> rows=new List<object>();HashSet<string> observed=new HashSet<string>(StringComparer.Ordinal),seenRows=new HashSet<string>(StringComparer.Ordinal);
        using(var c=Local.Open(server.Config,book))using(var t=c.BeginTransaction(System.Data.IsolationLevel.ReadCommitted)){
            var schema=TopupReader.SchemaColumns(c,t);var present=new HashSet<string>(StringComparer.Ordinal);
            foreach(var col in schema)present.Add(Convert.ToString(col["table"])+"."+Convert.ToString(col["column"]));
            // Every required table.column must exist in the schema before the query runs.
            foreach(var entry in required)foreach(string column in entry.Value)if(!present.Contains(entry.Key+"."+column))throw new InvalidOperationException("Aggregate diagnostic schema is incomplete. No partial metrics published.");
            // Each row must name a known metric, carry valid type codes, have a count from 0 to
            // 10^12 and form a new metric|documentType|sourceType triple. A type code may be
            // non-empty only when the metric's dimensions list it, and more than 250 rows is an
            // error.
            using(var cmd=new System.Data.SqlClient.SqlCommand(Resource("Galsaren.TopUpLineage.sql"),c,t)){cmd.CommandTimeout=20;cmd.Parameters.Add("@start",System.Data.SqlDbType.DateTime).Value=start;cmd.Parameters.Add("@end",System.Data.SqlDbType.DateTime).Value=end;using(var r=cmd.ExecuteReader()){while(r.Read()){if(rows.Count>=250)throw new InvalidOperationException("Aggregate diagnostic exceeded its row limit. No partial metrics published.");string metric=Convert.ToString(r["metric"]),doc=Convert.ToString(r["documentType"]),src=Convert.ToString(r["sourceType"]);long count=Convert.ToInt64(r["rowCount"]);if(!metrics.Contains(metric)||!ValidTypeCode(doc)||!ValidTypeCode(src)||count<0||count>1000000000000L||!seenRows.Add(metric+"|"+doc+"|"+src))throw new InvalidOperationException("Aggregate diagnostic output needs review. No row values published.");string[] dims;dimensions.TryGetValue(metric,out dims);if(((dims==null||Array.IndexOf(dims,"documentType")<0)&&doc!="")||((dims==null||Array.IndexOf(dims,"sourceType")<0)&&src!=""))throw new InvalidOperationException("Aggregate diagnostic dimensions differ.");rows.Add(new{metric=metric,documentType=doc,sourceType=src,rowCount=count});observed.Add(metric);}}}
            // Metrics without a dimensions entry must appear at least once. Each decomposition key
            // must have a row for every listed document type with an empty source type, keyed as
            // metric|doc|.
            foreach(string m in metrics)if(!dimensions.ContainsKey(m)&&!observed.Contains(m))throw new InvalidOperationException("Aggregate diagnostic incomplete. No partial metrics published.");var decomposition=Local.Json.Deserialize<Dictionary<string,string[]>>(Local.Json.Serialize(contract["decompositionRows"]));foreach(var entry in decomposition)foreach(string source in entry.Value)if(!seenRows.Contains(entry.Key+"|"+source+"|"))throw new InvalidOperationException("Diagnostic decomposition incomplete. No partial metrics published.");
            // Commit is reached only after all checks pass.
            t.Commit();
        }
        return rows;
    }
    public static Dictionary<string,object> SaveReport(Server server){
        // end is tomorrow's local midnight and start is 366 days earlier, so the window covers
        // today and the 365 days before it.
        DateTime today=DateTime.Today,end=today.AddDays(1),start=end.AddDays(-366);string checkedAt=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);
        List<object> branches=new List<object>();var books=new HashSet<string>(StringComparer.Ordinal);int completed=0,uploaded=0;
        foreach(var p in server.Profiles()){
            // Books must match the pattern and be unique across profiles; otherwise the branch is
            // recorded for mapping review without being read or uploaded.
            if(!Regex.IsMatch(p.book??"",@"\AAED_[A-Z0-9_]{1,76}\z")||!Regex.IsMatch(p.workshop??"",@"\A[a-z0-9-]{2,80}\z")||!books.Add(p.book)){branches.Add(new{branchName=p.workshop,bookMasked=p.book,status="mapping_review",uploaded=false});continue;}
            string failureClass="",status;List<object> rows;int sqlNumber=0;
            // Failures are classified rather than rethrown: SQL errors keep their number,
            // InvalidOperationException covers the schema and contract checks, and anything else
            // counts as a local failure. A failed book still uploads an empty row list.
            try{rows=Read(server,p.book,start,end);status="complete";completed++;}catch(System.Data.SqlClient.SqlException ex){rows=new List<object>();status="failed";failureClass="sql_read_failed";sqlNumber=ex.Number;}catch(InvalidOperationException){rows=new List<object>();status="failed";failureClass="schema_or_contract_failed";}catch{rows=new List<object>();status="failed";failureClass="local_read_failed";}
            // The hash is taken over the exact JSON sent as metricsJson.
            string metricsJson=Local.Json.Serialize(rows),hash=TopupReader.Digest(metricsJson);
            var body=new{schema=1,sourceHost=server.Config.SourceHost,instance=server.Config.Instance,workshop=p.workshop,book=p.book,checkedAt=checkedAt,connectorVersion=Local.Version,coverageStart=start.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),coverageEnd=end.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),status=status,metricsJson=metricsJson,metricsHash=hash};
            // An upload counts only when the acknowledgment echoes workshop, book, checkedAt and
            // hash; any exception is swallowed and leaves sent false.
            bool sent=false;try{var ack=TopupReader.Request(server,"lineage-diagnostics",Local.Json.Serialize(body));if(Convert.ToString(ack["workshop"])!=p.workshop||Convert.ToString(ack["book"])!=p.book||Convert.ToString(ack["checkedAt"])!=checkedAt||Convert.ToString(ack["metricsHash"])!=hash)throw new InvalidOperationException("Aggregate acknowledgment differs.");sent=true;uploaded++;}catch{}
            branches.Add(new{branchName=p.workshop,bookMasked=p.book,status=status,uploaded=sent,failureClass=failureClass,sqlNumber=sqlNumber,metricsHash=hash,counts=rows});
        }
        var report=new Dictionary<string,object>{{"schema",1},{"connectorVersion",Local.Version},{"sourceHost",server.Config.SourceHost},{"instance",server.Config.Instance},{"checkedAt",checkedAt},{"coverageStart",start.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)},{"coverageEnd",end.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)},{"countOnly",true},{"candidateRelationshipsOnly",true},{"refundLineageVerified",false},{"paymentSettlementVerified",false},{"completedBooks",completed},{"uploadedReports",uploaded},{"branches",branches}};
        string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"TalraZo","AutoCount");Directory.CreateDirectory(folder);
        string path=Path.Combine(folder,"topup-lineage-counts-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff",CultureInfo.InvariantCulture)+".json");
        // CreateNew makes the write fail instead of overwriting if the timestamped name already
        // exists.
        using(var fs=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var sw=new StreamWriter(fs,new UTF8Encoding(false)))sw.Write(Local.Json.Serialize(report));
        // reportPath is added after writing, so it appears only in the returned dictionary and not
        // in the file.
        report["reportPath"]=path;
        return report;
    }
}
public sealed class Settings{public bool Automatic;}
}
