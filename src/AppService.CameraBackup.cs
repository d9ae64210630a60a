/*
 * Keeps a local backup of each camera's registration records and can send a reviewed backup back
 * to a camera. Saving validates and size-checks the serialized document, keeps a recovery copy
 * when a backup with records would be replaced by an empty one, and records each camera's entry in
 * a shared backup state. After each History change, the local copy is patched from the change's
 * before and after data, and this is skipped while backupWriting is set. Sending takes two calls:
 * PlanBackupSend counts row kinds against a fresh camera capture and stores a plan holding a
 * digest of that capture, and SendBackupPlan needs the same token, the same actor, "SEND" and an
 * unchanged digest before it writes and reads back each row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

partial class AppService
{
/// <summary>
/// Files are read in ordinal name order, and for each entry id the last one read wins. The result
/// is then sorted newest first, cut to 5000 and reversed, so 6000 matching entries give the newest
/// 5000, oldest first.
/// </summary>
object CameraBackupHistory(string id)
{
 var entries=new List<HistoryEntry>();
 if(Directory.Exists(HistoryFolder)) foreach(var file in Directory.GetFiles(HistoryFolder,"*.jsonl").OrderBy(x=>x,StringComparer.Ordinal))
   foreach(var entry in ReadCachedHistoryEntries(file)) if(entry.cameraId==id) entries.Add(entry);
 return entries.GroupBy(e=>e.id).Select(g=>g.Last()).OrderByDescending(e=>e.time).Take(5000).Reverse().ToArray();
}
void SaveCameraBackup(CameraBackupTypes.Document document)
{
 MergeImportedVehicles(document);
 // The check comes before any file is written, so the previous backup stays as it was.
 if(!document.complete)throw new Exception("Incomplete camera data was not saved over the last backup.");
 document.savedUtc=DateTime.UtcNow.ToString("o"); document.applicationSettings=BackupApplicationSettings(); document.history=null;
 string name=BackupFileName(document.cameraName,document.cameraIp);
 string text=Json().Serialize(document);
 // The limit counts UTF-8 bytes, not characters, and matches the one in ParseCameraBackup.
 if(Encoding.UTF8.GetByteCount(text)>24*1024*1024)throw new Exception("Camera backup exceeds 24 MB. The previous file was retained.");
 // The text is parsed with the import rules and the result is dropped, so a file that could not be
 // loaded again is never written.
 ParseCameraBackup(text);
 var state=ReadBackupState(); CameraBackupTypes.Entry previous; state.entries.TryGetValue(document.sourceId,out previous);
 string recovery=previous==null? "" : previous.recoveryFile;
 // When the previous backup had records and the new one has none, the previous file is copied
 // first to a name built from its stem, "_before-empty_" and a UTC timestamp. Otherwise the
 // earlier recovery file name is carried forward.
 if(previous!=null && previous.count>0 && document.records.Count==0){ recovery=Path.GetFileNameWithoutExtension(previous.file)+"_before-empty_"+DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_ffff")+".json"; ProtectedLocalFile.Write(BackupPath(document.sourceId,recovery),ProtectedLocalFile.Read(BackupPath(document.sourceId,previous.file))); }
 ProtectedLocalFile.Write(BackupPath(document.sourceId,name),text); RememberCameraSnapshotJson(BackupPath(document.sourceId,name),text);
 // The entry is replaced whole, so needsRefresh and error take their defaults, not the earlier
 // values.
 state.entries[document.sourceId]=new CameraBackupTypes.Entry{ id=document.sourceId,name=document.cameraName,ip=document.cameraIp,file=name,count=document.records.Count,capturedUtc=document.capturedUtc,savedUtc=document.savedUtc,recoveryFile=recovery,nativeFields=document.nativeFields };
 // lastError is rebuilt as one "name: error" line per entry that has an error.
 state.lastError=string.Join("\n",state.entries.Values.Where(e=>e.error!="").Select(e=>e.name+": "+e.error).ToArray());
 WriteBackupState(state);
}
CameraBackupTypes.Document ParseCameraBackup(string text)
{
 // The same 24 MB byte limit applies to incoming text. Null text is rejected here.
 if(text==null || Encoding.UTF8.GetByteCount(text)>24*1024*1024)throw new Exception("Choose a camera backup smaller than 24 MB.");
 CameraBackupTypes.Document doc;
 // Any deserialization failure is reported with one generic message.
 try{doc=Json().Deserialize<CameraBackupTypes.Document>(text);}catch{throw new Exception("This is not a valid BRARANIX camera backup.");}
 // Besides the product, kind and format markers, this requires complete, at most 50000 records,
 // and a non-blank camera name of 80 characters or fewer with no control characters.
 if(doc==null || doc.product!="BRARANIX Parking" || doc.kind!="camera-data-backup" || doc.format!=1 || !doc.complete || doc.records==null || doc.records.Count>50000 || string.IsNullOrWhiteSpace(doc.cameraName) || doc.cameraName.Length>80 || doc.cameraName.Any(char.IsControl))throw new Exception("Unsupported or incomplete camera backup.");
 IPAddress address; if(!IPAddress.TryParse(doc.cameraIp,out address))throw new Exception("The backup camera IP is invalid.");
 // The first bad row rejects the whole document. The raw record's PlateNumber entry must equal
 // plate.
 foreach(var row in doc.records){ if(row==null || row.plate==null || row.plate.Length>256 || row.name==null || row.name.Length>4096 || row.phone==null || row.phone.Length>1024 || row.location==null || row.location.Length>4096 || row.start==null || row.start.Length>256 || row.end==null || row.end.Length>256 || (row.list!="Allowlist" && row.list!="Blocklist") || row.raw==null) throw new Exception("The backup contains invalid registration data."); if(S(row.raw,"PlateNumber")!=row.plate)throw new Exception("Backup plate fields do not match.");}
 return doc;
}
void ValidateBackupForSend(CameraBackupTypes.Document doc)
{
 // These limits are tighter than the parse limits because they apply to what is written to a
 // camera. For example, a plate of 16 two-byte characters is 32 UTF-8 bytes and fails. End must be
 // strictly after start.
 foreach(var r in doc.records)
  if(string.IsNullOrWhiteSpace(r.plate) || Encoding.UTF8.GetByteCount(r.plate)>31 || r.plate.Any(char.IsControl) || r.name.Any(char.IsControl) || r.phone.Any(char.IsControl) || r.name.Length>128 || r.phone.Length>64 || r.location.Length>160 || !DateTime.TryParse(r.start,out _) || !DateTime.TryParse(r.end,out _) || DateTime.Parse(r.end)<=DateTime.Parse(r.start))throw new Exception("The local copy is preserved, but this source contains records with unsupported fields or validity dates. Review those records before Send data. No camera records were changed.");
}
object BackupAction(string path,Dictionary<string,object> b,string actor)
{
 // The excel prefix is checked before the exact paths. An unmatched path throws.
 if(path.StartsWith("/api/backup/excel/"))return ExcelAction(path,b,actor);
 if(path=="/api/backup/status")return BackupStatus();
 if(path=="/api/backup/automatic")return SetAutomaticBackup(b);
 if(path=="/api/backup/export")return ExportApplication(b);
 if(path=="/api/backup/import")return ImportApplication(b);
 if(path=="/api/backup/reset")return ResetApplicationData(b);
 if(path=="/api/backup/receive")return ReceiveBackup(b);
 if(path=="/api/backup/history")return CameraBackupHistory(S(b,"id"));
 if(path=="/api/backup/plan-send")return PlanBackupSend(b,actor);
 if(path=="/api/backup/send")return SendBackupPlan(b,actor);
 throw new Exception("Unknown action.");
}
object BackupStatus()
{
 var st=ReadBackupState();
 // excelPending is the number of imported vehicles, and saved entries are listed by name.
 return new{automatic=st.automatic,lastError=st.lastError,folder=ApplicationBackupFolder,excelPending=ImportedVehicles().Count,saved=st.entries.Values.OrderBy(e=>e.name).Select(e=>new{e.id,e.name,e.ip,e.file,e.count,e.savedUtc,e.capturedUtc,e.needsRefresh,e.recoveryFile,e.error,e.nativeFields}).ToArray(),cameras=cameras.Select(c=>new{c.id,c.name,c.ip}).ToArray()};
}
object ReceiveBackup(Dictionary<string,object> b)
{
 // A capture that throws or is rejected by SaveCameraBackup returns nothing to the caller.
 var cam=Find(S(b,"id"));
 var document=CaptureCameraBackup(cam);
 SaveCameraBackup(document);
 return new{document,fileName=BackupFileName(cam.name,cam.ip),status=BackupStatus()};
}
object SetAutomaticBackup(Dictionary<string,object> b)
{
 // Only "true", in any letter case, enables. The snapshot runs first, so if it throws, the flag is
 // not stored.
 bool enabled=S(b,"automatic").ToLowerInvariant()=="true";
 if(enabled) SaveApplicationSnapshot();
 var state=ReadBackupState(); state.automatic=enabled; state.lastError=""; WriteBackupState(state); return BackupStatus();
}
/// <summary>
/// Runs after each History change. A failure is kept in the backup state and never thrown, so it
/// cannot undo or mask the change itself.
/// </summary>
void BackupAfterHistory(HistoryEntry change)
{
 try
 {
  // This runs even when automatic backup is off.
  ClearImportedVehicle(change);
  if(!ReadBackupState().automatic) return;
  UpdateLocalCameraMirror(change);
  parkingBackupPending=false;
  SaveApplicationSnapshot();
 }
 catch(Exception ex){ try{var state=ReadBackupState();state.lastError="Automatic backup failed: "+ex.Message;WriteBackupState(state);}catch{} }
}
void UpdateLocalCameraMirror(HistoryEntry change)
{
 // A write already under way is not re-entered. Changes made by backup actions, including "Backup
 // add plate", "Backup update plate" and "Receive camera data", are skipped.
 if(backupWriting || change.action.StartsWith("Backup ") || change.action=="Receive camera data") return;
 // If the state cannot be read, nothing is done.
 CameraBackupTypes.State state; try{state=ReadBackupState();}catch{return;}
 backupWriting=true;
 try
 {
  // An unverified change edits no backup. It only marks that camera's entry as needing refresh. A
  // change with no cameraId, or for an unknown camera, just returns.
  if(change.status!="Completed"){ CameraBackupTypes.Entry entry; if(change.cameraId!="" && state.entries.TryGetValue(change.cameraId,out entry)){ entry.needsRefresh=true; entry.error="A camera operation was not verified. Receive data before relying on a current backup."; state.lastError=entry.error; WriteBackupState(state);} return; }
  var failures=new List<string>();
  // An empty cameraId refreshes every camera. Otherwise only the named one is refreshed.
  foreach(var cam in cameras){ if(change.cameraId!="" && cam.id!=change.cameraId)continue;
   // An entry already needing refresh is not patched, and its error is reported instead. With no
   // stored backup or a changed IP, a new empty complete document replaces it.
   try{ CameraBackupTypes.Document doc=null; CameraBackupTypes.Entry old; if(state.entries.TryGetValue(cam.id,out old)){ if(old.needsRefresh){failures.Add(cam.name+": "+old.error);continue;} doc=LoadCameraBackup(cam.id);} if(doc==null || doc.cameraIp!=cam.ip) doc=new CameraBackupTypes.Document{sourceId=cam.id,cameraName=cam.name,cameraIp=cam.ip,cameraLocation=cam.location,capturedUtc=DateTime.UtcNow.ToString("o"),complete=true};
    // Only plate actions on this camera change records. Other changes just resave with the current
    // name and location. after is round-tripped through JSON to get a plain dictionary.
    if(change.cameraId==cam.id && new[]{"Add plate","Edit plate","Delete plate","Block plate","Restore plate"}.Contains(change.action)){ var before=change.before as Dictionary<string,object> ?? new Dictionary<string,object>(); var after=Json().Deserialize<Dictionary<string,object>>(Json().Serialize(change.after))??new Dictionary<string,object>(); string oldId=S(before,"RecNo");
     // Rows in the old list are removed by the old RecNo or by plate.
     if(change.action!="Add plate")doc.records.RemoveAll(r=>r.list==change.list && ((oldId!="" && r.id==oldId) || r.plate==change.plate));
     // targetList, when set, is the list the row ends in. Rows in that list with the same id or
     // plate are removed first, so only one copy remains.
     if(change.action!="Delete plate"){string list=change.targetList!=""?change.targetList:change.list; var row=Normalize(Strings(after),list); row.raw=after; ApplyRegistrationLocations(cam,new List<ResultRow>{row}); doc.records.RemoveAll(r=>r.list==list&&(r.id==row.id||r.plate==row.plate)); doc.records.Add(BackupPlate(row));}
     doc.capturedUtc=DateTime.UtcNow.ToString("o");
    }
    // SaveCameraBackup can throw. The catch then marks only this camera as needing refresh, and
    // the other cameras still run.
    doc.cameraName=cam.name; doc.cameraLocation=cam.location; SaveCameraBackup(doc); }
   catch(Exception ex){ var failedState=ReadBackupState(); failedState.lastError="Automatic backup: "+cam.name+" ("+cam.ip+"): "+ex.Message; CameraBackupTypes.Entry failed; if(failedState.entries.TryGetValue(cam.id,out failed)){failed.needsRefresh=true;failed.error=ex.Message;} failures.Add(failedState.lastError); WriteBackupState(failedState); }
  }
  // The collected failures replace whatever lastError the saves wrote.
  if(failures.Count>0){ state=ReadBackupState(); state.lastError=string.Join("\n",failures.ToArray()); WriteBackupState(state);}
 }catch(Exception ex){ try{state=ReadBackupState();state.lastError="Automatic backup failed: "+ex.Message;WriteBackupState(state);}catch{} }
 finally{ backupWriting=false; }
}
string BackupDigest(CameraBackupTypes.Document document)
{ return RecordVersion(new Dictionary<string,object>{{"records",document.records.OrderBy(r=>r.list,StringComparer.Ordinal).ThenBy(r=>r.plate,StringComparer.Ordinal).Select(r=>new{r.id,r.list,r.plate,r.name,r.phone,r.location,r.start,r.end,r.registeredAt,raw=TransferValue(r.raw)}).ToArray()}}); }
string BackupRawVersion(Dictionary<string,object> raw)
{ return RecordVersion(new Dictionary<string,object>{{"record",TransferValue(raw)}}); }
/// <summary>
/// Classes a backup row against the camera's records as "conflict", "add", "update" or "skip",
/// with its same-list camera record.
/// </summary>
static Func<CameraBackupTypes.Plate,Tuple<string,CameraBackupTypes.Plate>> BackupRowKinds(CameraBackupTypes.Document source,CameraBackupTypes.Document current,bool update)
{
 // Plates compare without case. A plate that appears twice in the backup, even in different lists,
 // is always a conflict.
 var duplicatesInBackup=new HashSet<string>(source.records.GroupBy(r=>r.plate,StringComparer.OrdinalIgnoreCase).Where(g=>g.Count()>1).Select(g=>g.Key),StringComparer.OrdinalIgnoreCase);
 var index=current.records.ToLookup(r=>r.plate,StringComparer.OrdinalIgnoreCase);
 // A camera copy in another list is also a conflict. For example, backup "AB12" Allowlist against
 // camera "ab12" Blocklist is a conflict. Camera "ab12" Allowlist with update false is a skip,
 // returned with its match.
 return row=>{ var match=index[row.plate].FirstOrDefault(r=>r.list==row.list); return Tuple.Create(duplicatesInBackup.Contains(row.plate) || index[row.plate].Any(r=>r.list!=row.list) ? "conflict" : match==null ? "add" : update ? "update" : "skip",match); };
}
object PlanBackupSend(Dictionary<string,object> b,string actor)
{
 var cam=Find(S(b,"id"));
 if(IsHik(cam) && !demo)throw new Exception("Sending a complete backup to Hikvision is not enabled in this release. Individual registration and edits are supported.");
 // A pasted payload takes precedence over the stored backup for sourceId.
 var document=S(b,"payload")!="" ? ParseCameraBackup(S(b,"payload")) : LoadCameraBackup(S(b,"sourceId"));
 // Validation runs before the camera is contacted.
 ValidateBackupForSend(document);
 var current=CaptureCameraBackup(cam);
 bool update=S(b,"updateExisting").ToLowerInvariant()=="true";
 int add=0,updates=0,skip=0,invalid=0; var kinds=BackupRowKinds(document,current,update);
 foreach(var row in document.records){ var kind=kinds(row).Item1; if(kind=="conflict")invalid++; else if(kind=="add")add++; else if(kind=="update")updates++; else skip++; }
 // Expired plans are purged first. The cap of 8 counts plans from every actor.
 foreach(var k in backupPlans.Where(p=>p.Value.expires<DateTime.UtcNow).Select(p=>p.Key).ToArray())backupPlans.Remove(k);
 if(backupPlans.Count>=8)throw new Exception("Finish or cancel the current sync before creating more plans.");
 string plan=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");
 // The JSON round-trip gives the plan its own copy of the source, and the plan expires after five
 // minutes.
 backupPlans[plan]=new BackupPlan{actor=actor,targetId=cam.id,destinationVersion=BackupDigest(current),source=Json().Deserialize<CameraBackupTypes.Document>(Json().Serialize(document)),update=update,expires=DateTime.UtcNow.AddMinutes(5)};
 return new{token=plan,sourceName=document.cameraName,sourceIp=document.cameraIp,targetName=cam.name,targetIp=cam.ip,add,update=updates,skip,conflicts=invalid,nativeFields=document.nativeFields};
}
object SendBackupPlan(Dictionary<string,object> b,string actor)
{
 BackupPlan plan;
 if(S(b,"confirmed")!="SEND" || !backupPlans.TryGetValue(S(b,"token"),out plan) || plan.actor!=actor || plan.expires<DateTime.UtcNow)throw new Exception("Review a current send plan first.");
 // The token is removed before any write, so each plan is used at most once, even when the send
 // then fails.
 backupPlans.Remove(S(b,"token"));
 var cam=Find(plan.targetId); var current=CaptureCameraBackup(cam);
 // The digest is compared against a fresh capture, just as it was built in PlanBackupSend.
 if(BackupDigest(current)!=plan.destinationVersion)throw new Exception("Camera data changed after the send plan was made. No camera records were changed. Review a new send plan.");
 // Each row is classed as PlanBackupSend counted it: only an added or updated row is written.
 var kinds=BackupRowKinds(plan.source,current,plan.update);
 int added=0,updated=0,skipped=0; var updaters=new Dictionary<string,object>();
 // One connection serves the whole send, and is null in demo mode. RecordUpdater instances are
 // cached per list.
 using(var rpc=demo?null:new CameraRpc(cam,Password(cam)))
  foreach(var row in plan.source.records){ var kind=kinds(row); var match=kind.Item2;
   // Both conflicts and skips are counted as skipped.
   if(kind.Item1!="add" && kind.Item1!="update"){skipped++;continue;}
   var record=BackupWritableRecord(row,plan.source.nativeFields); Dictionary<string,object> back;
   // The history entry is opened before the write and is always closed by HistoryEnd.
   var e=HistoryStart(actor,match==null?"Backup add plate":"Backup update plate",cam,row.plate,row.list,match==null?null:match.raw,record);
   try
   {
    // Demo rows with the same list and plate are replaced. The new row keeps the matched id or
    // gets a new 8-character id.
    if(demo){ var rows=samples[cam.id]; rows.RemoveAll(r=>r.list==row.list && string.Equals(r.plate,row.plate,StringComparison.OrdinalIgnoreCase)); var demoRow=Normalize(Strings(record),row.list); demoRow.id=match==null?Guid.NewGuid().ToString("N").Substring(0,8):match.id; rows.Add(demoRow); back=record; }
    else{ if(!updaters.ContainsKey(row.list))updaters[row.list]=rpc.Instance("RecordUpdater",ListName(row.list));
     // An update needs the matched camera id to convert to an integer.
     if(match==null)rpc.Call("RecordUpdater.insert",new{record},updaters[row.list]); else rpc.Call("RecordUpdater.update",new{recno=Convert.ToInt32(match.id),record},updaters[row.list]);
     back=BackupLookup(rpc,row.list,match==null?"":match.id,row.plate); }
   }catch(Exception ex){ HistoryEnd(e,"Unconfirmed / verify camera",null,ex.Message); throw new Exception("The send stopped at plate "+row.plate+". Receive data before retrying. "+ex.Message); }
   // Every written field must read back with the same value.
   if(back==null || BackupRawVersion(record)!=BackupRawVersion(record.Keys.ToDictionary(k=>k,k=>back.ContainsKey(k)?back[k]:null))){ HistoryEnd(e,"Unconfirmed",back,"Camera returned different fields after the write. Inspect before retrying."); throw new Exception("Camera read-back differs for plate "+row.plate+". Receive data and review before sending again."); }
   // A failed row throws above, so rows after it are not sent.
   HistoryEnd(e,"Completed",back); if(match==null)added++; else updated++;
  }
 // The backup is saved from a fresh capture only when every row succeeded.
 SaveCameraBackup(CaptureCameraBackup(cam));
 return new{added,updated,skipped,status=BackupStatus()};
}
Dictionary<string,object> BackupWritableRecord(CameraBackupTypes.Plate source,bool native)
{
 // Native mode copies every raw field. Otherwise only the listed owner, phone, plate and time keys
 // are kept.
 var record=native?new Dictionary<string,object>(source.raw):source.raw.Where(p=>new[]{"PlateNumber","MasterOfCar","MasterOfCarEx","TelephoneNumber","Telephone","PhoneNumber","Phone","Mobile","BeginTime","CancelTime"}.Contains(p.Key)).ToDictionary(p=>p.Key,p=>p.Value);
 // RecNo and CreateTime are removed, and the typed plate and dates override the raw values.
 record.Remove("RecNo"); record.Remove("CreateTime"); record["PlateNumber"]=source.plate; record["BeginTime"]=source.start; record["CancelTime"]=source.end; return record;
}
Dictionary<string,object> BackupLookup(CameraRpc rpc,string list,string id,string plate)
{ try{return rpc.Find(ListName(list),id,plate);}finally{rpc.ReleaseFinders();} }
}
