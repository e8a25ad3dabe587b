/*
 * Reads cash-bill top-up evidence from an accounting SQL Server book and delivers it to a CRM
 * endpoint in protected, acknowledged pages. Sync first re-delivers any pending snapshot left on
 * disk, then checks the local sequence and takes a serializable snapshot through Snapshot. It
 * splits the rows into pages, encrypts each page and a pending manifest to disk, and only then
 * calls Deliver. Deliver advances state.json and deletes the files once the CRM confirms
 * completion. A separate static path (SchemaReadiness, SaveReadinessReport) checks each mapped
 * book's columns and uploads schema diagnostics without touching evidence state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace TorroLix {
    public sealed class TopupReader {
        const string Endpoint="https://crm.example/topup-source.php";
        const string EvidenceSql=@"
SELECT TOP(100001) CONVERT(varchar(24),c.DocKey) cashBillKey,COALESCE(CONVERT(varchar(24),p.DocKey),'') paymentKey,c.DocNo cashBillNumber,COALESCE(p.DocNo,'') receiptNumber,c.DocDate,
 c.Ref reference,c.Phone1 phone,c.CreatedTimeStamp createdAt,c.LastModified modifiedAt,p.DocDate paymentDate,p.CreatedTimeStamp paymentCreatedAt,p.LastModified paymentModifiedAt,c.Cancelled cancelled,c.PostToGL posted,
 CASE WHEN NULLIF(c.ToDocType,'') IS NOT NULL OR c.ToDocKey IS NOT NULL THEN 'T' ELSE 'F' END transferred,
 COALESCE(p.Cancelled,'F') paymentCancelled,CASE WHEN p.GLTrxID IS NOT NULL AND p.DocStatus='A' THEN 'T' ELSE 'F' END paymentPosted,
 CASE WHEN p.DocKey=c.ReferPaymentDocKey AND cb.DocKey=p.CBKey AND cb.SourceKey=p.DocKey AND cb.SourceType='RP' AND cb.DocType='OR' AND cb.Cancelled=p.Cancelled AND c.Cancelled=p.Cancelled AND cb.GLTrxID IS NOT NULL AND cb.LocalNetTotal=p.LocalPaymentAmt AND d.DetailTotal=p.LocalPaymentAmt THEN 'T' ELSE 'F' END paymentLinked,
 CASE WHEN COALESCE(d.ReturnedCheque,0)=0 THEN 'F' ELSE 'T' END returnedCheque,
 x.LineCount lineCount,COALESCE(l.N,0) paymentLinkCount,COALESCE(d.DetailCount,0) paymentDetailCount,COALESCE(d.PaymentMethod,'') paymentMethod,COALESCE(x.ItemCode,'') code,COALESCE(x.UOM,'') uom,COALESCE(x.Qty,0) quantity,COALESCE(x.FOCQty,0) focQuantity,
 CASE WHEN EXISTS(SELECT 1 FROM dbo.Item i JOIN dbo.ItemUOM u ON u.ItemCode=i.ItemCode AND u.UOM='UNIT' WHERE i.ItemCode=x.ItemCode AND i.IsActive='T' AND i.StockControl='F' AND i.Discontinued='F' AND i.HasBatchNo='F' AND i.HasSerialNo='F' AND i.BaseUOM='UNIT' AND u.Rate=1) THEN 'T' ELSE 'F' END voucherMasterValid,
 COALESCE(x.UnitPrice,0) unitPrice,COALESCE(x.LocalSubTotal,0) lineTotal,COALESCE(x.DiscountAmt,0) discountAmount,COALESCE(x.ExtraDiscountAmt,0) extraDiscountAmount,COALESCE(x.LocalTax,0) lineTax,
 c.CurrencyCode currency,c.CurrencyRate currencyRate,COALESCE(p.CurrencyCode,'') paymentCurrency,COALESCE(p.ToHomeRate,0) paymentCurrencyRate,COALESCE(c.LocalTax,0) headerTax,COALESCE(c.RoundAdj,0) rounding,
 ABS(COALESCE(c.Footer1LocalAmt,0))+ABS(COALESCE(c.Footer2LocalAmt,0))+ABS(COALESCE(c.Footer3LocalAmt,0)) footerAmount,c.FinalTotal finalTotal,
 COALESCE(p.LocalPaymentAmt,0) paymentAmount,COALESCE(d.DetailTotal,0) paymentDetailTotal,COALESCE(d.DepositApplied,0) depositApplied,COALESCE(p.WithholdingTax,0) withholding,COALESCE(p.RefundAmt,0) refundAmount
FROM dbo.CS c LEFT JOIN dbo.ARPayment p ON p.DocKey=c.ReferPaymentDocKey LEFT JOIN dbo.CB cb ON cb.DocKey=p.CBKey
OUTER APPLY(SELECT COUNT(*) LineCount,MIN(ItemCode) ItemCode,MIN(UOM) UOM,MIN(Qty) Qty,MIN(FOCQty) FOCQty,MIN(UnitPrice) UnitPrice,MIN(LocalSubTotal) LocalSubTotal,MIN(DiscountAmt) DiscountAmt,MIN(ExtraDiscountAmt) ExtraDiscountAmt,MIN(LocalTax) LocalTax FROM dbo.CSDTL WHERE DocKey=c.DocKey)x
OUTER APPLY(SELECT COUNT(*) N FROM dbo.CS WHERE ReferPaymentDocKey=p.DocKey)l
OUTER APPLY(SELECT COUNT(*) DetailCount,MIN(PaymentMethod) PaymentMethod,SUM(LocalPaymentAmt) DetailTotal,SUM(CASE WHEN DepositDocKey IS NOT NULL THEN ABS(LocalPaymentAmt) ELSE 0 END) DepositApplied,MAX(CASE WHEN IsRCHQ='T' THEN 1 ELSE 0 END) ReturnedCheque FROM dbo.ARPaymentDTL WHERE DocKey=p.DocKey)d
WHERE c.DocDate>=@start AND c.DocDate<@end AND (c.Ref LIKE 'GALSAREN-TU-%' OR EXISTS(SELECT 1 FROM dbo.CSDTL v WHERE v.DocKey=c.DocKey AND v.ItemCode IN('Voucher00001','Voucher00002','Voucher00003')))
ORDER BY c.DocKey;";
        /// <summary>
        /// server supplies connection config and agent credentials, profile fixes the book and
        /// workshop, and folder is the per-workshop directory holding pages, the pending manifest
        /// and state.json.
        /// </summary>
        readonly Server server; readonly TopupProfile profile; readonly string folder;
        /// <summary>
        /// Rejects a profile whose workshop or book name fails its pattern or whose coverage start
        /// is not the one fixed value the snapshot query also uses, before any directory is
        /// created.
        /// </summary>
        public TopupReader(Server s,TopupProfile p){server=s;profile=p;
            if(!Regex.IsMatch(p.workshop??"","^[a-z0-9-]{2,80}$")||!Regex.IsMatch(p.book??"","^AED_[A-Z0-9_]{1,76}$")||p.coverageStart!="2026-09-25")throw new InvalidOperationException("Invalid top-up branch mapping.");
            folder=Path.Combine(Local.Folder,"topups",p.workshop);Directory.CreateDirectory(folder);}
        /// <summary>
        /// Returns the lowercase hex SHA-256 of the UTF-8 bytes, 64 characters with the dashes from
        /// BitConverter removed; used for page hashes, the snapshot hash and diagnostic hashes.
        /// </summary>
        public static string Digest(string value){using(SHA256 h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").ToLowerInvariant();}
        /// <summary>
        /// Sends a GET when body is null, otherwise a POST of the JSON body, and returns the parsed
        /// reply only when the status is 200 and its "ok" field is true; any other reply throws.
        /// </summary>
        internal static Dictionary<string,object> Request(Server s,string action,string body){
            // Redirects are not followed, so a 3xx reply surfaces as a failure rather than posting
            // evidence elsewhere.
            HttpWebRequest r=(HttpWebRequest)WebRequest.Create(Endpoint+"?action="+action);r.Method=body==null?"GET":"POST";r.AllowAutoRedirect=false;r.Timeout=45000;r.ReadWriteTimeout=45000;r.ContentType="application/json; charset=utf-8";r.UserAgent="TalraZo-TopupSource/2026.10.13.1";
            r.Headers["X-MCCC-Agent-ID"]=s.Config.AgentId;r.Headers["X-MCCC-Agent-Key"]=s.Config.Key;
            // Body size limits depend on the action: 64,000 bytes for lineage-diagnostics, 300,000
            // for diagnostics and 1,500,000 for everything else, including ingest, which matches
            // the page limit Sync enforces.
            if(body!=null){byte[] b=Encoding.UTF8.GetBytes(body);if(b.Length>(action=="lineage-diagnostics"?64000:action=="diagnostics"?300000:1500000))throw new InvalidOperationException("Top-up evidence page exceeded its limit.");r.ContentLength=b.Length;using(Stream st=r.GetRequestStream())st.Write(b,0,b.Length);}
            // A non-OK reply is converted to a message that says the saved evidence is kept, so
            // callers can leave pending files in place and retry.
            try{using(HttpWebResponse resp=(HttpWebResponse)r.GetResponse())using(StreamReader sr=new StreamReader(resp.GetResponseStream())){var j=Local.Json.Deserialize<Dictionary<string,object>>(sr.ReadToEnd());if(resp.StatusCode!=HttpStatusCode.OK||!j.ContainsKey("ok")||!Convert.ToBoolean(j["ok"]))throw new InvalidOperationException("CRM did not acknowledge top-up evidence.");return j;}}
            catch(WebException e){var err=e.Response as HttpWebResponse;if(err==null)throw;using(err)throw new InvalidOperationException("CRM top-up source HTTP "+(int)err.StatusCode+". Saved evidence retained for retry.");}
        }
        /// <summary>
        /// Fetches the CRM configuration and refuses it unless its schema is 1 and its source host
        /// and instance match this server's config; profiles are round-tripped through JSON to
        /// convert the loose dictionary into typed TopupProfile objects.
        /// </summary>
        public static TopupProfile[] Profiles(Server s){Dictionary<string,object> j=Request(s,"config",null);if(Convert.ToInt32(j["schema"])!=1||Convert.ToString(j["sourceHost"])!=s.Config.SourceHost||Convert.ToString(j["instance"])!=s.Config.Instance)throw new InvalidOperationException("Top-up source identity differs.");return Local.Json.Deserialize<TopupProfile[]>(Local.Json.Serialize(j["profiles"]));}
        /// <summary>
        /// Maps database NULL to an empty string and trims the invariant-culture text, so optional
        /// payment fields read as "" rather than failing.
        /// </summary>
        static string Text(SqlDataReader r,string name){return r[name]==DBNull.Value?"":Convert.ToString(r[name],CultureInfo.InvariantCulture).Trim();}
        /// <summary>
        /// Formats a source amount with a fixed number of places, refusing values that would lose
        /// precision. With places 4 the value must already be exact to 2 decimals: 12.5 gives
        /// "12.5000", but 12.345 rounds to 12.35, differs, and throws. With places 8 the value must
        /// be exact to 8 decimals. Any other places value throws.
        /// </summary>
        public static string SourceDecimal(decimal value,int places){
            switch(places){case 4:case 8:int rounded=places==4?2:8;if(decimal.Round(value,rounded)!=value)throw new InvalidOperationException("A top-up source value needs precision review. It was not rounded or published.");return value.ToString("F"+places,CultureInfo.InvariantCulture);}
            throw new InvalidOperationException("Unexpected top-up precision.");
        }
        /// <summary>
        /// A NULL amount throws instead of defaulting to zero; the query already COALESCEs optional
        /// amounts, so this only trips on columns it leaves nullable such as finalTotal or
        /// currencyRate.
        /// </summary>
        static string Decimal(SqlDataReader r,string name,int places){if(r[name]==DBNull.Value)throw new InvalidOperationException("A required top-up source amount is missing.");return SourceDecimal(Convert.ToDecimal(r[name],CultureInfo.InvariantCulture),places);}
        /// <summary>
        /// Accepts only "T" or "F" after trimming; anything else, including an empty string from
        /// NULL, throws.
        /// </summary>
        static bool Flag(SqlDataReader r,string name){string v=Text(r,name);if(v!="T"&&v!="F")throw new InvalidOperationException("Unknown top-up source status.");return v=="T";}
        /// <summary>
        /// Lists, per dbo table, every column the evidence query reads; MissingColumns checks
        /// against this and SchemaReadiness reports it.
        /// </summary>
        public static Dictionary<string,string[]> RequiredColumns(){return new Dictionary<string,string[]>{
            {"CS",new[]{"DocKey","DocNo","DocDate","Ref","Phone1","CreatedTimeStamp","LastModified","Cancelled","PostToGL","CurrencyCode","CurrencyRate","FinalTotal","LocalTax","RoundAdj","Footer1LocalAmt","Footer2LocalAmt","Footer3LocalAmt","ToDocType","ToDocKey","ReferPaymentDocKey"}},
            {"CSDTL",new[]{"DocKey","DtlKey","ItemCode","UOM","Qty","FOCQty","UnitPrice","LocalSubTotal","DiscountAmt","ExtraDiscountAmt","LocalTax"}},
            {"ARPayment",new[]{"DocKey","DocNo","DocDate","CreatedTimeStamp","LastModified","CurrencyCode","ToHomeRate","LocalPaymentAmt","Cancelled","DocStatus","GLTrxID","CBKey","WithholdingTax","RefundAmt"}},
            {"ARPaymentDTL",new[]{"DocKey","LocalPaymentAmt","DepositDocKey","IsRCHQ","PaymentMethod"}},
            {"CB",new[]{"DocKey","DocType","SourceType","SourceKey","Cancelled","GLTrxID","LocalNetTotal"}},
            {"Item",new[]{"ItemCode","IsActive","StockControl","Discontinued","HasBatchNo","HasSerialNo","BaseUOM"}},
            {"ItemUOM",new[]{"ItemCode","UOM","Rate"}}};}
        /// <summary>
        /// Converts a sys.columns max_length in bytes to characters: -2 for non-text types, -1 for
        /// MAX (negative length), half the bytes for n-types. For example, nvarchar with 80 bytes
        /// gives 40 and varchar with 30 gives 30.
        /// </summary>
        public static int ReferenceCapacity(string type,int bytes){if(type!="nvarchar"&&type!="nchar"&&type!="varchar"&&type!="char")return -2;return bytes<0?-1:(type.StartsWith("n")?bytes/2:bytes);}
        /// <summary>
        /// MAX columns fit, as do text columns of at least 40 characters; non-text (-2) never fits.
        /// </summary>
        public static bool ReferenceFits(string type,int bytes){int chars=ReferenceCapacity(type,bytes);return chars==-1||chars>=40;}
        /// <summary>
        /// For each required table, reads its dbo columns inside the caller's transaction and
        /// records each absent column as "Table.Column". A missing table therefore reports all its
        /// required columns. CS.Ref is additionally checked for text capacity.
        /// </summary>
        static List<string> MissingColumns(SqlConnection c,SqlTransaction tx){
            var missing=new List<string>();foreach(KeyValuePair<string,string[]> need in RequiredColumns()){var present=new HashSet<string>(StringComparer.Ordinal);using(SqlCommand x=new SqlCommand("SELECT c.name,c.max_length,TYPE_NAME(c.system_type_id) FROM sys.columns c JOIN sys.tables t ON t.object_id=c.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name='dbo' AND t.name=@table",c,tx)){x.CommandTimeout=20;x.Parameters.Add("@table",SqlDbType.NVarChar,128).Value=need.Key;using(SqlDataReader r=x.ExecuteReader())while(r.Read()){string name=Convert.ToString(r[0]);present.Add(name);if(need.Key=="CS" && name=="Ref"){string type=Convert.ToString(r[2]);int bytes=Convert.ToInt32(r[1]);if(!ReferenceFits(type,bytes))missing.Add("CS.Ref requires a text field of at least 40 characters");}}}foreach(string col in need.Value)if(!present.Contains(col))missing.Add(need.Key+"."+col);}return missing;}
        /// <summary>
        /// Throws with the full list of missing columns so a snapshot is never taken against an
        /// incompatible book.
        /// </summary>
        static void VerifySchema(SqlConnection c,SqlTransaction tx){var missing=MissingColumns(c,tx);if(missing.Count>0)throw new InvalidOperationException("Top-up schema unsupported: "+String.Join(", ",missing.ToArray())+". No partial evidence published.");}
        /// <summary>
        /// Collects column metadata for a fixed set of dbo tables. TOP(5001) with the 5000-row
        /// check means overflow throws instead of yielding a truncated report.
        /// </summary>
        internal static List<Dictionary<string,object>> SchemaColumns(SqlConnection c,SqlTransaction tx){var rows=new List<Dictionary<string,object>>();using(SqlCommand x=new SqlCommand("SELECT TOP(5001) t.name TableName,c.column_id,c.name ColumnName,TYPE_NAME(c.system_type_id) SystemType,ut.name UserType,c.max_length,c.precision,c.scale,c.is_nullable FROM sys.columns c JOIN sys.tables t ON t.object_id=c.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.types ut ON ut.user_type_id=c.user_type_id WHERE s.name='dbo' AND t.name IN('CS','CSDTL','ARPayment','ARPaymentDTL','CB','ARRefund','ARRefundDTL','ARRefundKnockOff','ARRefundKnockOffDetail','ARCN','CN','CNDTL','Item','ItemUOM','ARPaymentKnockOff','ARInvoice') ORDER BY t.name,c.column_id",c,tx)){x.CommandTimeout=25;using(SqlDataReader r=x.ExecuteReader())while(r.Read()){if(rows.Count>=5000)throw new InvalidOperationException("Schema metadata exceeded the report limit. No partial book report recorded.");rows.Add(new Dictionary<string,object>{{"table",Text(r,"TableName")},{"ordinal",Convert.ToInt32(r["column_id"])},{"column",Text(r,"ColumnName")},{"systemType",Text(r,"SystemType")},{"userType",Text(r,"UserType")},{"maxLengthBytes",Convert.ToInt32(r["max_length"])},{"precision",Convert.ToInt32(r["precision"])},{"scale",Convert.ToInt32(r["scale"])},{"nullable",Convert.ToBoolean(r["is_nullable"])}});}}return rows;}
        /// <summary>
        /// Checks every mapped profile. A bad name pattern or a book already seen is recorded as
        /// mapping_needs_review without connecting. Any connection or query error becomes an error
        /// row rather than stopping the loop. activationAllowed is always false, and
        /// allMappedColumnsReadable also needs at least one branch row.
        /// </summary>
        public static Dictionary<string,object> SchemaReadiness(Server s){var rows=new List<object>();bool ok=true;var books=new HashSet<string>(StringComparer.Ordinal);foreach(Profile p in s.Profiles()){if(!Regex.IsMatch(p.book??"","^AED_[A-Z0-9_]{1,76}$")||!Regex.IsMatch(p.workshop??"","^[a-z0-9-]{2,80}$")||!books.Add(p.book)){ok=false;rows.Add(new{workshop=p.workshop,book=p.book,readable=false,status="mapping_needs_review"});continue;}try{using(SqlConnection c=Local.Open(s.Config,p.book))using(SqlTransaction tx=c.BeginTransaction(IsolationLevel.Serializable)){var missing=MissingColumns(c,tx);var columns=SchemaColumns(c,tx);int refCapacity=-2;foreach(Dictionary<string,object> col in columns)if(Convert.ToString(col["table"])=="CS"&&Convert.ToString(col["column"])=="Ref"){int bytes=Convert.ToInt32(col["maxLengthBytes"]);refCapacity=ReferenceCapacity(Convert.ToString(col["systemType"]),bytes);}tx.Commit();if(missing.Count>0)ok=false;rows.Add(new{workshop=p.workshop,book=p.book,readable=missing.Count==0,missing=missing.ToArray(),refCapacity=refCapacity,columnCount=columns.Count,columns=columns,diagnosticUploaded=false,needsReview=false});}}catch(Exception x){ok=false;rows.Add(new{workshop=p.workshop,book=p.book,readable=false,error=Local.SafeError(x),diagnosticUploaded=false,needsReview=false});}}return new Dictionary<string,object>{{"schema",1},{"connectorVersion",Local.Version},{"sourceHost",s.Config.SourceHost},{"instance",s.Config.Instance},{"checkedAt",DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture)},{"branchCount",rows.Count},{"allMappedColumnsReadable",ok&&rows.Count>0},{"activationAllowed",false},{"requiredColumns",RequiredColumns()},{"branches",rows}};}
        /// <summary>
        /// Writes the readiness report with CreateNew so an existing file is never overwritten. For
        /// each branch, columns are flattened into arrays in a fixed field order before hashing, so
        /// the hash the CRM echoes back can be compared exactly. A branch without columns is sent
        /// with status failed and an empty list.
        /// </summary>
        public static Dictionary<string,object> SaveReadinessReport(){Config cfg=Local.Load();if(cfg==null||String.IsNullOrEmpty(cfg.AgentId))throw new InvalidOperationException("Use the enrolled AutoCount server account for the read-only readiness check.");Dictionary<string,object> report=SchemaReadiness(new Server(cfg));string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal),"TalraZo","AutoCount");Directory.CreateDirectory(folder);string path=Path.Combine(folder,"topup-schema-readiness-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff",CultureInfo.InvariantCulture)+".json");using(var f=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None))using(var w=new StreamWriter(f,new UTF8Encoding(false)))w.Write(Local.Json.Serialize(report));var uploads=new List<object>();int done=0;Server server=new Server(cfg);foreach(var branch in Local.Json.Deserialize<Dictionary<string,object>[]>(Local.Json.Serialize(report["branches"]))){try{List<object> columns=new List<object>();if(branch.ContainsKey("columns"))foreach(var col in Local.Json.Deserialize<Dictionary<string,object>[]>(Local.Json.Serialize(branch["columns"])))columns.Add(new object[]{col["table"],col["ordinal"],col["column"],col["systemType"],col["userType"],col["maxLengthBytes"],col["precision"],col["scale"],col["nullable"]});string columnJson=Local.Json.Serialize(columns);string hash=Digest(columnJson);bool schemaComplete=branch.ContainsKey("columns");var form=new{schema=1,sourceHost=cfg.SourceHost,instance=cfg.Instance,workshop=Convert.ToString(branch["workshop"]),book=Convert.ToString(branch["book"]),checkedAt=Convert.ToString(report["checkedAt"]),connector=Local.Version,status=schemaComplete?"complete":"failed",columnData=columnJson,payloadHash=hash};
            // The acknowledgement must echo workshop, book, check time and column hash; a mismatch
            // counts as a failed upload for that branch only.
            var ack=Request(server,"diagnostics",Local.Json.Serialize(form));if(Convert.ToString(ack["workshop"])!=form.workshop||Convert.ToString(ack["book"])!=form.book||Convert.ToString(ack["checkedAt"])!=form.checkedAt||Convert.ToString(ack["columnsHash"])!=hash)throw new InvalidOperationException("Schema diagnostic acknowledgment differs. Local report retained.");done++;uploads.Add(new{workshop=form.workshop,uploaded=true,acknowledgement=Convert.ToString(ack["payloadHash"])});
            }catch(Exception x){uploads.Add(new{workshop=Convert.ToString(branch["workshop"]),uploaded=false,error=Local.SafeError(x)});}}
            // Rewrites the same report file atomically with upload results, then prints and
            // returns its path.
            report["diagnosticUploads"]=uploads;report["diagnosticUploaded"]=done;Local.Atomic(path,Encoding.UTF8.GetBytes(Local.Json.Serialize(report)));Console.WriteLine(path);report["reportPath"]=path;return report;}
        /// <summary>
        /// Builds the evidence rows for one book inside a serializable transaction, so the schema
        /// check and the query see one consistent state.
        /// </summary>
        List<Dictionary<string,object>> Snapshot(DateTime end){
            var rows=new List<Dictionary<string,object>>();
            using(SqlConnection c=Local.Open(server.Config,profile.book))using(SqlTransaction tx=c.BeginTransaction(IsolationLevel.Serializable)){VerifySchema(c,tx);
                // The end parameter is the day after the given date, so bills dated on the end
                // date itself are included by the query's exclusive upper bound.
                using(SqlCommand x=new SqlCommand(EvidenceSql,c,tx)){x.CommandTimeout=25;x.Parameters.Add("@start",SqlDbType.DateTime).Value=new DateTime(2026,9,25);x.Parameters.Add("@end",SqlDbType.DateTime).Value=end.AddDays(1);
                    using(SqlDataReader r=x.ExecuteReader())while(r.Read()){
                        // Reaching 100,000 rows means the query returned its extra row, so the
                        // whole snapshot is abandoned rather than sent incomplete.
                        if(rows.Count>=100000)throw new InvalidOperationException("Top-up evidence limit reached. No partial snapshot published.");
                        Dictionary<string,object> d=new Dictionary<string,object>{{"book",profile.book},{"workshop",profile.workshop}};
                        foreach(string f in new[]{"cashBillKey","paymentKey","cashBillNumber","receiptNumber","reference","phone","code","uom","currency","paymentCurrency","paymentMethod"})d[f]=Text(r,f);
                        d["date"]=Convert.ToDateTime(r["DocDate"]).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);d["paymentDate"]=r["paymentDate"]==DBNull.Value?"":Convert.ToDateTime(r["paymentDate"]).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
                        // Payment timestamps are optional and become "" when NULL; the fixed
                        // offset is appended to the stored value without converting it.
                        foreach(string f in new[]{"paymentCreatedAt","paymentModifiedAt"})d[f]=r[f]==DBNull.Value?"":Convert.ToDateTime(r[f]).ToString("yyyy-MM-ddTHH:mm:ss.fff",CultureInfo.InvariantCulture)+"+08:00";
                        // Cash-bill creation and modification timestamps are required; a NULL
                        // aborts the snapshot.
                        foreach(string f in new[]{"createdAt","modifiedAt"}){if(r[f]==DBNull.Value)throw new InvalidOperationException("Top-up source timestamp missing.");d[f]=Convert.ToDateTime(r[f]).ToString("yyyy-MM-ddTHH:mm:ss.fff",CultureInfo.InvariantCulture)+"+08:00";}
                        foreach(string f in new[]{"cancelled","posted","transferred","paymentCancelled","paymentPosted","paymentLinked","returnedCheque","voucherMasterValid"})d[f]=Flag(r,f);
                        foreach(string f in new[]{"lineCount","paymentLinkCount","paymentDetailCount"})d[f]=Convert.ToInt32(r[f]);
                        // Money fields use 4 places, which SourceDecimal only accepts when the
                        // value is exact to 2 decimals.
                        foreach(string f in new[]{"unitPrice","lineTotal","discountAmount","extraDiscountAmount","lineTax","headerTax","rounding","footerAmount","finalTotal","paymentAmount","paymentDetailTotal","depositApplied","withholding","refundAmount"})d[f]=Decimal(r,f,4);
                        // Quantities and rates use 8 places and must be exact to 8 decimals.
                        foreach(string f in new[]{"quantity","focQuantity","currencyRate","paymentCurrencyRate"})d[f]=Decimal(r,f,8);rows.Add(d);
                    }}
                tx.Commit();}
            return rows;
        }
        /// <summary>
        /// Page files are named by snapshot id plus a four-digit page index, for example
        /// id-0003.dpapi, and stored encrypted under folder/pages.
        /// </summary>
        string PagePath(string id,int page){return Path.Combine(folder,"pages",id+"-"+page.ToString("D4")+".dpapi");}
        /// <summary>
        /// Sends each stored page in order and requires every acknowledgement to echo the
        /// manifest's sequence, snapshot id and page index. Only the last page's "complete" flag
        /// decides success, since done is overwritten on each page.
        /// </summary>
        void Deliver(TopupPending p){
            // Snapshot ids are 32 lowercase hex digits, the form of Guid "N" formatting, and page
            // counts must fall between 1 and 400.
            if(!Regex.IsMatch(p.SnapshotId??"","^[a-f0-9]{32}$")||p.Pages<1||p.Pages>400)throw new InvalidOperationException("Invalid pending top-up manifest.");
            bool done=false;
            for(int i=0;i<p.Pages;i++){string body=Local.Unprotect<string>(PagePath(p.SnapshotId,i));var ack=Request(server,"ingest",body);if(Convert.ToInt64(ack["sequence"])!=p.Sequence||Convert.ToString(ack["snapshotId"])!=p.SnapshotId||Convert.ToInt32(ack["page"])!=i)throw new InvalidOperationException("Top-up acknowledgment differs. Evidence retained.");done=Convert.ToBoolean(ack["complete"]);}
            if(!done)throw new InvalidOperationException("CRM has not confirmed the complete top-up snapshot.");
            // state.json is written before the pending manifest and pages are deleted. If deletion
            // is interrupted, the next Sync finds the manifest and re-delivers the same snapshot.
            Local.Atomic(Path.Combine(folder,"state.json"),Encoding.UTF8.GetBytes(Local.Json.Serialize(new State{Sequence=p.Sequence})));File.Delete(Path.Combine(folder,"pending.dpapi"));for(int i=0;i<p.Pages;i++)File.Delete(PagePath(p.SnapshotId,i));
        }
        /// <summary>
        /// Runs one delivery cycle and returns a summary line for the branch.
        /// </summary>
        public string Sync(){
            // A leftover pending snapshot is delivered first, and its sequence then replaces the
            // profile's as the base for the new snapshot.
            string pending=Path.Combine(folder,"pending.dpapi");long seq=profile.sequence;if(File.Exists(pending)){var p=Local.Unprotect<TopupPending>(pending);Deliver(p);seq=p.Sequence;}
            // A state.json sequence that differs from the base is treated as divergence and stops
            // the sync without sending anything new.
            string state=Path.Combine(folder,"state.json");if(File.Exists(state)&&Local.Json.Deserialize<State>(File.ReadAllText(state)).Sequence!=seq)throw new InvalidOperationException("Top-up sequence differs. Retain protected state for recovery.");
            // The coverage end is today's date in the named system time zone. Rows go into pages
            // of 250, so 600 rows give pages of 250, 250 and 100. An empty snapshot still sends
            // one "[]" page. The snapshot hash is the digest of the concatenated page digests.
            DateTime end=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Singapore Standard Time").Date;string at=DateTime.UtcNow.ToString("o",CultureInfo.InvariantCulture);var rows=Snapshot(end);var pages=new List<string>();for(int i=0;i<rows.Count;i+=250)pages.Add(Local.Json.Serialize(rows.GetRange(i,Math.Min(250,rows.Count-i))));if(pages.Count==0)pages.Add("[]");var whole=new StringBuilder();foreach(string p in pages)whole.Append(Digest(p));string id=Guid.NewGuid().ToString("N"),snapshotHash=Digest(whole.ToString());
            // Every page carries the same header and sequence base plus one. Each form is checked
            // against the ingest size limit and encrypted to disk before any is sent.
            for(int i=0;i<pages.Count;i++){string form=Local.Json.Serialize(new{schema=1,sourceHost=server.Config.SourceHost,instance=server.Config.Instance,workshop=profile.workshop,book=profile.book,sequence=seq+1,snapshotId=id,createdAt=at,coverageStart=profile.coverageStart,coverageEnd=end.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),rowCount=rows.Count,pageCount=pages.Count,snapshotHash=snapshotHash,page=i,rows=pages[i]});if(Encoding.UTF8.GetByteCount(form)>1500000)throw new InvalidOperationException("Top-up page exceeds its limit. No partial evidence submitted.");Local.Protect(PagePath(id,i),form);}
            // The manifest is written only after all pages exist on disk, so a pending manifest
            // always refers to a complete set of pages.
            var pend=new TopupPending{Sequence=seq+1,SnapshotId=id,Pages=pages.Count};Local.Protect(pending,pend);Deliver(pend);
            return profile.branchName+": "+rows.Count+" top-up evidence entries checked (activation requires CRM review)";
        }
    }
}
