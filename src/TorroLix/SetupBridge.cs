/*
 * Runs a resumable exchange that takes one setup request from a remote API, captures configuration
 * evidence for the ticketed branch, and posts it back. SetupEngine.Advance keeps a SetupPending
 * record in SetupStore between calls. The record moves from absent to capture phase, then to ready
 * phase with a hashed body, and is finally archived as committed or rejected. SetupWire checks
 * each response, ticket, stored record and artifact by exact keys, types and bindings to the
 * current Config, and throws SetupBridgeError with a code on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Threading;
using TalriNix;

namespace TorroLix
{
#pragma warning disable 649
    sealed class SetupDemand { public string requestId; public string branchId; }
    sealed class SetupTicket {
        public string requestId; public string ticketId; public string branchId;
        public string sourceHost; public string instance; public string book;
        public string issuedAt; public string expiresAt; public string contractHash;
    }
    /// <summary>
    /// A new record starts in capture phase with schema 1 and no body, which is what
    /// SetupWire.Pending requires before the ready phase.
    /// </summary>
    sealed class SetupPending {
        public int schema=1; public string enrollmentHash; public SetupTicket ticket;
        public string phase="capture"; public string body; public string bodyHash;
    }
    sealed class SetupBridgeError:Exception {
        internal SetupBridgeError(string code):base("Setup facts held: "+code+". No source policy was approved.") {}
    }
    sealed class SetupApi : ISetupApi {
        readonly Config config;
        internal SetupApi(Config c) { config=c; }
        public Dictionary<string,object> Call(string action,string body,CancellationToken token)
        {
            // Only these three actions are sent; any other action is rejected before a request is
            // built.
            SetupWire.Require(action=="pending"||action=="ticket"||action=="ingest","action_invalid");
            return LegacyHttp.Request(config,"https://loyalty.example/loyalty-setup-evidence-api.php?action="+action,body,1500000,1200000,token);
        }
    }
    sealed class SetupStore : ISetupStore {
        readonly string root,pending;
        internal SetupStore(string path) { root=path; pending=Path.Combine(root,"pending.dpapi"); }
        public SetupPending Load()
        {
            if(!File.Exists(pending))return null;
            // A missing file yields null, meaning no pending work. An existing file over 4,000,000
            // bytes is refused before it is unprotected.
            SetupWire.Require(new FileInfo(pending).Length<=4000000L,"protected_outbox_limit");
            return Local.Unprotect<SetupPending>(pending);
        }
        public void Save(SetupPending p) { Local.Protect(pending,p); }
        public void Archive(SetupPending p,string status)
        {
            SetupWire.Require(status=="committed"||status=="rejected","archive_status");
            // Reloads the stored record and requires the same ticket, phase and body hash. A
            // record changed on disk since the caller loaded it is therefore not archived.
            var c=Load(); SetupWire.Require(c!=null&&c.ticket.ticketId==p.ticket.ticketId&&c.phase==p.phase&&c.bodyHash==p.bodyHash,"pending_changed");
            var d=Path.Combine(root,status); Directory.CreateDirectory(d);
            // The record is moved, not deleted. The random suffix keeps names apart when one
            // ticket id is archived more than once.
            File.Move(pending,Path.Combine(d,p.ticket.ticketId+"-"+Guid.NewGuid().ToString("N")+".dpapi"));
        }
    }
    static class SetupWire {
        const string Branch="\\A[a-z0-9-]{2,80}\\z";
        const string Book="\\AAED_[A-Z0-9_]{1,76}\\z", Contract=ConfigurationPin.Sha256;
        internal static void Require(bool b,string code){ if(!b)throw new SetupBridgeError(code); }
        /// <summary>
        /// Requires exactly the listed keys, so any extra or missing key fails with response_shape.
        /// </summary>
        internal static void Shape(Dictionary<string,object> d,params string[] keys)
        {
            Require(d!=null&&d.Count==keys.Length,"response_shape");
            foreach(string k in keys)Require(d.ContainsKey(k),"response_shape");
        }
        internal static string S(Dictionary<string,object> d,string k){object v;Require(d.TryGetValue(k,out v)&&v is string,"response_type");return (string)v;}
        internal static bool B(Dictionary<string,object> d,string k){object v;Require(d.TryGetValue(k,out v)&&v is bool,"response_type");return (bool)v;}
        internal static void Header(Dictionary<string,object> d)
        {
            // Each response header must carry ok true, an integer schema of 1, and
            // financialCapabilitiesEnabled false.
            object v; Require(B(d,"ok")&&d.TryGetValue("schema",out v)&&v is int&&(int)v==1&&!B(d,"financialCapabilitiesEnabled"),"response_capability");
        }
        internal static bool Hex(string s,int n) { return s!=null && Regex.IsMatch(s,"\\A[a-f0-9]{"+n+"}\\z"); }
        internal static DateTime Clock(string s)
        {
            DateTime d; Require(DateTime.TryParseExact(s,"yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out d),"clock_invalid");
            return d;
        }
        /// <summary>
        /// Fingerprints the enrollment identity. A stored record made under a different endpoint,
        /// agent, host or instance fails outbox_identity.
        /// </summary>
        internal static string Enrollment(Config c) { return Reader.Hash(Local.Json.Serialize(new
        { endpoint=c.Endpoint,agentId=c.AgentId,sourceHost=c.SourceHost,instance=c.Instance })); }
        internal static SetupDemand Demand(Dictionary<string,object> d)
        {
            Shape(d,"ok","schema","requests","financialCapabilitiesEnabled"); Header(d);
            // An empty request list returns null, which Advance treats as Idle. More than 20 rows
            // is rejected.
            var rows=BatchWire.A(d["requests"]); Require(rows.Length<=20,"demand_limit");
            SetupDemand first=null; var ids=new HashSet<string>();
            foreach(object o in rows)
            {
                var r=BatchWire.D(o); Shape(r,"requestId","branchId");
                var x=new SetupDemand{requestId=S(r,"requestId"),branchId=S(r,"branchId")};
                // Every row is validated, though only the first is returned. The prefixed branch
                // entry makes a repeated branch id fail just as a repeated request id does.
                Require(Hex(x.requestId,32)&&Regex.IsMatch(x.branchId,Branch)&&ids.Add(x.requestId)&&ids.Add("branch:"+x.branchId),"demand_binding");
                if(first==null)first=x;
            }
            return first;
        }
        internal static SetupTicket Ticket(Dictionary<string,object> d,Config c,SetupDemand demand,DateTime now)
        {
            Shape(d,"ok","schema","requestId","ticketId","branchId","sourceHost","instance","book","issuedAt","expiresAt","contractHash","financialCapabilitiesEnabled"); Header(d);
            var t=new SetupTicket{requestId=S(d,"requestId"),ticketId=S(d,"ticketId"),branchId=S(d,"branchId"),
                sourceHost=S(d,"sourceHost"),instance=S(d,"instance"),book=S(d,"book"),issuedAt=S(d,"issuedAt"),
                expiresAt=S(d,"expiresAt"),contractHash=S(d,"contractHash")};
            Validate(t,c); Require(t.requestId==demand.requestId&&t.branchId==demand.branchId,"ticket_demand_mismatch");
            // The ticket must not be expired yet, and may be issued at most 30 seconds ahead of
            // the local clock.
            Require(Clock(t.expiresAt)>now&&Clock(t.issuedAt)<=now.AddSeconds(30),"ticket_clock"); return t;
        }
        internal static void Validate(SetupTicket t,Config c)
        {
            // Ids must be 32 lowercase hex characters, and host and instance must equal Config.
            // The book must match the pattern and differ from the excluded name. The lifetime must
            // be positive and at most 300 seconds, so expiresAt at issuedAt plus 301 seconds
            // fails.
            Require(t!=null&&Hex(t.ticketId,32)&&Hex(t.requestId,32)&&Regex.IsMatch(t.branchId??"",Branch)&&
                t.sourceHost==c.SourceHost&&t.instance==c.Instance&&Regex.IsMatch(t.book??"",Book)&&
                t.book!="AED_MCCTOPUPTEST"&&t.contractHash==Contract&&Clock(t.expiresAt)>Clock(t.issuedAt)&&
                Clock(t.expiresAt)<=Clock(t.issuedAt).AddSeconds(300),"ticket_binding");
        }
        /// <summary>
        /// The branch id becomes the workshop, and the target is marked enrollment-validated.
        /// </summary>
        internal static Target Target(SetupTicket t) { return new Target{sourceHost=t.sourceHost,instance=t.instance,book=t.book,workshop=t.branchId,enrollmentValidated=true}; }
        internal static void Pending(SetupPending p,Config c)
        {
            // This check runs on every load, so a record saved under other settings, or with an
            // unknown phase, is never resumed.
            Require(p!=null&&p.schema==1&&p.enrollmentHash==Enrollment(c)&&(p.phase=="capture"||p.phase=="ready"),"outbox_identity");
            Validate(p.ticket,c);
            if(p.phase=="ready")
            {
                // A ready record's body must still hash to bodyHash and still hold a valid
                // artifact for its own ticket before it can be sent.
                Require(p.body!=null&&Encoding.UTF8.GetByteCount(p.body)<=1500000&&Hex(p.bodyHash,64)&&Reader.Hash(p.body)==p.bodyHash,"outbox_bytes_changed");
                var body=Local.Json.Deserialize<Dictionary<string,object>>(p.body); Shape(body,"ticketId","artifactJson");
                Require(S(body,"ticketId")==p.ticket.ticketId,"outbox_ticket_changed"); Artifact(S(body,"artifactJson"),p.ticket);
            }
            else Require(p.body==null&&p.bodyHash==null,"outbox_phase_changed");
        }
        internal static void Artifact(string raw,SetupTicket t)
        {
            Require(Encoding.UTF8.GetByteCount(raw)<=ConfigurationReader.MaxArtifactBytes,"artifact_size");
            var a=Local.Json.Deserialize<Dictionary<string,object>>(raw);
            Shape(a,"schema","artifact","sourceHost","instance","book","observedAt","readStatus","failureCategory","contractHash","schemaHash","financialCapabilitiesEnabled","sourcePolicyApproved","counts","rows","additionalMetadata","unverified");
            // Binds the artifact to the ticket's host, instance, book and contract hash. Both the
            // capability flag and the policy flag must be false.
            object version; Require(a.TryGetValue("schema",out version)&&version is int&&(int)version==1&&S(a,"artifact")=="galsaren-setup-facts"&&S(a,"sourceHost")==t.sourceHost&&S(a,"instance")==t.instance&&S(a,"book")==t.book&&S(a,"contractHash")==t.contractHash&&!B(a,"financialCapabilitiesEnabled")&&!B(a,"sourcePolicyApproved"),"artifact_binding");
            // The observation time must fall inside the ticket's issued-to-expires window,
            // inclusive at both ends.
            DateTime when=Clock(S(a,"observedAt")); Require(when>=Clock(t.issuedAt)&&when<=Clock(t.expiresAt),"artifact_ticket_clock");
            string status=S(a,"readStatus"); Require(status=="complete"||status=="unavailable","artifact_status");
            if(status=="complete")
            {
                // A complete read must match the metadata hash of the currently loaded
                // configuration. It must also carry rows, counts and metadata, with no failure
                // category.
                Require(a["schemaHash"] as string==ConfigurationReader.Load().metadataHash&&a["rows"]!=null&&a["counts"]!=null&&a["additionalMetadata"]!=null&&a["failureCategory"]==null,"artifact_complete_shape");
                // The rows object must have exactly 14 keys, none of them isolatedSaleFooter.
                var rows=BatchWire.D(a["rows"]); Require(!rows.ContainsKey("isolatedSaleFooter")&&rows.Count==14,"artifact_transaction_scope");
            }
            else Require(a["rows"]==null&&a["counts"]==null&&a["additionalMetadata"]==null&&a["schemaHash"]==null,"artifact_unavailable_shape");
        }
        internal static void Ack(Dictionary<string,object> d,SetupPending p)
        {
            Shape(d,"ok","ticketId","committed","replay","financialCapabilitiesEnabled");
            // replay is read only to check that it is a bool; its value does not affect
            // acceptance.
            Require(B(d,"ok")&&B(d,"committed")&&!B(d,"financialCapabilitiesEnabled")&&S(d,"ticketId")==p.ticket.ticketId,"ack_binding");B(d,"replay");
        }
    }
    static class SetupEngine {
        internal static bool Terminal(string code)
        {
            // Only these ingest failure codes make Advance archive the record as rejected. Any
            // other failure is rethrown, and the ready record stays stored for the next call to
            // resend.
            return code=="setup_ticket_expired"||code=="setup_ticket_binding_changed"||code=="setup_request_expired"||code=="setup_request_complete";
        }
        internal static SetupStepState Advance(Config config,ISetupApi api,ISetupStore store,Func<Target,CancellationToken,ConfigurationEvidence> read,
            CancellationToken token,Func<DateTime> utc,Action<string> report)
        {
            SourceSafety.AssertClosed(); var p=store.Load(); if(p!=null)SetupWire.Pending(p,config);
            if(p==null)
            {
                var demand=SetupWire.Demand(api.Call("pending","{}",token));
                if(demand==null)return SetupStepState.Idle;
                var ticket=SetupWire.Ticket(api.Call("ticket",Local.Json.Serialize(new {branchId=demand.branchId,requestId=demand.requestId}),token),config,demand,utc());
                // The capture-phase record is saved before any read, so a later call resumes with
                // the same ticket. This call returns Continue without capturing.
                p=new SetupPending{ticket=ticket,enrollmentHash=SetupWire.Enrollment(config)}; store.Save(p); return SetupStepState.Continue;
            }
            if(p.phase=="capture")
            {
                // Expiry is checked against the stored ticket on each resume. An expired ticket is
                // archived as rejected and the call returns Complete.
                if(SetupWire.Clock(p.ticket.expiresAt)<=utc())
                {
                    store.Archive(p,"rejected"); report("Expired setup ticket retained; the next attempt needs a new ticket and source capture.");
                    return SetupStepState.Complete;
                }
                // A ticket issued ahead of the local clock defers capture and returns Held,
                // leaving the stored record unchanged.
                if(SetupWire.Clock(p.ticket.issuedAt)>utc()){report("Setup ticket clock is ahead; capture is deferred without changing evidence.");return SetupStepState.Held;}
                token.ThrowIfCancellationRequested();
                var evidence=read(SetupWire.Target(p.ticket),token);
                SourceSafety.AssertClosed();
                // The serialized evidence must pass the same Artifact rules that guard a reloaded
                // ready record.
                var raw=Reader.Json().Serialize(evidence); SetupWire.Artifact(raw,p.ticket);
                var body=Local.Json.Serialize(new{ticketId=p.ticket.ticketId,artifactJson=raw});
                SetupWire.Require(Encoding.UTF8.GetByteCount(body)<=1500000,"body_size");
                // The ready body and its hash are persisted before ingest, so a failed send can be
                // retried with the same bytes in the same or a later call.
                p.phase="ready"; p.body=body; p.bodyHash=Reader.Hash(body); store.Save(p);
            }
            try
            {
                SetupWire.Ack(api.Call("ingest",p.body,token),p);
                store.Archive(p,"committed");report(p.ticket.branchId+": authenticated setup facts received. Source policy and paid sales remain separately held.");
            }
            catch(LegacyHttpFailure f)
            {
                if(!Terminal(f.code))throw;
                store.Archive(p,"rejected");report(p.ticket.branchId+": setup evidence rejected and retained; current mapping and a fresh ticket are required.");
            }
            return SetupStepState.Complete;
        }
    }
#pragma warning restore 649
}
