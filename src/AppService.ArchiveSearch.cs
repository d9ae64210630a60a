/*
 * Serves pages of an archive plate search. Build first finishes any camera not yet read, running
 * ReadCamera for each in parallel. Under archiveSearchGate it then confirms the search is still
 * registered, drops expired tokens and registers tokens for the 25-row page. Finally it builds the
 * reply, with block and allow state from the blocked data and direction from the parking roles.
 * ReadCamera marks its cursor done on both success and failure, and on failure it stores the error
 * message.
 */
using Microsoft.Win32;
using NetSDKCS;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Permissions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Net.NetworkInformation;

internal partial class AppService : IDisposable {
 private sealed partial class ArchivePlateSearchPage {
  public object Build() {
   lock(selected) {
    // Rows from all pending cameras are grouped by normalized plate, and only each plate's latest
    // entry is kept, newest first; e.g. one plate seen at 09:00 and 10:00 yields a single 10:00
    // row.
    if(selected.cameras.Any(c=>!c.done)) { var q=selected.cameras.Where(c=>!c.done).Select(ReadCamera).ToArray(); Task.WaitAll(q); var fresh=q.SelectMany(task=>task.Result).GroupBy(row=>ParkingPlate(row.plate)).Select(group=>group.OrderByDescending(row=>row.lastEntry).First()).OrderByDescending(row=>row.lastEntry).ToArray();
     // The cap is checked before any row is stored, so an oversized batch adds nothing to records,
     // and the cameras are read again when the same search is polled.
     if(fresh.Length>50000) { foreach(var c in selected.cameras) c.done=false; throw new Exception("More than 50,000 archive records. Narrow the date range."); } foreach(var row in fresh) selected.records.Add(row); }
    // The reference check treats a search replaced under the same id as expired.
    lock(service.archiveSearchGate) { if(!service.archiveSearches.TryGetValue(selected.id,out var current)||!ReferenceEquals(current,selected)) throw new Exception("The archive search expired. Search again.");
     var expired=service.archiveTokens.Where(p=>p.Value.Item2<=DateTime.UtcNow).Select(p=>p.Key).ToArray(); foreach(var x in expired) service.archiveTokens.Remove(x);
     // With 10,000 tokens stored, a new token evicts whichever key the dictionary enumerates
     // first; each token expires together with its search.
     foreach(var row in selected.records.Skip(offset).Take(25)){ if(service.archiveTokens.Count>=10000&&!service.archiveTokens.ContainsKey(row.token)) service.archiveTokens.Remove(service.archiveTokens.First().Key); service.archiveTokens[row.token]=Tuple.Create(row,selected.expires); } }
    // Roles are copied under parkingGate so the lookups below run without holding that lock.
    Dictionary<string,string> roles; lock(service.parkingGate) roles=new Dictionary<string,string>(service.ParkingData().settings.roles);
    var errors=selected.cameras.Where(c=>c.error!="").Select(c=>new{cameraId=c.camera.id,camera=c.camera.name,error=c.error}).ToArray();
    // total stays null and hasMore stays true while any camera is unread; complete also needs no
    // camera errors and full coverage from each camera.
    lock(service.blockedGate){ var data=service.BlockedData(); return new{searchId=selected.id, records=selected.records.Skip(offset).Take(25).Select(row=>{var plate=data.plates.Find(x=>x.key==ParkingPlate(row.plate)); roles.TryGetValue(row.cameraId,out var role); return new{plate=row.plate,lastEntry=row.lastEntry,camera=row.camera,cameraId=row.cameraId,direction=role??"off",archiveToken=row.token,blocked=plate!=null&&plate.active&&plate.list=="Blocklist",allowed=plate!=null&&plate.active&&plate.list=="Allowlist",block=plate==null?null:service.BlockedReply(plate)};}).ToArray(), total=selected.cameras.All(c=>c.done)?(int?)selected.records.Count:null, offset, hasMore=offset+25<selected.records.Count||selected.cameras.Any(c=>!c.done), errors, complete=errors.Length==0&&selected.cameras.All(c=>c.done&&c.coverageComplete),
      warnings=selected.cameras.Where(c=>c.warning!="").Select(c=>new{camera=c.camera.name,warning=c.warning}).ToArray(), sources=selected.cameras.Select(c=>new{cameraId=c.camera.id,camera=c.camera.name,read=c.offset,error=c.error,storage=c.storage,warning=c.warning,coverageComplete=c.coverageComplete}).ToArray()}; } } }
  /// <summary>
  /// Any row with an unparsable time or one outside start..end throws, so the catch discards that
  /// camera's whole batch and records the message as its error.
  /// </summary>
  public Task<List<ArchiveCandidate>> ReadCamera(ArchiveCursor cursor){return Task.Run(()=>{
   try{ var local=service.ReadBusinessStoredArchive(cursor.camera,"snapshots",start,end,"",string.Equals(S(result,"refresh"),"true",StringComparison.OrdinalIgnoreCase));
    // A row matches when its normalized plate contains key and is not a placeholder such as
    // "UNKNOWN" or an empty plate.
    var rows=new List<ArchiveCandidate>(); foreach(var r in local.rows.OrderByDescending(r=>Value(r,"CapturedAt"))){ var p=Value(r,"PlateNumber"); var t=Value(r,"CapturedAt"); DateTime ct; if(!DateTime.TryParse(t,out ct)||ct<start||ct>end) throw new Exception("Camera ignored the archive search. Results discarded."); if(ParkingPlate(p).Contains(key)&&!new[]{"UNKNOWN","NOPLATE","N/A",""}.Contains(ParkingPlate(p))) rows.Add(new ArchiveCandidate{plate=p,lastEntry=ParkingTime(ct),camera=cursor.camera.name,cameraId=cursor.camera.id,identity=BlockedIdentity(cursor.camera),token=Guid.NewGuid().ToString("N")}); }
    // offset records how many archive rows were read, not how many matched.
    cursor.offset=local.rows.Count; cursor.storage=local.storage; cursor.warning=local.warning; cursor.coverageComplete=local.coverageComplete; cursor.done=true; return rows; }
   catch(Exception ex){cursor.done=true;cursor.error=ex.Message;return new List<ArchiveCandidate>();}});}
 }
}
