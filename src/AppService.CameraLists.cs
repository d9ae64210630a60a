/*
 * Reads a camera's allowlist and blocklist, pages through its parking-record archive, and adds
 * plate registrations with a read-back check, as part of the AppService class. Each operation
 * first branches on demo mode, which uses the in-memory samples keyed by camera id, then on IsHik
 * cameras, then on the camera's reader setting or the CGI endpoints. The gate lock guards local
 * registration and mirror work in Read, and WithoutCameraGate lets a caller that holds it release
 * it around a slow call. Accept serves each incoming TCP client on its own task.
 */
using System;using System.IO;using System.Net;using System.Net.Sockets;using System.Text;using System.Threading.Tasks;
using System.Diagnostics;using System.Collections.Generic;using System.Reflection;using System.Security.Cryptography;using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;using System.Text.RegularExpressions;using System.Globalization;using System.Security.Cryptography;
using System.Linq;
using System.Threading;
using System.IO.Compression;
partial class AppService:IDisposable{
 /// <summary>
 /// IsHik rows are fetched once and filtered per list. A list that throws adds a warning and an
 /// entry with complete=false and count=0, and it adds no source. The count is the growth of rows,
 /// so 3 rows before and 8 after gives 5.
 /// </summary>
 object Read(Cam c){List<ResultRow> native=IsHik(c)&&!demo?HikRead(c,""):null;var rows=new List<ResultRow>();List<string> warn=new List<string>(),sources=new List<string>();var types=new List<object>();foreach(string list in new[]{"Allowlist","Blocklist"}){int start=rows.Count;try{if(native!=null){rows.AddRange(native.Where(r=>r.list==list));sources.Add("Hikvision ISAPI");}else if(demo){rows.AddRange(samples[c.id].Where(r=>r.list==list));sources.Add("Demo");}else if(c.reader=="sdk"){rows.AddRange(SdkRead(c,list,""));sources.Add("NetSDK");}else{rows.AddRange(DahuaReadList(c,list,out string source));sources.Add(source);}}catch(Exception ex){warn.Add(list+": "+ex.Message);types.Add(new{list,complete=false,count=0});continue;}types.Add(new{list,complete=true,count=rows.Count-start});}
   // This only throws when both lists failed, and the message joins both warnings.
   if(sources.Count==0)throw new Exception(string.Join("; ",warn));
  // Status compares the camera clock, not the host clock. A start later than now gives Upcoming,
  // an end earlier than now gives Expired, and the boundary instants count as Active. Unparseable
  // dates give Unknown.
  try{DateTime n=CameraNow(c);foreach(var r in rows)r.status=DateTime.TryParse(r.start,out var s)&&DateTime.TryParse(r.end,out var e)?(n<s?"Upcoming":n>e?"Expired":"Active"):"Unknown";}
  catch{foreach(var r in rows)r.status="Unknown";warn.Add("Camera clock unavailable; validity status is unknown.");}
   // A failure here only adds a warning, and the rows are still returned.
   try{lock(gate)ApplyRegistrationLocations(c,rows);}catch{warn.Add("Local registration locations could not be loaded. Preserve the host History files and contact Admin.");}
   // The mirror and the automatic snapshot are saved only when nothing above produced a warning,
   // so a partial read is not stored as the local copy.
   if(warn.Count==0){
    try{lock(gate){StoreReadMirror(c,rows);if(ReadBackupState().automatic)SaveApplicationSnapshot();}}
    catch(Exception ex){warn.Add("Local application copy could not be saved: "+ex.Message);}
   }
   AppendImportedOnly(c,rows);
   // Distinct collapses repeated sources, so two "Demo" entries show once. readAt uses the host
   // clock.
   return new{cameraId=c.id,cameraName=c.name,location=c.location,records=rows,listStats=types,complete=warn.Count==0,warnings=warn,method=string.Join(" / ",sources.Distinct()),readAt=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")};
 }
/// <summary>
/// The plate is capped at 31 characters and may not contain wildcards, because the query wraps it
/// in '*'. PageSize+1 records are requested so one extra record can signal another page. Times are
/// sent as seconds from 1970-01-01 with no zone conversion, matching camera local time. The reply
/// is parsed as key=value lines, and records[i].Field keys are grouped by index in sorted order.
/// </summary>
object ParkingArchive(Cam c,Dictionary<string,object> b){DateTime start,end;if(!DateTime.TryParse(S(b,"start"),out start)||!DateTime.TryParse(S(b,"end"),out end)||end<start||end-start>TimeSpan.FromDays(31))throw new Exception("Choose a valid range of up to 31 days, in camera local time.");int offset=I(b,"offset",0);if(offset<0||offset>1000000)throw new Exception("Invalid archive page.");string plate=S(b,"plate").Trim();if(plate.Length>31||plate.IndexOfAny(new[]{'*','?','[',']'})>=0)throw new Exception("Enter a plate without wildcard characters.");var records=new List<Dictionary<string,string>>();if(demo)return new{records,hasMore=false,offset,cameraName=c.name,location=c.location,source="Demo archive contains no real events",timeBasis="Camera local time"};DateTime origin=new DateTime(1970,1,1);var q=new Dictionary<string,string>{{"action","find"},{"name","TrafficParkingRecord"},{"count",(PageSize+1).ToString()},{"condition.QueryCount",(PageSize+1).ToString()},{"condition.QueryResultBegin",offset.ToString()},{"condition.Time[0]","<>"},{"condition.Time[1]",((long)(start-origin).TotalSeconds).ToString()},{"condition.Time[2]",((long)(end-origin).TotalSeconds).ToString()}};if(plate!="")q["condition.PlateNumber"]="*"+plate+"*";string text=Encoding.UTF8.GetString(GetCamera(c,"recordFinder.cgi",q));SortedDictionary<int,Dictionary<string,string>> groups=new SortedDictionary<int,Dictionary<string,string>>();int found=-1;foreach(string line in text.Split('\n')){int p=line.IndexOf('=');if(p<0)continue;string k=line.Substring(0,p).Trim(),v=line.Substring(p+1).TrimEnd('\r');if(k=="found")int.TryParse(v,out found);var m=Regex.Match(k,@"^records\[(\d+)\]\.(.+)$");if(m.Success){int i=int.Parse(m.Groups[1].Value);if(!groups.ContainsKey(i))groups[i]=new Dictionary<string,string>();groups[i][m.Groups[2].Value]=v;}}
 // The reported found count must equal the number of parsed record groups. Otherwise the reply is
 // treated as an unsupported format.
 if(found<0||found!=groups.Count)throw new Exception("This camera did not return supported TrafficParkingRecord archive data.");
 // Take(PageSize) drops the extra record that was only requested to detect more pages.
 foreach(var g in groups.Values.Take(PageSize)){
  if(!long.TryParse(Value(g,"Time"),out long epoch))throw new Exception("Archive record has an unsupported timestamp.");
  DateTime capturedAt;try{capturedAt=origin.AddSeconds(epoch);}catch{throw new Exception("Invalid camera archive timestamp.");}
  // Camera results are rechecked locally. One record outside the range rejects the whole page.
  if(capturedAt<start||capturedAt>end)throw new Exception("Camera ignored the requested time range. Results were not displayed.");
  // The case-insensitive substring test mirrors the *plate* query sent to the camera.
  if(plate!=""&&Value(g,"PlateNumber").IndexOf(plate,StringComparison.OrdinalIgnoreCase)<0)throw new Exception("Camera ignored the plate filter. Refine the query.");
  g["CapturedAt"]=capturedAt.ToString("yyyy-MM-dd HH:mm:ss");g["CameraName"]=c.name;g["CameraLocation"]=c.location;records.Add(g);}
 // If PageSize were 20, a reply with 21 records sets hasMore.
 return new{records,hasMore=found>PageSize,offset,cameraName=c.name,location=c.location,source="Camera TrafficParkingRecord",timeBasis="Camera local time"};}
 object Add(Cam c,Dictionary<string,object> b,bool importedDates=false){string plate=S(b,"plate").Trim(),name=S(b,"name").Trim(),phone=S(b,"phone").Trim(),lis=S(b,"list"),startS=S(b,"start"),endS=S(b,"end");
  // A blank stored version is compared as "unset". A request with no version skips this check.
  DateTime start,end;var d=ReadValidityDefaults();if(S(b,"validityDefaultsVersion")!=""&&S(b,"validityDefaultsVersion")!=(d.version==""?"unset":d.version))throw new Exception("Validity defaults changed. Reload the form before adding this plate.");
  // When defaults are enabled, the client's dates are replaced by the camera's current time and
  // RuleEnd. Plate and name limits are UTF-8 byte counts of 31 and 63, while the phone limit is 31
  // characters.
  if(d.enabled&&!importedDates){var now=CameraNow(c);startS=now.ToString("yyyy-MM-dd HH:mm:ss");endS=RuleEnd(d).ToString("yyyy-MM-dd HH:mm:ss");if(DateTime.Parse(endS)<=DateTime.Parse(startS))throw new Exception("The default expiry has passed on this camera. Update Settings before adding a plate.");}if(plate.Length<1||Encoding.UTF8.GetByteCount(plate)>31||name.Length<1||Encoding.UTF8.GetByteCount(name)>63||phone.Length<1||phone.Length>31||(lis!="Allowlist"&&lis!="Blocklist")||!DateTime.TryParse(startS,out start)||!DateTime.TryParse(endS,out end)||end<=start)throw new Exception("Check plate, owner, phone and validity dates.");
  if(S(b,"confirmed")!="yes")throw new Exception("Confirm the destination before saving.");
  if(IsHik(c)&&!demo)return HikAdd(c,plate,name,lis,start,end);
  // Demo ids are the first 8 hex characters of a new GUID, and duplicates are checked per list and
  // plate.
  if(demo){if(samples[c.id].Any(r=>r.list==lis&&r.plate==plate))throw new Exception("Plate already exists in that demo list.");var row=DemoRow(Guid.NewGuid().ToString("N").Substring(0,8),plate,name,phone,lis);row.start=start.ToString("yyyy-MM-dd HH:mm:ss");row.end=end.ToString("yyyy-MM-dd HH:mm:ss");var demoRaw=(Dictionary<string,string>)row.raw;demoRaw["BeginTime"]=row.start;demoRaw["CancelTime"]=row.end;samples[c.id].Add(row);return new{message="Demo record saved. No real camera changed.",verified=true,warnings=new string[0],after=row.raw};}
  var existing=CgiRead(c,lis,plate);
  // The duplicate test is an exact, case-sensitive plate comparison.
  if(existing.Any(r=>r.plate==plate))throw new Exception("Plate already exists in the selected camera list. No record was changed.");
  var qs=new Dictionary<string,string>{{"action","insert"},{"name",lis=="Allowlist"?"TrafficRedList":"TrafficBlackList"},{"PlateNumber",plate},{"MasterOfCar",name},{"BeginTime",start.ToString("yyyy-MM-dd HH:mm:ss")},{"CancelTime",end.ToString("yyyy-MM-dd HH:mm:ss")}};
  // For "auto", the first candidate key found in any local registration row's raw dictionary wins,
  // falling back to Local. LegacyOwner writes the phone into MasterOfCar (15 bytes) and moves the
  // name to MasterOfCarEx. With no phone, the name itself must fit 15 bytes.
  if(phone!=""){string field=c.phoneField;if(field=="auto"){var rows=LocalRegistrationRows(c);field=new[]{"TelephoneNumber","Telephone","PhoneNumber","Phone","Mobile"}.FirstOrDefault(k=>rows.Any(r=>r.raw is System.Collections.IDictionary d&&d.Contains(k)));if(field==null)field="Local";}if(field=="LegacyOwner"){if(Encoding.UTF8.GetByteCount(phone)>15)throw new Exception("Legacy phone field supports 15 bytes.");qs["MasterOfCar"]=phone;qs["MasterOfCarEx"]=name;}else if(field!="Local")qs[field]=phone;}else if(Encoding.UTF8.GetByteCount(name)>15)throw new Exception("This add method supports a 15-byte legacy owner name without a verified extended mapping. Nothing was added.");
  // Unless the dates are imported, the expiry is recomputed after the network reads, and start
  // keeps the earlier camera time.
  if(d.enabled&&!importedDates){end=RuleEnd(d);if(end<=start)throw new Exception("The default expiry has passed on this camera. Update Settings before adding a plate.");qs["BeginTime"]=start.ToString("yyyy-MM-dd HH:mm:ss");qs["CancelTime"]=end.ToString("yyyy-MM-dd HH:mm:ss");}
  string resp=Encoding.UTF8.GetString(GetCamera(c,"recordUpdater.cgi",qs));
  // Success requires a line of the form RecNo=digits. Otherwise at most 150 characters of the
  // response are quoted.
  if(!Regex.IsMatch(resp,@"(?im)^RecNo=\d+\s*$"))throw new Exception("Camera did not confirm insertion. It may have accepted the record; refresh the list before retrying. Response: "+resp.Substring(0,Math.Min(150,resp.Length)));
  // This warns when the phone field is Local, or when auto found no candidate key.
  var warnings=new List<string>();if(c.phoneField=="Local"||(c.phoneField=="auto"&&!qs.ContainsKey("TelephoneNumber")&&!qs.ContainsKey("Telephone")&&!qs.ContainsKey("PhoneNumber")&&!qs.ContainsKey("Phone")&&!qs.ContainsKey("Mobile")))warnings.Add("Phone is stored in this BRARANIX Parking installation, not in the camera.");
  // Verification compares the name and the exact date strings. The phone is compared only when it
  // went to a camera field or LegacyOwner.
  object raw=null;bool ok=false;try{var r=CgiRead(c,lis,plate).Find(x=>x.plate==plate);raw=r==null?null:r.raw;ok=r!=null&&r.name==name&&(phone==""||(!qs.ContainsKey("TelephoneNumber")&&!qs.ContainsKey("Telephone")&&!qs.ContainsKey("PhoneNumber")&&!qs.ContainsKey("Phone")&&!qs.ContainsKey("Mobile")&&c.phoneField!="LegacyOwner"||r.phone==phone))&&r.start==qs["BeginTime"]&&r.end==qs["CancelTime"];if(!ok)warnings.Add("Camera accepted a record but returned different or missing fields. Inspect its list before retrying.");}catch{warnings.Add("Camera accepted the record; read-back verification failed. Refresh before retrying.");}
  return new{message="Camera accepted the registration.",verified=ok,warnings,after=raw};}
 /// <summary>
 /// The caller must already hold gate. It is released while perform runs and re-entered in finally,
 /// even when perform throws. In demo mode perform runs with the lock held.
 /// </summary>
 T WithoutCameraGate<T>(Func<T> perform){
  if(demo)return perform();
  Monitor.Exit(gate);
  try{return perform();}
  finally{Monitor.Enter(gate);}
 }
 /// <summary>
 /// Accept errors are swallowed and the loop continues, unless stop was requested.
 /// </summary>
 void Accept(){while(!stopped)try{var c=listener.AcceptTcpClient();Task.Run(()=>Serve(c));}catch{if(stopped)break;}}
}
