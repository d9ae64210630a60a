/*
 * Keeps per-camera local backups and reads them back as offline results, builds one JSON
 * application snapshot of the local data files and camera backups, and runs background jobs that
 * work out which days of a month have camera records. Snapshot building serializes under `gate`
 * and related locks and assigns a revision, and a separate write gate lets only a newer revision
 * overwrite the saved file. Camera and archive file texts are cached by full path and reused only
 * while the file's size and timestamps are unchanged. Availability jobs share `gate`, the job
 * dictionary and a two-slot active counter. Each job releases its slot when it finishes and starts
 * any queued work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NetSDKCS;

internal partial class AppService : IDisposable {
 /// <summary>
 /// Before a fresh camera read replaces the stored backup, blank name, phone, location and
 /// registration fields on the new rows are filled from the old backup. This happens only when a
 /// backup exists and the camera's IP is unchanged, so data saved from another device address is
 /// never merged.
 /// </summary>
 void StoreReadMirror(Cam camera, List<ResultRow> records) {
  CameraBackupTypes.State state = ReadBackupState();
  if (state.entries.ContainsKey(camera.id)) {
   CameraBackupTypes.Document existing = LoadCameraBackup(camera.id);
   if (existing.cameraIp == camera.ip) {
    // Keys are list and plate joined by "|", compared case-insensitively, and only keys that occur
    // once are kept. For example, if the old backup holds "Allowlist|ABC" twice, that key is
    // dropped and a new row "Allowlist|abc" gets nothing copied.
    Dictionary<string, CameraBackupTypes.Plate> manual = existing.records.GroupBy(p => p.list + "|" + p.plate, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() == 1).ToDictionary(g => g.Key, g => g.Single(), StringComparer.OrdinalIgnoreCase);
    CameraBackupTypes.Plate saved;
    foreach (ResultRow item in records) if (manual.TryGetValue(item.list + "|" + item.plate, out saved)) {
     if (string.IsNullOrWhiteSpace(item.name)) item.name = saved.name;
     // The source label is set whenever the copied phone is not the empty string.
     if (string.IsNullOrWhiteSpace(item.phone)) { item.phone = saved.phone; if (item.phone != "") item.phoneSource = "BRARANIX Parking local database"; }
     if (string.IsNullOrWhiteSpace(item.registrationLocation)) item.registrationLocation = saved.location;
     if (string.IsNullOrWhiteSpace(item.registeredAt)) item.registeredAt = saved.registeredAt;
    }
   }
  }
  // The backup is rewritten with every new row, merged or not, marked complete and stamped with
  // the current UTC time.
  SaveCameraBackup(new CameraBackupTypes.Document {
   sourceId = camera.id,
   cameraName = camera.name,
   cameraIp = camera.ip,
   cameraLocation = camera.location,
   capturedUtc = DateTime.UtcNow.ToString("o"),
   complete = true,
   nativeFields = false,
   records = records.Select(BackupPlate).ToList()
  });
 }

 /// <summary>
 /// Rebuilds a read result from the stored backup only, shaped like a live read but with offline
 /// true and complete false. Any failure to load the backup returns an empty result with a warning
 /// instead of throwing.
 /// </summary>
 object ReadStoredCamera(Cam camera) {
  CameraBackupTypes.Document document;
  try { document = LoadCameraBackup(camera.id); }
  catch { return new { cameraId = camera.id, cameraName = camera.name, location = camera.location, records = new ResultRow[] { }, listStats = new object[] { }, complete = false, offline = true, warnings = new[] { "No local data has been saved for this camera yet." }, method = "Local application data", readAt = "" }; }
  ResultRow[] rows = document.records.Select(delegate(CameraBackupTypes.Plate p) {
   // Rows start from Normalize of the stored raw strings, then the stored fields overwrite what
   // Normalize derived.
   ResultRow r = Normalize(Strings(p.raw), p.list);
   r.id = p.id;
   r.plate = p.plate;
   r.name = p.name;
   r.phone = p.phone;
   r.registrationLocation = p.location;
   r.registeredAt = p.registeredAt;
   r.start = p.start;
   r.end = p.end;
   // Ids starting with "excel-" mark rows not yet on the camera. The camera's actual state is not
   // known offline.
   r.status = p.id.StartsWith("excel-") ? "Pending camera sync" : "Unknown";
   r.raw = p.raw;
   return r;
  }).ToArray();
  // List counts leave out "excel-" rows. Three Allowlist rows, one with id "excel-1", give an
  // Allowlist count of 2. readAt is the backup's savedUtc.
  return new { cameraId = camera.id, cameraName = camera.name, location = camera.location, records = rows, listStats = new[] { new { list = "Allowlist", complete = true, count = rows.Count(r => r.list == "Allowlist" && !r.id.StartsWith("excel-")) }, new { list = "Blocklist", complete = true, count = rows.Count(r => r.list == "Blocklist" && !r.id.StartsWith("excel-")) } }, complete = false, offline = true, warnings = new[] { "Stored application data. Camera connection has not been verified." }, method = "Local application data", readAt = document.savedUtc };
 }

 /// <summary>
 /// The lock object is created lazily. CompareExchange makes concurrent first callers agree on one
 /// instance, and a losing thread's new object is discarded.
 /// </summary>
 object ApplicationSnapshotWriteGate {
  get {
   if (applicationSnapshotWriteGate == null) Interlocked.CompareExchange(ref applicationSnapshotWriteGate, new object(), null);
   return applicationSnapshotWriteGate;
  }
 }

 // Capture an application revision while `gate` keeps every camera, history,
 // and state store stable. Some callers already hold `gate` and cannot let the
 // disk write block while holding it, so the write itself uses a separate gate.
 // A higher revision always supersedes a lower one, even if writes finish out
 // of order.
 PreparedApplicationSnapshot PrepareApplicationSnapshot(bool includeImages = false) {
  // The revision is incremented inside `gate`, so higher revisions always hold text serialized
  // later.
  lock (gate) return new PreparedApplicationSnapshot { revision = ++applicationSnapshotRevision, text = SerializeApplicationSnapshot(includeImages) };
 }

 /// <summary>
 /// If revision 5 was already written and revision 4 arrives, the write is skipped but the path is
 /// still returned.
 /// </summary>
 string SavePreparedApplicationSnapshot(PreparedApplicationSnapshot snapshot) {
  string path = Path.Combine(ApplicationBackupFolder, "application_latest.json");
  lock (ApplicationSnapshotWriteGate) {
   if (snapshot.revision > applicationSnapshotWrittenRevision) {
    ProtectedLocalFile.Write(path, snapshot.text);
    applicationSnapshotWrittenRevision = snapshot.revision;
   }
  }
  // The returned name has the .braranix suffix that SnapshotPhysicalFile prefers.
  return path + ".braranix";
 }

 /// <summary>
 /// This gives the file whose metadata the caches compare. Reads still go through
 /// ProtectedLocalFile with the plain path.
 /// </summary>
 static string SnapshotPhysicalFile(string path) {
  return File.Exists(path + ".braranix") ? path + ".braranix" : path;
 }

 /// <summary>
 /// The old entry is removed first, so text over the size limit leaves no stale cache entry.
 /// Eviction drops whichever key the dictionary enumerates first until there are at most 100
 /// entries and the total characters fit the limit.
 /// </summary>
 void RememberCameraSnapshotJson(string path, string text) {
  if (snapshotCameraJson == null) snapshotCameraJson = new Dictionary<string, SnapshotCameraJson>(StringComparer.OrdinalIgnoreCase);
  path = Path.GetFullPath(path);
  snapshotCameraJson.Remove(path);
  if (text.Length > SnapshotCameraCharacterLimit) return;
  FileInfo i = new FileInfo(SnapshotPhysicalFile(path));
  snapshotCameraJson[path] = new SnapshotCameraJson { length = i.Length, ticks = i.LastWriteTimeUtc.Ticks, text = text };
  while (snapshotCameraJson.Count > 100) snapshotCameraJson.Remove(snapshotCameraJson.Keys.First());
  while (snapshotCameraJson.Values.Sum(e => (long)e.text.Length) > SnapshotCameraCharacterLimit) snapshotCameraJson.Remove(snapshotCameraJson.Keys.First());
 }

 /// <summary>
 /// A cache hit needs the file to exist with the same length and write time. Otherwise the file is
 /// read up to twice, with metadata taken before and after each read. Text is cached and returned
 /// only if nothing changed in between. ParseCameraBackup's result is discarded, so it only serves
 /// as a check on the text.
 /// </summary>
 string ReadCameraSnapshotJson(string id, CameraBackupTypes.Entry entry) {
  string path = Path.GetFullPath(BackupPath(id, entry.file));
  FileInfo i = new FileInfo(SnapshotPhysicalFile(path));
  SnapshotCameraJson cached;
  if (snapshotCameraJson != null && snapshotCameraJson.TryGetValue(path, out cached) && i.Exists && cached.length == i.Length && cached.ticks == i.LastWriteTimeUtc.Ticks) return cached.text;
  if (snapshotCameraJson != null) snapshotCameraJson.Remove(path);
  for (int attempt = 0; attempt < 2; attempt++) {
   FileInfo before = new FileInfo(SnapshotPhysicalFile(path));
   long length = before.Length, ticks = before.LastWriteTimeUtc.Ticks;
   string text = ProtectedLocalFile.Read(path);
   ParseCameraBackup(text);
   FileInfo after = new FileInfo(SnapshotPhysicalFile(path));
   if (after.Length == length && after.LastWriteTimeUtc.Ticks == ticks) { RememberCameraSnapshotJson(path, text); return text; }
  }
  // Both attempts saw the file change, so the caller gets an error rather than possibly torn text.
  throw new IOException("Camera application data changed while backing up. Retry the backup.");
 }

 /// <summary>
 /// The returned and cached text is already a JSON string literal, so the snapshot builder appends
 /// it directly as a file value.
 /// </summary>
 string ReadArchiveSnapshotJson(string name) {
  if (!ArchiveBackupPath(name)) throw new IOException("Invalid archive backup path.");
  string path = Path.GetFullPath(Path.Combine(dataDir, name.Replace('/', Path.DirectorySeparatorChar)));
  SnapshotArchiveJson cached;
  string physical = SnapshotPhysicalFile(path);
  FileInfo i = new FileInfo(physical);
  // Reparse points (symbolic links, junctions) are refused before any read or cache use.
  if (i.Exists && (i.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Archive backup cannot include redirected data files.");
  // Creation time and physical path are compared as well. A file replaced by one with equal length
  // and write time misses the cache, and so does a switch between the plain and the .braranix
  // file.
  if (snapshotArchiveJson != null && snapshotArchiveJson.TryGetValue(path, out cached) && i.Exists && cached.physical == physical && cached.length == i.Length && cached.ticks == i.LastWriteTimeUtc.Ticks && cached.created == i.CreationTimeUtc.Ticks) return cached.text;
  if (snapshotArchiveJson == null) snapshotArchiveJson = new Dictionary<string, SnapshotArchiveJson>(StringComparer.OrdinalIgnoreCase);
  else snapshotArchiveJson.Remove(path);
  for (int attempt = 0; attempt < 2; attempt++) {
   // The metadata is captured before the read so it can be compared with the after state below.
   physical = SnapshotPhysicalFile(path); i = new FileInfo(physical); long length = i.Length, ticks = i.LastWriteTimeUtc.Ticks, created = i.CreationTimeUtc.Ticks;
   string text = ProtectedLocalFile.Read(path);
   ValidateArchiveBackupText(name, text);
   string serialized = Json().Serialize(text);
   FileInfo after = new FileInfo(SnapshotPhysicalFile(path));
   // A mismatch retries. Comparing FullName also catches the physical file switching between the
   // plain and .braranix names during the read.
   if (!after.Exists || after.FullName != i.FullName || after.Length != length || after.LastWriteTimeUtc.Ticks != ticks || after.CreationTimeUtc.Ticks != created) continue;
   // Text over the limit is still returned but not cached. Eviction works as in the camera cache,
   // with a cap of 10,000 entries.
   if (serialized.Length <= SnapshotArchiveCharacterLimit) {
    snapshotArchiveJson[path] = new SnapshotArchiveJson { physical = physical, length = length, ticks = ticks, created = created, text = serialized };
    while (snapshotArchiveJson.Count > 10000) snapshotArchiveJson.Remove(snapshotArchiveJson.Keys.First());
    while (snapshotArchiveJson.Values.Sum(e => (long)e.text.Length) > SnapshotArchiveCharacterLimit) snapshotArchiveJson.Remove(snapshotArchiveJson.Keys.First());
   }
   return serialized;
  }
  throw new IOException("Traffic archive changed while backing up. Retry the backup.");
 }

 /// <summary>
 /// Counts characters, not bytes. It runs after each appended file so an oversized snapshot stops
 /// early. The final UTF-8 byte check in the serializer catches text under this count but over it
 /// in bytes.
 /// </summary>
 static void CheckApplicationSnapshotSize(StringBuilder text) {
  if (text.Length > 32 * 1024 * 1024) throw new Exception("Application backup exceeds 32 MB. Preserve the current data and backup before continuing.");
 }

 /// <summary>
 /// The three locks are nested in this order. Any code holding more than one of them has to take
 /// them in the same order, or two threads can deadlock.
 /// </summary>
 string SerializeApplicationSnapshot(bool includeImages = false) {
  lock (gate) lock (parkingGate) lock (ArchiveLocalStoreGate) {
   JavaScriptSerializer json = Json();
   ApplicationSnapshot header = new ApplicationSnapshot { createdUtc = DateTime.UtcNow.ToString("o") };
   StringBuilder b = new StringBuilder();
   // Output shape is {"product","kind","format","createdUtc","files":{name: text as JSON
   // string},"cameraData":[raw camera backup objects]}. format is appended without serialization.
   b.Append("{\"product\":").Append(json.Serialize(header.product)).Append(",\"kind\":").Append(json.Serialize(header.kind)).Append(",\"format\":").Append(header.format).Append(",\"createdUtc\":").Append(json.Serialize(header.createdUtc)).Append(",\"files\":{");
   // ".image" files are left out unless includeImages is true. cameras.json is always included
   // because it is generated from the in-memory camera list, not read from disk.
   List<string> names = LocalBackupFiles().Where(name => includeImages || !name.EndsWith(".image")).ToList();
   if (!names.Contains("cameras.json")) names.Add("cameras.json");
   if (names.Count > 10000) throw new Exception("Application backup exceeds 10,000 files. Preserve the current data and backup before continuing.");
   bool comma = false;
   foreach (string name in names) {
    if (comma) b.Append(','); comma = true;
    b.Append(json.Serialize(name)).Append(':');
    if (name == "cameras.json") {
     // Each camera is round-tripped to a dictionary so password can be replaced with Password(c)
     // and secret blanked. Serializing twice turns the array into a JSON string, matching the
     // other file values.
     Dictionary<string, object>[] redacted = cameras.Select(delegate(Cam c) {
      Dictionary<string, object> row = json.Deserialize<Dictionary<string, object>>(json.Serialize(c));
      row["password"] = Password(c);
      row["secret"] = "";
      return row;
     }).ToArray();
     b.Append(json.Serialize(json.Serialize(redacted)));
    } else if (name.EndsWith(".jsonl")) b.Append(ReadHistorySnapshotJson(Path.Combine(dataDir, name.Replace('/', Path.DirectorySeparatorChar))));
    else if (ArchiveBackupPath(name)) b.Append(ReadArchiveSnapshotJson(name));
    else b.Append(json.Serialize(ReadBackupText(name)));
    CheckApplicationSnapshotSize(b);
   }
   b.Append("},\"cameraData\":[");
   comma = false;
   // Only cameras with an entry in backup state contribute. Each contributes its backup text
   // verbatim, as a JSON object in the array.
   CameraBackupTypes.State state = ReadBackupState();
   foreach (Cam c in cameras) {
    CameraBackupTypes.Entry entry;
    if (!state.entries.TryGetValue(c.id, out entry)) continue;
    if (comma) b.Append(',');
    comma = true;
    b.Append(ReadCameraSnapshotJson(c.id, entry));
    CheckApplicationSnapshotSize(b);
   }
   b.Append("]}");
   CheckApplicationSnapshotSize(b);
   string text = b.ToString();
   // Multibyte characters can push bytes past the limit. For example, 20 million two-byte
   // characters are 40 million bytes.
   if (Encoding.UTF8.GetByteCount(text) > 32 * 1024 * 1024) throw new Exception("Application backup exceeds 32 MB. Preserve the current data and backup before continuing.");
   return text;
  }
 }

 /// <summary>
 /// The identity covers the whole serialized camera, so any setting change makes existing jobs for
 /// that camera stale.
 /// </summary>
 static string ArchiveAvailabilityIdentity(Cam camera) {
  return RecordVersion(new Dictionary<string, object> { { "camera", Json().Serialize(camera) } });
 }

 /// <summary>
 /// The last check requires the dictionary to still map the key to this exact job object. A
 /// replacement job for the same key makes the old one stale.
 /// </summary>
 bool ArchiveAvailabilityCurrent(ArchiveAvailabilityJob job) {
  Cam latest = cameras.FirstOrDefault(c => c.id == job.cameraId);
  ArchiveAvailabilityJob current;
  return !stopped && HasActiveBusinessLicense() && !job.cancelled && latest != null && ArchiveAvailabilityIdentity(latest) == job.identity && archiveAvailabilityJobs.TryGetValue(job.key, out current) && ReferenceEquals(current, job);
 }

 /// <summary>
 /// Days still "loading" become "unknown" so nothing waits on them. Days already resolved keep
 /// their status.
 /// </summary>
 void StopArchiveAvailability(ArchiveAvailabilityJob job, string error) {
  job.cancelled = true; job.complete = true; job.finishedUtc = DateTime.UtcNow; job.error = error;
  foreach (ArchiveAvailabilityDay d in job.days) if (d.status == "loading") d.status = "unknown";
 }

 /// <summary>
 /// Jobs are tried oldest first, with at most two running, one per camera, and none on a camera
 /// with an active snapshot read. Counters are updated before queuing so the next loop pass sees
 /// the slot as taken. ReadArchiveAvailability's finally block releases it.
 /// </summary>
 void StartArchiveAvailabilityJobs() {
  if (stopped) return;
  foreach (ArchiveAvailabilityJob job in archiveAvailabilityJobs.Values.OrderBy(j => j.createdUtc).ToArray()) {
   if (archiveAvailabilityActive >= 2) return;
   if (job.started || job.complete || job.cancelled || archiveAvailabilityBusyCameras.Contains(job.cameraId) || ArchiveSnapshotReadingCamera(job.cameraId)) continue;
   if (!ArchiveAvailabilityCurrent(job)) { StopArchiveAvailability(job, "Calendar availability is no longer current."); continue; }
   job.started = true; job.startedUtc = DateTime.UtcNow; job.running = true; archiveAvailabilityActive++; archiveAvailabilityBusyCameras.Add(job.cameraId);
   ThreadPool.QueueUserWorkItem(_ => ReadArchiveAvailability(job));
  }
 }

 bool ArchiveAvailabilityCanContinue(ArchiveAvailabilityJob job) {
  // A defensive wall-clock backstop so a wedged camera cannot hold a worker
  // forever. Any camera or licence change ends the batch first.
  if (!ArchiveAvailabilityCurrent(job)) { StopArchiveAvailability(job, "Calendar availability is no longer current."); return false; }
  // Ninety seconds are measured from startedUtc, across all phases of the job.
  if (DateTime.UtcNow - job.startedUtc > TimeSpan.FromSeconds(90)) { StopArchiveAvailability(job, "Calendar check timed out. Select any date or Refresh."); return false; }
  return true;
 }

 /// <summary>
 /// First tries snapshot rows for the whole month, which resolve every day at once. Failing that,
 /// it takes known days from the stored calendar. It then splits the remaining "loading" days into
 /// runs and asks the camera for any record in each run, narrowing until every day is resolved.
 /// </summary>
 void ReadArchiveAvailability(ArchiveAvailabilityJob job) {
  try {
   // monthEnd is the month's last second. February 2024 gives 29 Feb 23:59:59.
   DateTime monthStart = new DateTime(job.year, job.monthNumber, 1), monthEnd = monthStart.AddMonths(1).AddSeconds(-1);
   List<Dictionary<string, string>> monthRows;
   lock (gate) {
    if (!ArchiveAvailabilityCanContinue(job)) return;
    if (TryArchiveSnapshotRows(job.camera, monthStart, monthEnd, job.plate, out monthRows)) {
     HashSet<int> days = new HashSet<int>();
     foreach (Dictionary<string, string> row in monthRows) {
      DateTime captured;
      if (!DateTime.TryParse(Value(row, "CapturedAt"), out captured) || captured < monthStart || captured > monthEnd) throw new Exception("Camera returned unsupported calendar availability data.");
      // Day indexes are zero-based: the 1st is index 0.
      days.Add(captured.Day - 1);
     }
     string checkedAt = DateTime.UtcNow.ToString("o");
     for (int n = 0; n < job.days.Length; n++) {
      job.days[n].status = days.Contains(n) ? "has-data" : "empty";
      job.days[n].checkedAt = checkedAt;
     }
     job.complete = true; job.finishedUtc = DateTime.UtcNow;
     return;
    }
    // The stored calendar is read through WithoutCameraGate, so currency is checked again
    // afterwards. A null entry leaves that day "loading".
    string[] monthDocument = WithoutCameraGate(() => StoredArchiveCalendar(job.camera, monthStart, monthEnd, job.plate));
    if (!ArchiveAvailabilityCanContinue(job)) return;
    {
     string checkedAt = DateTime.UtcNow.ToString("o");
     for (int n = 0; n < job.days.Length; n++) {
      if (monthDocument[n] == null) continue;
      job.days[n].status = monthDocument[n];
      job.days[n].checkedAt = checkedAt;
     }
    }
   }
   Queue<KeyValuePair<int, int>> intervals = new Queue<KeyValuePair<int, int>>();
   // Consecutive "loading" days form one run. Statuses loading, loading, empty, loading give runs
   // (0,1) and (3,3).
   for (int firstOpen = 0; firstOpen < job.days.Length; firstOpen++) {
    if (job.days[firstOpen].status != "loading") continue;
    int lastOpen = firstOpen;
    while (lastOpen + 1 < job.days.Length && job.days[lastOpen + 1].status == "loading") lastOpen++;
    intervals.Enqueue(new KeyValuePair<int, int>(firstOpen, lastOpen));
    firstOpen = lastOpen;
   }
   while (intervals.Count > 0) {
    lock (gate) {
     if (!ArchiveAvailabilityCanContinue(job)) return;
     KeyValuePair<int, int> interval = intervals.Dequeue();
     // end is the last second of the run's final day.
     DateTime start = monthStart.AddDays(interval.Key), end = monthStart.AddDays(interval.Value + 1).AddSeconds(-1);
     DateTime? firstHit = WithoutCameraGate(() => ArchiveRangeFirstDay(job.camera, start, end, job.plate));
     // The job is checked again after the camera read, since it may have been replaced or
     // cancelled meanwhile.
     if (!ArchiveAvailabilityCurrent(job)) { StopArchiveAvailability(job, "Calendar availability is no longer current."); return; }
     string checkedAt = DateTime.UtcNow.ToString("o");
     if (firstHit == null) {
      for (int n = interval.Key; n <= interval.Value; n++) { job.days[n].status = "empty"; job.days[n].checkedAt = checkedAt; }
     } else {
      int found = firstHit.Value.Day - 1;
      if (firstHit.Value.Year != job.year || firstHit.Value.Month != job.monthNumber || found < interval.Key || found > interval.Value) throw new Exception("Camera returned a calendar record outside the requested date range.");
      job.days[found].status = "has-data"; job.days[found].checkedAt = checkedAt;
      // Both sides are queued because the hit need not be the earliest day. Run (0,29) with a hit
      // at index 10 queues (0,9) and (11,29).
      if (interval.Key < found) intervals.Enqueue(new KeyValuePair<int, int>(interval.Key, found - 1));
      if (found < interval.Value) intervals.Enqueue(new KeyValuePair<int, int>(found + 1, interval.Value));
     }
    }
   }
   lock (gate) { job.complete = true; job.finishedUtc = DateTime.UtcNow; }
  } catch (Exception ex) {
   // The exception message is kept only if the job is still current. A stale job gets the generic
   // message.
   lock (gate) StopArchiveAvailability(job, ArchiveAvailabilityCurrent(job) ? ex.Message : "Calendar availability is no longer current.");
  } finally {
   // This also runs after the early returns, so the slot and camera are always released before
   // queued snapshot and availability jobs start.
   lock (gate) { job.running = false; archiveAvailabilityActive--; archiveAvailabilityBusyCameras.Remove(job.cameraId); StartArchiveSnapshotJobs(); StartArchiveAvailabilityJobs(); }
  }
 }

 /// <summary>
 /// Reads a one-record page for the range. Hik cameras and "sdk" readers use a single source. Other
 /// cameras try RPC, then HTTP, then SDK, and fail with all three messages. Demo mode reports no
 /// data.
 /// </summary>
 DateTime? ArchiveRangeFirstDayCore(Cam camera, DateTime start, DateTime end, string plate) {
  if (demo) return null;
  object page;
  if (IsHik(camera)) page = HikArchiveWindow(camera, start, end, plate, 0, 1);
  else if (camera.reader == "sdk") page = SnapshotSdkWindow(camera, start, end, plate, 0, 1);
  else {
   try { page = SnapshotRpcWindow(camera, start, end, plate, 0, 1); }
   catch (Exception rpc) {
    try { page = SnapshotHttpWindow(camera, start, end, plate, 0, 1); }
    catch (Exception http) {
     try { page = SnapshotSdkWindow(camera, start, end, plate, 0, 1); }
     catch (Exception sdk) {
      throw new Exception("Calendar availability could not be read. Record database: " + rpc.Message + " HTTP: " + http.Message + " SDK: " + sdk.Message);
     }
    }
   }
  }
  // Round-tripping through JSON turns whatever page object came back into a plain dictionary.
  Dictionary<string, object> document = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(page));
  object rowsObject;
  if (!document.TryGetValue("records", out rowsObject) || !(rowsObject is IEnumerable)) throw new Exception("Camera returned unsupported calendar availability data.");
  foreach (object item in (IEnumerable)rowsObject) {
   Dictionary<string, object> row = item as Dictionary<string, object>;
   DateTime captured;
   if (row == null || !DateTime.TryParse(S(row, "CapturedAt"), out captured) || captured < start || captured > end) throw new Exception("Camera returned a calendar record outside the requested date range.");
   // Only the first row matters, and its date part is returned.
   return captured.Date;
  }
  object overflow;
  // An empty page flagged hasMore cannot prove the range empty, so it throws instead of returning
  // null.
  if (document.TryGetValue("hasMore", out overflow) && Convert.ToBoolean(overflow)) throw new Exception("Camera returned an incomplete calendar availability range.");
  return null;
 }

 /// <summary>
 /// Checks one whole day, from midnight to 23:59:59.
 /// </summary>
 bool ArchiveDayHasData(Cam camera, DateTime day, string plate) {
  return ArchiveRangeFirstDay(camera, day.Date, day.Date.AddDays(1).AddSeconds(-1), plate).HasValue;
 }
}
