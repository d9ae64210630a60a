/*
 * Lists a user's outstanding, unpaid parking visits as pages, with a photo status for each, and
 * serves the photo for a single debt. A debt's photo comes from a per-visit copy in the debt photo
 * folder, then from the event's original vehicle photo, and otherwise from a background worker
 * that can query the exit camera's archive. The queue, scheduled set, retry times and worker flag
 * are shared under parkingDebtPhotoGate, while parking data is read under parkingGate. Saves
 * recheck under parkingGate that the visit is still outstanding and unpaid and the archive epoch
 * is unchanged. Copies for visits that are paid or no longer outstanding are deleted directly or
 * by a throttled sweep.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
internal partial class AppService:IDisposable{
/// <summary>
/// Offset must be 0 to 10,000,000. The plate filter is a substring match on normalized plates, and
/// an empty plate keeps every debt. Totals and dueIQD cover all filtered debts, not just the page.
/// For example, with 45 debts, offset 40 and a PageSize of 20, five rows are shown and hasMore is
/// 45&lt;45, false. Rows are ordered by exit time descending and then by id, both ordinal. canPay
/// needs payment permission, a unique payable exit event and a valid payment id. photoStatus is
/// ready when a photo exists, pending when a recovery was queued, and missing otherwise.
/// </summary>
object ParkingOutstandingDebts(Dictionary<string,object>body,UserSession user){RequireParkingDebtAccounting(user);QueueParkingDebtPhotoCleanup();string plate=ParkingPlate(S(body,"plate"));int offset=I(body,"offset",0);if(offset<0||offset>10000000)throw new Exception("Invalid report page.");List<ParkingVisit>debts;ParkingVisit[]visible;lock(parkingGate){ParkingStore data=ParkingData();ParkingReadIndex index=data.ReadIndex();debts=data.visits.Where(visit=>IsOutstandingParkingVisit(visit)&&!index.payments.ContainsKey(visit.id)&&(plate==""||ParkingPlate(visit.plate).Contains(plate))).ToList();visible=debts.OrderByDescending(visit=>visit.exit,StringComparer.Ordinal).ThenBy(visit=>visit.id,StringComparer.Ordinal).Skip(offset).Take(PageSize).ToArray();bool offerPayment=CanRecordParkingPayment(user);var rows=visible.Select(visit=>{ParkingEvent exitEvent=ParkingUniquePayableExit(data,visit);ParkingEvent entryEvent;if(!index.events.TryGetValue(visit.id,out entryEvent)||!MatchesParkingDebtEntry(visit,entryEvent))entryEvent=null;bool hasOriginal=HasParkingDebtPhoto(visit,exitEvent);ParkingEvent preferred=hasOriginal?exitEvent:(HasParkingDebtPhoto(visit,entryEvent)?entryEvent:null);bool pending=QueueParkingDebtPhoto(visit,exitEvent,entryEvent,true);bool payable=offerPayment&&exitEvent!=null&&ParkingPaymentId(visit.id);return new{id=visit.id,plate=visit.plate,entry=visit.entry,exit=visit.exit,entryCamera=visit.entryCamera,exitCamera=visit.exitCamera,amountDue=visit.amount,canPay=payable,exitEventId=payable?exitEvent.id:"",photoEventId=preferred==null?"":preferred.id,photoDirection=preferred==null?"":preferred.direction,photoStatus=preferred!=null?"ready":pending?"pending":"missing"};}).ToArray();return new{total=debts.Count,dueIQD=debts.Sum(visit=>visit.amount),currency="IQD",offset=offset,pageSize=PageSize,hasMore=offset+visible.Length<debts.Count,records=rows};}}
/// <summary>
/// An entry event belongs to a debt only if its id and sessionId both equal the visit id, and its
/// time and normalized plate match the visit's entry.
/// </summary>
static bool MatchesParkingDebtEntry(ParkingVisit visit,ParkingEvent entry){return entry!=null&&entry.direction=="entry"&&entry.id==visit.id&&entry.sessionId==visit.id&&entry.time==visit.entry&&ParkingPlate(entry.plate)==ParkingPlate(visit.plate);}
/// <summary>
/// State is captured under parkingGate and the files are read outside it. The exit photo is tried
/// first, then the entry photo. When the exit image did not come from the saved copy, the repair
/// flag queues a rebuild even if a copy file exists.
/// </summary>
object ParkingOutstandingDebtPhoto(Dictionary<string,object>body,UserSession user){RequireParkingDebtAccounting(user);string id=S(body,"id");if(!ParkingPaymentId(id))throw new Exception("Invalid parking debt record.");ParkingVisit visit;ParkingEvent exitEvent;ParkingEvent entryEvent;ParkingStore data;ParkingReadIndex index;lock(parkingGate){data=ParkingData();index=data.ReadIndex();index.visits.TryGetValue(id,out visit);if(!IsOutstandingParkingVisit(visit)||index.payments.ContainsKey(id))throw new Exception("This parking debt is no longer outstanding. Refresh and try again.");exitEvent=ParkingUniquePayableExit(data,visit);index.events.TryGetValue(id,out entryEvent);if(!MatchesParkingDebtEntry(visit,entryEvent))entryEvent=null;}bool preferredCopied;string image=ReadParkingDebtPhoto(visit,exitEvent,out preferredCopied);bool queued=QueueParkingDebtPhoto(visit,exitEvent,entryEvent,true,exitEvent!=null&&!preferredCopied);if(image!="")return new{image=image,direction="exit",status="ready",note=""};image=ReadParkingDebtPhoto(visit,entryEvent,out bool entryCopied);if(image!="")return new{image=image,direction="entry",status="ready",note=""};return new{image="",direction="",status=queued?"pending":"missing",note=queued?"Looking for the recorded vehicle image.":"Recorded vehicle image is unavailable."};}
/// <summary>
/// Accepts exactly 64 uppercase hex characters, the shape of both event photo ids and debt photo
/// stems.
/// </summary>
static bool ParkingDebtPhotoFileId(string value){return Regex.IsMatch(value??"","\\A[A-F0-9]{64}\\z");}
string ParkingOriginalVehiclePhotoFile(string id){return Path.Combine(dataDir,"parking-photos",id);}
/// <summary>
/// Hashes the prefixed visit id with SHA-256 into 64 uppercase hex characters, so file names never
/// contain the raw id and match the cleanup pattern.
/// </summary>
static string ParkingDebtPhotoStem(string visitId){using(SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("parking-debt-photo|"+visitId))).Replace("-","");}
string ParkingDebtPhotoFolder=>Path.Combine(dataDir,"parking-debt-photos");
/// <summary>
/// The result is the stem plus the direction, such as "&lt;stem&gt;.exit" or "&lt;stem&gt;.entry".
/// </summary>
string ParkingDebtPhotoFile(string visitId,string direction){return Path.Combine(ParkingDebtPhotoFolder,ParkingDebtPhotoStem(visitId)+"."+direction);}
/// <summary>
/// An original counts only when the event's photo field equals its id and that id has the file id
/// shape.
/// </summary>
bool HasOriginalParkingDebtPhoto(ParkingEvent item){return item!=null&&ParkingDebtPhotoFileId(item.id)&&item.photo==item.id&&ProtectedLocalFile.Exists(ParkingOriginalVehiclePhotoFile(item.id));}
bool HasParkingDebtPhoto(ParkingVisit visit,ParkingEvent item){return item!=null&&(HasOriginalParkingDebtPhoto(item)||ProtectedLocalFile.Exists(ParkingDebtPhotoFile(visit.id,item.direction)));}
/// <summary>
/// A copy file holds the event id, a newline, then the image, so a copy left by another event with
/// the same visit and direction is rejected. copied is true only when the copy itself was read;
/// otherwise this falls back to the original.
/// </summary>
string ReadParkingDebtPhoto(ParkingVisit visit,ParkingEvent item,out bool copied){copied=false;if(item==null||!ParkingDebtPhotoFileId(item.id))return "";string file=ParkingDebtPhotoFile(visit.id,item.direction);string image=ReadParkingDebtPhotoFile(file,item.id+"\n");copied=image!="";return copied?image:ReadOriginalParkingDebtPhoto(item);}
string ReadOriginalParkingDebtPhoto(ParkingEvent item){if(!HasOriginalParkingDebtPhoto(item))return "";return ReadParkingDebtPhotoFile(ParkingOriginalVehiclePhotoFile(item.id));}
/// <summary>
/// Any failure returns "": a missing file, a wrong prefix, no JPEG data prefix, more than
/// 12,582,912 characters, bad base64 or a failed photo validation.
/// </summary>
string ReadParkingDebtPhotoFile(string file,string prefix=""){try{if(!ProtectedLocalFile.Exists(file))return "";string image=ProtectedLocalFile.Read(file);if(!image.StartsWith(prefix,StringComparison.Ordinal))return "";if(prefix.Length>0)image=image.Substring(prefix.Length);if(!image.StartsWith(JpegDataPrefix,StringComparison.Ordinal)||image.Length>12582912)return "";ValidateArchivePhoto(Convert.FromBase64String(image.Substring(JpegDataPrefix.Length)));return image;}catch(Exception){return "";}}
/// <summary>
/// Returns true when the visit is scheduled or already was. Repair ignores an existing exit copy. A
/// camera lookup needs a non-demo exit event with a camera, a valid id and a time at least 10
/// seconds in the past. Only camera-only work waits for its retry time. Work is refused once there
/// are 256 retry entries or 20 scheduled visits. Only one worker runs at a time, and each item
/// records the current archive epoch.
/// </summary>
bool QueueParkingDebtPhoto(ParkingVisit visit,ParkingEvent exitEvent,ParkingEvent entryEvent,bool allowCamera,bool repair=false){if(stopped)return false;bool hasExit=!repair&&exitEvent!=null&&ProtectedLocalFile.Exists(ParkingDebtPhotoFile(visit.id,"exit"));bool hasEntry=entryEvent!=null&&ProtectedLocalFile.Exists(ParkingDebtPhotoFile(visit.id,"entry"));bool hasOriginal=!hasExit&&(HasOriginalParkingDebtPhoto(exitEvent)||(!hasEntry&&HasOriginalParkingDebtPhoto(entryEvent)));bool needsCamera=!hasExit&&allowCamera&&!demo&&exitEvent!=null&&exitEvent.cameraId!=""&&ParkingDebtPhotoFileId(exitEvent.id)&&ParkingDate(exitEvent.time)<=DateTime.Now.AddSeconds(-10);if(!hasOriginal&&!needsCamera)return false;lock(parkingDebtPhotoGate){if(parkingDebtPhotoScheduled.Contains(visit.id))return true;DateTime now=DateTime.UtcNow;if(!hasOriginal&&parkingDebtPhotoRetries.TryGetValue(visit.id,out DateTime retryAt)&&now<retryAt)return false;foreach(string expired in parkingDebtPhotoRetries.Where(pair=>pair.Value<=now).Select(pair=>pair.Key).ToArray())parkingDebtPhotoRetries.Remove(expired);if(parkingDebtPhotoRetries.Count>=256||parkingDebtPhotoScheduled.Count>=20)return false;parkingDebtPhotoQueue.Enqueue(new ParkingDebtPhotoWork{visitId=visit.id,allowCamera=needsCamera,epoch=Interlocked.Read(ref archiveLocalEpoch)});parkingDebtPhotoScheduled.Add(visit.id);if(!parkingDebtPhotoWorker){parkingDebtPhotoWorker=true;ThreadPool.QueueUserWorkItem(_=>ProcessParkingDebtPhotoQueue());}}return true;}
/// <summary>
/// The worker flag is cleared under the same lock that finds the queue empty, so a later enqueue
/// starts a new worker. Every item, even a failed one, gets a retry delay of 5 minutes for camera
/// work or 1 minute otherwise.
/// </summary>
void ProcessParkingDebtPhotoQueue(){while(true){ParkingDebtPhotoWork work;lock(parkingDebtPhotoGate){if(parkingDebtPhotoQueue.Count==0){parkingDebtPhotoWorker=false;break;}work=parkingDebtPhotoQueue.Dequeue();}try{RecoverParkingDebtPhoto(work);}catch(Exception){}finally{lock(parkingDebtPhotoGate){parkingDebtPhotoScheduled.Remove(work.visitId);parkingDebtPhotoRetries[work.visitId]=DateTime.UtcNow.AddMinutes(work.allowCamera?5:1);}}}}
/// <summary>
/// A row matches when its invariant-parsed CapturedAt, converted by ParkingTime, equals the event
/// time and its normalized plate matches. Taking two rows is enough to tell a unique match from an
/// ambiguous one.
/// </summary>
static Dictionary<string,string>[]ParkingDebtArchiveMatches(IEnumerable<Dictionary<string,string>>rows,ParkingEvent item){return rows.Where(row=>{DateTime captured;return DateTime.TryParse(Value(row,"CapturedAt"),System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out captured)&&ParkingTime(captured)==item.time&&ParkingPlate(Value(row,"PlateNumber"))==ParkingPlate(item.plate);}).Take(2).ToArray();}
/// <summary>
/// Two local matches make the result ambiguous, so "" is returned. A single local match is trusted
/// only when the local index has no gap for that second. Otherwise the camera is asked for a
/// one-second window, and exactly one row must match before the photo is read through the Hik or
/// Dahua reader and validated.
/// </summary>
string FindParkingDebtArchiveImage(Cam camera,ParkingEvent item){DateTime eventTime=ParkingDate(item.time);ArchiveLocalLoaded local=LoadArchiveLocal(camera,"snapshots",eventTime,eventTime,"");var localMatches=ParkingDebtArchiveMatches(local.rows,item);if(localMatches.Length>1)return "";bool exactCoverage=ArchiveLocalGaps(eventTime,eventTime,local.coverage).Count==0;if(localMatches.Length==1&&exactCoverage){string original=ReadParkingDebtPhotoFile(ParkingOriginalVehiclePhotoFile(ArchivePhotoKey(camera,localMatches[0])));if(original!="")return original;}if(cameraConnectionsPaused)return "";if(!exactCoverage||localMatches.Length==0){ArchiveSnapshotJob job=new ArchiveSnapshotJob{camera=camera,source="snapshots",start=eventTime,end=eventTime.AddSeconds(1),plate=""};localMatches=ParkingDebtArchiveMatches(ReadNativeArchiveSnapshot(job,null),item);}if(localMatches.Length!=1)return "";byte[] photo;using(CameraTransport.ArchivePhotoReadScope())photo=IsHik(camera)?ReadHikArchivePhoto(camera,localMatches[0]):ReadDahuaArchivePhoto(camera,localMatches[0]);photo=ValidateArchivePhoto(photo);return photo==null?"":JpegDataPrefix+Convert.ToBase64String(photo);}
/// <summary>
/// State is reread under parkingGate, and a changed epoch drops the work. An exit image read from
/// an original is saved as a copy. An entry image is saved but does not end the work, so the camera
/// may still supply the exit photo. After the archive read, the camera must still be configured
/// with the same snapshot archive identity before saving.
/// </summary>
void RecoverParkingDebtPhoto(ParkingDebtPhotoWork work){if(stopped||!HasActiveBusinessLicense())return;ParkingVisit visit;ParkingEvent exitEvent;ParkingEvent entryEvent;lock(parkingGate){if(work.epoch!=Interlocked.Read(ref archiveLocalEpoch))return;ParkingStore data=ParkingData();visit=data.visits.Find(item=>item.id==work.visitId);if(!IsOutstandingParkingVisit(visit)||data.payments.Values.Any(payment=>payment.visitId==visit.id))return;exitEvent=ParkingUniquePayableExit(data,visit);entryEvent=data.events.Find(item=>item.id==visit.id);if(!MatchesParkingDebtEntry(visit,entryEvent))entryEvent=null;}string image=ReadParkingDebtPhoto(visit,exitEvent,out bool wasCopied);if(image!=""){if(!wasCopied)SaveParkingDebtCopy(work,exitEvent,image);return;}image=ReadParkingDebtPhoto(visit,entryEvent,out bool entryCopied);if(image!=""&&!entryCopied)SaveParkingDebtCopy(work,entryEvent,image);if(!work.allowCamera||exitEvent==null||!ParkingDebtPhotoFileId(exitEvent.id))return;Cam camera;lock(gate){Cam configured=cameras.Find(item=>item.id==exitEvent.cameraId);if(configured==null)return;camera=BusinessArchiveCamera(configured);}image=FindParkingDebtArchiveImage(camera,exitEvent);if(image=="")return;lock(gate){Cam configured=cameras.Find(item=>item.id==exitEvent.cameraId);if(configured==null||ArchiveLocalIdentity(configured,"snapshots")!=ArchiveLocalIdentity(camera,"snapshots"))return;}SaveParkingDebtCopy(work,exitEvent,image);}
/// <summary>
/// All checks are repeated under parkingGate, so a copy never lands after a payment, an epoch
/// change or a stop. exitEvent holds the current event for the observed direction and must match it
/// on id, camera, time and plate. The write is skipped when the folder is a reparse point. Saving
/// an exit copy deletes every entry copy variant.
/// </summary>
void SaveParkingDebtCopy(ParkingDebtPhotoWork work,ParkingEvent observed,string image){lock(parkingGate){if(stopped||work.epoch!=Interlocked.Read(ref archiveLocalEpoch)||!HasActiveBusinessLicense())return;ParkingStore data=ParkingData();ParkingVisit visit=data.visits.Find(item=>item.id==work.visitId);if(!IsOutstandingParkingVisit(visit)||data.payments.Values.Any(payment=>payment.visitId==work.visitId))return;ParkingEvent exitEvent=observed.direction=="exit"?ParkingUniquePayableExit(data,visit):data.events.Find(item=>item.id==visit.id);if(exitEvent==null||(observed.direction=="entry"&&!MatchesParkingDebtEntry(visit,exitEvent))||exitEvent.id!=observed.id||exitEvent.cameraId!=observed.cameraId||exitEvent.time!=observed.time||ParkingPlate(exitEvent.plate)!=ParkingPlate(observed.plate))return;string folder=ParkingDebtPhotoFolder;if(Directory.Exists(folder)&&(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)return;ProtectedLocalFile.Write(ParkingDebtPhotoFile(visit.id,observed.direction),observed.id+"\n"+image);if(observed.direction=="exit")DeleteParkingDebtPhotoVariants(ParkingDebtPhotoFile(visit.id,"entry"));}}
/// <summary>
/// Events without a session, and entry events without a photo, are ignored. The exit event is
/// passed only when it is payable for the visit. allowCamera is false, so only original photos are
/// queued here.
/// </summary>
void ObserveParkingDebtPhoto(ParkingStore data,ParkingEvent item){if(item.sessionId==""||(item.direction=="entry"&&item.photo==""))return;ParkingVisit visit=data.visits.Find(candidate=>candidate.id==item.sessionId);if(!IsOutstandingParkingVisit(visit)||data.payments.Values.Any(payment=>payment.visitId==visit.id))return;ParkingEvent entryEvent=item.direction=="entry"?item:data.events.Find(candidate=>candidate.id==visit.id);if(!MatchesParkingDebtEntry(visit,entryEvent))entryEvent=null;QueueParkingDebtPhoto(visit,item.direction=="exit"&&ParkingPayableVisit(visit,item)?item:null,entryEvent,false);}
/// <summary>
/// File.Delete does not throw for a missing file, and a missing folder also counts as deleted. IO
/// and access errors return false, and other exceptions propagate.
/// </summary>
static bool TryDeleteParkingDebtPhotoFile(string file){try{File.Delete(file);return true;}catch(DirectoryNotFoundException){return true;}catch(IOException){return false;}catch(UnauthorizedAccessException){return false;}}
/// <summary>
/// Every variant is attempted even after a failure, because the delete call comes before the
/// &amp;&amp; removed. The result is true only if all six succeeded.
/// </summary>
static bool DeleteParkingDebtPhotoVariants(string file){bool removed=true;foreach(string suffix in new[]{"",".braranix",".braranix.bak",".braranix.tmp",".bak",".tmp"})removed=TryDeleteParkingDebtPhotoFile(file+suffix)&&removed;return removed;}
/// <summary>
/// Any failed or throwing delete schedules a retry sweep.
/// </summary>
void RemovePaidParkingDebtPhotos(string visitId){try{string folder=ParkingDebtPhotoFolder;if(!Directory.Exists(folder)||(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)return;bool exit=DeleteParkingDebtPhotoVariants(ParkingDebtPhotoFile(visitId,"exit"));bool entry=DeleteParkingDebtPhotoVariants(ParkingDebtPhotoFile(visitId,"entry"));if(!exit||!entry)QueueParkingDebtPhotoCleanup(true);}catch(Exception){QueueParkingDebtPhotoCleanup(true);}}
/// <summary>
/// A retry skips the 5-minute spacing but still waits for a running sweep, then sleeps 2 seconds
/// before scanning.
/// </summary>
void QueueParkingDebtPhotoCleanup(bool retry=false){if(stopped||!Directory.Exists(ParkingDebtPhotoFolder))return;lock(parkingDebtPhotoGate){if(parkingDebtCleanupRunning!=0||(!retry&&DateTime.UtcNow<parkingDebtNextCleanup))return;parkingDebtCleanupRunning=1;parkingDebtNextCleanup=DateTime.UtcNow.AddMinutes(5);}ThreadPool.QueueUserWorkItem(_=>{try{if(retry)Thread.Sleep(2000);CleanupOldParkingDebtPhotos();}catch(Exception){}finally{lock(parkingDebtPhotoGate)parkingDebtCleanupRunning=0;}});}
/// <summary>
/// The file list is taken outside the lock, but deletions happen under parkingGate so the active
/// set stays current. Only names of the form stem.entry or stem.exit, with the optional suffixes,
/// are considered. A file is deleted when its stem does not belong to an outstanding unpaid visit.
/// </summary>
void CleanupOldParkingDebtPhotos(){string folder=ParkingDebtPhotoFolder;if(stopped||!Directory.Exists(folder)||(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)return;string[] files=Directory.GetFiles(folder);HashSet<string>active;lock(parkingGate){if(stopped||!Directory.Exists(folder)||(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)return;ParkingStore store=ParkingData();HashSet<string>paidIds=new HashSet<string>(store.payments.Values.Select(payment=>payment.visitId),StringComparer.Ordinal);active=new HashSet<string>(store.visits.Where(visit=>IsOutstandingParkingVisit(visit)&&!paidIds.Contains(visit.id)).Select(visit=>ParkingDebtPhotoStem(visit.id)),StringComparer.Ordinal);foreach(string file in files){Match match=Regex.Match(Path.GetFileName(file),"\\A([A-F0-9]{64})\\.(?:entry|exit)(?:\\.braranix)?(?:\\.bak|\\.tmp)?\\z");if(match.Success&&!active.Contains(match.Groups[1].Value))TryDeleteParkingDebtPhotoFile(file);}}}
/// <summary>
/// Requests are aborted under parkingGate, then the task snapshot is awaited for at most 2.5
/// seconds, and any wait exception is ignored.
/// </summary>
void StopParkingImages(){Task[]workers;lock(parkingGate){foreach(HttpWebRequest request in parkingImageRequests)request.Abort();workers=parkingImageTasks.ToArray();}try{Task.WaitAll(workers,2500);}catch{}}
/// <summary>
/// Blocked plate policies keep the worker active even when parking is disabled or the role is
/// "off", and while connections are paused only if camera access is manual. Stop, license and
/// version are required in every case.
/// </summary>
bool ParkingImageActive(Cam c,string version){lock(parkingGate){return !stopped&&HasActiveBusinessLicense()&&parkingImageWorkers.TryGetValue(c.id,out string active)&&active==version&&(!cameraConnectionsPaused&&ParkingData().settings.enabled&&ParkingData().settings.roles.TryGetValue(c.id,out string role)&&role!="off"||(!cameraConnectionsPaused||manualCameraAccess)&&HasBlockedPlatePolicies());}}
}
