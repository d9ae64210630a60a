/*
 * Reads plate-recognition snapshot records from a camera, either through the HTTP media-file
 * finder or through NetSDK, and returns one window of matching rows. Both readers page through the
 * results and drop rows that fail SnapshotMatches. They skip the first offset matches and stop
 * once wanted rows are collected. The same class part reads and saves the locally protected JSON
 * settings for updates, location details and registration defaults, and reads the camera clock. It
 * also overlays plate data imported into vehicle-imports.json onto camera rows and backup
 * documents as pending rows. SDK work runs under gate, update preferences under
 * updatePreferenceGate, and updater creation under updateGate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using NetSDKCS;

internal partial class AppService : IDisposable {
 /// <summary>
 /// The finder id returned by factory.create must be all digits, both to be used and to be closed
 /// and destroyed in the finally block. findFile sends the channel as zero-based, the time window,
 /// and jpg as the file type; the reply must be exactly "OK" or "result=true".
 /// </summary>
 ArchiveWindowRows SnapshotHttpRead(Cam c, DateTime start, DateTime end, string plate, int offset, int wanted, Action<int,int> progress) {
  // Each findNextFile page lists fields as items[N].key, and these are grouped by N in ascending
  // order; the group count must equal found. A page identical to one seen before throws, so a
  // camera stuck on one page cannot loop forever. Summary.TrafficCar.* keys are copied without
  // their prefix, and only records with a PlateNumber are counted. With offset 20 and wanted 5,
  // matches 0–19 are skipped and matches 20–24 are kept. total is set only when a short page ends
  // the scan before wanted rows are found. When wanted is 1, at most 16 pages are read.
  const int size = PageSize; var pages = 0; string finder = ""; try { var created = MediaValues(Encoding.UTF8.GetString(GetCamera(c, "mediaFileFind.cgi", new Dictionary<string,string>{{"action","factory.create"}}))); finder = Value(created, "result"); if (!Regex.IsMatch(finder, @"^\d+$")) throw new Exception("Camera did not create a snapshot finder."); var q = new Dictionary<string,string>{{"action","findFile"},{"object",finder},{"condition.Channel",(c.channel-1).ToString()},{"condition.StartTime",start.ToString("yyyy-MM-dd HH:mm:ss")},{"condition.EndTime",end.ToString("yyyy-MM-dd HH:mm:ss")},{"condition.Types[0]","jpg"}}; var find = Encoding.UTF8.GetString(GetCamera(c, "mediaFileFind.cgi", q)).Trim(); if (find != "OK" && find != "result=true") throw new Exception("Camera rejected the snapshot search."); var rows = new List<Dictionary<string,string>>(); var sequence = 0; var skip = 0; var complete = false; var seen = new HashSet<string>(); var archiveBudget = new ArchiveScanBudget(wanted == int.MaxValue, progress); archiveBudget.Page(0,0); while (rows.Count < wanted) { if (wanted == 1 && ++pages > 16) throw new Exception("Calendar availability could not be confirmed within the bounded camera query."); var page = MediaValues(Encoding.UTF8.GetString(GetCamera(c, "mediaFileFind.cgi", new Dictionary<string,string>{{"action","findNextFile"},{"object",finder},{"count",size.ToString()}}))); int found; if (!int.TryParse(Value(page, "found"), out found) || found < 0 || found > size) throw new Exception("Unsupported snapshot page response."); var records = new SortedDictionary<int, Dictionary<string,string>>(); foreach (var pair in page) { var m = Regex.Match(pair.Key, @"^items\[(\d+)\]\.(.+)$"); if (m.Success) { var position = int.Parse(m.Groups[1].Value); if (!records.ContainsKey(position)) records[position] = new Dictionary<string,string>(); records[position][m.Groups[2].Value] = pair.Value; } } if (records.Count != found) throw new Exception("Incomplete snapshot page."); if (found > 0 && !seen.Add(RecordVersion(new Dictionary<string,object>{{"page",records.Values.ToArray()}}))) throw new Exception("Camera repeated a snapshot page."); foreach (var raw in records.Values) { var record = new Dictionary<string,string>(raw); foreach (var pair in raw) if (pair.Key.StartsWith("Summary.TrafficCar.")) record[pair.Key.Substring("Summary.TrafficCar.".Length)] = pair.Value; if (record.ContainsKey("PlateNumber")) { record["CapturedAt"] = Value(record, "StartTime", "Summary.TrafficCar.SnapTime"); record["EventType"] = Value(record, "Event", "Events[0]"); record["RecNo"] = Value(record, "RecNo", "FilePath"); record["CameraName"] = c.name; if (SnapshotMatches(record, start, end, plate)) { if (sequence++ >= offset) { rows.Add(record); archiveBudget.Add(record, rows.Count); } if (rows.Count == wanted) break; } } } skip += found; archiveBudget.Page(skip,sequence); if (found < size) { complete = rows.Count < wanted; break; } } return new ArchiveWindowRows {records=rows,source="Snapshot Records / ANPR (HTTP)",total=complete ? sequence : (int?)null};
  } finally { if (finder != "" && Regex.IsMatch(finder, @"^\d+$")) { try { GetCamera(c, "mediaFileFind.cgi", new Dictionary<string,string>{{"action","close"},{"object",finder}}); } catch {} try { GetCamera(c, "mediaFileFind.cgi", new Dictionary<string,string>{{"action","destroy"},{"object",finder}}); } catch {} } }
 }
 /// <summary>
 /// Copies the date and time fields one by one, with no time-zone conversion; milliseconds are
 /// dropped.
 /// </summary>
 static NET_TIME SnapshotTime(DateTime time) { return new NET_TIME { dwYear=(uint)time.Year,dwMonth=(uint)time.Month,dwDay=(uint)time.Day,dwHour=(uint)time.Hour,dwMinute=(uint)time.Minute,dwSecond=(uint)time.Second }; }
 static MEDIA_QUERY_TRAFFICCAR_PARAM SnapshotQuery(Cam c, DateTime start, DateTime end) {
  // The channel is sent zero-based. szPlateNumber is left empty and the plate argument is never
  // sent, so plate filtering happens locally in SnapshotMatches.
  return new MEDIA_QUERY_TRAFFICCAR_PARAM { nChannelID=c.channel-1, StartTime=SnapshotTime(start), EndTime=SnapshotTime(end), nMediaType=1, szPlateNumber="", nGroupID=-1, byLane=-1, nDirection=-1, bReserved=new int[4] };
 }
 object SnapshotSdk(Cam c, DateTime start, DateTime end, string plate, int offset) {
  // SnapshotSdkRead takes gate again inside; C# lock is re-entrant on the same thread, so the
  // nested lock does not deadlock.
  lock (gate) return SnapshotSdkLocked(c, start, end, plate, offset);
 }
 /// <summary>
 /// A null error counts as empty. After trimming, the text must equal one of the listed messages
 /// exactly; a partial match is not enough.
 /// </summary>
 static bool SnapshotSdkNoMatches(string error) { var empty=new[]{"There is no searched result","no record","查询不到录象","没有记录"}; return empty.Contains((error ?? "").Trim()); }
 object SnapshotSdkWindow(Cam c, DateTime start, DateTime end, string plate, int offset, int wanted) {
  lock (gate) return SnapshotSdkLockedWindow(c, start, end, plate, offset, wanted);
 }
 object SnapshotSdkLocked(Cam c, DateTime start, DateTime end, string plate, int offset) {
  // Asks for one row more than PageSize. If PageSize were 50, up to 51 matches starting at offset
  // are read.
  return SnapshotSdkLockedWindow(c, start, end, plate, offset, PageSize + 1);
 }
 object SnapshotSdkLockedWindow(Cam c, DateTime start, DateTime end, string plate, int offset, int wanted) {
  // No progress callback is passed, so only the returned rows and total reach SnapshotReply.
  var read = SnapshotSdkRead(c,start,end,plate,offset,wanted,null);
  return SnapshotReply(c,read.records,offset,read.source,read.total);
 }
 ArchiveWindowRows SnapshotSdkRead(Cam c, DateTime start, DateTime end, string plate, int offset, int wanted, Action<int,int> progress) {
  lock (gate) {
  const int size = PageSize;
  // The read-only SDK is started on demand only while an archive read is active; in every other
  // case an SDK that is not ready makes the read fail.
  var pages=0; if (!sdkReady && CameraTransport.ArchiveReadActive) EnsureReadOnlyDahuaSdk(); if (!sdkReady) throw new Exception("NetSDK unavailable.");
  // Each read makes its own TCP login, which the finally block logs out, including on the early
  // empty return.
  var device = new NET_DEVICEINFO_Ex(); var login = NETClient.LoginWithHighLevelSecurity(c.ip,(ushort)c.sdkPort,c.username,Password(c),EM_LOGIN_SPAC_CAP_TYPE.TCP,IntPtr.Zero,ref device);
  if (login == IntPtr.Zero) throw new Exception(NETClient.GetLastError());
  var finder = IntPtr.Zero;
  try {
   var query = SnapshotQuery(c, start, end);
   // Waits up to 30000 ms for the finder.
   finder = NETClient.FindFile(login, EM_FILE_QUERY_TYPE.TRAFFICCAR, query, typeof(MEDIA_QUERY_TRAFFICCAR_PARAM), 30000);
   // The SDK error is captured before GetLastError. When SnapshotSdkEmpty recognises it as "no
   // records", the result is empty with total 0 rather than an error.
   if (finder == IntPtr.Zero) { var finderError=SnapshotSdkLastError(); var message=NETClient.GetLastError(); if (SnapshotSdkEmpty(finderError)) return new ArchiveWindowRows {records=new List<Dictionary<string,string>>(),source="Snapshot Records / ANPR (NetSDK)",total=0}; throw new Exception(message); }
   var rows = new List<Dictionary<string,string>>(); var sequence = 0; var skip = 0; var complete = false; var seen = new HashSet<string>();
   var archiveBudget = new ArchiveScanBudget(wanted == int.MaxValue, progress); archiveBudget.Page(0,0);
   while (rows.Count < wanted) {
    if (wanted == 1 && ++pages > 16) throw new Exception("Calendar availability could not be confirmed within the bounded camera query.");
    // Each slot is allocated with its array fields at fixed lengths so FindNextFile has sized
    // buffers to fill. The slots are rebuilt for every page, so no entry from the previous page is
    // left behind.
    var page = new List<object>(); for (var index=0; index<size; index++) page.Add(new MEDIAFILE_TRAFFICCAR_INFO { bReserved = new byte[1], bReserved1 = new byte[21], nEvents = new int[32] });
    var found = NETClient.FindNextFile(finder, size, page, typeof(MEDIAFILE_TRAFFICCAR_INFO), 30000);
    // A negative count with a "no records" error means the search is exhausted, so the scan ends
    // as complete and total becomes the match count.
    if (found < 0) { var nextError=SnapshotSdkLastError(); var message=NETClient.GetLastError(); if (SnapshotSdkEmpty(nextError)) { complete=true; break; } throw new Exception("Snapshot SDK: " + message); }
    if (found > size) throw new Exception("Snapshot SDK: " + NETClient.GetLastError());
    // Only the filled entries are hashed, so an identical repeated page is caught while stale
    // slots are ignored.
    if (found>0 && !seen.Add(RecordVersion(new Dictionary<string,object>{{"page",page.Take(found).ToArray()}}))) throw new Exception("Camera repeated a snapshot SDK page.");
    foreach (MEDIAFILE_TRAFFICCAR_INFO raw in page.Take(found)) {
     // Null SDK strings become "". When the record has no events, EventType falls back to the text
     // "Traffic snapshot" instead of an event code.
     var row=new Dictionary<string,string>{{"PlateNumber",raw.szPlateNumber ?? ""},{"CapturedAt",raw.starttime.ToString()},{"RecNo",raw.szFilePath ?? ""},{"PlateType",raw.szPlateType ?? ""},{"PlateColor",raw.szPlateColor ?? ""},{"VehicleColor",raw.szVehicleColor ?? ""},{"VehicleType",raw.szVehicleSize ?? ""},{"CaptureDirection",raw.nDirection.ToString()},{"CameraName",c.name},{"EventType",raw.nEventsNum>0?raw.nEvents[0].ToString():"Traffic snapshot"}};
     // The break leaves only this page's loop; the outer while condition then stops the paging.
     if (SnapshotMatches(row,start,end,plate)) { if (sequence++ >= offset) { rows.Add(row); archiveBudget.Add(row, rows.Count); } if (rows.Count==wanted) break; }
    }
    skip += found; archiveBudget.Page(skip,sequence);
    // A short page is the last one. If exactly wanted rows were gathered on it, complete stays
    // false and total stays null, even though the scan reached the end.
    if (found < size) { complete = rows.Count < wanted; break; }
   }
   return new ArchiveWindowRows {records=rows,source="Snapshot Records / ANPR (NetSDK)",total=complete ? sequence : (int?)null};
  } finally { if (finder!=IntPtr.Zero) NETClient.FindClose(finder); NETClient.Logout(login); }
  }
 }
 /// <summary>
 /// A missing file gives default preferences. A file that deserializes to null throws rather than
 /// silently turning automatic updates off.
 /// </summary>
 UpdatePreferences ReadUpdatePreferences() {
  lock (updatePreferenceGate) {
   var file=Path.Combine(dataDir,"update-preferences.json");
   if (!ProtectedLocalFile.Exists(file)) return new UpdatePreferences();
   // status is set to "configured" only after a saved file has been read successfully.
   var preferences=Json().Deserialize<UpdatePreferences>(ProtectedLocalFile.Read(file)); if (preferences==null) throw new InvalidDataException("Update preferences could not be read."); preferences.status="configured"; return preferences;
  }
 }
 static void RequireLocalUpdateAccess(bool local) {
  if (!local) throw new InvalidOperationException("Manage updates from the Windows computer running Parking Business.");
 }
 /// <summary>
 /// Only a local caller outside demo mode may save. bool.TryParse accepts "true" or "false" in any
 /// letter case; any other value is rejected.
 /// </summary>
 object SaveUpdatePreferences(Dictionary<string,object> body, bool local) {
  RequireLocalUpdateAccess(local);
  if (demo) throw new InvalidOperationException("Updates are unavailable in demo mode.");
  bool automatic; if (!bool.TryParse(S(body,"automatic"), out automatic)) throw new ArgumentException("Choose ON or OFF for automatic updates.");
  // Updates is resolved before the write, so the updater and its public key exist before the check
  // runs.
  var updater = Updates; var preferences = new UpdatePreferences{automatic=automatic};
  lock (updatePreferenceGate) ProtectedLocalFile.Write(Path.Combine(dataDir, "update-preferences.json"), Json().Serialize(preferences));
  // Turning automatic updates on triggers a check immediately; turning them off only saves the
  // setting.
  if (automatic) updater.Check(true);
  return updater.Status();
 }
 /// <summary>
 /// The updater is created once, lazily, under updateGate. Its last argument re-reads the
 /// preferences file on each call, so a saved change applies without rebuilding the updater.
 /// </summary>
 DesktopUpdater Updates { get {
  lock (updateGate) {
   if (desktopUpdater==null) {
    var key=Encoding.UTF8.GetString(ReadWebAsset("business-update-public-key.xml"));
    desktopUpdater=new DesktopUpdater(dataDir,key,Assembly.GetExecutingAssembly().GetName().Version,()=>ReadUpdatePreferences().automatic);
   }
   return desktopUpdater;
  }
 } }
 internal void StartUpdateScheduler() {
  if (demo) return;
  // File and permission failures are swallowed so that startup continues without the scheduler;
  // other exceptions still propagate.
  try { Updates.Start(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
 }
 object UpdateAction(string path, Dictionary<string,object> body, bool local) {
  RequireLocalUpdateAccess(local);
  // In demo mode only the status path answers, with fixed empty values and the running assembly
  // version; every other path throws.
  if (demo) { if (path!="/api/update/status") throw new InvalidOperationException("Updates are unavailable in demo mode."); return new{status="unpublished",message="Updates are unavailable in demo mode.",currentVersion=Assembly.GetExecutingAssembly().GetName().Version.ToString(),latestVersion="",downloaded=0L,total=0L,busy=false,ready=false,automatic=false}; }
  var updater=Updates;
  switch(path){
   case "/api/update/status": return updater.Status();
   // The check passes the current automatic flag read from disk.
   case "/api/update/check": updater.Check(ReadUpdatePreferences().automatic); return updater.Status();
   case "/api/update/download": updater.Download(); return updater.Status();
   // Install goes ahead only when the body sends confirmed exactly as "yes".
   case "/api/update/install": return updater.Install(S(body,"confirmed")=="yes",local);
   default: throw new InvalidOperationException("Unknown update action.");
  }
 }
 LocationParameters ReadLocationParameters() {
  var file=Path.Combine(dataDir,"location-parameters.json");
  if (!ProtectedLocalFile.Exists(file)) return new LocationParameters();
  // A missing file or a null result gives default location parameters. Any read or parse failure
  // is replaced by a message pointing to the backup.
  try { return Json().Deserialize<LocationParameters>(ProtectedLocalFile.Read(file)) ?? new LocationParameters(); }
  catch { throw new Exception("Location Parameter could not be read. Restore its settings backup."); }
 }
 object SaveLocationParameters(Dictionary<string,object> b) {
  // Name, address and phone are trimmed before the length checks; the logo is kept as given.
  var p=new LocationParameters{name=S(b,"name").Trim(),address=S(b,"address").Trim(),phone=S(b,"phone").Trim(),logo=S(b,"logo")};
  // After trimming, the name must be 1–100 characters, the address at most 300 and the phone at
  // most 80.
  if (p.name.Length<1 || p.name.Length>100 || p.address.Length>300 || p.phone.Length>80) throw new Exception("Location details are too long.");
  // Line breaks are allowed, for example in a multi-line address; every other control character is
  // rejected.
  foreach (var value in new[]{p.name,p.address,p.phone}) foreach (var c in value) if (char.IsControl(c) && c!='\n' && c!='\r') throw new Exception("Location details contain invalid characters.");
  if (p.logo != "") {
   const string prefix="data:image/png;base64,";
   // The limit counts characters of the whole data URL. Base64 carries 3 bytes per 4 characters,
   // so about 375000 decoded bytes fit.
   if (!p.logo.StartsWith(prefix) || p.logo.Length>500000) throw new Exception("Choose a PNG logo smaller than 350 KB.");
   try {
    var bytes=Convert.FromBase64String(p.logo.Substring(prefix.Length));
    using (var stream=new MemoryStream(bytes)) using (var image=Image.FromStream(stream)) {
     // Bad base64, an unreadable image, a size over 1200 pixels or a decoded format other than PNG
     // all end in the same message, through the catch below.
     if (image.Width>1200 || image.Height>1200 || image.RawFormat.Guid!=ImageFormat.Png.Guid) throw new Exception();
    }
   } catch { throw new Exception("The logo is not a valid PNG image (maximum 1200 × 1200)."); }
  }
  ProtectedLocalFile.Write(Path.Combine(dataDir,"location-parameters.json"), Json().Serialize(p));
  return new {locationParameters=p};
 }
 RegistrationDefaults ReadValidityDefaults() {
  var file=Path.Combine(dataDir,"registration-defaults.json");
  if (!ProtectedLocalFile.Exists(file)) return new RegistrationDefaults();
  try {
   var r=Json().Deserialize<RegistrationDefaults>(ProtectedLocalFile.Read(file)); DateTime temp;
   // The expiry date is checked only when automatic dates are enabled. Any failure, including a
   // null file content, becomes one message that blocks adding plates.
   if (r==null || (r.enabled && !DateTime.TryParseExact(r.expiryDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out temp))) throw new Exception();
   return r;
  } catch { throw new Exception("Registration defaults are unreadable. Fix the saved settings before adding a plate."); }
 }
 object SaveValidityDefaults(Dictionary<string,object> b) {
  // The comparison ignores letter case, so "True" is accepted.
  string text = S(b,"enabled").ToLowerInvariant();
  if (text != "true" && text != "false") throw new Exception("Choose automatic or manual registration dates.");
  var enabled=text=="true"; var expiry=S(b,"expiryDate"); DateTime parsed;
  // The date must parse exactly as yyyy-MM-dd and must not be before the local date today. When
  // automatic dates are off, the expiry text is stored without any check.
  if (enabled && (!DateTime.TryParseExact(expiry,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed) || parsed.Date < DateTime.Today)) throw new Exception("Choose today or a future expiry date.");
  // Each save gets a new 32-hex-digit version, so two saves with the same values still differ.
  var rule=new RegistrationDefaults{enabled=enabled,expiryDate=expiry,version=Guid.NewGuid().ToString("N")};
  ProtectedLocalFile.Write(Path.Combine(dataDir,"registration-defaults.json"), Json().Serialize(rule));
  return new {validityDefaults=rule};
 }
 DateTime CameraNow(Cam c) {
  if (demo) return DateTime.Now;
  if (IsHik(c)) return HikNow(c);
  // Cameras other than Hik are asked for their time through global.cgi.
  var text=Encoding.UTF8.GetString(GetCamera(c, "global.cgi", new Dictionary<string,string>{{"action","getCurrentTime"}}));
  // The reply must contain one whole line of the form result=yyyy-MM-dd HH:mm:ss; (?m) lets ^ and
  // $ match at line breaks, and trailing whitespace is allowed.
  var match=Regex.Match(text, @"(?m)^result=(\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2})\s*$");
  DateTime parsed;
  if (!match.Success || !DateTime.TryParseExact(match.Groups[1].Value,"yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed)) throw new Exception("Cannot read the camera clock. Automatic validity was not applied and no record was added.");
  return parsed;
 }
 DateTime? ReadDahuaHttpClock(Cam c) { return CameraNow(c); }
 /// <summary>
 /// Reads the device time through NetSDK, logged in as SnapshotSdkRead logs in.
 /// </summary>
 DateTime? ReadDahuaSdkClock(Cam c) {
  lock (gate) {
  if (!sdkReady && CameraTransport.ArchiveReadActive) EnsureReadOnlyDahuaSdk(); if (!sdkReady) throw new Exception("NetSDK unavailable.");
  var device = new NET_DEVICEINFO_Ex(); var login = NETClient.LoginWithHighLevelSecurity(c.ip,(ushort)c.sdkPort,c.username,Password(c),EM_LOGIN_SPAC_CAP_TYPE.TCP,IntPtr.Zero,ref device);
  if (login == IntPtr.Zero) throw new Exception(NETClient.GetLastError());
  try {
   // Waits up to 5000 ms. The DateTime constructor throws if the device returns an impossible
   // field value, such as month 0.
   var t = new NET_TIME(); if (!NETClient.QueryDeviceTime(login, ref t, 5000)) throw new Exception(NETClient.GetLastError());
   return new DateTime((int)t.dwYear,(int)t.dwMonth,(int)t.dwDay,(int)t.dwHour,(int)t.dwMinute,(int)t.dwSecond);
  } finally { NETClient.Logout(login); }
  }
 }
 DateTime RuleEnd(RegistrationDefaults rule) {
  var expiry=DateTime.ParseExact(rule.expiryDate,"yyyy-MM-dd",CultureInfo.InvariantCulture);
  // Returns the last second of the expiry day: an expiry of day D gives D at 23:59:59.
  return expiry.AddDays(1).AddSeconds(-1);
 }
 string ExcelStateFile { get { return Path.Combine(dataDir,"vehicle-imports.json"); } }
 /// <summary>
 /// Only the plate is trimmed and upper-cased, so " ab12 " and "AB12" share a key, while the camera
 /// id must match exactly.
 /// </summary>
 static string ExcelKey(string camera, string plate) { return camera+"|"+plate.Trim().ToUpperInvariant(); }
 /// <summary>
 /// Two vehicles count as the same only when their JSON serializations are equal, so every
 /// serialized field takes part.
 /// </summary>
 static bool ExcelSame(ExcelVehicle stored, ExcelVehicle planned) { return Json().Serialize(stored)==Json().Serialize(planned); }
 /// <summary>
 /// A missing file gives an empty map; the file is read again on every call.
 /// </summary>
 Dictionary<string,ExcelVehicle> ImportedVehicles() { return ProtectedLocalFile.Exists(ExcelStateFile) ? Json().Deserialize<Dictionary<string,ExcelVehicle>>(ProtectedLocalFile.Read(ExcelStateFile)) : new Dictionary<string,ExcelVehicle>(); }
 void ApplyImportedMetadata(Cam c, List<ResultRow> rows) {
  var state=ImportedVehicles();
  foreach (var row in rows) {
   ExcelVehicle vehicle;
   // A row is matched through its trimmed, upper-cased plate on this camera's id. The imported
   // name, phone and location overwrite the camera's values.
   if (state.TryGetValue(ExcelKey(c.id, row.plate), out vehicle)) {
    row.name=vehicle.name; row.phone=vehicle.phone; row.phoneSource="Imported application data"; row.registrationLocation=vehicle.location;
   }
  }
 }
 void AppendImportedOnly(Cam c, List<ResultRow> rows) {
  // Application-owned overlay data may exist before or outside the loaded
  // native records. Keep it visible without presenting it as native proof.
  foreach (var entry in ImportedVehicles().Values.Where(v=>v.cameraId==c.id))
   if (!rows.Any(r=>string.Equals(r.plate,entry.plate,StringComparison.OrdinalIgnoreCase))) rows.Add(new ResultRow{
    id="excel-"+CloudCrypto.Hash(ExcelKey(entry.cameraId,entry.plate)).Substring(0,16),
    plate=entry.plate,name=entry.name,phone=entry.phone,registrationLocation=entry.location,
    list=entry.list,start=entry.start,end=entry.end,status="Pending camera sync",
    raw=new Dictionary<string,object>{{"ApplicationImportOnly",true}}});
 }
 void MergeImportedVehicles(CameraBackupTypes.Document doc) {
  // An application import belongs to its destination camera.
  // If native rows are already loaded, metadata is overlaid; otherwise it
  // remains an exact pending application row, not restored native evidence.
  foreach (var v in ImportedVehicles().Values.Where(value=>value.cameraId==doc.sourceId)) {
   // Plates are compared ignoring case. If more than one record matches, the import is ambiguous
   // and the merge stops with an error.
   var matches=doc.records.Where(record=>string.Equals(record.plate,v.plate,StringComparison.OrdinalIgnoreCase)).ToList();
   if (matches.Count>1) throw new Exception("Imported plate matches more than one record: "+v.plate+". Resolve the list conflict first.");
   var record=matches.FirstOrDefault();
   if (record==null) {
    // The synthetic record uses the same excel- id as both id and RecNo. Adding it sets
    // nativeFields to false for the whole document.
    record=new CameraBackupTypes.Plate{id="excel-"+CloudCrypto.Hash(ExcelKey(v.cameraId,v.plate)).Substring(0,16),plate=v.plate,list=v.list,start=v.start,end=v.end,raw=new Dictionary<string,object>{{"RecNo","excel-"+CloudCrypto.Hash(ExcelKey(v.cameraId,v.plate)).Substring(0,16)},{"PlateNumber",v.plate},{"MasterOfCar",v.name},{"BeginTime",v.start},{"CancelTime",v.end},{"ApplicationImportOnly",true}}};
    doc.records.Add(record); doc.nativeFields=false;
   }
   // Imported name, phone and location are applied to both matched and synthetic records, and
   // every record touched is flagged as pending.
   record.name=v.name; record.phone=v.phone; record.location=v.location; record.raw["ApplicationImportPending"]=true;
  }
 }
 CameraBackupTypes.Plate PendingRecord(Cam c, string list, string recordId, string plate) {
  // The pending rows are built as MergeImportedVehicles builds them. An imported id must be its own
  // pending row; a camera id matches the pending data imported for its plate.
  var doc=new CameraBackupTypes.Document{sourceId=c.id};
  // The document starts with no records, so after the merge it holds only pending import rows for
  // this camera.
  MergeImportedVehicles(doc);
  // The list must match. An excel- id is matched by record id; any other id is matched by the
  // plate key of the given plate.
  return doc.records.FirstOrDefault(p=>p.list==list && (recordId.StartsWith("excel-",StringComparison.Ordinal) ? p.id==recordId : ExcelKey(c.id,p.plate)==ExcelKey(c.id,plate)));
 }
 object PendingRecordInfo(Cam c, CameraBackupTypes.Plate p) {
  var row=Normalize(Strings(p.raw),p.list); row.name=p.name; row.phone=p.phone; row.registrationLocation=p.location; row.status="Pending camera sync";
  // The name limit is 48 characters for Hik cameras and 15 for others. The version is computed
  // from the pending record's raw fields.
  return new {record=row,version=RecordVersion(p.raw),parkingSpace="",parkingEditable=false,phoneEditable=true,nameLimit=IsHik(c)?48:15};
 }
 // Only an edit from this computer reaches imported data, and Parking Business offers no edit.
 object ChangePendingRecord(Cam c, CameraBackupTypes.Plate p, Dictionary<string,object> b, string actor, bool remove) { throw new Exception("This imported record is waiting to be sent to the camera. Send it from Backup first."); }
 void ClearImportedVehicle(HistoryEntry change) {
  // Only completed plate actions clear imported data, and nothing happens when the state file does
  // not exist.
  if (change.status != "Completed" || !new[]{"Add plate","Edit plate","Delete plate","Block plate","Restore plate"}.Contains(change.action) || !ProtectedLocalFile.Exists(ExcelStateFile)) return;
  var state = ImportedVehicles();
  bool removed = state.Remove(ExcelKey(change.cameraId, change.plate));
  var after = change.after as Dictionary<string, object>;
  // Remove is the left operand, so it runs even when the first removal already succeeded. This
  // clears the old key and the key under the new PlateNumber after a plate change.
  if (after != null) removed = state.Remove(ExcelKey(change.cameraId, S(after, "PlateNumber"))) || removed;
  // The file is rewritten only when an entry was actually removed.
  if (removed) ProtectedLocalFile.Write(ExcelStateFile, Json().Serialize(state));
 }
}
