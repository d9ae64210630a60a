/*
 * Keeps a per-camera local archive of traffic records as JSON index files and row-shard files
 * under the data folder's traffic-archive directory. Each file is tied to a bucket hash of the
 * camera identity, source and plate. LoadArchiveLocal reads the matching indexes, gathers rows
 * from windows that overlap the request and records which time ranges those windows cover.
 * CommitArchiveLocal splits a range into calendar days before storing it, and ArchiveLocalGaps
 * turns covered ranges into the sub-ranges still missing. Both LoadArchiveLocal and
 * CommitArchiveLocal lock ArchiveLocalStoreGate, so the two never run at once. ArchiveAvailability
 * runs under the main gate and answers month-calendar queries, either directly from application
 * events or through cached background availability jobs.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal partial class AppService : IDisposable {
 /// <summary>
 /// The lock object is created lazily; CompareExchange installs it only while the field is still
 /// null, so threads racing here all end up locking the same instance.
 /// </summary>
 private object ArchiveLocalStoreGate { get { if(archiveLocalStoreGate==null) Interlocked.CompareExchange(ref archiveLocalStoreGate,new object(),null); return archiveLocalStoreGate; } }
 /// <summary>
 /// Runs the value through RecordVersion, then swaps + and / for - and _ and drops = padding, so
 /// the text can be used inside file names such as index_&lt;bucket&gt;.json.
 /// </summary>
 static string ArchiveLocalHash(string t) => RecordVersion(new Dictionary<string,object>{["value"]=t}).Replace('+','-').Replace('/','_').TrimEnd('=');
 string ArchiveLocalIdentity(Cam c,string source="") {
  var fields=new Dictionary<string,object>{["id"]=c.id,["vendor"]=c.vendor,["ip"]=c.ip,["httpPort"]=c.httpPort,["sdkPort"]=c.sdkPort,["channel"]=c.channel};
  // Snapshot reads from a camera that IsHik rejects and that uses the sdk reader get an extra
  // provider field, so their identity and bucket differ from the same camera's other readers.
  if(source=="snapshots"&&!IsHik(c)&&c.reader=="sdk") fields["dahuaAnprProvider"]="sdk";
  return RecordVersion(fields);
 }
 /// <summary>
 /// Cuts off sub-second ticks, so 12:00:05.734 becomes 12:00:05 and stored times compare at
 /// whole-second precision.
 /// </summary>
 static DateTime ArchiveLocalSecond(DateTime d)=>new DateTime(d.Ticks-d.Ticks%TimeSpan.TicksPerSecond);
 static string ArchiveLocalStamp(DateTime d)=>ArchiveLocalSecond(d).ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture);
 /// <summary>
 /// Accepts only the exact format ArchiveLocalStamp writes; any other text is treated as a damaged
 /// archive and throws instead of returning a default.
 /// </summary>
 static DateTime ArchiveLocalTime(string s) {
  DateTime d;
  if(!DateTime.TryParseExact(s,"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out d)) throw new IOException("The saved traffic archive contains an invalid date.");
  return d;
 }
 string ArchiveLocalFolder(Cam c) {
  // The id becomes a folder name, so it must be 1 to 80 letters, digits, underscores or hyphens,
  // which keeps separators and dot segments out of the path.
  if(!Regex.IsMatch(c.id??"","^[a-zA-Z0-9_-]{1,80}$")) throw new IOException("Invalid saved archive camera identity.");
  return Path.Combine(dataDir,"traffic-archive",c.id);
 }
 /// <summary>
 /// Identity, source and plate are joined with newlines before hashing; ValidateArchiveBackupText
 /// rebuilds the same string to check each file's bucket field.
 /// </summary>
 string ArchiveLocalBucket(Cam c,string source,string plate)=>ArchiveLocalHash(ArchiveLocalIdentity(c,source)+"\n"+source+"\n"+plate);
 /// <summary>
 /// Throws IOException for any archive file whose relative name, size or contents differ from the
 /// shape this store writes; ReadArchiveLocalDocument calls it on every read, with text capped at
 /// 8388608 UTF-8 bytes.
 /// </summary>
 void ValidateArchiveBackupText(string name,string text) {
  if(!Regex.IsMatch(name??"","^traffic-archive/[a-zA-Z0-9_-]{1,80}/[a-zA-Z0-9_-]{1,100}\\.json$")||text==null||Encoding.UTF8.GetByteCount(text)>8388608)
   throw new IOException("Invalid traffic archive backup file.");
  var doc=Json().Deserialize<ArchiveLocalDocument>(text);
  // Once the name regex has passed, the split always yields the folder literal, the camera id and
  // the file name.
  var parts=name.Split('/');
  // The header must name the same camera as its folder and carry format 1, a plate of at most 32
  // bytes, and a 43-character bucket equal to the hash recomputed from identity, source and plate.
  // Both lists must be present; an empty plate passes.
  if(doc==null||doc.product!="Parking Business"||doc.format!=1||doc.cameraId!=parts[1]||string.IsNullOrEmpty(doc.identity)||doc.identity.Length>128||!Regex.IsMatch(doc.bucket??"","^[a-zA-Z0-9_-]{43}$")||(doc.source!="snapshots"&&doc.source!="parking")||doc.plate==null||Encoding.UTF8.GetByteCount(doc.plate)>32||doc.bucket!=ArchiveLocalHash(doc.identity+"\n"+doc.source+"\n"+doc.plate)||doc.windows==null||doc.rows==null)
   throw new IOException("Invalid traffic archive backup header.");
  if(doc.kind=="archive-index") {
   // An index file must be named index_<bucket>.json, list at most 4096 windows and contain no
   // rows.
   if(parts[2]!="index_"+doc.bucket+".json"||doc.windows.Count>4096||doc.rows.Count!=0) throw new IOException("Invalid saved archive index.");
   foreach(var window in doc.windows) {
    DateTime start=ArchiveLocalTime(window.start),end=ArchiveLocalTime(window.end);DateTime utc;
    // Each window needs an end no earlier than its start, a parsable checkedUtc, and at most 256
    // distinct shard names. A shard name may start with the full bucket or with only its first 16
    // characters.
    if(end<start||!DateTime.TryParse(window.checkedUtc,out utc)||window.shards==null||window.shards.Count>256||window.shards.Distinct(StringComparer.Ordinal).Count()!=window.shards.Count||window.shards.Any(shard=>!Regex.IsMatch(shard??"","^rows_(?:"+doc.bucket+"|"+doc.bucket.Substring(0,16)+")_[a-zA-Z0-9_-]{1,50}\\.json$"))) throw new IOException("Invalid saved archive coverage.");
   }
  } else if(doc.kind=="archive-rows") {
   // A row shard needs the same full-or-16-character bucket prefix in its name, no windows and at
   // most 50000 rows.
   if(!Regex.IsMatch(parts[2],"^rows_(?:"+doc.bucket+"|"+doc.bucket.Substring(0,16)+")_[a-zA-Z0-9_-]{1,50}\\.json$")||doc.windows.Count!=0||doc.rows.Count>50000) throw new IOException("Invalid saved archive record shard.");
   foreach(var row in doc.rows) {
    DateTime captured;
    // Each row is limited to 1024 fields, with keys of up to 1024 characters and values of up to
    // 1048576 characters. It must also have a parsable CapturedAt, which ArchiveLocalRowKey parses
    // later.
    if(row==null||row.Count>1024||!DateTime.TryParse(Value(row,"CapturedAt"),out captured)||row.Any(field=>field.Key==null||field.Key.Length>1024||(field.Value!=null&&field.Value.Length>1048576)))
     throw new IOException("Invalid saved traffic archive record.");
   }
  } else throw new IOException("Unsupported saved archive file.");
 }
 /// <summary>
 /// Maps the relative name onto dataDir with the platform separator and reads it through
 /// ProtectedLocalFile. It then validates the text and deserializes it again for the caller; bad
 /// ids or file names fail inside the validation.
 /// </summary>
 ArchiveLocalDocument ReadArchiveLocalDocument(string cameraId,string file) {
  string backupName="traffic-archive/"+cameraId+"/"+file;
  var text=ProtectedLocalFile.Read(Path.Combine(dataDir,backupName.Replace('/',Path.DirectorySeparatorChar)));
  ValidateArchiveBackupText(backupName,text);
  return Json().Deserialize<ArchiveLocalDocument>(text);
 }
 /// <summary>
 /// Returns an empty result when the camera has no folder. Every index is read and validated before
 /// the filter below, so one damaged index makes the whole load throw.
 /// </summary>
 ArchiveLocalLoaded LoadArchiveLocal(Cam c,string source,DateTime start,DateTime end,string plate) {
  lock(ArchiveLocalStoreGate) {
  var result=new ArchiveLocalLoaded();var accumulator=new ArchiveLocalAccumulator();
  string folder=ArchiveLocalFolder(c);
  if(!Directory.Exists(folder)) return result;
  string identity=ArchiveLocalIdentity(c,source);
  // Each index can be listed both as .json and .json.braranix. The .braranix suffix is stripped and names
  // are de-duplicated, so each index is read once under its .json name.
  string[] files=Directory.GetFiles(folder,"index_*.json*").Select(path=>Path.GetFileName(path)).Where(file=>file.EndsWith(".json",StringComparison.Ordinal)||file.EndsWith(".json.braranix",StringComparison.Ordinal)).Select(file=>file.EndsWith(".braranix",StringComparison.Ordinal)?file.Substring(0,file.Length-9):file).Distinct(StringComparer.Ordinal).ToArray();
  foreach(var file in files) {
   var doc=ReadArchiveLocalDocument(c.id,file);
   // Indexes for another identity or source are skipped. An index with an empty plate serves every
   // plate query, while a non-empty one serves only an exact match.
   if(doc.kind!="archive-index"||doc.identity!=identity||doc.source!=source||(doc.plate!=""&&doc.plate!=plate)) continue;
   result.indexes.Add(doc);
   DateTime observed,checkedUtc;
   // Projects the camera clock forward by the time elapsed since it was checked: observed 10:00
   // and checked five minutes ago gives 10:05. Across several indexes the latest projection is
   // kept.
   if(DateTime.TryParse(doc.cameraClock,out observed)&&DateTime.TryParse(doc.clockCheckedUtc,null,DateTimeStyles.RoundtripKind,out checkedUtc)) {
    DateTime projected=observed.Add(DateTime.UtcNow-checkedUtc.ToUniversalTime());
    if(!result.clock.HasValue||projected>result.clock.Value) result.clock=projected;
   }
   foreach(var w in doc.windows) {
    DateTime wstart=ArchiveLocalTime(w.start),wend=ArchiveLocalTime(w.end);
    // Only windows lying entirely outside start..end are skipped; a 09:00–10:00 window against a
    // 10:00–11:00 request touches at 10:00 and is read.
    if(wend<start||wstart>end) continue;
    accumulator.AddBatch(ReadArchiveLocalWindow(c,doc,w,start,end,plate));
    // Coverage stores the window's full bounds, not just the part inside start..end.
    result.coverage.Add(new KeyValuePair<DateTime,DateTime>(wstart,wend));
   }
  }
  // Rows from all windows pass through one accumulator, the same merging MergeArchiveLocalRows
  // performs for separate batches.
  result.rows=accumulator.Finish();
  return result;
  }
 }
 /// <summary>
 /// When Value yields an id from RecNo, FilePath, id, ID or UUID, the key is native|id|CapturedAt
 /// ticks|plate. Otherwise it hashes the key-sorted JSON of every field except CameraName, so field
 /// order and camera renames do not change the key.
 /// </summary>
 static string ArchiveLocalRowKey(Dictionary<string,string> row) {
  string id=Value(row,"RecNo","FilePath","id","ID","UUID");
  var fields=new SortedDictionary<string,string>(row.Where(field=>field.Key!="CameraName").ToDictionary(field=>field.Key,field=>field.Value));
  string captured=DateTime.Parse(Value(row,"CapturedAt")).Ticks.ToString(CultureInfo.InvariantCulture);
  string plate=Value(row,"PlateNumber");
  return id!=""?"native|"+id+"|"+captured+"|"+plate:"row|"+ArchiveLocalHash(Json().Serialize(fields));
 }
 /// <summary>
 /// An id that parses as a long, such as 12345, gives record-number. Any other non-empty id gives
 /// file-or-native-string, and a row with no id gives the empty string.
 /// </summary>
 static string ArchiveLocalNativeNamespace(Dictionary<string,string> row) {
  string id=Value(row,"RecNo","FilePath","id","ID","UUID");
  if(id=="") return "";
  long number;
  return long.TryParse(id,out number)?"record-number":"file-or-native-string";
 }
 static List<Dictionary<string,string>> MergeArchiveLocalRows(IEnumerable<List<Dictionary<string,string>>> batches) {
  var accumulator=new ArchiveLocalAccumulator();
  foreach(var batch in batches) accumulator.AddBatch(batch);
  return accumulator.Finish();
 }
 /// <summary>
 /// Sorts by start and joins ranges that overlap or touch at one-second resolution. For example,
 /// 10:00:00–10:00:09 followed by 10:00:10–10:00:20 becomes 10:00:00–10:00:20, while a start of
 /// 10:00:11 stays separate.
 /// </summary>
 static List<KeyValuePair<DateTime,DateTime>> MergeArchiveLocalRanges(IEnumerable<KeyValuePair<DateTime,DateTime>> ranges) {
  var merged=new List<KeyValuePair<DateTime,DateTime>>();
  foreach(var r in ranges.OrderBy(r=>r.Key)) {
   if(merged.Count==0||r.Key>merged[merged.Count-1].Value.AddTicks(TimeSpan.TicksPerSecond)) merged.Add(r);
   else {
    var last=merged[merged.Count-1];
    // Keeps the larger end, so a range lying wholly inside the previous one does not shrink it.
    merged[merged.Count-1]=new KeyValuePair<DateTime,DateTime>(last.Key,r.Value>last.Value?r.Value:last.Value);
   }
  }
  return merged;
 }
 /// <summary>
 /// Moves a cursor from start across the merged coverage and emits each uncovered stretch as
 /// inclusive second bounds. For start 10:00:00, end 10:59:59 and coverage 10:10:00–10:20:00, it
 /// returns 10:00:00–10:09:59 and 10:20:01–10:59:59. Empty coverage returns start..end.
 /// </summary>
 static List<KeyValuePair<DateTime,DateTime>> ArchiveLocalGaps(DateTime start,DateTime end,IEnumerable<KeyValuePair<DateTime,DateTime>> coverage) {
  var gaps=new List<KeyValuePair<DateTime,DateTime>>();DateTime cursor=start;
  foreach(var c in MergeArchiveLocalRanges(coverage)) {
   if(c.Value<cursor||c.Key>end) continue;
   if(c.Key>cursor) gaps.Add(new KeyValuePair<DateTime,DateTime>(cursor,c.Key.AddTicks(-TimeSpan.TicksPerSecond)));
   // Coverage that reaches end leaves nothing uncovered, so the trailing gap is never added.
   if(c.Value>=end) return gaps;
   cursor=c.Value.AddTicks(TimeSpan.TicksPerSecond);
  }
  if(cursor<=end) gaps.Add(new KeyValuePair<DateTime,DateTime>(cursor,end));
  return gaps;
 }
 /// <summary>
 /// Commits one call per calendar day, clipping the first day to from and the last to to, each with
 /// only the rows SnapshotMatches puts in that day. For example, 22:00 on one day to 03:00 two days
 /// later gives 22:00–23:59:59, a full middle day, then 00:00–03:00.
 /// </summary>
 void CommitArchiveLocal(Cam c,string source,string plate,DateTime from,DateTime to,List<Dictionary<string,string>> rows,DateTime? clock,long epoch) {
  lock(ArchiveLocalStoreGate) {
  for(DateTime day=from.Date;day<=to.Date;day=day.AddDays(1)) {
   DateTime dayStart=day<from?from:day,dayEnd=day.AddDays(1).AddTicks(-TimeSpan.TicksPerSecond);
   if(dayEnd>to) dayEnd=to;
   CommitArchiveLocalDay(c,source,plate,dayStart,dayEnd,rows.Where(row=>SnapshotMatches(row,dayStart,dayEnd,plate)).ToList(),clock,epoch);
  }
  }
 }
 object ArchiveAvailability(Dictionary<string,object> b) {
  lock(gate) {
  // Once the service has stopped, new calendar requests are refused.
  if(stopped) throw new Exception("Parking Business is closing. Reopen the program before retrying.");
   DateTime month;
   if(!DateTime.TryParseExact(S(b,"month"),"yyyy-MM",CultureInfo.InvariantCulture,DateTimeStyles.None,out month)) throw new Exception("Choose a valid calendar month.");
   var camera=Find(S(b,"id"));string plate=S(b,"plate").Trim();
   // Plates longer than 32 UTF-8 bytes (31 for cameras IsHik rejects), or containing control
   // characters or any of * ? [ ], are rejected.
   if(Encoding.UTF8.GetByteCount(plate)>(IsHik(camera)?32:31)||plate.Any(ch=>char.IsControl(ch)||"*?[]".IndexOf(ch)>=0)) throw new Exception("Enter a plate without wildcard characters.");
   // The application source is answered at once under parkingGate, covering the month through
   // 23:59:59 of its last day. A day is has-data when an event's time starts with that yyyy-MM-dd;
   // no job is created.
   if(S(b,"source")=="application") {
    int days=DateTime.DaysInMonth(month.Year,month.Month);HashSet<string> found;
    lock(parkingGate) found=new HashSet<string>(ApplicationArchiveEvents(camera,month,month.AddDays(days-1).AddHours(23).AddMinutes(59).AddSeconds(59),plate).Select(item=>item.time.Substring(0,10)));
    return new{cameraId=camera.id,month=S(b,"month"),plate,loading=false,days=Enumerable.Range(0,days).Select(offset=>{string date=month.AddDays(offset).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);return new{date,status=found.Contains(date)?"has-data":"empty"};}).ToArray()};
   }
   DateTime utc=DateTime.UtcNow;
   // A camera or filter edit may leave an obsolete background probe running.
   // Retire those probes so the next calendar view does not remain behind them.
   foreach(var item in archiveAvailabilityJobs.Values.ToArray()) {
    if(!ArchiveAvailabilityCurrent(item)&&!item.complete) StopArchiveAvailability(item,"Calendar availability is no longer current.");
    // Finished jobs are dropped two minutes after finishing, the same span as the cacheSeconds=120
    // returned below.
    if(!item.running&&item.complete&&utc-item.finishedUtc>=TimeSpan.FromMinutes(2)) archiveAvailabilityJobs.Remove(item.key);
   }
   string identity=ArchiveAvailabilityIdentity(camera);
   // The key combines identity, month and plate, so each such combination has at most one job in
   // the table.
   string key=RecordVersion(new Dictionary<string,object>{["identity"]=identity,["month"]=S(b,"month"),["plate"]=plate});
   bool refresh=String.Equals(S(b,"refresh"),"true",StringComparison.OrdinalIgnoreCase);string jobId=S(b,"jobId"),cancelJob=S(b,"cancelJobId");
   bool current=archiveAvailabilityJobs.TryGetValue(key,out ArchiveAvailabilityJob job);
   // A poll carrying a jobId that no longer matches the job under this key is refused unless
   // refresh is set.
   if(!refresh&&jobId!=""&&(!current||job.id!=jobId)) throw new Exception("Calendar check is no longer current. Select the month again or Refresh.");
   if(cancelJob!="") {
    // cancelJobId stops an unfinished job of the same camera under a different key, such as a
    // previously selected month.
    foreach(var item in archiveAvailabilityJobs.Values.Where(j=>j.id==cancelJob&&j.cameraId==camera.id&&j.key!=key&&!j.complete).ToArray()) StopArchiveAvailability(item,"Calendar selection changed.");
   }
   // A new job is made when none exists, on refresh, or when the existing job was cancelled and
   // the caller is not polling. A polling caller instead sees the cancelled state with loading
   // false.
   if(!current||refresh||(job.cancelled&&jobId=="")) {
    if(job!=null) StopArchiveAvailability(job,"Calendar availability is no longer current.");
    // The camera is copied through a JSON round trip, so later edits to the live camera object do
    // not change what this job checks.
    job=new ArchiveAvailabilityJob{key=key,id=Guid.NewGuid().ToString("N"),cameraId=camera.id,identity=identity,camera=Json().Deserialize<Cam>(Json().Serialize(camera)),month=S(b,"month"),plate=plate,
     year=month.Year,monthNumber=month.Month,days=Enumerable.Range(1,DateTime.DaysInMonth(month.Year,month.Month)).Select(day=>new ArchiveAvailabilityDay{date=new DateTime(month.Year,month.Month,day).ToString("yyyy-MM-dd",CultureInfo.InvariantCulture)}).ToArray()};
    archiveAvailabilityJobs[key]=job;
   }
   // Caps the table at 64 jobs. Beyond that, the oldest non-running jobs other than the current
   // one are stopped and removed; with 70 jobs, up to 6 go.
   foreach(var item in archiveAvailabilityJobs.Values.Where(j=>j!=job&&!j.running).OrderBy(j=>j.createdUtc).Take(Math.Max(0,archiveAvailabilityJobs.Count-64)).ToArray()) {
    StopArchiveAvailability(item,"Calendar availability is no longer current.");
    archiveAvailabilityJobs.Remove(item.key);
   }
   StartArchiveAvailabilityJobs();
   // loading stays true until the job completes or is cancelled; later polls must send back this
   // jobId to pass the check above.
   return new{jobId=job.id,cameraId=job.cameraId,month=job.month,plate=job.plate,loading=!job.complete&&!job.cancelled,days=job.days.Select(day=>new{date=day.date,status=day.status,checkedAt=day.checkedAt}).ToArray(),error=job.error,cacheSeconds=120};
  }
 }
}
