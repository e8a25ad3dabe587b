/*
 * Sends one batch call over HTTPS, choosing the endpoint from the action, with agent id and key
 * headers. Body and response sizes are capped, cancellation aborts the request, and the decoded
 * JSON is returned only when its "ok" field is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorroLix {
 sealed class BatchHttp:IBatchEndpoint {
  readonly Config config;
  internal BatchHttp(Config c) { config=c; }
  /// <summary>
  /// Byte limit for request bodies: 2200000 for legacy-ingest, 1500000 otherwise.
  /// </summary>
  internal static int RequestLimit(string action) { return action == "legacy-ingest" ? 2200000 : 1500000; }
  public Dictionary<string,object> Call(string action,string body,CancellationToken token) {
   token.ThrowIfCancellationRequested();
   // status and targets need a 32-hex lease id; page allows 0 or 1 to 999 with no leading zero, so
   // page=012 fails.
   BatchWire.Require(Regex.IsMatch(action,"\\A(?:lease|ingest|probe|legacy-ingest|(?:status&leaseId=[a-f0-9]{32})|(?:targets&leaseId=[a-f0-9]{32}&page=(?:0|[1-9][0-9]{0,2})))\\z"),"action_invalid");
   bool probe=action=="probe";
   bool ingest=action=="legacy-ingest";
   // probe and legacy-ingest go to fixed mirror actions; the rest append the action to the batches
   // query.
   string url=probe?"https://talrazo.example/loyalty-source-mirror.php?action=branch-probe":ingest?"https://talrazo.example/loyalty-source-mirror.php?action=ingest":"https://talrazo.example/loyalty-source-batches.php?action="+action;
   var req=(HttpWebRequest)WebRequest.Create(url);
   // A null body makes a GET; redirects are not followed.
   req.Method=body==null?"GET":"POST"; req.AllowAutoRedirect=false; req.Timeout=req.ReadWriteTimeout=15000; req.ContentType="application/json; charset=utf-8";
   req.UserAgent="TalraZo-DueSource/2026.10.13.1"; req.Headers["X-MCCC-Agent-Id"]=config.AgentId; req.Headers["X-MCCC-Agent-Key"]=config.Key;
   Action abortRequest=delegate { req.Abort(); };
   using(token.Register(abortRequest)) {
    try {
     if(body!=null) {
      byte[] data=Encoding.UTF8.GetBytes(body); BatchWire.Require(data.Length<=RequestLimit(action),"request_size");
      req.ContentLength=data.Length; using(var o=req.GetRequestStream()) o.Write(data,0,data.Length);
     }
     using(var response=(HttpWebResponse)req.GetResponse()) {
      BatchWire.Require(response.StatusCode==HttpStatusCode.OK,"http_status");
      using(var input=response.GetResponseStream()) using(var output=new MemoryStream()) {
       var buffer=new byte[8192]; int n;
       // The running total is checked before each write, stopping at 1500000 bytes.
       while((n=input.Read(buffer,0,buffer.Length))>0) { token.ThrowIfCancellationRequested(); BatchWire.Require(output.Length+n<=1500000L,"response_size"); output.Write(buffer,0,n); }
       // Throws on invalid UTF-8 instead of replacing bytes.
       string text=new UTF8Encoding(false,true).GetString(output.ToArray());
       var decoded=Local.Json.Deserialize<Dictionary<string,object>>(text);
       BatchWire.Require(BatchWire.B(decoded,"ok"),"source_not_acknowledged");
       return decoded;
      }
     }
    }
    catch(WebException e) {
     // An abort caused by cancellation surfaces as cancellation, not as https_unavailable.
     token.ThrowIfCancellationRequested();
     if(e.Response!=null) e.Response.Dispose();
     throw new BatchError("https_unavailable");
    }
   }
  }
 }
}
