/*
 * Builds a snapshot of approved gift items for one branch from the book's source database and
 * delivers it to the server as a numbered submission. The constructor validates the profile, fixes
 * the approved codes and their SQL parameter list, and loads the last acknowledged sequence from a
 * per-agent folder. Sync first re-delivers any protected pending body and checks the local
 * sequence against the expected one. It then reads items, location status, batch balances, issue
 * documents with their lines and stock movements, writes the new body to the pending file and
 * delivers it. The pending file and state.json together carry progress between runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorroLix {
public sealed class GiftReader {
    /// <summary>
    /// Upper bound on approved codes, enforced by both ValidateCodes and ParameterList.
    /// </summary>
    public const int MaxGifts=500;
    private readonly string[] Codes;
    private readonly string Allow;
    private readonly Config config;
    private readonly Profile profile;
    private readonly Server server;
    private readonly string folder;
    /// <summary>
    /// Last sequence the server acknowledged; zero means none has been recorded yet.
    /// </summary>
    private State state;
    private static readonly CultureInfo CI=CultureInfo.InvariantCulture;
    private DataTable Read(ILegacySession session,CancellationToken token,string sql,int limit){
        return session.Select(sql,limit,delegate(SqlParameterCollection p){
            p.Add("@location",SqlDbType.NVarChar,40).Value=profile.location;
            for(int i=0;i<Codes.Length;i++)p.Add("@g"+i,SqlDbType.NVarChar,30).Value=Codes[i];
        },token);}
    /// <summary>
    /// Null becomes the empty string; other values are converted with the invariant culture and
    /// trimmed.
    /// </summary>
    private static string T(DataRow r,string n){return r.IsNull(n)?"":Convert.ToString(r[n],CI).Trim();}
    /// <summary>
    /// Accepts only "T", "F" or empty after trimming, so a null flag reads as false and any other
    /// value, such as "Y", stops the whole snapshot.
    /// </summary>
    private static bool B(DataRow r,string n){string s=T(r,n);if(s=="T")return true;if(s=="F"||s=="")return false;throw new InvalidOperationException("Unexpected AutoCount flag.");}
    /// <summary>
    /// Renders a number with exactly eight decimals, e.g. 2.5 becomes "2.50000000"; null reads as
    /// zero.
    /// </summary>
    private static string Q(DataRow r,string n){return r.IsNull(n)?"0.00000000":Convert.ToDecimal(r[n],CI).ToString("0.00000000",CI);}
    /// <summary>
    /// A missing date is an error rather than a default; time adds milliseconds, otherwise only the
    /// date is kept.
    /// </summary>
    private static string D(DataRow r,string n,bool time){
        if(r.IsNull(n))throw new InvalidOperationException("Required source date is missing.");
        DateTime v=Convert.ToDateTime(r[n],CI);return v.ToString(time?"yyyy-MM-dd HH:mm:ss.fff":"yyyy-MM-dd",CI);}
    private Dictionary<string,object> Snapshot(){
        List<object> items=new List<object>(),balances=new List<object>(),issues=new List<object>(),movements=new List<object>();
        // Stays false when the location query returns no row.
        bool location=false;
        return server.ReadSource(profile.book,true,delegate(ILegacySession session,CancellationToken token){
            // TOP allows one row more than the number of codes, while the limit passed to Read is
            // the code count itself.
            string sql="SELECT TOP ("+(Codes.Length+1)+") i.ItemCode,i.Description,i.ItemGroup,i.BaseUOM,i.IsActive,i.StockControl,i.Discontinued,i.HasBatchNo,i.HasSerialNo,u.Rate FROM dbo.Item i LEFT JOIN dbo.ItemUOM u ON u.ItemCode=i.ItemCode AND u.UOM=i.BaseUOM WHERE i.ItemCode IN "+Allow+" ORDER BY i.ItemCode";
            foreach(DataRow r in Read(session,token,sql,Codes.Length).Rows){
                token.ThrowIfCancellationRequested();
                items.Add(new Dictionary<string,object>{{"code",T(r,"ItemCode")},{"description",T(r,"Description")},{"group",T(r,"ItemGroup")},{"uom",T(r,"BaseUOM")},{"active",B(r,"IsActive")},{"stockControl",B(r,"StockControl")},{"discontinued",B(r,"Discontinued")},{"batch",B(r,"HasBatchNo")},{"serial",B(r,"HasSerialNo")},{"rate",Q(r,"Rate")}});
            }
            foreach(DataRow r in Read(session,token,"SELECT TOP (2) IsActive FROM dbo.Location WHERE Location=@location",1).Rows){token.ThrowIfCancellationRequested();location=B(r,"IsActive");}
            sql="SELECT TOP (1001) AutoKey,ItemCode,UOM,Location,BatchNo,BalQty FROM dbo.ItemBatchBalQty WHERE ItemCode IN "+Allow+" ORDER BY AutoKey";
            foreach(DataRow r in Read(session,token,sql,1000).Rows){
                token.ThrowIfCancellationRequested();
                balances.Add(new Dictionary<string,object>{{"key",T(r,"AutoKey")},{"code",T(r,"ItemCode")},{"uom",T(r,"UOM")},{"location",T(r,"Location")},{"batch",T(r,"BatchNo")},{"quantity",Q(r,"BalQty")}});
            }
            // Issue lines are grouped by DocKey before the headers are read, because each header
            // looks its lines up here; reversing the two queries would leave every header without
            // lines.
            Dictionary<string,List<object>> lines=new Dictionary<string,List<object>>();
            sql="SELECT TOP (5001) DtlKey,DocKey,ItemCode,UOM,Location,Qty FROM dbo.ISSDTL WHERE ItemCode IN "+Allow+" ORDER BY DocKey,DtlKey";
            foreach(DataRow r in Read(session,token,sql,5000).Rows){
                token.ThrowIfCancellationRequested();string d=T(r,"DocKey");
                if(!lines.ContainsKey(d))lines[d]=new List<object>();
                lines[d].Add(new Dictionary<string,object>{{"key",T(r,"DtlKey")},{"code",T(r,"ItemCode")},{"uom",T(r,"UOM")},{"location",T(r,"Location")},{"quantity",Q(r,"Qty")}});
            }
            // An issue qualifies if its reference starts with the fixed prefix or any of its lines
            // uses an approved code; OtherLineCount counts its lines whose item code is outside
            // the approved list or null.
            sql="SELECT TOP (5001) h.DocKey,h.DocNo,h.DocDate,h.RefDocNo,h.Description,h.Cancelled,h.LastModified,h.LastModifiedUserID,(SELECT COUNT(*) FROM dbo.ISSDTL d WHERE d.DocKey=h.DocKey AND (d.ItemCode NOT IN "+Allow+" OR d.ItemCode IS NULL)) OtherLineCount FROM dbo.ISS h WHERE h.RefDocNo LIKE 'GALSAREN-RD-%' OR EXISTS (SELECT 1 FROM dbo.ISSDTL d WHERE d.DocKey=h.DocKey AND d.ItemCode IN "+Allow+") ORDER BY h.DocKey";
            foreach(DataRow r in Read(session,token,sql,5000).Rows){
                token.ThrowIfCancellationRequested();string k=T(r,"DocKey");
                // A header with no approved lines gets an empty list instead of a missing key.
                issues.Add(new Dictionary<string,object>{{"key",k},{"number",T(r,"DocNo")},{"date",D(r,"DocDate",false)},{"reference",T(r,"RefDocNo")},{"description",T(r,"Description")},{"cancelled",B(r,"Cancelled")},{"modified",D(r,"LastModified",true)},{"operator",T(r,"LastModifiedUserID")},{"otherLineCount",Convert.ToInt32(r["OtherLineCount"],CI)},{"lines",lines.ContainsKey(k)?lines[k]:new List<object>{}}});
            }
            sql="SELECT TOP (5001) StockDTLKey,ItemCode,UOM,Location,Qty,DocDate,DocType,DocKey,DtlKey FROM dbo.StockDTL WHERE ItemCode IN "+Allow+" ORDER BY StockDTLKey";
            foreach(DataRow r in Read(session,token,sql,5000).Rows){
                token.ThrowIfCancellationRequested();
                movements.Add(new Dictionary<string,object>{{"key",T(r,"StockDTLKey")},{"code",T(r,"ItemCode")},{"uom",T(r,"UOM")},{"location",T(r,"Location")},{"quantity",Q(r,"Qty")},{"date",D(r,"DocDate",false)},{"type",T(r,"DocType")},{"documentKey",T(r,"DocKey")},{"detailKey",T(r,"DtlKey")}});
            }
            // complete is always true at this point; observedAt is UTC with second precision.
            return new Dictionary<string,object>{{"book",profile.book},{"workshop",profile.workshop},{"sourceHost",Environment.MachineName},{"complete",true},{"catalogueCodes",Codes},{"recipientSchema",1},{"items",items},{"balances",balances},{"issues",issues},{"movements",movements},{"locationActive",location},{"observedAt",DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ",CI)}};
        });
    }
    /// <summary>
    /// Each code must be the fixed prefix followed by 3 to 6 digits, with a value of at least 1, in
    /// canonical form. For example, "-012" passes, while "-0012" is rebuilt as "-012" and rejected,
    /// "-000" fails the v&lt;1 test, and a repeat fails seen.Add. Null input, an empty array or
    /// more than MaxGifts entries are rejected up front.
    /// </summary>
    public static string[] ValidateCodes(string[] values){
        if(values==null||values.Length<1||values.Length>MaxGifts)throw new InvalidOperationException("CRM approved gift catalogue is empty or exceeds 500 items.");
        HashSet<string> seen=new HashSet<string>(StringComparer.Ordinal);
        List<string> result=new List<string>();
        foreach(string code in values){
            Match m=Regex.Match(code??"","^GALSAREN-REWARD-([0-9]{3,6})$");int v;
            if(!m.Success||!Int32.TryParse(m.Groups[1].Value,out v)||v<1||code!="GALSAREN-REWARD-"+v.ToString("D3",CultureInfo.InvariantCulture)||!seen.Add(code))throw new InvalidOperationException("CRM approved gift catalogue contains an invalid or repeated code.");
            result.Add(code);
        }
        return result.ToArray();
    }
    public static string ParameterList(int count){
        if(count<1||count>MaxGifts)throw new InvalidOperationException("Invalid approved gift count.");
        string[] p=new string[count];for(int i=0;i<count;i++)p[i]="@g"+i;
        return "("+String.Join(",",p)+")";
    }
    public GiftReader(Server s,Profile p){
        server=s;config=s.Config;profile=p;
        // Rejects the profile unless agentId, workshop and book match their patterns and location
        // is non-blank and fits the 40-character @location parameter.
        if(!Regex.IsMatch(p.agentId??"","^[a-z0-9-]{3,80}$")||!Regex.IsMatch(p.workshop??"","^[a-z0-9-]{2,80}$")||!Regex.IsMatch(p.book??"","^AED_[A-Z0-9_]{1,76}$")||String.IsNullOrWhiteSpace(p.location)||p.location.Length>40)throw new InvalidOperationException("CRM branch configuration is invalid.");
        Codes=ValidateCodes(p.codes);Allow=ParameterList(Codes.Length);
        // agentId has passed the pattern check above before it is used as a folder name.
        folder=System.IO.Path.Combine(Local.Folder,"profiles",p.agentId);System.IO.Directory.CreateDirectory(folder);
        string stateFile=System.IO.Path.Combine(folder,"state.json");
        // For one fixed agent id with no state.json yet, existing state and pending files are
        // copied from a folder under local application data before loading.
        if(!System.IO.File.Exists(stateFile)&&p.agentId=="rh-park-aed-tlesb-v1"){
            string legacy=System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TalraZo","AutoCountSync",p.agentId);
            string oldState=System.IO.Path.Combine(legacy,"gift-state.json");
            string oldPending=System.IO.Path.Combine(legacy,"gift-pending.dpapi");
            if(System.IO.File.Exists(oldState))System.IO.File.Copy(oldState,stateFile);
            if(System.IO.File.Exists(oldPending))System.IO.File.Copy(oldPending,System.IO.Path.Combine(folder,"pending.dpapi"));
        }
        // Without a state file the state starts with sequence zero.
        state=System.IO.File.Exists(stateFile)?Local.Json.Deserialize<State>(System.IO.File.ReadAllText(stateFile)):new State();
    }
    private void Save(){string f=System.IO.Path.Combine(folder,"state.json");Local.Atomic(f,System.Text.Encoding.UTF8.GetBytes(Local.Json.Serialize(state)));}
    /// <summary>
    /// The server must echo the same sequence; otherwise the exception leaves the pending file and
    /// the stored sequence untouched. On success the sequence is saved before the pending file is
    /// removed.
    /// </summary>
    private void Deliver(Pending p){
        Dictionary<string,object> r=server.Request("gift-ingest",p.Body,false);
        if(Convert.ToInt64(r["sequence"])!=p.Sequence)throw new InvalidOperationException("Gift sequence acknowledgment differs. Retain this installation.");
        state.Sequence=p.Sequence;Save();string f=System.IO.Path.Combine(folder,"pending.dpapi");System.IO.File.Delete(f);
    }
    public string Sync(){
        string pf=System.IO.Path.Combine(folder,"pending.dpapi");bool wasPending=false;
        // A pending body left by an earlier failed delivery is sent before anything else.
        if(System.IO.File.Exists(pf)){Deliver(Local.Unprotect<Pending>(pf));wasPending=true;}
        long expected=profile.sequence;
        // After a re-delivery, the server's status supplies the expected sequence instead of the
        // profile's value.
        if(wasPending){
            var remote=server.Request("gift-agent-status&workshop="+Uri.EscapeDataString(profile.workshop),null,false);
            expected=Convert.ToInt64(remote["sequence"]);
        }
        // A zero state adopts the expected value; otherwise any mismatch stops the run.
        if(state.Sequence==0){state.Sequence=expected;Save();}
        else if(expected!=state.Sequence)throw new InvalidOperationException("Gift sequence differs for "+profile.branchName+". Retain this installation for recovery.");
        // Example: with state 41 the body carries 42, and a matching acknowledgment moves the
        // state to 42.
        Dictionary<string,object> body=Snapshot();body["sequence"]=state.Sequence+1;
        Pending fresh=new Pending{Sequence=state.Sequence+1,Body=Local.Json.Serialize(body)};
        // The body is protected to disk before delivery, so a failed request leaves it for the
        // next Sync to resend.
        Local.Protect(pf,fresh);Deliver(fresh);
        // Reports items found against approved codes, e.g. "3/5" when two approved codes have no
        // item row.
        return profile.branchName+": checked "+((List<object>)body["items"]).Count+"/"+Codes.Length+" approved gift masters, "+((List<object>)body["issues"]).Count+" issues";
    }
}
}
