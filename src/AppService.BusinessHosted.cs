/*
 * Runs the hosted online sync, the desktop license selection and camera backups for the parking
 * service. StartBusinessHostedWorker calls BusinessHostedCycle every 10 seconds. A cycle reads the
 * hosted state under businessHostedGate and enrolls at most once a minute. It then builds a push
 * of user verifiers plus a size-capped parking snapshot, and posts it only if the same state
 * object and license are still current. License activation, checks and release share a token and a
 * generation counter under businessLicenseGate, so each step can tell when another call changed
 * the license meanwhile.
 */
using System;
using System.Collections.Generic;
using NetSDKCS;
using System.Linq;
using System.Net;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Runtime.Versioning;
using System.Runtime.CompilerServices;
using System.Net.NetworkInformation;
using System.Drawing.Imaging;
using System.Windows.Forms;
partial class AppService : IDisposable {

 /// <summary>
 /// Pushes an empty user list and a zeroed snapshot to the hosted project. If the post throws,
 /// revocationPending stays true, so SaveBusinessHosted or a later cycle tries again.
 /// </summary>
 void RevokeBusinessHostedUsers(BusinessHostedState state){
   if(!state.revocationPending)return;
   var snapshot=new Dictionary<string,object>{{"application","Parking Business"},{"updated",DateTime.UtcNow.ToString("o")},{"visits",new object[0]},{"history",new object[0]},{"summary",new{IQD=0,completed=0,inside=0,visitCount=0,eventCount=0,activityCount=0,windowed=false,sentVisits=0,sentHistory=0}}};
   BusinessHostedPost(new Dictionary<string,object>{{"action","agent/push"},{"projectId",state.projectId},{"users",new object[0]},{"snapshot",snapshot}},state,true);
   // The flag is cleared only after the post returned, and the state is persisted in the same
   // locked step.
   lock(businessHostedGate){state.revocationPending=false;state.lastError="";state.onlineState="Disabled";PersistBusinessHosted();}
 }
 object SaveBusinessHosted(bool enabled,string license){
   Dictionary<string,object> enrollment;
   BusinessHostedState state;
   lock(businessHostedGate){
     state=ReadBusinessHosted();
     // Revocation is scheduled when it was already pending or a project id exists. A state that
     // never enrolled has nothing hosted to revoke.
     if(!enabled){state.enabled=false;state.revocationPending=state.revocationPending||state.projectId!="";state.onlineState="Disabled";state.lastError="";PersistBusinessHosted();}
     else{
       // The license is checked before any identity is generated, so a rejected license leaves the
       // stored state untouched.
       License(license);
       if(state.deviceId=="")state.deviceId=CloudCrypto.Random().Substring(0,32);
       if(state.agentKey=="")state.agentKey=CloudCrypto.Random();
       // This also rejects a stored deviceId that does not have exactly 32 lowercase hex
       // characters.
       if(!Regex.IsMatch(state.deviceId,"^[a-f0-9]{32}$"))throw new IOException("Hosted device identity is invalid. Restore the settings backup.");
       HostedKey(state.agentKey);
       PersistBusinessHosted();
     }
   }
   // Revocation runs outside the gate because it posts over the network. A failure is recorded but
   // not rethrown, so switching sync off still succeeds.
   if(!enabled){
     try{RevokeBusinessHostedUsers(state);}
     catch(Exception){
       lock(businessHostedGate){
         state.lastError="Local synchronization is OFF. Hosted sign-in revocation is pending; suspend the address in License Studio if immediate blocking is needed.";
         PersistBusinessHosted();
       }
     }
     return BusinessHostedStatus();
   }
   try{
     // Enrollment runs without the lock. The reference check below discards the result if
     // businessHosted was replaced by another state object meanwhile.
     enrollment=BusinessHostedEnroll(state,license);
     lock(businessHostedGate){
       if(state!=businessHosted)throw new IOException("Online settings changed. Save again.");
       ApplyBusinessEnrollment(state,enrollment);state.license=license;state.enabled=true;state.revocationPending=false;state.lastError="";PersistBusinessHosted();
     }
   }catch(Exception e){
     // The error is persisted for the status view and then rethrown to the caller.
     lock(businessHostedGate){state.lastError=e.Message;state.onlineState="Not connected";PersistBusinessHosted();}
     throw;
   }
   return BusinessHostedStatus();
 }
 object[] BusinessHostedUsers(){
   // Each verifier is round-tripped through JSON into a new dictionary before the iteration count
   // is added, so the objects returned by CloudVerifiers are not modified.
   return accounts.CloudVerifiers(true).Select(value=>{var account=MapCloud(Json().DeserializeObject(Json().Serialize(value)));account["iterations"]=210000;return account;}).ToArray();
 }
 /// <summary>
 /// Totals are counted over all visits and events, but only the newest `limit` of each list are
 /// included. Visits still inside sort by entry time and finished ones by exit time, using ordinal
 /// string comparison.
 /// </summary>
 Dictionary<string,object> BusinessHostedSnapshot(int limit){
   var visits=new List<object>();var events=new List<object>();int visitCount,calculated,inside,activity,eventCount;decimal amount;
   lock(parkingGate){
     var data=ParkingData();
     visitCount=data.visits.Count;eventCount=data.events.Count;
     calculated=data.visits.Count(v=>v.status=="Calculated");inside=data.visits.Count(v=>v.status=="Inside");amount=data.visits.Where(v=>v.status=="Calculated").Sum(v=>v.amount);
     foreach(var v in data.visits.OrderByDescending(v=>v.exit=="" ? v.entry : v.exit,StringComparer.Ordinal).Take(limit))
       visits.Add(new{id=v.id,plate=v.plate,entry=v.entry,exit=v.exit,entryCamera=v.entryCamera,exitCamera=v.exitCamera,status=v.status,minutes=v.minutes,amount=v.amount,currency="IQD"});
     foreach(var e in data.events.OrderByDescending(e=>e.time,StringComparer.Ordinal).Take(limit))
       events.Add(new{id=e.id,kind="traffic",plate=e.plate,time=e.time,camera=e.camera,direction=e.direction,status=e.status,sessionId=e.sessionId,entryTime=e.entryTime,durationMinutes=e.durationMinutes,amount=e.amount});
   }
   // Activity history is read after parkingGate is released.
   var history=CloudHistory();activity=history.Count;
   foreach(var h in history.Values.OrderByDescending(h=>h.time,StringComparer.Ordinal).Take(limit))
     events.Add(new{id=h.id,kind="activity",time=h.time,actor=h.actor,action=h.action,camera=h.camera,plate=h.plate,status=h.status});
   // Up to 2×limit traffic and activity entries are merged, re-sorted by time and cut back to
   // limit. For example, limit 2000 with 2000 traffic and 1500 activity entries keeps the newest
   // 2000 of the 3500. The anonymous objects are turned into dictionaries so "time" can be read
   // from either shape.
   events=events.OrderByDescending(e=>HostedValue(MapCloud(Json().DeserializeObject(Json().Serialize(e))),"time"),StringComparer.Ordinal).Take(limit).ToList();
   // windowed is true when anything was left out. For example, 5000 visits with limit 2000 sends
   // 2000 visits and sets windowed true.
   return new Dictionary<string,object>{{"application","Parking Business"},{"updated",DateTime.UtcNow.ToString("o")},{"visits",visits.ToArray()},{"history",events.ToArray()},{"summary",new{IQD=amount,completed=calculated,inside,visitCount,eventCount,activityCount=activity,windowed=visitCount>visits.Count || eventCount+activity>events.Count,sentVisits=visits.Count,sentHistory=events.Count}}};
 }
 void BusinessHostedCycle(){
   // Only one cycle runs at a time; an overlapping call returns at once. The finally block resets
   // the flag on every exit path, including the early returns inside the try.
   if(Interlocked.CompareExchange(ref businessHostedBusy,1,0)!=0)return;
   BusinessHostedState state=null;string currentLicense=null;
   try{
     bool enabled;string projectId;bool shouldEnroll;
     // The cycle does nothing when sync is off and no revocation is waiting.
     lock(businessHostedGate){state=ReadBusinessHosted();enabled=state.enabled;if(!enabled && !state.revocationPending)return;currentLicense=state.license;projectId=state.projectId;shouldEnroll=DateTime.UtcNow>=businessHostedNextEnroll;}
     if(!enabled){
       try{RevokeBusinessHostedUsers(state);}
       catch(Exception){
         lock(businessHostedGate){
           state.lastError="Local synchronization is OFF. Hosted sign-in revocation is pending; suspend the address in License Studio if immediate blocking is needed.";
           try{PersistBusinessHosted();}catch{}
         }
       }
       return;
     }
     OnlineSearchOptions options=onlineOptions??ReadOnlineOptions();
     if(options.mode!="hosted" || !options.enabled)return;
     Dictionary<string,object> enrollment=null;
     // The next enrollment time is moved a minute ahead before enrolling, so a failing enrollment
     // is not retried on every 10-second pass. Between enrollments the license is still checked,
     // and without a project id there is nothing to push.
     if(shouldEnroll){lock(businessHostedGate){if(!state.enabled || state.license!=currentLicense)return;businessHostedNextEnroll=DateTime.UtcNow.AddMinutes(1);}enrollment=BusinessHostedEnroll(state,currentLicense);projectId=HostedValue(enrollment,"projectId");}else{License(currentLicense);if(projectId=="")return;}
     object[] users;
     Dictionary<string,object> body;int limit=2000;
     // Users and snapshot are built under gate, while parkingGate is taken inside
     // BusinessHostedSnapshot.
     lock(gate){
       users=BusinessHostedUsers();
       // The snapshot limit halves, 2000→1000→500…→1, until the serialized body is at most
       // 1,800,000 UTF-8 bytes. If it is still too large at limit 1, the cycle fails. The user
       // list is never trimmed.
       while(true){
         body=new Dictionary<string,object>{{"action","agent/push"},{"projectId",projectId},{"users",users},{"snapshot",BusinessHostedSnapshot(limit)}};
         if(Encoding.UTF8.GetByteCount(Json().Serialize(body))<=1800000)break;
         if(limit<=1)throw new IOException("Online account/report snapshot is too large. Contact BRARANIX.");
         limit=Math.Max(1,limit/2);
       }
     }
     // The post runs while holding businessHostedGate, so SaveBusinessHosted waits for it to
     // finish. The push is dropped if the state was replaced, disabled or given another license
     // since the cycle began.
     lock(businessHostedGate){
       if(state!=businessHosted || !state.enabled || state.license!=currentLicense)return;
       if(enrollment!=null)ApplyBusinessEnrollment(state,enrollment);
       BusinessHostedPost(body,state,true);
       state.lastContact=DateTime.UtcNow.ToString("o");state.lastError="";state.onlineState="Connected";PersistBusinessHosted();
     }
   }catch(Exception e){
     // Errors are recorded only against the still-current state. A failure to persist them is
     // ignored so the busy flag is still released.
     lock(businessHostedGate){if(state!=null && state==businessHosted && state.enabled && state.license==currentLicense){state.lastError=e.Message;state.onlineState="Not connected";try{PersistBusinessHosted();}catch{}}}
   }finally{Interlocked.Exchange(ref businessHostedBusy,0);}
 }
 void StartBusinessHostedWorker(){
   if(businessHostedWorker!=null)return;
   businessHostedStop=new CancellationTokenSource();
   // Waiting on the token's wait handle lets cancellation end the 10-second pause at once. The
   // stopped flag ends the loop at the next check.
   businessHostedWorker=Task.Run(()=>{
     while(!stopped && !businessHostedStop.IsCancellationRequested){BusinessHostedCycle();if(businessHostedStop.Token.WaitHandle.WaitOne(10000))break;}
   });
 }
 string BusinessLicenseSelectionPath{get{return Path.Combine(dataDir,"desktop-active-license.bin");}}
 /// <summary>
 /// Returns null when no selection file exists. It returns "" when a license was explicitly
 /// removed. Other read or decryption failures propagate.
 /// </summary>
 string ReadBusinessLicenseSelection(){
   try{
     byte[] protectedBytes;
     using(FileStream stream=new FileStream(BusinessLicenseSelectionPath,FileMode.Open,FileAccess.Read,FileShare.Read|FileShare.Delete)){
       // The protected blob must be 1 to 32768 bytes. The loop keeps reading because a single Read
       // may return fewer bytes than requested.
       if(stream.Length==0 || stream.Length>32768)throw new IOException("Invalid saved license.");
       protectedBytes=new byte[(int)stream.Length];
       int position=0;while(position<protectedBytes.Length){int read=stream.Read(protectedBytes,position,protectedBytes.Length-position);if(read==0)throw new IOException("Invalid saved license.");position+=read;}
     }
     string decoded=BusinessLicenseEncoding.GetString(ProtectedData.Unprotect(protectedBytes,BusinessLicenseSelectionEntropy,DataProtectionScope.CurrentUser));
     // The decrypted text must start with the "1\n" header, and its 4098-character cap matches the
     // 4096-character code limit in ActivateBusinessLicense.
     if(!decoded.StartsWith("1\n",StringComparison.Ordinal) || decoded.Length>4098)throw new IOException("Invalid saved license.");
     return decoded.Substring(2);
   }catch(FileNotFoundException){return null;}catch(DirectoryNotFoundException){return null;}
 }
 /// <summary>
 /// Encrypts "1\n"+code with DPAPI for the current Windows user. It writes to a random temporary
 /// file in the same folder, flushed to disk, then replaces or moves it over the real file. Any
 /// failure surfaces as one generic IOException, and the temporary file is deleted if still
 /// present.
 /// </summary>
 void SaveBusinessLicenseSelection(string code){
   string path=BusinessLicenseSelectionPath;
   string temporaryPath=Path.Combine(dataDir,Path.GetRandomFileName());
   bool temporaryCreated=false;
   try{
     byte[] protectedBytes=ProtectedData.Protect(BusinessLicenseEncoding.GetBytes("1\n"+code),BusinessLicenseSelectionEntropy,DataProtectionScope.CurrentUser);
     using(FileStream stream=new FileStream(temporaryPath,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
       temporaryCreated=true;stream.Write(protectedBytes,0,protectedBytes.Length);stream.Flush(true);
     }
     if(File.Exists(path))File.Replace(temporaryPath,path,null);
     else File.Move(temporaryPath,path);
   }catch{
     throw new IOException("Could not save the license state on this Windows account.");
   }finally{
     if(temporaryCreated){
       try{File.Delete(temporaryPath);}catch{}
     }
   }
 }
 /// <summary>
 /// Returns a code only when exactly one properly normalized short-license file passes
 /// CheckRestorableBusiness. A second valid file makes the result null.
 /// </summary>
 string FindPriorBusinessLicense(){
   string directory=Path.Combine(dataDir,"short-license-activations");
   if(!Directory.Exists(directory))return null;
   string found=null;
   foreach(string file in Directory.EnumerateFiles(directory,"*.bin")){
     string code=Path.GetFileNameWithoutExtension(file);
     if(!BraranixShortLicense.IsShort(code) || code!=BraranixShortLicense.Normalize(code))continue;
     try{
       BraranixShortLicense.CheckRestorableBusiness(code,directory);
     }catch{
       continue;
     }
     if(found!=null)return null;
     found=code;
   }
   return found;
 }
 /// <summary>
 /// Demo mode returns null. A stored empty selection, or any failure while reading or checking,
 /// returns "". Otherwise the code is stored behind a random 32-byte base64 alias, which is
 /// returned so later loopback requests can present the alias instead of the code.
 /// </summary>
 internal string PrepareDesktopLicenseBootstrap(){
   lock(businessLicenseGate){
     if(demo)return null;
     string code;
     try{
       code=ReadBusinessLicenseSelection();
       if(code==null)code=FindPriorBusinessLicense();
       else if(code.Length>0)License(code);
     }catch{
       return "";
     }
     if(string.IsNullOrEmpty(code))return code;
     byte[] alias=new byte[32];
     using(RandomNumberGenerator random=RandomNumberGenerator.Create())random.GetBytes(alias);
     businessDesktopAlias=DesktopLicenseAliasPrefix+Convert.ToBase64String(alias);
     businessDesktopCode=code;
     return businessDesktopAlias;
   }
 }
 string ResolveBusinessLicenseCode(string code,bool loopback){
   if(!code.StartsWith(DesktopLicenseAliasPrefix,StringComparison.Ordinal))return code;
   // An alias is accepted only over loopback and only if it equals the current alias; anything
   // else with the prefix is refused.
   if(!loopback || code!=businessDesktopAlias)throw new BusinessLicenseRequiredException("Open Parking Business again or enter your license code.");
   return businessDesktopCode;
 }
 object ActivateBusinessLicense(string code,bool loopback=false){
   if(code.Length>4096)throw new Exception("Invalid license.");
   string actual;long generation;
   // The generation is captured together with the resolution so the recheck after the unlocked
   // License call can detect activations or releases made in between.
   lock(businessLicenseGate){actual=ResolveBusinessLicenseCode(code,loopback);generation=businessLicenseGeneration;}
   object status=License(actual,code==actual);
   lock(businessLicenseGate){
     // Fails if the alias now maps elsewhere, or if another thread changed the generation and the
     // token is no longer this code.
     if(actual!=ResolveBusinessLicenseCode(code,loopback) || (generation!=businessLicenseGeneration && actual!=businessLicenseToken))throw new BusinessLicenseRequiredException("License state changed. Try again.");
     // The selection is saved and the generation bumped only when the active code actually
     // changes; reactivating the same code writes nothing.
     if(actual!=businessLicenseToken){
       SaveBusinessLicenseSelection(actual);
       businessLicenseToken=actual;
       businessLicenseGeneration++;
     }
     if(actual!=businessDesktopCode){
       businessDesktopAlias=null;
       businessDesktopCode=null;
     }
   }
   // When a short license was activated through its alias, the returned id keeps only the
   // characters from index 5 on, behind five bullets.
   if(code!=actual && BraranixShortLicense.IsShort(actual)){var safe=new Dictionary<string,object>((Dictionary<string,object>)status);safe["id"]="•••••"+BraranixShortLicense.Normalize(actual).Substring(5);return safe;}
   return status;
 }
 string RequireBusinessRequestLicense(Dictionary<string,string> headers,bool loopback){
   string code;
   if(!headers.TryGetValue("X-License",out code) || string.IsNullOrWhiteSpace(code))throw new BusinessLicenseRequiredException("Activate your license to use Parking Business.");
   try{
     // Any failure here, including alias refusal or an invalid license, is rethrown as
     // BusinessLicenseRequiredException with the same message.
     lock(businessLicenseGate)code=ResolveBusinessLicenseCode(code,loopback);
     License(code);
     return code;
   }catch(Exception e){throw new BusinessLicenseRequiredException(e.Message);}
 }
 bool HasActiveBusinessLicense(){
   string code;long generation;
   lock(businessLicenseGate){code=businessLicenseToken;generation=businessLicenseGeneration;}
   if(string.IsNullOrEmpty(code))return false;
   // A failing token is cleared only if the generation is unchanged, so a newer activation is not
   // wiped.
   try{License(code);}catch{lock(businessLicenseGate){if(generation==businessLicenseGeneration){businessLicenseToken="";businessLicenseGeneration++;}}return false;}
   // True only if the same token is still active after the unlocked check.
   lock(businessLicenseGate)return generation==businessLicenseGeneration && code==businessLicenseToken;
 }
 void ReleaseBusinessLicense(string code){
   string actual;
   lock(businessLicenseGate){
     // With no token in memory, the saved selection decides which code may be removed. If neither
     // exists, any code is accepted.
     actual=string.IsNullOrEmpty(businessLicenseToken) ? ReadBusinessLicenseSelection() : businessLicenseToken;
     if(!string.IsNullOrEmpty(actual) && code!=actual)throw new BusinessLicenseRequiredException("The active license changed. Reopen Parking Business to remove it.");
     // Saving "" makes the next bootstrap return "" instead of searching earlier activations.
     SaveBusinessLicenseSelection("");
     businessLicenseToken="";businessDesktopAlias=null;businessDesktopCode=null;businessLicenseGeneration++;
   }
   lock(parkingGate){
     // Bumping parkingGeneration and clearing caches and pending image requests drops parking data
     // loaded under the removed license.
     parkingGeneration++;
     parkingImages.Clear();
     parkingImageStatus.Clear();
     foreach(HttpWebRequest request in parkingImageRequests){try{request.Abort();}catch{}}
   }
   ClearBusinessArchiveMemory();
 }
 string BackupFolder{get{return Path.Combine(dataDir,"backups");}}
 string BackupSettingsFile{get{return Path.Combine(dataDir,"backup-settings.json");}}
 /// <summary>
 /// A missing settings file yields a new empty State.
 /// </summary>
 CameraBackupTypes.State ReadBackupState(){
   return ProtectedLocalFile.Exists(BackupSettingsFile)?Json().Deserialize<CameraBackupTypes.State>(ProtectedLocalFile.Read(BackupSettingsFile)):new CameraBackupTypes.State();
 }
 void WriteBackupState(CameraBackupTypes.State state){
   ProtectedLocalFile.Write(BackupSettingsFile,Json().Serialize(state));
 }
 static string BackupFileName(string name,string ip){
   string safeName=Regex.Replace(name??"","[^\\p{L}\\p{N} ._-]","_").Trim(' ','.');
   if(safeName=="")safeName="Camera";
   if(safeName.Length>60)safeName=safeName.Substring(0,60);
   return safeName+"_"+Regex.Replace(ip??"","[^a-zA-Z0-9.-]","_")+"_latest.json";
 }
 string BackupPath(string id,string file){
   // The id pattern and the bare-file-name checks keep the result inside BackupFolder/id.
   if(!Regex.IsMatch(id??"","^[a-zA-Z0-9_-]{1,80}$") || Path.GetFileName(file)!=file || file.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new Exception("Invalid backup path.");
   return Path.Combine(BackupFolder,id,file);
 }
 CameraBackupTypes.Document LoadCameraBackup(string id){
   // The 9-character "|recovery" suffix selects the entry's recovery file instead of the main one.
   bool recovery=id.EndsWith("|recovery",StringComparison.Ordinal);
   if(recovery)id=id.Substring(0,id.Length-9);
   var state=ReadBackupState();
   CameraBackupTypes.Entry entry;
   if(!state.entries.TryGetValue(id,out entry))throw new Exception("Receive data from this camera or choose a saved backup file first.");
   return ParseCameraBackup(ProtectedLocalFile.Read(BackupPath(id,recovery?entry.recoveryFile:entry.file)));
 }
 /// <summary>
 /// Drops password, secret, session, token and accesskey keys, ignoring case, at every nested
 /// dictionary level.
 /// </summary>
 static Dictionary<string,object> SafeBackupRaw(Dictionary<string,object> raw){
   var result=new Dictionary<string,object>();
   foreach(var pair in raw){
     if(new[]{"password","secret","session","token","accesskey"}.Any(k=>pair.Key.Equals(k,StringComparison.OrdinalIgnoreCase)))continue;
     var nested=pair.Value as Dictionary<string,object>;result[pair.Key]=nested!=null?SafeBackupRaw(nested):pair.Value;
   }
   return result;
 }
 static CameraBackupTypes.Plate BackupPlate(ResultRow row){
   return new CameraBackupTypes.Plate{id=row.id,plate=row.plate,name=row.name,phone=row.phone,location=row.registrationLocation??"",registeredAt=row.registeredAt??"",list=row.list,start=row.start,end=row.end,
     raw=SafeBackupRaw(Json().Deserialize<Dictionary<string,object>>(Json().Serialize(row.raw)))};
 }
 /// <summary>
 /// Demo and Hik cameras use RegistrationRows. Others read both lists over RPC and add registration
 /// locations. If that fails, the code falls back to RegistrationRows with nativeFields false. It
 /// throws instead if any row already read over RPC is missing from the fallback by list and plate.
 /// </summary>
 CameraBackupTypes.Document CaptureCameraBackup(Cam camera){
   var rows=new List<ResultRow>();bool nativeFields=true;
   if(demo || IsHik(camera)){
     rows=RegistrationRows(camera);
   }else{
     try{
       using(var rpc=new CameraRpc(camera,Password(camera))){
         foreach(var requested in new[]{"Allowlist","Blocklist"})foreach(var record in rpc.AllRecords(ListName(requested))){
           var row=Normalize(Strings(record),requested);row.raw=record;rows.Add(row);
         }
       }
       ApplyRegistrationLocations(camera,rows);
     }catch{
       nativeFields=false;var fallback=RegistrationRows(camera);
       if(rows.Count>0 && !rows.All(known=>fallback.Any(r=>r.list==known.list && r.plate==known.plate)))throw new Exception("Camera APIs returned inconsistent data. The previous backup was retained.");
       rows=fallback;
     }
   }
   return new CameraBackupTypes.Document{sourceId=camera.id,cameraName=camera.name,cameraIp=camera.ip,cameraLocation=camera.location,
     capturedUtc=DateTime.UtcNow.ToString("o"),complete=true,nativeFields=nativeFields,records=rows.Select(BackupPlate).ToList()};
 }
 object BackupApplicationSettings(){return new{locationParameters=ReadLocationParameters(),validityDefaults=ReadValidityDefaults(),userProfiles=accounts.ListUsers(),cameras=Config()};}
}
