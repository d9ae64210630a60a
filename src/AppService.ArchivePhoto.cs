/*
 * Serves recorded archive photos and runs background archive-snapshot jobs for cameras.
 * ArchivePhotoAction looks up a registered job under gate. It then tries, in order, a cached
 * payload named by ArchivePhotoKey, the photo of a single matching parking event, and finally a
 * camera download through ReadHikArchivePhoto or ReadDahuaArchivePhoto while holding one
 * archivePhotoSlots permit. Jobs live in archiveSnapshots; StartArchiveSnapshotJobs runs at most
 * two at once on the thread pool, and ArchiveSnapshotCurrent decides whether a job still matches
 * its camera's current serialized configuration. Job currency is rechecked under gate after every
 * step that ran outside the lock, and ReadNativeArchiveSnapshotCore falls back from RPC to HTTP to
 * SDK readers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

internal partial class AppService : IDisposable
{
    /// <summary>
    /// Builds one entry per day of monthStart's month, with day i starting at monthStart plus i
    /// days. An entry is "has-data" when any locally loaded row matches that day and plate, and
    /// "empty" only when local coverage has no gaps for the day. Otherwise it stays null, meaning
    /// not known. For example, February 2024 yields 29 entries.
    /// </summary>
    private string[] StoredArchiveCalendar(Cam c, DateTime monthStart, DateTime monthEnd, string plate)
    {
        var loaded=LoadArchiveLocal(c,"snapshots",monthStart,monthEnd,plate);
        var days=new string[DateTime.DaysInMonth(monthStart.Year,monthStart.Month)];
        for(int i=0;i<days.Length;i++)
        {
            // The window runs to one second before the next day, so it is inclusive: from
            // 2024-02-03 00:00:00 to 2024-02-03 23:59:59.
            DateTime from=monthStart.AddDays(i),to=from.AddDays(1).AddSeconds(-1);
            bool any=loaded.rows.Any(row=>SnapshotMatches(row,from,to,plate));
            if(any)days[i]="has-data";
            else if(ArchiveLocalGaps(from,to,loaded.coverage).Count==0)days[i]="empty";
        }
        return days;
    }
    /// <summary>
    /// Downloads one recorded JPEG for a row. It may only run inside
    /// CameraTransport.ArchivePhotoReadScope, otherwise it throws. It returns null when the row has
    /// no usable locator, and throws when the locator fails validation or the download is not a
    /// bounded JPEG.
    /// </summary>
    private byte[] ReadDahuaArchivePhoto(Cam camera,Dictionary<string,string> row)
    {
        if(!CameraTransport.ArchivePhotoReadActive)
            throw new InvalidOperationException("Recorded image access requires an archive photo request.");
        string locator=Value(row,"FilePath");
        if(locator=="")
        {
            string recNo=Value(row,"RecNo");
            if(recNo.IndexOf('/')>=0||recNo.IndexOf('\\')>=0)locator=recNo;
        }
        if(string.IsNullOrWhiteSpace(locator))return null;
        // Rejects locators that are over 4096 characters, contain control characters or "://",
        // contain "." or ".." segments, or do not end in .jpg/.jpeg. These are errors rather than
        // a null "missing" result.
        if(locator.Length>4096||locator.Any(char.IsControl)||locator.Contains("://")||locator.Split('/','\\').Any(part=>part==".."||part==".")||!new[]{".jpg",".jpeg"}.Any(part=>locator.EndsWith(part,StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("The selected archive row has an unsupported recorded-image locator.");
        // A camera read through the SDK downloads through it too (SDK rows carry the file path).
        if(camera.reader=="sdk")return CameraTransport.Run("Dahua recorded image download",new DahuaStoredImageDownload{service=this,camera=camera,locator=locator}.DownloadStoredImage);
        return CameraTransport.Run("Dahua recorded image download",()=>{
            // Only spaces are percent-encoded; every other character of the locator is appended to
            // /RPC_Loadfile as it stands.
            var request=(HttpWebRequest)WebRequest.Create("http://"+camera.ip+":"+camera.httpPort+"/RPC_Loadfile"+locator.Replace(" ","%20"));
            request.Proxy=null;
            // With redirects off, a 3xx response is returned as it is instead of being followed,
            // and its body then fails the JPEG check below.
            request.AllowAutoRedirect=false;request.Method="GET";request.Credentials=new NetworkCredential(camera.username,Password(camera));
            // The timeouts are assigned after Configure, so these 10-second values are the ones in
            // effect.
            CameraTransport.Configure(request);request.Timeout=10000;request.ReadWriteTimeout=10000;
            using(var response=(HttpWebResponse)request.GetResponse())
            {
                // The declared length is checked first. An unknown length (-1) passes and relies
                // on the running check inside the loop.
                if(response.ContentLength>8L*1024*1024)throw new IOException("The recorded image exceeds the supported size.");
                using(var source=response.GetResponseStream())using(var destination=new MemoryStream())
                {
                    byte[] chunk=new byte[32*1024];int count;
                    while((count=source.Read(chunk,0,chunk.Length))>0)
                    {
                        // This is the running cap. With 8,380,000 bytes buffered, a 32,768-byte
                        // chunk would pass 8,388,608 and throws before anything is written.
                        if(destination.Length+count>8L*1024*1024)throw new IOException("The recorded image exceeds the supported size.");
                        destination.Write(chunk,0,count);
                    }
                    byte[] bytes=destination.ToArray();
                    // Requires at least 128 bytes, the JPEG start marker FF D8 and the end marker
                    // FF D9.
                    if(bytes.Length<128||bytes[0]!=0xFF||bytes[1]!=0xD8||bytes[bytes.Length-2]!=0xFF||bytes[bytes.Length-1]!=0xD9)
                        throw new IOException("The camera did not return a recorded JPEG image.");
                    return bytes;
                }
            }
        });
    }
    private byte[] ReadHikArchivePhoto(Cam camera,Dictionary<string,string> row)
    {
        // Without a plate and a CapturedAt in exactly "yyyy-MM-dd HH:mm:ss" form, the row cannot
        // be matched on the camera, so the result is null.
        string plate=Value(row,"PlateNumber"),captured=Value(row,"CapturedAt");DateTime time;
        if(plate=="" || !DateTime.TryParseExact(captured,"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out time))return null;
        // Copy every saved camera field, then require the automatic transport
        // so SDK/offline placeholder state cannot become the recorded-image decision.
        var transport=Json().Deserialize<Cam>(Json().Serialize(camera));transport.reader="auto";
        // Searches a one-second window starting at the capture time, using a fresh random search
        // id on every call.
        var search=HikXml(HikRequest(transport,"POST","/ISAPI/ContentMgmt/search",
            HikArchiveSearch(transport.channel,time,time.AddSeconds(1),plate,0,Guid.NewGuid().ToString("N")),false));
        // The root element must be CMSearchResult before its status is trusted.
        if(search.DocumentElement==null||search.DocumentElement.LocalName!="CMSearchResult")
            throw new IOException("The camera did not confirm its recorded-picture search.");
        string status=HikValue(search.DocumentElement,"responseStatusStrg");
        if(status=="NO MATCHES")return null;
        // "NO MATCHES" becomes a missing image. Any other status besides OK, such as a partial
        // result, is an error and does not lead to a guessed download.
        if(status!="OK")throw new IOException("The recorded-picture search is incomplete. Narrow the capture identity before downloading.");
        var playback=new HashSet<string>(StringComparer.Ordinal);
        foreach(XmlNode match in search.SelectNodes("//*[local-name()='searchMatchItem']"))
        {
            var fields=new Dictionary<string,string>();
            // Flattens each match into leaf-text elements keyed by local name. When a name repeats
            // at different depths, the first occurrence in document order wins.
            foreach(XmlNode node in match.SelectNodes(".//*"))
                if(node.ChildNodes.Count==1&&node.FirstChild.NodeType==XmlNodeType.Text&&!fields.ContainsKey(node.LocalName))
                    fields[node.LocalName]=node.InnerText;
            if(Value(fields,"plateNo")!=plate)continue;
            string endTime=HikDate(Value(fields,"endTime"));DateTime found;
            // The camera's endTime, normalized by HikDate, must equal the row's capture time to
            // the second.
            if(!DateTime.TryParseExact(endTime,"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out found)||found!=time)continue;
            bool conflicting=false;
            foreach(string identity in new[]{"indexID","targetID"})
            {
                string expected=Value(row,identity),actual=Value(fields,identity);
                // An identity conflicts only when both the row and the match carry a non-empty,
                // differing value. A value missing on either side does not exclude the match.
                if(expected!=""&&actual!=""&&expected!=actual)conflicting=true;
            }
            if(conflicting)continue;
            string uri=Value(fields,"playbackURI");
            Uri parsed;
            // Accepts only an absolute rtsp URI on the camera's own ip, without user info, with a
            // path of /Streaming/tracks/ followed by digits, and at most 4096 characters long.
            if(Uri.TryCreate(uri,UriKind.Absolute,out parsed)&&parsed.Scheme=="rtsp"&&
               string.Equals(parsed.Host,transport.ip,StringComparison.OrdinalIgnoreCase)&&parsed.UserInfo==""&&
               Regex.IsMatch(parsed.AbsolutePath,@"^/Streaming/tracks/[0-9]+$")&&uri.Length<=4096)
                playback.Add(uri);
        }
        // The set removes identical URIs, so two matches sharing one URI still download. Zero
        // URIs, or two or more distinct ones, give null instead of picking one.
        if(playback.Count!=1)return null;
        string selected=playback.Single();
        return CameraTransport.Run("Hikvision ISAPI POST /ISAPI/ContentMgmt/download",()=>{
            var request=(HttpWebRequest)WebRequest.Create("http://"+transport.ip+":"+transport.httpPort+"/ISAPI/ContentMgmt/download");
            request.Proxy=null;request.AllowAutoRedirect=false;request.Method="POST";
            request.Credentials=new NetworkCredential(transport.username,Password(transport));
            CameraTransport.Configure(request);request.Timeout=10000;request.ReadWriteTimeout=10000;request.ContentType="application/xml";
            // SecurityElement.Escape keeps characters such as & and < in the URI from breaking the
            // XML body.
            string body="<downloadRequest version=\"1.0\" xmlns=\"http://urn:selfextension:psiaext-ver10-xsd\"><playbackURI>"+
                SecurityElement.Escape(selected)+"</playbackURI></downloadRequest>";
            // The length is set before the request stream opens, so the body is sent with a fixed
            // Content-Length.
            byte[] bytes=Encoding.UTF8.GetBytes(body);request.ContentLength=bytes.Length;
            using(var stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);
            using(var response=(HttpWebResponse)request.GetResponse())
            {
                // Applies the same 8 MiB limits and JPEG marker check as the RPC_Loadfile
                // download.
                if(response.ContentLength>8L*1024*1024)throw new IOException("The recorded image exceeds the supported size.");
                using(var source=response.GetResponseStream())using(var output=new MemoryStream())
                {
                    byte[] chunk=new byte[32*1024];int count;
                    while((count=source.Read(chunk,0,chunk.Length))>0)
                    {
                        if(output.Length+count>8L*1024*1024)throw new IOException("The recorded image exceeds the supported size.");
                        output.Write(chunk,0,count);
                    }
                    byte[] image=output.ToArray();
                    if(image.Length<128||image[0]!=0xFF||image[1]!=0xD8||image[image.Length-2]!=0xFF||image[image.Length-1]!=0xD9)
                        throw new IOException("The camera did not return a recorded JPEG image.");
                    return image;
                }
            }
        });
    }
    /// <summary>
    /// Hashes "archive-photo|", the camera identity and the row key with SHA-256, giving 64
    /// uppercase hex characters once BitConverter's dashes are removed. The same camera and row
    /// therefore always map to the same file under parking-photos, in the shape the ^[A-F0-9]{64}$
    /// checks accept.
    /// </summary>
    private string ArchivePhotoKey(Cam camera,Dictionary<string,string> row)
    {
        using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
            "archive-photo|"+ArchiveLocalIdentity(camera)+"|"+ArchiveLocalRowKey(row)))).Replace("-","");
    }
    /// <summary>
    /// Passes null through as "no image". Otherwise it enforces 128 bytes to 8 MiB and the JPEG
    /// markers, then fully decodes the image with validation on. It rejects zero dimensions and
    /// more than 80,000,000 pixels, so 10000 by 8001, which is 80,010,000, is refused. It returns
    /// the same array.
    /// </summary>
    private static byte[] ValidateArchivePhoto(byte[] bytes)
    {
        if(bytes==null)return null;
        const int limit=8*1024*1024;
        if(bytes.Length<128||bytes.Length>limit||bytes[0]!=0xFF||bytes[1]!=0xD8||bytes[bytes.Length-2]!=0xFF||bytes[bytes.Length-1]!=0xD9)
            throw new IOException("The camera returned an unreadable image.");
        using(var stream=new MemoryStream(bytes,false)){
            using(var image=Image.FromStream(stream,false,true)){
                if(image.Width<1||image.Height<1||(long)image.Width*image.Height>80000000L)
                    throw new IOException("The camera returned an unreadable image.");
            }
        }
        return bytes;
    }
    private bool ArchivePhotoCurrent(ArchiveSnapshotJob job)
    {
        // Besides being current, a job must have finished without error and still hold rows. Jobs
        // with source "application" skip the camera-pause check, because they never touch the
        // camera.
        return ArchiveSnapshotCurrent(job)&&job.complete&&job.error==""&&job.rows!=null&&
            (job.source=="application"||!cameraConnectionsPaused||manualCameraAccess);
    }
    /// <summary>
    /// Returns the stored data-URI payload of the single parking event matching camera, normalized
    /// plate and exact time, or "" on any miss. A payload that has the prefix but fails decoding or
    /// validation throws, and ArchivePhotoAction catches that.
    /// </summary>
    private string LocalArchiveEventPhoto(Cam camera,string plate,string captured)
    {
        lock(parkingGate){
            var matches=ParkingData().events.Where(e=>e.cameraId==camera.id&&ParkingPlate(e.plate)==ParkingPlate(plate)&&e.time==captured&&e.photo!="").ToArray();
            // More than one match returns "", as does a photo name that is not 64 hex characters.
            // The hex check also keeps Path.Combine inside parking-photos.
            if(matches.Length!=1||!Regex.IsMatch(matches[0].photo,"^[A-F0-9]{64}$"))return "";
            string path=Path.Combine(dataDir,"parking-photos",matches[0].photo);
            if(!ProtectedLocalFile.Exists(path))return "";
            string image=ProtectedLocalFile.Read(path);
            // This automatic local fallback may only use a payload previously
            // created by explicit debt-photo protection. It is not a general
            // image fallback and never substitutes a manually selected image.
            if(!image.StartsWith(JpegDataPrefix,StringComparison.Ordinal))return "";
            ValidateArchivePhoto(Convert.FromBase64String(image.Substring(JpegDataPrefix.Length)));
            return image;
        }
    }
    /// <summary>
    /// Returns an object with image, plate, capturedAt, status ("ready" or "missing"), source and
    /// message. Whenever the job stops being current at a checkpoint, it throws the "expired or
    /// changed" error, even after an image was found.
    /// </summary>
    private object ArchivePhotoAction(Dictionary<string,object> body)
    {
        ArchiveSnapshotJob job;Dictionary<string,string> row;string key, path;
        lock(gate){
            PruneArchiveSnapshots();
            // The job must be registered under queryId, current, and for the camera id in the
            // request.
            if(!archiveSnapshots.TryGetValue(S(body,"queryId"),out job)||!ArchivePhotoCurrent(job)||job.camera.id!=S(body,"id"))
                throw new Exception("This archive search has expired or changed. Search again.");
            // A missing offset defaults to -1 and is rejected like any out-of-range value.
            int offset=I(body,"offset",-1);
            if(offset<0||offset>=job.rows.Count)throw new Exception("This archive search has expired or changed. Search again.");
            // The row is copied so it can still be read after gate is released.
            row=new Dictionary<string,string>(job.rows[offset]);
            key=ArchivePhotoKey(job.camera,row);path=Path.Combine(dataDir,"parking-photos",key);
            // Refreshing lastUsedUtc keeps PruneArchiveSnapshots' 10-minute idle rule from
            // removing a job that is still being viewed.
            job.lastUsedUtc=DateTime.UtcNow;
        }
        string plate=Value(row,"PlateNumber"),captured=Value(row,"CapturedAt"),image="",source="camera",warning="";
        if(job.source=="application"){
            // Parking data owns its recorded-evidence lifecycle.  Read the
            // exact reference from one locked snapshot and revalidate the
            // query before returning while refusing to touch camera I/O.
            string recNo=Value(row,"RecNo");
            lock(parkingGate){
                ParkingEvent current;
                // In application rows, RecNo is the event id. The event's photo name must equal
                // that id, and camera, plate and time must match, before the file is read.
                if(ParkingData().ReadIndex().events.TryGetValue(recNo,out current)&&current.cameraId==job.camera.id&&current.plate==plate&&current.time==captured&&current.photo==recNo&&Regex.IsMatch(recNo,"^[A-F0-9]{64}$")){
                    string evidencePath=Path.Combine(dataDir,"parking-photos",recNo);
                    if(ProtectedLocalFile.Exists(evidencePath)){
                        image=ProtectedLocalFile.Read(evidencePath);
                        // Unlike the cache read below, a wrong prefix here is reported as an error
                        // instead of falling through.
                        if(!image.StartsWith(JpegDataPrefix,StringComparison.Ordinal))
                            throw new IOException("The saved image is unreadable.");
                        ValidateArchivePhoto(Convert.FromBase64String(image.Substring(JpegDataPrefix.Length)));
                    }
                }
            }
            // gate is taken only after parkingGate is released; the two locks are held one at a
            // time here.
            lock(gate){
                if(!ArchivePhotoCurrent(job))
                    throw new Exception("This archive search has expired or changed. Search again.");
            }
            return new{image=image,plate=plate,capturedAt=captured,status=(image==""?"missing":"ready"),source="stored",message=(image==""?"Recorded image not available.":"")};
        }
        // A cached payload that fails to read, lacks the prefix or fails validation is dropped
        // silently, and the code moves on to the next source.
        if(ProtectedLocalFile.Exists(path)){
            try{
                image=ProtectedLocalFile.Read(path);
                if(!image.StartsWith(JpegDataPrefix,StringComparison.Ordinal))throw new IOException();
                ValidateArchivePhoto(Convert.FromBase64String(image.Substring(JpegDataPrefix.Length)));
                source="stored";
            }catch{image="";}
        }
        if(image==""){
            // Prefer a locally stored recorded-image payload for its only
            // matching parking event. This keeps Dahua/Hik archive rows
            // viewable with no camera and is not treated as a manual image.
            try{
                bool singleRow;
                lock(gate){
                    // The local fallback is used only when exactly one row in the result has this
                    // plate and time, so one event's photo is never attached to one of several
                    // look-alike rows.
                    singleRow=job.rows.Count(r=>Value(r,"PlateNumber")==plate&&Value(r,"CapturedAt")==captured)==1;
                }
                if(singleRow){
                    image=LocalArchiveEventPhoto(job.camera,plate,captured);
                    if(image!="")source="stored";
                }
            }catch{image="";}
        }
        if(image==""){
            // Only successful recorded images are cached; outage, auth, and
            // unsupported-format failures may be retried after recovery.
            while(!archivePhotoSlots.Wait(200)){
                // Do not let cancelled page work wait behind an unrelated
                // in-flight camera request.
                lock(gate){
                    if(!ArchivePhotoCurrent(job))
                        throw new Exception("This archive search has expired or changed. Search again.");
                }
            }
            try{
                // Confirm the bounded result now still owns this exact camera
                // configuration before a slot opens current camera I/O.
                lock(gate){
                    // The job is checked again after the slot is acquired, since it may have
                    // changed while waiting.
                    if(!ArchivePhotoCurrent(job))
                        throw new Exception("This archive search has expired or changed. Search again.");
                }
                byte[] bytes=null;
                // Inside this scope CameraTransport.ArchivePhotoReadActive holds, which
                // ReadDahuaArchivePhoto requires.
                using(CameraTransport.ArchivePhotoReadScope()){
                    if(IsHik(job.camera))
                    {
                        bool conflictingDuplicates;
                        lock(gate){
                            // More than one row with the same plate and time cannot be told apart
                            // by the one-second plate search, so the download is skipped and the
                            // image stays missing.
                            conflictingDuplicates=job.rows.Count(r=>Value(r,"PlateNumber")==plate&&Value(r,"CapturedAt")==captured)>1;
                        }
                        if(!conflictingDuplicates)bytes=ReadHikArchivePhoto(job.camera,row);
                    }
                    else bytes=ReadDahuaArchivePhoto(job.camera,row);
                }
                // A null from the readers stays null and ends as "missing"; invalid bytes throw.
                bytes=ValidateArchivePhoto(bytes);
                if(bytes!=null){
                    image=JpegDataPrefix+Convert.ToBase64String(bytes);
                    // Publish only while this exact archive result is still
                    // the same local query, so a stale result does not
                    // reappear on its assigned offset.
                    lock(gate){
                        // The write happens only while the job is still current. A failed write
                        // becomes a warning, and the image is still returned.
                        if(!ArchivePhotoCurrent(job))
                            throw new Exception("This archive search has expired or changed. Search again.");
                        try{ProtectedLocalFile.Write(path,image);}catch{warning="The image was read but could not be saved locally.";}
                    }
                }
            }finally{archivePhotoSlots.Release();}
        }
        // A final currency check, so a result that went stale during I/O is never returned.
        lock(gate){
            if(!ArchivePhotoCurrent(job))
                throw new Exception("This archive search has expired or changed. Search again.");
            return new{image=image,plate=plate,capturedAt=captured,status=(image==""?"missing":"ready"),source=source,message=(image==""?"Recorded image not available.":warning)};
        }
    }
    /// <summary>
    /// Derived by RecordVersion from the camera's full JSON serialization. ArchiveSnapshotCurrent
    /// compares it with job.identity to detect a changed camera configuration.
    /// </summary>
    private static string ArchiveSnapshotIdentity(Cam c)
    {
        return RecordVersion(new Dictionary<string, object> {
            { "camera", Json().Serialize(c) }
        });
    }
    private bool ArchiveSnapshotCurrent(ArchiveSnapshotJob job)
    {
        // A job is current only if the service is running, the licence is active, and the job is
        // not cancelled. Its camera must still exist with the same identity, and this exact
        // instance must still be registered under its id. ReferenceEquals makes a replacement job
        // with the same id make the old one stale.
        Cam current=cameras.FirstOrDefault(c=>c.id==job.camera.id);
        ArchiveSnapshotJob same;
        return !stopped &&
            HasActiveBusinessLicense() && !job.cancelled && current!=null &&
            ArchiveSnapshotIdentity(current)==job.identity &&
            archiveSnapshots.TryGetValue(job.id,out same) && object.ReferenceEquals(job,same);
    }
    private bool ArchiveSnapshotReadingCamera(string id)
    {
        return archiveSnapshotBusyCameras.Contains(id);
    }
    private void CancelArchiveSnapshot(ArchiveSnapshotJob job)
    {
        // Clearing rows releases the result set; a caller that already copied a row keeps working
        // from its copy.
        job.cancelled=true;
        job.rows=null;
    }
    private void PruneArchiveSnapshots()
    {
        DateTime now=DateTime.UtcNow;
        // Enumerates a copy because removing entries while enumerating the dictionary would throw.
        foreach(var job in archiveSnapshots.Values.ToArray())
        {
            // Stale jobs are cancelled whether or not they are running. Idle jobs are cancelled
            // only when not running and unused for more than 10 minutes.
            if((!ArchiveSnapshotCurrent(job))||
               (!job.running&&(now-job.lastUsedUtc).TotalMinutes>10))
            {
                CancelArchiveSnapshot(job);
                // A running read still owns one global slot and one camera
                // reservation, so it stays registered until its callback ends.
                if(!job.running)archiveSnapshots.Remove(job.id);
            }
        }
    }
    private void StartArchiveSnapshotJobs()
    {
        if(stopped)return;
        // Each background read independently enforces the 300-second maximum,
        // so queued work cannot consume capacity before its own deadline.
        foreach(ArchiveSnapshotJob job in archiveSnapshots.Values.ToArray().OrderBy(j=>j.createdUtc)){
            // At most two reads run at once. Jobs are tried oldest first, and reaching the cap
            // stops the scan.
            if(archiveSnapshotActive>=2)return;
            // A job is skipped while its camera already has a snapshot or availability read in
            // progress, so each camera serves one such read at a time.
            if(!job.started&&!job.cancelled&&!job.complete&&!archiveSnapshotBusyCameras.Contains(job.camera.id)&&!archiveAvailabilityBusyCameras.Contains(job.camera.id)){
                if(!ArchiveSnapshotCurrent(job)){CancelArchiveSnapshot(job);continue;}
                job.started=true;job.startedUtc=DateTime.UtcNow;job.running=true;
                // The counter and the camera reservation are taken before the work is queued, so
                // the next pass already sees them.
                archiveSnapshotActive++;archiveSnapshotBusyCameras.Add(job.camera.id);
                ThreadPool.QueueUserWorkItem(_=>BuildArchiveSnapshot(job));
            }
        }
    }
    private void ArchiveSnapshotProgress(ArchiveSnapshotJob job,int scanned,int matched)
    {
        lock(gate)
        {
            // Reads call this as progress. Throwing ArchiveScanStoppedException is how a stale or
            // overlong read is aborted from inside the reader.
            if(!ArchiveSnapshotCurrent(job))
                throw new ArchiveScanStoppedException("Archive search was cancelled because the camera configuration changed.");
            // startedUtc at MinValue means no deadline has begun. Otherwise a read older than 300
            // seconds stops.
            if(job.startedUtc!=DateTime.MinValue&&
                DateTime.UtcNow-job.startedUtc>TimeSpan.FromSeconds(300))
                throw new ArchiveScanStoppedException("Archive search timed out. Narrow the date range and search again.");
            job.scanned=scanned;
            job.matched=matched;
        }
    }
    private IEnumerable<ParkingEvent> ApplicationArchiveEvents(Cam camera,DateTime from,DateTime to,string plate)
    {
        // Times are compared as ordinal strings, inclusive at both ends. An empty plate filter
        // matches all events; otherwise the normalized plate must contain it.
        string first=ParkingTime(from),last=ParkingTime(to),filter=ParkingPlate(plate);
        // The query is lazy, so the caller must enumerate it while holding parkingGate.
        return ParkingData().events.Where(e=>e.cameraId==camera.id&&
            string.CompareOrdinal(e.time,first)>=0&&string.CompareOrdinal(e.time,last)<=0&&
            (filter==""||ParkingPlate(e.plate).Contains(filter)));
    }
    private void ReadApplicationArchive(ArchiveSnapshotJob job)
    {
        var rows=new List<Dictionary<string,string>>();
        var budget=new ArchiveScanBudget(true,null);
        lock(parkingGate){
            foreach(var parkingEvent in ApplicationArchiveEvents(job.camera,job.start,job.end,job.plate)){
                // RecNo carries the event id, which ArchivePhotoAction later uses to find the
                // event and its photo file.
                var row=new Dictionary<string,string>{{"PlateNumber",parkingEvent.plate},{"CapturedAt",parkingEvent.time},{"CameraName",parkingEvent.camera},{"RecNo",parkingEvent.id}};
                // Include the metadata used by existing snapshot filters so
                // identical rows from different cameras/records do not compact.
                budget.Add(row,rows.Count+1);rows.Add(row);
            }
        }
        // Sorting by capture time, then by RecNo, gives stable offsets that ArchivePhotoAction
        // indexes into.
        job.rows=rows.OrderBy(row=>row["CapturedAt"],StringComparer.Ordinal)
            .ThenBy(row=>row["RecNo"],StringComparer.Ordinal).ToList();
        job.startedUtc=DateTime.UtcNow;job.complete=true;job.mutableRange=true;
        job.archiveStorage="application";
        job.storedRecords=job.scanned=job.matched=rows.Count;
    }
    private List<Dictionary<string,string>> ReadCompleteArchiveSnapshot(ArchiveSnapshotJob job)
    {
        // A zero progress call checks currency and the deadline before any storage or camera I/O.
        ArchiveSnapshotProgress(job,0,0);
        var loaded=ReadArchiveLocal(job.camera,job.source,job.start,job.end,job.plate,job.refresh,job.localEpoch,(start,end)=>{
            // The temporary job carries only the missing range; progress is reported against the
            // outer job, which is the one registered and checked.
            var snapshotJob=new ArchiveSnapshotJob{
                camera=job.camera,start=start,end=end,source=job.source,plate=job.plate
            };
            return ReadNativeArchiveSnapshot(
                snapshotJob,
                (scanned,matched)=>ArchiveSnapshotProgress(job,scanned,matched));
        }, () => {
            // A failing clock read becomes null instead of ending the search.
            try { return ReadBusinessArchiveClock(job.camera, job.source); }
            catch { return null; }
        },(stage,stored,fetched)=>{
            lock(gate){
                // Each loading stage rechecks the job under gate and aborts the load when it has
                // gone stale.
                if(!ArchiveSnapshotCurrent(job))throw new ArchiveScanStoppedException("Archive search was cancelled.");
                job.loadingStage=stage;job.storedRecords=stored;job.fetchedRanges=fetched;
            }
        });
        // Copies the storage results onto the job after loading; the rows themselves are returned
        // to the caller.
        job.storedRecords=loaded.storedRecords;job.fetchedRanges=loaded.fetchedRanges;job.archiveStorage=loaded.storage;
        job.storageWarning=loaded.warning;job.coverageComplete=loaded.coverageComplete;job.storedOnly=loaded.storedOnly;
        job.mutableRange=loaded.mutableRange;
        return loaded.rows;
    }
    private List<Dictionary<string,string>> ReadNativeArchiveSnapshotCore(
        ArchiveSnapshotJob job,Action<int,int> progress)
    {
        // Demo mode returns no rows and does no camera I/O.
        if(demo)return new List<Dictionary<string,string>>();
        if(IsHik(job.camera))
            return HikArchiveRead(job.camera,job.start,job.end,job.plate,0,int.MaxValue,progress).records;
        if(job.source=="parking")
            return ReadCompleteParkingArchive(job,progress);
        // A camera set to the SDK reader uses only the SDK, with no fallback.
        if(job.camera.reader=="sdk")
            return SnapshotSdkRead(job.camera,job.start,job.end,job.plate,0,int.MaxValue,
                progress).records;
        // ArchiveScanStoppedException is always rethrown so a cancellation or timeout is not
        // hidden by trying the next reader.
        try{return SnapshotRpcRead(job.camera,job.start,job.end,job.plate,0,int.MaxValue,progress).records;}
        catch(ArchiveScanStoppedException){throw;}
        catch(Exception rpcException){
            // Resetting progress to zero before each fallback also rechecks the job, because
            // ArchiveSnapshotProgress throws once it is stale.
            if(progress!=null)progress(0,0);
            try{return SnapshotHttpRead(job.camera,job.start,job.end,job.plate,0,int.MaxValue,progress).records;}
            catch(ArchiveScanStoppedException){throw;}
            catch(Exception httpException){
                if(progress!=null)progress(0,0);
                try{return SnapshotSdkRead(job.camera,job.start,job.end,job.plate,0,int.MaxValue,progress).records;}
                catch(ArchiveScanStoppedException){throw;}
                catch(Exception sdkException){throw new Exception("Snapshot Records / ANPR could not be read. Record database: "+rpcException.Message+" HTTP: "+httpException.Message+" SDK: "+sdkException.Message);}
            }
        }
    }
}
