/*
 * Runs one bounded cycle that leases a batch of tracked orders from a remote endpoint, reads each
 * leased order's source, and delivers the results page by page. BatchWire checks every response
 * field, stored record and outgoing body against the lease, and throws BatchError with a short
 * code on any mismatch. BatchStore keeps one pending batch and its pages as protected files, so an
 * interrupted cycle resumes from the same lease. BatchEngine.Run alternates between delivering a
 * saved batch and collecting a new one. Collect must finish, setting phase "ready" with page
 * hashes and a manifest, before Deliver will upload any pages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TalriNix;

namespace TorroLix {
/// <summary>
/// The failure type for every check in this file; code holds the short reason, and the message
/// embeds it so callers can show it directly.
/// </summary>
internal sealed class BatchError : Exception {
 internal readonly string code;
 internal BatchError(string c):base("Bounded source batch: " + c + ". Protected evidence retained."){code=c;}
}
/// <summary>
/// Strict parsers for endpoint responses: each getter throws BatchError rather than returning a
/// default, so a missing or mistyped field stops the cycle.
/// </summary>
internal static class BatchWire {
 internal static void Require(bool ok,string why){ if(!ok)throw new BatchError(why); }
 /// <summary>
 /// Requires exactly the listed keys: an extra key fails the count check and a missing key fails
 /// the lookup.
 /// </summary>
 internal static void Shape(Dictionary<string,object> d,params string[] keys){
  Require(d!=null && d.Count==keys.Length,"response_shape");
  foreach(string k in keys) Require(d.ContainsKey(k),"response_shape");
 }
 internal static string S(Dictionary<string,object> d,string k){ object v; Require(d.TryGetValue(k,out v)&&v is string,"response_type"); return (string)v; }
 /// <summary>
 /// Only int or long values pass, so fractional numbers or numeric strings are rejected as
 /// response_type.
 /// </summary>
 internal static long N(Dictionary<string,object> d,string k){ object v; Require(d.TryGetValue(k,out v)&&(v is int||v is long),"response_type"); return Convert.ToInt64(v,CultureInfo.InvariantCulture); }
 internal static bool B(Dictionary<string,object> d,string k){ object v; Require(d.TryGetValue(k,out v)&&v is bool,"response_type"); return (bool)v; }
 /// <summary>
 /// Matches lowercase hex of exactly the given length, so uppercase digits or a trailing newline
 /// fail.
 /// </summary>
 internal static bool Hex(string s,int size){ return s!=null && Regex.IsMatch(s,"\\A[a-f0-9]{"+size+"}\\z"); }
 internal static Dictionary<string,object> D(object o){ Require(o is Dictionary<string,object>,"response_type"); return (Dictionary<string,object>)o; }
 /// <summary>
 /// Accepts either an ArrayList, copied to an array, or an object array; anything else fails.
 /// </summary>
 internal static object[] A(object o){ if(o is ArrayList)return ((ArrayList)o).ToArray(); Require(o is object[],"response_type"); return (object[])o; }
 /// <summary>
 /// Every versioned response must carry ok=true and schema 3.
 /// </summary>
 internal static void Header(Dictionary<string,object> d){ Require(B(d,"ok") && N(d,"schema")==3,"response_version"); }
 /// <summary>
 /// Reports each branch that the endpoint could not prepare. At most 64 entries are allowed, and a
 /// repeated workshop/book pair fails the check.
 /// </summary>
 internal static void Errors(object value,Action<string> report){
  HashSet<string> seen=new HashSet<string>();
  object[] raw=A(value); Require(raw.Length<=64,"branch_errors_limit");
  foreach(object item in raw){
   Dictionary<string,object> d=D(item); Shape(d,"workshop","book","code");
   string ws=S(d,"workshop"),book=S(d,"book"),code=S(d,"code");
   Require(Regex.IsMatch(ws,"\\A[a-z0-9-]{2,80}\\z")&&Regex.IsMatch(book,"\\AAED_[A-Z0-9_]{1,76}\\z")&&book!="AED_MCCTOPUPTEST"&&(code=="batch_mapping_unavailable"||code=="batch_targets_unavailable")&&seen.Add(ws+"|"+book),"branch_error_invalid");
   report(ws+" / "+book+": UNAVAILABLE ("+code+"); this branch was not checked.");
  }
 }
 /// <summary>
 /// Parses a lease response. It returns null when the endpoint is idle, and otherwise returns a
 /// fully checked lease whose expiry is bound to the caller's clock.
 /// </summary>
 internal static BatchLease Lease(Dictionary<string,object> d,Config config,long now,Action<string> report){
  Header(d); Require(S(d,"coverageScope")=="leased_orders","scope_mismatch");
  bool idle=B(d,"idle"); Errors(d["branchErrors"],report);
  // The idle form has its own exact key set and a retry hint of 1 to 60 seconds; nothing is
  // leased.
  if(idle){ Shape(d,"ok","schema","coverageScope","idle","retryAfterSeconds","branchErrors");
   Require(N(d,"retryAfterSeconds")>=1 && N(d,"retryAfterSeconds")<=60,"retry_bound"); return null; }
  Shape(d,"ok","schema","coverageScope","idle","probeOnly","sourceHost","instance","workshop","book","leaseId","sequence","profileRevision","policyHash","expiresAt","manifestHash","profile","members","branchErrors");
  Dictionary<string,object> p=D(d["profile"]); Shape(p,"liabilityAccount");
  BatchLease l=new BatchLease(){probeOnly=B(d,"probeOnly"),sourceHost=S(d,"sourceHost"),instance=S(d,"instance"),workshop=S(d,"workshop"),book=S(d,"book"),leaseId=S(d,"leaseId"),sequence=N(d,"sequence"),profileRevision=N(d,"profileRevision"),policyHash=S(d,"policyHash"),expiresAt=N(d,"expiresAt"),manifestHash=S(d,"manifestHash"),profile=new GraphPolicy(){liabilityAccount=S(p,"liabilityAccount")}};
  object[] rm=A(d["members"]); Require(rm.Length<=200,"batch_member_limit");
  List<BatchMember> members=new List<BatchMember>(); HashSet<string> ids=new HashSet<string>();
  for(int i=0;i<rm.Length;i++){ Dictionary<string,object> m=D(rm[i]); Shape(m,"page","orderId","targetHash");
   // Members must arrive in page order: element i must declare page i.
   Require(N(m,"page")==i,"batch_member_invalid");
   BatchMember x=new BatchMember(){page=i,orderId=S(m,"orderId"),targetHash=S(m,"targetHash")};
   Require(x.page==i&&Hex(x.orderId,32)&&Hex(x.targetHash,64)&&ids.Add(x.orderId),"batch_member_invalid"); members.Add(x);}
  // Expiry must be strictly after now and at most 210 seconds ahead, e.g. with now=1000 only
  // 1001..1210 passes.
  l.members=members.ToArray(); Validate(l,config); Require(l.expiresAt>now && l.expiresAt<=now+210,"lease_clock"); return l;
 }
 internal static void Validate(BatchLease l,Config c){
  // Re-checks a lease against this configuration, including one that was reloaded from disk.
  // probeOnly must be true exactly when there are no members.
  Require(l!=null&&c!=null&&l.sourceHost==c.SourceHost&&l.instance==c.Instance&&Regex.IsMatch(l.workshop??"","\\A[a-z0-9-]{2,80}\\z")&&Regex.IsMatch(l.book??"","\\AAED_[A-Z0-9_]{1,76}\\z")&&l.book!="AED_MCCTOPUPTEST"&&Hex(l.leaseId,32)&&Hex(l.manifestHash,64)&&Hex(l.policyHash,64)&&l.sequence>0&&l.profileRevision>0&&l.profile!=null&&l.profile.liabilityAccount!=null&&l.profile.liabilityAccount.Length<=40&&!Regex.IsMatch(l.profile.liabilityAccount,"[\\x00-\\x1f\\x7f]")&&l.members!=null&&l.members.Length<=200&&l.probeOnly==(l.members.Length==0),"lease_invalid");
  HashSet<string> ids=new HashSet<string>();
  for(int i=0;i<l.members.Length;i++){ BatchMember m=l.members[i]; Require(m!=null&&m.page==i&&Hex(m.orderId,32)&&Hex(m.targetHash,64)&&ids.Add(m.orderId),"lease_invalid");}
 }
 /// <summary>
 /// Builds the source target that both the probe and every member read use, taken entirely from the
 /// lease.
 /// </summary>
 internal static Target SourceTarget(BatchLease l){ return new Target(){sourceHost=l.sourceHost,instance=l.instance,book=l.book,workshop=l.workshop,liabilityAccount=l.profile.liabilityAccount,enrollmentValidated=true}; }
 /// <summary>
 /// Fetches one member's target and binds it to the lease. The endpoint's lease id, page and hash
 /// must match, and the hash of the raw JSON must equal the leased targetHash.
 /// </summary>
 internal static TrackedOrder Target(Dictionary<string,object> d,BatchLease l,int page){
  Header(d); Shape(d,"ok","schema","leaseId","page","targetHash","targetJson");
  Require(S(d,"leaseId")==l.leaseId&&N(d,"page")==page&&S(d,"targetHash")==l.members[page].targetHash,"target_binding");
  // The hash is taken over the raw string before any parsing, so a reformatted body fails even if
  // it is equivalent.
  string raw=S(d,"targetJson"); Require(Encoding.UTF8.GetByteCount(raw)<=100000&&Reader.Hash(raw)==l.members[page].targetHash,"target_hash");
  Dictionary<string,object> t=Local.Json.Deserialize<Dictionary<string,object>>(raw);
  // Checks the untyped shape first, so a mistyped field fails with a coded BatchError before the
  // typed deserialization below.
  Shape(t,"orderId","reference","phone","packageCode","amountCents","book","bindingHash","boundCashSaleKey","boundPaymentKey","trackedCreditNoteKeys","trackedRefundKeys","refundRequests");
  Require(S(t,"orderId")==l.members[page].orderId&&S(t,"book")==l.book&&Hex(S(t,"bindingHash"),64)&&N(t,"amountCents")>0,"target_binding");
  foreach(string k in new string[]{"reference","phone","packageCode"}) S(t,k);
  foreach(string k in new string[]{"boundCashSaleKey","boundPaymentKey"}) Require(t[k]==null || t[k] is string,"target_key_type");
  foreach(object k in A(t["trackedCreditNoteKeys"])) Require(k is string,"target_key_type");
  foreach(object k in A(t["trackedRefundKeys"])) Require(k is string,"target_key_type");
  foreach(object r in A(t["refundRequests"])){ Dictionary<string,object> rr=D(r); Shape(rr,"refundId","reference","amountCents","requestedAt"); N(rr,"amountCents"); }
  TrackedOrder parsed=Local.Json.Deserialize<TrackedOrder>(raw); Reader.Validate(SourceTarget(l),parsed,l.sourceHost); return parsed;
 }
 /// <summary>
 /// A probe-only lease still produces one page (the literal "[]"), so the count is never zero.
 /// </summary>
 internal static int PageCount(BatchPending p){ return Math.Max(1,p.lease.members.Length); }
 /// <summary>
 /// Validates a reloaded pending batch. For phase "ready", the manifest must equal the hash of the
 /// concatenated page hashes, in page order.
 /// </summary>
 internal static void Pending(BatchPending p,Config c){
  Require(p!=null&&p.schema==3&&p.targetBytes>=0&&p.targetBytes<=1000000&&(p.phase=="collecting"||p.phase=="ready"),"pending_invalid");
  Validate(p.lease,c);
  if(p.phase=="ready") { Require(Hex(p.resultManifest,64)&&p.pageHashes!=null&&p.pageHashes.Length==PageCount(p)&&Utc(p.sourceAt),"pending_invalid");
   StringBuilder b=new StringBuilder(); foreach(string h in p.pageHashes){Require(Hex(h,64),"pending_invalid");b.Append(h);} Require(Reader.Hash(b.ToString())==p.resultManifest,"pending_manifest"); }
 }
 /// <summary>
 /// Accepts only whole-second UTC timestamps ending in Z, the same format At produces.
 /// </summary>
 internal static bool Utc(string s){DateTime d;return DateTime.TryParseExact(s,"yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal,out d);}
 /// <summary>
 /// Serializes one member's result after binding it to the member. A complete read needs a capture
 /// and a schema hash. The other statuses must not carry a capture; unavailable has no schema hash,
 /// and missing or ambiguous still carry one.
 /// </summary>
 internal static string Page(Result r,BatchMember m){
  Require(r!=null&&r.orderId==m.orderId&&Utc(r.observedAt)&&Array.IndexOf(new string[]{"complete","missing","ambiguous","unavailable"},r.readStatus)>=0,"source_result_binding");
  if(r.readStatus=="complete")Require(r.capture!=null&&Hex(r.sourceSchemaHash,64),"source_complete_shape");
  else Require(r.capture==null&&(r.readStatus=="unavailable"?r.sourceSchemaHash==null:Hex(r.sourceSchemaHash,64)),"source_failed_capture");
  // 1,200,000 bytes is the per-page ceiling, which Collect also uses as the worst case for a page
  // it has not yet read.
  string json=Local.Json.Serialize(new []{r}); Require(Encoding.UTF8.GetByteCount(json)<=1200000,"page_size"); return json;
 }
 /// <summary>
 /// Wraps one stored page in an ingest body. The page must still hash to the value recorded when
 /// the batch became ready.
 /// </summary>
 internal static string Body(BatchPending p,int page,string raw){
  Require(p.phase=="ready"&&page>=0&&page<PageCount(p)&&Reader.Hash(raw)==p.pageHashes[page],"protected_page_changed");
  string b=Local.Json.Serialize(new {schema=3,coverageScope="leased_orders",sourceHost=p.lease.sourceHost,instance=p.lease.instance,leaseId=p.lease.leaseId,workshop=p.lease.workshop,book=p.lease.book,sequence=p.lease.sequence,profileRevision=p.lease.profileRevision,manifestHash=p.lease.manifestHash,resultManifest=p.resultManifest,sourceAt=p.sourceAt,page=page,resultsJson=raw});
  Require(Encoding.UTF8.GetByteCount(b)<=1500000,"body_size"); return b;
 }
 /// <summary>
 /// Checks a status response against the pending batch. It returns active, committed or rejected,
 /// and fills received with the page numbers the endpoint already holds with matching hashes.
 /// </summary>
 internal static string Status(Dictionary<string,object> d,BatchPending p,out HashSet<int> received){
  Header(d); Shape(d,"ok","schema","leaseId","state","reason","sequence","manifestHash","resultManifest","pages");
  Require(S(d,"leaseId")==p.lease.leaseId&&N(d,"sequence")==p.lease.sequence&&S(d,"manifestHash")==p.lease.manifestHash,"status_binding");
  string state=S(d,"state"),manifest=S(d,"resultManifest"),reason=S(d,"reason");
  Require(state=="active"||state=="committed"||state=="rejected","status_state");
  // Only rejected carries a reason, and only one of the two known ones; the other states must send
  // an empty reason.
  if(state=="rejected")Require(reason=="lease_expired"||reason=="leased_target_changed","status_rejection"); else Require(reason=="","status_reason");
  object[] raw=A(d["pages"]); Require(raw.Length<=PageCount(p),"status_page_limit"); received=new HashSet<int>();
  foreach(object item in raw){Dictionary<string,object> q=D(item);Shape(q,"page","pageHash");long pg=N(q,"page");Require(p.phase=="ready"&&pg>=0&&pg<PageCount(p)&&received.Add((int)pg)&&S(q,"pageHash")==p.pageHashes[(int)pg],"status_page_changed");}
  // An empty manifest is allowed only when no pages are held; otherwise the endpoint must echo the
  // local manifest.
  Require((manifest==""&&raw.Length==0)||(p.phase=="ready"&&manifest==p.resultManifest),"status_manifest");
  // Committed is accepted only if every page was received, so a partial commit counts as an error.
  if(state=="committed")Require(p.phase=="ready"&&manifest==p.resultManifest&&received.Count==PageCount(p),"commit_incomplete");
  return state;
 }
 /// <summary>
 /// Checks an ingest acknowledgement. The form with a state key is a rejection and returns false;
 /// the normal form is bound to the page and sequence and returns the complete flag.
 /// </summary>
 internal static bool Ack(Dictionary<string,object> d,BatchPending p,int page){
  Header(d);
  if(d.ContainsKey("state")){Shape(d,"ok","schema","leaseId","complete","state","reason");Require(S(d,"leaseId")==p.lease.leaseId&&!B(d,"complete")&&S(d,"state")=="rejected"&&(S(d,"reason")=="lease_expired"||S(d,"reason")=="leased_target_changed"),"ack_rejection");return false;}
  Shape(d,"ok","schema","leaseId","page","sequence","complete"); Require(S(d,"leaseId")==p.lease.leaseId&&N(d,"page")==page&&N(d,"sequence")==p.lease.sequence,"ack_binding"); return B(d,"complete");
 }
}
public sealed class BatchMember{ public int page; public string orderId,targetHash; }
public sealed class BatchLease{ public bool probeOnly; public string sourceHost,instance,workshop,book,leaseId,policyHash,manifestHash; public long sequence,profileRevision,expiresAt; public GraphPolicy profile; public BatchMember[] members; }
/// <summary>
/// Persisted batch state. phase moves from "collecting" to "ready" once Collect finishes; probeDone
/// and targetBytes survive restarts so a resumed batch neither re-probes nor exceeds its target
/// byte limit.
/// </summary>
public sealed class BatchPending{ public int schema=3; public string phase="collecting"; public BatchLease lease; public int targetBytes; public string sourceAt,resultManifest; public string[] pageHashes; public bool probeDone; }
/// <summary>
/// Stores pending.dpapi under root, pages under root/pages, and archived pending files under a
/// folder named after their end state.
/// </summary>
internal sealed class BatchStore:IBatchStore{
 private readonly string root,pending;
 internal BatchStore(string path){root=path;pending=Path.Combine(root,"pending.dpapi");}
 /// <summary>
 /// Page files are named by lease and zero-padded index, e.g. page 7 becomes
 /// "&lt;leaseId&gt;-0007.dpapi"; an out-of-range index throws.
 /// </summary>
 private string PagePath(BatchPending p,int i){BatchWire.Require(p!=null&&p.lease!=null&&BatchWire.Hex(p.lease.leaseId,32)&&i>=0&&i<BatchWire.PageCount(p),"outbox_path");return Path.Combine(root,"pages",p.lease.leaseId+"-"+i.ToString("D4",CultureInfo.InvariantCulture)+".dpapi");}
 public BatchPending Load(){return File.Exists(pending)?Local.Unprotect<BatchPending>(pending):null;}
 public void Save(BatchPending p){Local.Protect(pending,p);}
 public string ReadPage(BatchPending p,int i){string path=PagePath(p,i);return File.Exists(path)?Local.Unprotect<string>(path):null;}
 /// <summary>
 /// Pages are write-once. Rewriting with identical text is a no-op; different text throws instead
 /// of overwriting.
 /// </summary>
 public void WritePage(BatchPending p,int i,string raw){string path=PagePath(p,i);if(File.Exists(path)){BatchWire.Require(ReadPage(p,i)==raw,"draft_page_changed");return;}Local.Protect(path,raw);}
 /// <summary>
 /// Moves pending.dpapi aside only if it still holds this lease; the GUID suffix keeps repeated
 /// archives of the same lease distinct.
 /// </summary>
 private void Archive(BatchPending p,string state){BatchPending cur=Load();BatchWire.Require(cur!=null&&cur.lease.leaseId==p.lease.leaseId,"pending_changed");string d=Path.Combine(root,state);Directory.CreateDirectory(d);File.Move(pending,Path.Combine(d,p.lease.leaseId+"-"+Guid.NewGuid().ToString("N")+".dpapi"));}
 /// <summary>
 /// Verifies every page before archiving, then deletes the pages; a tampered page stops the commit
 /// with pending left in place.
 /// </summary>
 public void Complete(BatchPending p){for(int i=0;i<BatchWire.PageCount(p);i++)BatchWire.Require(Reader.Hash(ReadPage(p,i)??"")==p.pageHashes[i],"protected_page_changed");Archive(p,"committed");for(int i=0;i<BatchWire.PageCount(p);i++)File.Delete(PagePath(p,i));}
 /// <summary>
 /// A rejected batch is archived under "rejected-&lt;reason&gt;", and its page files are kept.
 /// </summary>
 public void Reject(BatchPending p,string reason){BatchWire.Require(reason=="lease_expired"||reason=="leased_target_changed","outbox_rejection");Archive(p,"rejected-"+reason);}
}
internal static class BatchEngine{
 /// <summary>
 /// Total bytes allowed across all result pages of one batch.
 /// </summary>
 internal const int ResultBudget=4000000;
 internal static long Unix(DateTime utc){return (long)(utc.ToUniversalTime()-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;}
 internal static string At(DateTime utc){return utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ",CultureInfo.InvariantCulture);}
 internal static Result Unavailable(BatchMember m,DateTime utc){return new Result(){orderId=m.orderId,readStatus="unavailable",observedAt=At(utc),sourceSchemaHash=null,capture=null};}
 internal static void ProbeAck(Dictionary<string,object> ack,BranchEvidence p){BatchWire.Shape(ack,"ok","workshop","observedAt","financialCapabilitiesEnabled");BatchWire.Require(BatchWire.B(ack,"ok")&&BatchWire.S(ack,"workshop")==p.workshop&&BatchWire.S(ack,"observedAt")==p.observedAt&&!BatchWire.B(ack,"financialCapabilitiesEnabled"),"probe_ack_binding");}
 internal static void Collect(BatchPending p,IBatchEndpoint api,IBatchStore store,Func<Target,TrackedOrder,CancellationToken,Result> read,Func<Target,CancellationToken,BranchEvidence> probe,CancellationToken token,Func<DateTime> utc,Func<long> elapsed){
  Target target=BatchWire.SourceTarget(p.lease);
  // The probe runs once per batch, before any member read, and must be acknowledged for the same
  // workshop and time. Saving probeDone keeps a resumed batch from probing again.
  if(!p.probeDone){token.ThrowIfCancellationRequested();BatchWire.Require(elapsed()<45000,"batch_probe_budget");BranchEvidence evidence=probe(target,token);ProbeAck(api.Call("probe",Local.Json.Serialize(evidence),token),evidence);if(p.lease.probeOnly)BatchWire.Require(evidence.readStatus=="complete","probe_unavailable");p.probeDone=true;store.Save(p);}
  // Counts pages already on disk from an earlier tick, so the budget covers the whole batch, not
  // just this run.
  int materialized=0;for(int i=0;i<BatchWire.PageCount(p);i++){string raw=store.ReadPage(p,i);if(raw!=null)materialized+=Encoding.UTF8.GetByteCount(raw);}BatchWire.Require(materialized<=ResultBudget,"batch_result_size");
  if(p.lease.probeOnly){store.WritePage(p,0,"[]");}
  else for(int i=0;i<p.lease.members.Length;i++){ if(store.ReadPage(p,i)!=null)continue; BatchMember m=p.lease.members[i];
   // Reserves room for every later unwritten page as an unavailable result, so those members can
   // always be recorded even if budget runs out.
   int reserve=0;for(int j=i+1;j<p.lease.members.Length;j++)if(store.ReadPage(p,j)==null)reserve+=Encoding.UTF8.GetByteCount(BatchWire.Page(Unavailable(p.lease.members[j],utc()),p.lease.members[j]));
   Result result;
   // A member is read only if a worst-case page still fits. For example, with 2,000,000 bytes
   // written and a 10,000-byte reserve, the check is 3,210,000 and the read goes ahead; at
   // 2,900,000 written it is marked unavailable.
   if(token.IsCancellationRequested||elapsed()>=45000||materialized+1200000+reserve>ResultBudget) result=Unavailable(m,utc());
   else{ Dictionary<string,object> ack=api.Call("targets&leaseId="+p.lease.leaseId+"&page="+i.ToString(CultureInfo.InvariantCulture),null,token); TrackedOrder order=BatchWire.Target(ack,p.lease,i); p.targetBytes+=Encoding.UTF8.GetByteCount(BatchWire.S(ack,"targetJson")); BatchWire.Require(p.targetBytes<=1000000,"batch_target_size"); store.Save(p);
    if(token.IsCancellationRequested||elapsed()>=45000)result=Unavailable(m,utc());else result=read(target,order,token);} 
   // Each page is written as soon as it exists; pages already on disk are skipped by the loop, so
   // a restart continues where it stopped.
   string page=BatchWire.Page(result,m);materialized+=Encoding.UTF8.GetByteCount(page);BatchWire.Require(materialized+reserve<=ResultBudget,"batch_result_size");store.WritePage(p,i,page); }
  List<string> hashes=new List<string>();StringBuilder accumulate=new StringBuilder();
  // Every page is re-read from disk, and each non-probe page must re-serialize to exactly the same
  // text before it is hashed.
  for(int i=0;i<BatchWire.PageCount(p);i++){string raw=store.ReadPage(p,i);BatchWire.Require(raw!=null&&Encoding.UTF8.GetByteCount(raw)<=1200000,"draft_page_missing");
   if(p.lease.probeOnly)BatchWire.Require(raw=="[]","probe_page_changed");else{Result[] parsed=Local.Json.Deserialize<Result[]>(raw);BatchWire.Require(parsed!=null&&parsed.Length==1&&BatchWire.Page(parsed[0],p.lease.members[i])==raw,"draft_page_binding");}
   string h=Reader.Hash(raw);hashes.Add(h);accumulate.Append(h);} 
  // The manifest is the hash of all page hashes concatenated in page order; the phase becomes
  // ready only after this point.
  p.pageHashes=hashes.ToArray();p.resultManifest=Reader.Hash(accumulate.ToString());p.sourceAt=At(utc());p.phase="ready";store.Save(p);
 }
 /// <summary>
 /// Asks for status first, so a batch the endpoint has already finished is archived without
 /// re-sending. Otherwise it uploads only the missing pages and then requires a final committed or
 /// rejected state.
 /// </summary>
 internal static string Deliver(BatchPending p,IBatchEndpoint api,IBatchStore store,CancellationToken token,Action<string> report){
  HashSet<int> remote;Dictionary<string,object> status=api.Call("status&leaseId="+p.lease.leaseId,null,token);string state=BatchWire.Status(status,p,out remote);
  if(state=="rejected"){string why=BatchWire.S(status,"reason");store.Reject(p,why);report(p.lease.workshop+": rejected batch archived ("+why+"); pages retained and affected orders remain held.");return state;}
  if(state=="committed"){store.Complete(p);report(p.lease.workshop+": exact protected batch commit confirmed; "+p.lease.members.Length+" order results acknowledged; availability still depends on each source check.");return state;}
  // A batch still collecting cannot be delivered; the caller collects it next.
  if(p.phase!="ready")return state;
  // Pages the endpoint already holds are skipped. A rejection acknowledgement stops the upload,
  // and the following status call reports it.
  for(int i=0;i<BatchWire.PageCount(p);i++){ if(remote.Contains(i))continue; token.ThrowIfCancellationRequested(); Dictionary<string,object> ack=api.Call("ingest",BatchWire.Body(p,i,store.ReadPage(p,i)),token);BatchWire.Ack(ack,p,i);if(ack.ContainsKey("state"))break; }
  status=api.Call("status&leaseId="+p.lease.leaseId,null,token);state=BatchWire.Status(status,p,out remote);
  // Any state other than committed or rejected after a full upload throws batch_not_complete,
  // leaving pending in place for the next cycle.
  if(state=="committed"){store.Complete(p);report(p.lease.workshop+": "+p.lease.members.Length+" leased order results committed; CRM retains per-order freshness and holds.");}
  else if(state=="rejected"){string why=BatchWire.S(status,"reason");store.Reject(p,why);report(p.lease.workshop+": rejected batch archived ("+why+"); no financial approval.");}
  else throw new BatchError("batch_not_complete");
  return state;
 }
 /// <summary>
 /// Handles at most 64 finished batches per cycle. New leases are taken only before 45 seconds and
 /// the loop stops at 55 seconds, inside the caller's 60-second token.
 /// </summary>
 internal static void Run(Config config,IBatchEndpoint api,IBatchStore store,Func<Target,TrackedOrder,CancellationToken,Result> read,Func<Target,CancellationToken,BranchEvidence> probe,CancellationToken token,Func<DateTime> utc,Func<long> elapsed,Action<string> report){
  int finished=0;
  while(!token.IsCancellationRequested && elapsed()<55000 && finished<64){
   BatchPending p=store.Load();
   // A saved batch is always handled before a new lease is taken, so only one pending batch exists
   // at a time.
   if(p!=null){BatchWire.Pending(p,config);string state=Deliver(p,api,store,token,report);if(state=="committed"||state=="rejected"){finished++;continue;}}
   else{
   // No new lease after 45 seconds, which leaves time for the leased reads to finish.
   if(elapsed()>=45000)return;
   BatchLease lease=BatchWire.Lease(api.Call("lease","{}",token),config,Unix(utc()),report);if(lease==null)return;
   p=new BatchPending(){lease=lease};store.Save(p);
   }
   if(p.phase=="collecting"){Collect(p,api,store,read,probe,token,utc,elapsed);BatchWire.Pending(p,config);} 
   // Out of time after collecting: results stay on disk, and the next cycle resumes with Deliver.
   if(token.IsCancellationRequested||elapsed()>=55000){report(p.lease.workshop+": bounded results saved for exact delivery next tick; no branch-wide freshness claim.");return;}
   Deliver(p,api,store,token,report);finished++;
  }
 }
}
public static class BatchSource{
 /// <summary>
 /// Runs one cycle under a 60-second deadline and returns the report lines; the caller sees errors
 /// only as output text, never as exceptions.
 /// </summary>
 public static string[] Cycle(Server server){
  List<string> output=new List<string>();Stopwatch watch=Stopwatch.StartNew();
  using(CancellationTokenSource deadline=new CancellationTokenSource(60000)){
   try{
    SourceSafety.AssertClosed();Local.Validate(server.Config,true);
    LegacyDrain.Run(server,deadline.Token);
    BatchStore store=new BatchStore(Path.Combine(Local.Folder,"tracked-source-v3"));
    // Async source reads and probes are waited on synchronously, so Collect handles one member at
    // a time.
    BatchEngine.Run(server.Config,new BatchHttp(server.Config),store,(t,o,token)=>PaidSource.Read(t,o,token).GetAwaiter().GetResult(),(t,token)=>PaidSource.Probe(t,token).GetAwaiter().GetResult(),deadline.Token,()=>DateTime.UtcNow,()=>watch.ElapsedMilliseconds,output.Add);
   }catch(OperationCanceledException){output.Add("Paid source cycle reached its time bound; protected results remain for retry. No stale order is refreshed.");}
   catch(Exception ex){output.Add(ex is BatchError ? ex.Message : "Paid source check unavailable; protected outbox retained and CRM source holds remain.");}
  }
  return output.ToArray();
 }
}
}
