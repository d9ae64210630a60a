/*
 * Keeps the parking plate policy list of Allowlist fee exemptions and Blocklist entries, and
 * pushes each entry to the cameras. Saves and reads hold parkingGate and then blockedGate. Camera
 * delivery stores per-camera target state (prior record, expected write, confirmed version)
 * through a checkpoint callback, so a retry can tell its own earlier write from an outside change.
 * A background scan pages recent detections from every camera into ParkingObserveBlocked. Alerts
 * for blocked plates can gain photos after the fact, and their photos are served only while the
 * alert's plate record is still current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal partial class AppService : IDisposable
{
 string BlockedPath{get{return Path.Combine(dataDir,"parking-blocked-plates.json");}}
 /// <summary>
 /// Validates the request, then, under both locks, does one of three things: swaps an active
 /// Allowlist plate to a new key, adds a record, or reactivates or edits a record in place. Every
 /// path queues camera targets, writes a history entry, saves, and schedules delivery.
 /// </summary>
 object SaveParkingPlatePolicy(Dictionary<string,object> b,UserSession user)
 {
  // Lookups and duplicate checks use the normalized key from ParkingPlate, while the typed plate
  // text is what gets stored.
  var plate=S(b,"plate").Trim();var key=ParkingPlate(plate);var reason=S(b,"reason").Trim();var id=S(b,"id");
  // Any value other than exactly "Allowlist" is treated as Blocklist.
  var list=S(b,"list")=="Allowlist"?"Allowlist":"Blocklist";
  // Byte and character limits are separate. For example, 11 three-byte characters are 33 UTF-8
  // bytes and fail the 31-byte limit, even though that is only 11 characters.
  if(key==""||plate.Length>128||Encoding.UTF8.GetByteCount(plate)>31||plate.Any(c=>char.IsControl(c)||"*?[]<>\"'{}\\`".IndexOf(c)>=0)
   ||reason.Length>500||new[]{"UNKNOWN","NOPLATE","N/A"}.Contains(key))throw new Exception("Enter a valid plate and a note of up to 500 characters.");
  // ReadBlockedPhoto takes the same two locks in the same order.
  lock(parkingGate)lock(blockedGate)
  {
   // An id means an edit of that record. Without an id the key is matched, so re-adding an
   // archived plate reuses its old record.
   var data=BlockedCopy();var item=id!=""?data.plates.Find(x=>x.id==id):data.plates.Find(x=>x.key==key);
   // Each save assigns a new revision GUID, so a form opened before another save is rejected here.
   if(id!=""&&(item==null||item.revision!=S(b,"revision")))throw new Exception("This plate changed. Refresh and reopen it.");
   if(item!=null&&item.targets.Any(t=>t.status=="sending"))throw new Exception("Camera delivery is in progress. Wait before editing this plate.");
   // A key change does not rename the record. The old record is deactivated and a new one is
   // created, so cameras get a removal for the old plate and an add for the new one.
   if(item!=null&&item.key!=key)
   {
    if(list!="Allowlist"||item.list!="Allowlist"||!item.active)throw new Exception("Select a different archive plate to create another block.");
    if(data.plates.Any(x=>x.key==key))throw new Exception("This plate is already registered. Use Edit.");
    if(data.plates.Count>=10000)throw new Exception("The plate list limit has been reached.");
    var oldBefore=BlockedReply(item);var now=ParkingTime(DateTime.Now);
    // Open exemption periods (empty "to") are closed at the same timestamp the new record starts
    // from.
    item.active=false;foreach(var period in item.exemptions.Where(x=>x.to==""))period.to=now;item.updated=now;item.lastRequest=now;item.actor=user.username;item.revision=Guid.NewGuid().ToString("N");
    QueueBlockedTargets(item,cameras);
    var next=new ParkingBlockedPlate{id=Guid.NewGuid().ToString("N"),plate=plate,key=key,list="Allowlist",reason=reason,actor=user.username,created=now,updated=now,lastRequest=now,revision=Guid.NewGuid().ToString("N"),active=true};
    next.exemptions.Add(new ParkingExemptionPeriod{from=now});
    QueueBlockedTargets(next,cameras);data.plates.Add(next);
    var ch2=HistoryStart(user.username,"Change exempt vehicle plate",null,plate,"Allowlist",oldBefore,BlockedReply(next));
    // The history entry is marked Completed only after SaveBlocked returns.
    SaveBlocked(data);HistoryEnd(ch2,"Completed",BlockedReply(next));
    ScheduleManualPolicyDelivery(item.id);ScheduleManualPolicyDelivery(next.id);
    return new{record=BlockedReply(next),message="Fee exemption saved. Sending Allowlist to all cameras."};
   }
   if(item!=null&&item.active&&item.list!=list)throw new Exception("Remove the plate from its current list before changing lists.");
   if(item!=null&&item.active&&id=="")throw new Exception("This plate is already registered. Use Edit.");
   // An inactive record can be reused only when every target shows status "sent" and not applied,
   // meaning removal has finished on each camera.
   if(item!=null&&!item.active&&item.targets.Any(t=>t.status!="sent"||t.applied))throw new Exception("Finish removing this plate from all cameras before adding it again.");
   // Blocking needs evidence that the plate was seen: a verified archive token for this key, or
   // the latest readable entry event. The stored plate text is taken from that evidence, and the
   // archive wins when both exist.
   if(list=="Blocklist"&&(item==null||!item.active))
   {
    var evidence=VerifiedArchiveCandidate(S(b,"archiveToken"),key);
    var history=ParkingData().events.Where(e=>e.direction=="entry"&&e.status!="Unreadable plate - review"&&ParkingPlate(e.plate)==key).OrderByDescending(e=>e.time).FirstOrDefault();
    if(evidence==null&&history==null)throw new Exception("Search the camera archive and select this plate before blocking it.");
    plate=evidence!=null?evidence.plate:history.plate;
   }
   if(item==null)
   {
    if(data.plates.Count>=10000)throw new Exception("The plate list limit has been reached.");
    // The record starts inactive so the before snapshot and the wasActive branch treat it like a
    // reactivation.
    item=new ParkingBlockedPlate{id=Guid.NewGuid().ToString("N"),plate=plate,key=key,created=ParkingTime(DateTime.Now),active=false};data.plates.Add(item);
   }
   var before=BlockedReply(item);var wasActive=item.active;
   // For example, an inactive record being saved as Blocklist is logged as "Block entered plate".
   var changeAction=list=="Allowlist"?(wasActive?"Edit fee exemption":"Add fee exemption"):(wasActive?"Edit blocked plate":"Block entered plate");
   if(!wasActive)
   {
    // Clearing the per-target snapshots makes the next delivery record the camera's current state
    // again rather than reuse one from an earlier cycle.
    foreach(var old in item.targets){old.before="";old.beforeList="";old.nativeVersion="";old.expected="";}
    // A new exemption period opens only when activating. Editing an active Allowlist entry keeps
    // its running period.
    if(list=="Allowlist")item.exemptions.Add(new ParkingExemptionPeriod{from=ParkingTime(DateTime.Now)});
   }
   item.list=list;item.active=true;item.reason=reason;item.actor=user.username;item.updated=ParkingTime(DateTime.Now);item.lastRequest=item.updated;item.revision=Guid.NewGuid().ToString("N");
   QueueBlockedTargets(item,cameras);var ch=HistoryStart(user.username,changeAction,null,item.plate,list,before,BlockedReply(item));
   SaveBlocked(data);HistoryEnd(ch,"Completed",BlockedReply(item));ScheduleManualPolicyDelivery(item.id);
   return new{record=BlockedReply(item),message=list=="Allowlist"?"Fee exemption saved. Sending Allowlist to all cameras.":"Plate blocked. Sending to all cameras."};
  }
 }
 void SendParkingPolicyToCamera(Cam c,ParkingBlockedPlate p,ParkingBlockedTarget target,Action<ParkingBlockedTarget> checkpoint)
 {
  if(p.list=="Allowlist")SendAllowedToCamera(c,p,target,checkpoint);else SendBlockedToCamera(c,p,target,checkpoint);
 }

 /// <summary>
 /// Writes or removes one plate's Allowlist registration on one camera. Before and beforeList
 /// capture what the camera held before the first write; expected is the record about to be
 /// written; nativeVersion is the version read back after a confirmed write. Each is checkpointed
 /// as soon as it changes.
 /// </summary>
 void SendAllowedToCamera(Cam c,ParkingBlockedPlate p,ParkingBlockedTarget target,Action<ParkingBlockedTarget> checkpoint)
 {
  if(demo)throw new Exception("Real camera delivery is unavailable in Demo mode.");
  RequireBlockedWrite();
  // Registrations are valid from 2000-01-01 to one year from now, and leaseUntil records that end.
  var begin=new DateTime(2000,1,1);var end=DateTime.Now.AddYears(1);target.leaseUntil=ParkingTime(end);
  if(IsHik(c))
  {
   // All records are read and matched by normalized key, because the camera's text may differ in
   // form from the stored plate.
   var all=HikRead(c,"");var same=all.Where(r=>ParkingPlate(r.plate)==p.key).ToList();
   if(same.Count>1)throw new Exception("Multiple matching camera registrations. Review this plate before retrying.");
   var existing=same.FirstOrDefault();
   var ex=existing==null?null:(Dictionary<string,object>)existing.raw;
   if(existing!=null&&existing.list=="Blocklist")throw new Exception("This plate is blocked on the camera. Review and unblock it before sending Allowlist.");
   if(p.active)
   {
    // A version differing from the last confirmed one is accepted only if the camera record equals
    // the pending expected write, which happens when a write landed but its checkpoint did not.
    if(ex!=null&&target.nativeVersion!=""&&RecordVersion(ex)!=target.nativeVersion&&(target.expected==""||!HikMatches(Json().Deserialize<Dictionary<string,object>>(target.expected),ex,false)))throw new Exception("Camera registration changed outside this program. Review before retrying.");
    // The prior state is captured only once per activation. An existing record the program has not
    // written yet is saved for restoring later; otherwise "Absent" means removal should delete it.
    if(target.before==""&&target.beforeList=="")
    {
   if(ex!=null&&target.nativeVersion=="")
   { target.before=Json().Serialize(ex);target.beforeList="Allowlist"; }
   else target.beforeList="Absent";
   checkpoint(target);
    }
    // Copying the existing record keeps its other fields, so only the validity window changes.
    var d=ex==null?new Dictionary<string,object>{{"RecNo",p.plate},{"PlateNumber",p.plate},{"MasterOfCar","PB Exempt"}}:new Dictionary<string,object>(ex);
    d["BeginTime"]=ParkingTime(begin);d["CancelTime"]=ParkingTime(end);
    // Expected is checkpointed before the write, so if the process stops before read-back, the
    // check above recognizes the write on retry.
    target.expected=Json().Serialize(d);checkpoint(target);
    RequireBlockedWrite();HikWrite(c,d,"Allowlist",ex==null?"add":"modify");
    var confirmed=HikCurrent(c,"Allowlist","",S(d,"PlateNumber"));
    if(!HikMatches(d,confirmed,false))throw new Exception("Camera Allowlist read-back differs. Review before retrying.");
    target.nativeVersion=RecordVersion(confirmed);target.expected="";checkpoint(target);
   }
   else if(ex!=null)
   {
    if(target.nativeVersion!=""&&RecordVersion(ex)!=target.nativeVersion)throw new Exception("Camera registration changed outside this program. Review before removing Allowlist.");
    RequireBlockedWrite();
    // The original registration is restored if one existed before this program wrote it. Otherwise
    // the plate is deleted using the camera's own spelling.
    if(target.beforeList=="Allowlist"&&target.before!="")
    {
     var restore=Json().Deserialize<Dictionary<string,object>>(target.before);
     HikWrite(c,restore,"Allowlist","modify");
     if(!HikMatches(restore,HikCurrent(c,"Allowlist","",S(restore,"PlateNumber")),false))throw new Exception("Original registration restoration was not verified.");
    }
    else
    {
     HikConfirm(HikRequest(c,"PUT","/ISAPI/Traffic/channels/1/DelLicensePlateAuditData?format=json",
      Json().Serialize(new{deleteAllEnabled=false,licensePlate=new[]{existing.plate}}),true));
     if(HikRead(c,existing.plate).Any())throw new Exception("Allowlist removal was not verified.");
    }
    // Before and beforeList are kept here and are cleared only when the plate is activated again.
    target.nativeVersion="";
   }
   return;
  }
  // On this path TrafficRedList holds Allowlist records and TrafficBlackList holds Blocklist
  // records, and any Blocklist match stops delivery.
  using(var rpc=new CameraRpc(c,Password(c)))
  {
   var allB=rpc.AllRecords("TrafficBlackList");var allA=rpc.AllRecords("TrafficRedList");
   var blockedMatches=allB.Where(r=>ParkingPlate(S(r,"PlateNumber"))==p.key).ToList();
   var list=allA.Where(r=>ParkingPlate(S(r,"PlateNumber"))==p.key).ToList();
   if(blockedMatches.Count>0)throw new Exception("This plate is blocked on the camera. Review and unblock it before sending Allowlist.");
   if(list.Count>1)throw new Exception("Multiple matching camera registrations. Review this plate before retrying.");
   var existing=list.FirstOrDefault();
   if(p.active)
   {
    if(existing!=null&&target.nativeVersion!=""&&RecordVersion(existing)!=target.nativeVersion&&(target.expected==""||!TransferMatches(Json().Deserialize<Dictionary<string,object>>(target.expected),existing,"Allowlist")))throw new Exception("Camera registration changed outside this program. Review before retrying.");
    if(target.before==""&&target.beforeList=="")
    {
   if(existing!=null&&target.nativeVersion=="")
   { target.before=Json().Serialize(existing);target.beforeList="Allowlist"; }
   else target.beforeList="Absent";
     checkpoint(target);
    }
    var d=existing==null?new Dictionary<string,object>{{"PlateNumber",p.plate},{"MasterOfCar","PB Exempt"}}:new Dictionary<string,object>(existing);
    d.Remove("RecNo");d.Remove("CreateTime"); // Adding omits the record number; modification identifies it separately.
    d["BeginTime"]=ParkingTime(begin);d["CancelTime"]=ParkingTime(end);
    target.expected=Json().Serialize(d);checkpoint(target);RequireBlockedWrite();
    var up=rpc.Instance("RecordUpdater","TrafficRedList");
    if(existing==null)rpc.Call("RecordUpdater.insert",new{record=d},up);
    else rpc.Call("RecordUpdater.update",new{recno=Convert.ToInt32(existing["RecNo"]),record=d},up);
    var confirmed=rpc.Find("TrafficRedList","",S(d,"PlateNumber"));
    if(!TransferMatches(d,confirmed,"Allowlist"))throw new Exception("Camera Allowlist read-back differs. Review before retrying.");
    target.nativeVersion=RecordVersion(confirmed);target.expected="";
    checkpoint(target);
   }
   else if(existing!=null)
   {
    if(target.nativeVersion!=""&&RecordVersion(existing)!=target.nativeVersion)throw new Exception("Camera registration changed outside this program. Review before removing Allowlist.");
    if(target.beforeList=="Allowlist"&&target.before!="")
    {
     var restore=Json().Deserialize<Dictionary<string,object>>(target.before);
     restore.Remove("RecNo");restore.Remove("CreateTime");RequireBlockedWrite();
     var up=rpc.Instance("RecordUpdater","TrafficRedList");
     rpc.Call("RecordUpdater.update",new{recno=Convert.ToInt32(existing["RecNo"]),record=restore},up);
     if(!TransferMatches(restore,rpc.Find("TrafficRedList","",S(restore,"PlateNumber")),"Allowlist"))throw new Exception("Original registration restoration was not verified.");
    }
    else
    {
     // The record is re-read just before deletion so that a record changed since the full list
     // read is not deleted.
     var current=rpc.Find("TrafficRedList",S(existing,"RecNo"),S(existing,"PlateNumber"));if(current==null)return;
     if(RecordVersion(current)!=RecordVersion(existing))throw new Exception("Camera Allowlist changed before removal. Review before retrying.");
     RequireBlockedWrite();var up=rpc.Instance("RecordUpdater","TrafficRedList");rpc.Call("RecordUpdater.remove",new{recno=Convert.ToInt32(existing["RecNo"])},up);
     if(rpc.Find("TrafficRedList",S(existing,"RecNo"),S(existing,"PlateNumber"))!=null)throw new Exception("Allowlist removal was not verified.");
    }
    target.nativeVersion="";
   }
  }
 }
 /// <summary>
 /// Attaches a late image to alerts from this camera for the same normalized plate within 3
 /// seconds. For example, an alert at 10:00:02 matches a capture at 10:00:04 but not one at
 /// 10:00:06. PhotoVersion is incremented on each attach, and the data is saved only if an alert
 /// changed.
 /// </summary>
 void ParkingAttachBlockedImage(Cam camera,string plate,DateTime time)
 {
  lock(blockedGate)
  {
   var data=BlockedCopy();bool changed=false;
   foreach(var alert in data.alerts.Where(a=>a.cameraId==camera.id&&ParkingPlate(a.plate)==ParkingPlate(plate)&&Math.Abs((ParkingDate(a.time)-time).TotalSeconds)<=3))
   {
    var probe=new ParkingEvent{id=alert.eventId,cameraId=camera.id,plate=alert.plate,time=alert.time};ParkingAttachImage(probe);
    if(probe.photo=="")continue;
    alert.photo=probe.photo;alert.photoVersion++;alert.photoNote=probe.photoNote;changed=true;
   }
   if(changed)SaveBlocked(data);
  }
 }
 /// <summary>
 /// Serves a photo only for an alert whose plate record is still an active Blocklist entry at the
 /// revision the alert was raised under, so editing the plate hides older alert photos. It falls
 /// back to the event's photo and returns an empty image when none is found.
 /// </summary>
 object ReadBlockedPhoto(Dictionary<string,object> b)
 {
  lock(parkingGate)lock(blockedGate)
  {
   var data=BlockedData();
   var alert=data.alerts.Find(a=>a.id==S(b,"id")&&data.plates.Any(p=>p.id==a.blockId&&p.active&&p.list=="Blocklist"
    &&p.revision==a.revision));
   if(alert==null)return new{image=""};
   var current=alert.photo;
   if(current==""){var ev=ParkingData().events.Find(x=>x.id==alert.eventId);if(ev!=null)current=ev.photo;}
   return new{image=current!=""&&ProtectedLocalFile.Exists(Path.Combine(dataDir,"parking-photos",current))?ProtectedLocalFile.Read(Path.Combine(dataDir,"parking-photos",current)):""};
  }
 }
 /// <summary>
 /// Runs at most once per 10 seconds and only when policies exist. The Interlocked flag stops
 /// overlapping scans and is reset in the finally block.
 /// </summary>
 void ScanBlockedCameraAlerts()
 {
  if(stopped||!HasActiveBusinessLicense()||(cameraConnectionsPaused&&!manualCameraAccess)||
   DateTime.UtcNow-blockedLastArchiveScan<TimeSpan.FromSeconds(10)||
   !HasBlockedPlatePolicies()||Interlocked.CompareExchange(ref blockedArchiveScanning,1,0)!=0)return;
  // The time is stamped before scanning, so a failed scan still waits the full interval.
  blockedLastArchiveScan=DateTime.UtcNow;
  try
  {
   List<Cam> snapshot;
   // Cameras are cloned by a JSON round-trip under gate, so the worker tasks never touch the
   // shared camera objects.
   lock(gate)snapshot=cameras.Select(c=>Json().Deserialize<Cam>(Json().Serialize(c))).ToList();
   var tasks=snapshot.Select(camera=>Task.Run(()=>
   {
    try
    {
     // The window reaches 40 seconds back and 2 seconds ahead. ParkingEventKey derives the id from
     // camera, capture time and plate, so a detection seen in overlapping scans gets the same id.
     var now=DateTime.Now;var start=now.AddSeconds(-40);
     var end=DateTime.Now.AddSeconds(2);var offset=0;var found=new List<ParkingEvent>();
     while(true)
     {
      if(stopped||!HasActiveBusinessLicense())return;
      var request=new Dictionary<string,object>{{"source","snapshots"},{"start",ParkingTime(start)},{"end",ParkingTime(end)},{"offset",offset}};
      // The reply is round-tripped through JSON so that records arrive as an ArrayList of
      // dictionaries.
      var result=Json().Deserialize<Dictionary<string,object>>(Json().Serialize(ManualCameraArchive(camera,request)));
      var records=result.ContainsKey("records")?result["records"] as ArrayList:null;
      if(records==null||records.Count>PageSize)throw new Exception("The camera returned an incomplete archive page.");
      foreach(Dictionary<string,object> row in records)
      {
       var plate=S(row,"PlateNumber");DateTime captured;
       // A single out-of-range row fails this camera's whole scan, which is then reported in
       // blockedMonitorErrors.
       if(!DateTime.TryParse(S(row,"CapturedAt"),out captured)||captured<start||captured>end)
        throw new Exception("The camera returned a detection outside the requested time range.");
       found.Add(new ParkingEvent{id=ParkingEventKey(camera.id,captured,plate),plate=plate,time=ParkingTime(captured),cameraId=camera.id,camera=camera.name,direction="off",photoNote="No recorded image"});
      }
      // Paging continues only when hasMore is the boolean true.
      if(!Equals(result.ContainsKey("hasMore")?result["hasMore"]:false,true))break;
      // An empty page that claims more, or an offset that has reached 1000, raises an error
      // instead of looping.
      if(records.Count==0||offset>=1000)throw new Exception("The blocked-plate monitor archive page is incomplete.");
      offset+=records.Count;
     }
     // Direction comes from the camera's configured role, or "off" when none is set. A camera's
     // error entry is cleared only after a successful scan, and any exception records "name:
     // message" for that camera.
     lock(parkingGate){string role;ParkingData().settings.roles.TryGetValue(camera.id,out role);
      foreach(var ev in found){ev.direction=role??"off";ParkingObserveBlocked(ev);}
      lock(blockedGate)blockedMonitorErrors.Remove(camera.id);}
    }
    catch(Exception ex){lock(blockedGate)blockedMonitorErrors[camera.id]=camera.name+": "+ex.Message;}
   })).ToArray();
   // All camera tasks must finish before the scanning flag is released.
   Task.WaitAll(tasks);
  }
  finally{Interlocked.Exchange(ref blockedArchiveScanning,0);}
 }
 /// <summary>
 /// Identifies a camera by its connection details rather than its id or name: SHA-256 of ip, HTTP
 /// port, SDK port and vendor joined with "|", encoded as 44 Base64 characters.
 /// </summary>
 static string BlockedIdentity(Cam c)
 {
  using(var hash=SHA256.Create())return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(c.ip+"|"+c.httpPort+"|"+c.sdkPort+"|"+c.vendor)));
 }
}
