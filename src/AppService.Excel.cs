/*
 * Turns uploaded vehicle workbooks into pending application records and later pushes those records
 * to cameras, alongside the data types used for backups and local archive caches. Excel actions
 * run as two-step token flows: `/preview` validates a workbook and stores a plan, then `/import`
 * consumes that plan, writes the pending store and updates camera backups, restoring a captured
 * baseline if any step fails. `/plan-send` and `/send` repeat the pattern for camera writes. The
 * send runs in the background under `RunExcelSend`, which `/status` polls through the shared
 * `excelJobs` table guarded by `excelJobsGate`. Plans live in `excelPlans`, keyed by a random
 * token and limited to the requesting actor and a 10-minute expiry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using System.Windows.Forms;
using NetSDKCS;

internal partial class AppService : IDisposable {
    static readonly byte[] LocalBackupPurpose = Encoding.UTF8.GetBytes("Parking Business passwordless backup v1");
    static readonly string[] AppBackupFiles = new[] { "cameras.json", "location-parameters.json", "registration-defaults.json", "registration-audit.jsonl", "vehicle-imports.json", "hourly-parking.json", "parking-blocked-plates.json" };
    static readonly byte[] BusinessLicenseSelectionEntropy = Encoding.UTF8.GetBytes("ParkingBusiness.active-license.v1");
    /// <summary>
    /// No byte-order mark is emitted, and the second argument makes decoding throw on invalid UTF-8
    /// instead of substituting replacement characters.
    /// </summary>
    static readonly UTF8Encoding BusinessLicenseEncoding = new UTF8Encoding(false, true);
    static readonly string ProfileAccountFile = Path.Combine("accounts", "users.json");
    internal sealed class ApplicationSnapshot {
        public string product = "BRARANIX Parking";
        public string kind = "application-backup";
        public string createdUtc = "";
        public int format = 1;
        public Dictionary<string, string> files = new Dictionary<string, string>();
        public List<CameraBackupTypes.Document> cameraData = new List<CameraBackupTypes.Document>();
    }
    internal sealed class BackupEnvelope {
        public string salt;
        public string iv;
        public string data;
        public string mac;
        public string product = "BRARANIX Parking";
        public string kind = "encrypted-application-backup";
        public int format = 1;
        /// <summary>
        /// Defaults to 100000 when an envelope is created without setting it.
        /// </summary>
        public int iterations = 100000;
    }
    internal sealed class LocalBackupEnvelope {
        public string product = "Parking Business";
        public string kind = "windows-protected-application-backup";
        public string data = "";
        public int format = 1;
    }
    private sealed class PreparedApplicationSnapshot {
        internal long revision;
        internal string text;
    }
    private sealed class SnapshotCameraJson {
        internal long length;
        internal long ticks;
        internal string text;
    }
    private sealed class SnapshotArchiveJson {
        internal string physical;
        internal string text;
        internal long length;
        internal long ticks;
        internal long created;
    }
    private sealed class ArchiveAvailabilityDay {
        public string date = "";
        public string status = "loading";
        public string checkedAt = "";
    }
    private sealed class ArchiveAvailabilityJob {
        internal string key, id, cameraId, identity, month, plate;
        internal Cam camera;
        internal int year, monthNumber;
        internal bool started, running, complete, cancelled;
        internal DateTime startedUtc, finishedUtc;
        internal ArchiveAvailabilityDay[] days;
        internal string error = "";
        internal DateTime createdUtc = DateTime.UtcNow;
    }
    private sealed class ArchiveLocalWindow {
        public string start = "";
        public string end = "";
        public string checkedUtc = "";
        public List<string> shards = new List<string>();
    }
    private sealed class ArchiveLocalDocument {
        public string product = "Parking Business";
        public string kind = "";
        public string cameraId = "";
        public string identity = "";
        public string source = "";
        public string plate = "";
        public string bucket = "";
        public string cameraClock = "";
        public string clockCheckedUtc = "";
        public int format = 1;
        public List<ArchiveLocalWindow> windows = new List<ArchiveLocalWindow>();
        public List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
    }
    private sealed class ArchiveLocalLoaded {
        internal DateTime? clock;
        internal List<ArchiveLocalDocument> indexes = new List<ArchiveLocalDocument>();
        internal List<KeyValuePair<DateTime, DateTime>> coverage = new List<KeyValuePair<DateTime, DateTime>>();
        internal List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
    }
    private sealed class ArchiveLocalResult {
        internal List<Dictionary<string, string>> rows;
        internal int storedRecords;
        internal int fetchedRanges;
        internal bool receivedComplete;
        internal bool storedOnly;
        internal bool mutableRange;
        internal string storage = "reused";
        internal string warning = "";
        internal bool coverageComplete = true;
    }
    private sealed partial class ArchiveLocalAccumulator {
        /// <summary>
        /// Rows are deduplicated by `ArchiveLocalRowKey` against every earlier batch. Keys
        /// beginning with `row|` may legitimately repeat, so they are counted per batch, and a copy
        /// is kept only when this batch holds more of them than any earlier batch did. Example:
        /// batch A has two identical `row|x` rows, so both are stored and seen becomes 2. Batch B
        /// has three, so its first two are skipped and its third is stored, making seen 3. Other
        /// keys keep only their first row.
        /// </summary>
        internal void AddBatch(IEnumerable<Dictionary<string, string>> batch) {
            var orderedIndexes = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var row in batch) {
                var key = ArchiveLocalRowKey(row);
                var ordered = 1;
                // `TryGetValue` leaves `ordered` at 0 for an unseen key, so the first occurrence
                // in a batch becomes 1, the second 2, and so on.
                if (key.StartsWith("row|", StringComparison.Ordinal)) { orderedIndexes.TryGetValue(key, out ordered); orderedIndexes[key] = ordered += 1; }
                int previous;
                if (!seen.TryGetValue(key, out previous) || previous < ordered) {
                    // `budget` is told about the row before it is stored, using the count the list
                    // will have once it is added.
                    budget.Add(row, rows.Count + 1);
                    seen[key] = ordered;
                    // A new dictionary is stored, so later changes to the caller's dictionary do
                    // not alter the accumulated rows.
                    rows.Add(new Dictionary<string, string>(row));
                }
            }
        }
        internal List<Dictionary<string, string>> Finish() {
            // Sorts by parsed `CapturedAt`, then by row key with ordinal comparison, so rows
            // captured at the same moment keep a stable order. A `CapturedAt` value that
            // `DateTime.Parse` cannot read makes the whole call throw.
            return rows.OrderBy(row => DateTime.Parse(Value(row, "CapturedAt"))).ThenBy(ArchiveLocalRowKey, StringComparer.Ordinal).ToList();
        }
    }

    /// <summary>
    /// Cells are read by position in the same order `/export` writes them: plate, owner, phone,
    /// camera name, camera IP, location, list, start, end. The first invalid row aborts the whole
    /// workbook. Repeats of the same camera and plate are only counted in `skippedDuplicates`, and
    /// the first occurrence wins.
    /// </summary>
    private List<ExcelVehicle> ValidateExcelRows(Dictionary<string, object> b, out int skippedDuplicates) {
        skippedDuplicates = 0;
        byte[] workbook; try { workbook = Convert.FromBase64String(S(b, "base64")); } catch { throw new Exception("Choose a valid .xlsx file."); }
        var tables = VehicleSpreadsheet.Read(workbook);
        var result = new List<ExcelVehicle>(); var fileKeys = new HashSet<string>(); var row = 1;
        foreach (var cells in tables) {
            // Incremented before use, so the first table row is reported as Row 2 in error
            // messages.
            row++;
            Cam cam;
            // An explicit `cameraId` sends every row to that camera and ignores the camera
            // columns.
            if (S(b, "cameraId") != "") cam = Find(S(b, "cameraId"));
            else {
                // Camera IP takes priority when present; otherwise the name is matched
                // case-insensitively. Zero matches and several matches are both rejected.
                var matches = cameras.Where(x => cells[4] != "" ? x.ip == cells[4] : string.Equals(x.name, cells[3], StringComparison.OrdinalIgnoreCase)).ToList();
                if (matches.Count != 1) throw new Exception("Row " + row + ": configure the camera or choose its destination above Import.");
                cam = matches[0];
                // Rejects a row whose IP points to a camera with a different name than the row's
                // Camera column.
                if (cells[3] != "" && !string.Equals(cam.name, cells[3], StringComparison.OrdinalIgnoreCase)) throw new Exception("Row " + row + ": Camera and Camera IP refer to different names. Choose the destination explicitly.");
            }
            var key = ExcelKey(cam.id, cells[0]);
            // The duplicate check comes before validation, so an invalid repeat of an already
            // accepted key is skipped rather than rejected.
            if (fileKeys.Contains(key)) { skippedDuplicates++; continue; }
            var list = string.Equals(cells[6], "Allowlist", StringComparison.OrdinalIgnoreCase) ? "Allowlist" : string.Equals(cells[6], "Blocklist", StringComparison.OrdinalIgnoreCase) ? "Blocklist" : "";
            DateTime start, end;
            // Plate and phone are limited to 31 UTF-8 bytes, while owner (128) and location (160)
            // are limited in characters. Control characters in any cell, including unused ones,
            // reject the row.
            if (cells[0] == "" || Encoding.UTF8.GetByteCount(cells[0]) > 31 || cells[1] == "" || cells[1].Length > 128 || cells[2] == "" || Encoding.UTF8.GetByteCount(cells[2]) > 31 || cells[5] == "" || cells[5].Length > 160 || list == "" || !DateTime.TryParse(cells[7], out start) || !DateTime.TryParse(cells[8], out end) || end <= start || cells.Any(v => v.Any(char.IsControl))) throw new Exception("Row " + row + ": check required plate, owner, text phone, Location, list and validity dates.");
            fileKeys.Add(key);
            // Dates are normalised to `yyyy-MM-dd HH:mm:ss` whatever format the workbook used.
            result.Add(new ExcelVehicle { cameraId = cam.id, plate = cells[0], name = cells[1], phone = cells[2], location = cells[5], list = list, start = start.ToString("yyyy-MM-dd HH:mm:ss"), end = end.ToString("yyyy-MM-dd HH:mm:ss") });
        }
        return result;
    }

    /// <summary>
    /// Dispatches on the path suffix. Each branch either returns an anonymous object for the caller
    /// to serialise or throws with a message meant for the user.
    /// </summary>
    private object ExcelAction(string path, Dictionary<string, object> b, string actor) {
        if (path.EndsWith("/export")) {
            var rows = new List<string[]>();
            // An empty `cameraId` exports every camera. Cameras with no backup entry contribute no
            // rows.
            foreach (var cam in cameras.Where(c => S(b, "cameraId") == "" || c.id == S(b, "cameraId")))
                if (ReadBackupState().entries.ContainsKey(cam.id))
                    foreach (var v in LoadCameraBackup(cam.id).records)
                        rows.Add(new[] { v.plate, v.name, v.phone, cam.name, cam.ip, v.location, v.list, v.start, v.end });
            return new { fileName = "BRARANIX-Parking-Vehicles-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".xlsx", base64 = Convert.ToBase64String(VehicleSpreadsheet.Write(rows)), records = rows.Count };
        }
        if (path.EndsWith("/preview")) {
            int skipped; var vehicles = ValidateExcelRows(b, out skipped);
            var token = Guid.NewGuid().ToString("N");
            excelPlans[token] = new ExcelPlan { actor = actor, rows = vehicles, skippedDuplicates = skipped, expires = DateTime.UtcNow.AddMinutes(10) };
            // Expired plans are pruned only here, when a new preview is made.
            foreach (var old in excelPlans.Where(p => p.Value.expires < DateTime.UtcNow).Select(p => p.Key).ToArray()) excelPlans.Remove(old);
            return new { token, records = vehicles.Count, skippedDuplicates = skipped, cameras = vehicles.Select(v => Find(v.cameraId).name).Distinct().ToArray(), message = "Import to application only. No camera is contacted or changed." };
        }
        if (path.EndsWith("/import")) {
            ExcelPlan plan;
            // A plan is accepted only with the literal confirmation, the same actor who previewed
            // it, and before its 10-minute expiry.
            if (S(b, "confirmed") != "IMPORT" || !excelPlans.TryGetValue(S(b, "token"), out plan) || plan.actor != actor || plan.expires < DateTime.UtcNow) throw new Exception("Review and confirm the Excel import first.");
            // The token is removed before any write, so it cannot be reused even if the import
            // then fails.
            excelPlans.Remove(S(b, "token"));
            var baseline = CaptureApplication();
            // A copy of the application state is written before anything changes, separate from
            // the in-memory baseline used for rollback.
            ProtectedLocalFile.Write(Path.Combine(ApplicationBackupFolder, "before-excel-import-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".json"), Json().Serialize(baseline));
            var store = ImportedVehicles();
            // Rows are merged by camera and plate key, so re-importing a plate replaces its
            // pending values.
            foreach (var v in plan.rows) store[ExcelKey(v.cameraId, v.plate)] = v;
            // The cap applies to the merged total and is checked before `ExcelStateFile` is
            // written.
            if (store.Count > 50000) throw new Exception("Pending Excel data exceeds 50,000 records.");
            int matched = 0;
            try {
                backupWriting = true;
                ProtectedLocalFile.Write(ExcelStateFile, Json().Serialize(store));
                foreach (var g in plan.rows.GroupBy(v => v.cameraId)) {
                    var cam = Find(g.Key); var doc = ReadBackupState().entries.ContainsKey(cam.id) ? LoadCameraBackup(cam.id) : new CameraBackupTypes.Document { sourceId = cam.id, cameraName = cam.name, cameraIp = cam.ip, cameraLocation = cam.location, complete = true, nativeFields = false, capturedUtc = DateTime.UtcNow.ToString("o") };
                    // Counts imported rows whose plate already exists in the camera backup under
                    // an id not starting with `excel-`. The count is reported as `existing`.
                    matched += g.Count(v => doc.records.Any(p => string.Equals(p.plate, v.plate, StringComparison.OrdinalIgnoreCase) && !p.id.StartsWith("excel-")));
                    SaveCameraBackup(doc);
                }
            } catch { ApplyApplication(baseline); throw; } finally { backupWriting = false; }
            var history = HistoryStart(actor, "Import Excel", null, "", "", null, new { rows = plan.rows.Count, existing = matched });
            HistoryEnd(history, "Completed", new { rows = plan.rows.Count, existing = matched });
            return new { records = plan.rows.Count, skippedDuplicates = plan.skippedDuplicates, existing = matched, pending = ImportedVehicles().Count, message = "Imported to application. Existing plates were matched without duplicates. Camera data is unchanged." };
        }
        if (path.EndsWith("/plan-send")) {
            var vehicles = ImportedVehicles().Values.Where(v => S(b, "cameraId") == "" || v.cameraId == S(b, "cameraId")).ToList();
            if (vehicles.Count == 0) throw new Exception("There are no imported changes waiting to be sent.");
            var token = Guid.NewGuid().ToString("N");
            // The digest is a hash of the serialised vehicle list at planning time.
            excelPlans[token] = new ExcelPlan { actor = actor, rows = vehicles, digest = CloudCrypto.Hash(Json().Serialize(vehicles)), expires = DateTime.UtcNow.AddMinutes(10) };
            return new { token, records = vehicles.Count, cameras = vehicles.Select(v => Find(v.cameraId).name).Distinct().ToArray() };
        }
        if (path.EndsWith("/send")) {
            ExcelPlan plan;
            if (S(b, "confirmed") != "SEND" || !excelPlans.TryGetValue(S(b, "token"), out plan) || plan.actor != actor || plan.expires < DateTime.UtcNow) throw new Exception("Confirm the current camera send plan first.");
            // Only one send job may be in the `Running` state at a time.
            lock (excelJobsGate) if (excelJobs.Values.Any(j => j.state == "Running")) throw new Exception("A camera import is already running.");
            var pending = ImportedVehicles();
            // Each planned row must still be pending with identical values, so edits or re-imports
            // made after planning force a new plan.
            if (plan.rows.Any(v => !pending.ContainsKey(ExcelKey(v.cameraId, v.plate)) || !ExcelSame(pending[ExcelKey(v.cameraId, v.plate)], v))) throw new Exception("Imported data changed. Review a new send plan.");
            excelPlans.Remove(S(b, "token"));
            SaveApplicationSnapshot();
            var job = new ExcelJob { id = Guid.NewGuid().ToString("N"), total = plan.rows.Count };
            lock (excelJobsGate) excelJobs[job.id] = job;
            // The request returns the job id at once; progress is then read through `/status`.
            Task.Run(() => RunExcelSend(job, plan.rows, actor));
            return new { id = job.id };
        }
        // Reads the job under `excelJobsGate`, so counters and state come from one consistent
        // moment.
        if (path.EndsWith("/status")) lock (excelJobsGate) { ExcelJob j; if (!excelJobs.TryGetValue(S(b, "id"), out j)) throw new Exception("Send job not found."); return new { id = j.id, state = j.state, total = j.total, processed = j.processed, added = j.added, updated = j.updated, plate = j.plate, error = j.error }; }
        throw new Exception("Unknown Excel action.");
    }
    /// <summary>
    /// Sends rows one by one and stops at the first failure. Rows already written are not undone,
    /// and the job ends as either `Successful` or `Stopped`.
    /// </summary>
    private void RunExcelSend(ExcelJob job, List<ExcelVehicle> rows, string actor) {
        var writeStarted = false;
        try {
            foreach (var v in rows) {
                if (stopped) throw new Exception("Application closed. Remaining imported changes are preserved.");
                // Reset per row, so the error text only asks to verify the camera when the failing
                // row had reached the write.
                writeStarted = false;
                lock (excelJobsGate) job.plate = v.plate;
                bool added;
                lock (gate) {
                    var latest = ImportedVehicles();
                    // Pending data is rechecked under `gate` immediately before each write,
                    // because it may change while earlier rows are being sent.
                    if (!latest.ContainsKey(ExcelKey(v.cameraId, v.plate)) || !ExcelSame(latest[ExcelKey(v.cameraId, v.plate)], v))
                        throw new Exception("Imported application data changed for plate " + v.plate + ". No camera write was attempted for this plate. Review a new send plan.");
                    // Set before the camera call, because a failure inside it may leave the camera
                    // partly changed.
                    writeStarted = true;
                    added = SendExcelVehicle(v, actor);
                }
                lock (excelJobsGate) { job.processed++; if (added) job.added++; else job.updated++; }
            }
            lock (excelJobsGate) job.state = "Successful";
        } catch (Exception ex) { lock (excelJobsGate) { job.state = "Stopped"; job.error = ex.Message + (writeStarted ? " Verify plate " + job.plate + " in the camera before retrying." : "") + " Remaining changes stay in application data."; } }
    }
    /// <summary>
    /// Returns true when a new camera record was added and false when an existing one was changed.
    /// It throws unless the camera response reports `verified` as true.
    /// </summary>
    private bool SendExcelVehicle(ExcelVehicle v, string actor) {
        var cam = Find(v.cameraId);
        var existing = new List<ResultRow>();
        // For non-Hik cameras both lists are searched, and only exact case-insensitive plate
        // matches count. `HikRead` results are used as returned.
        if (demo) existing = samples[cam.id].Where(r => string.Equals(r.plate, v.plate, StringComparison.OrdinalIgnoreCase)).ToList();
        else if (IsHik(cam)) existing = HikRead(cam, v.plate);
        else foreach (var l in new[] { "Allowlist", "Blocklist" }) existing.AddRange((cam.reader == "sdk" ? SdkRead(cam, l, v.plate) : CgiRead(cam, l, v.plate)).Where(r => string.Equals(r.plate, v.plate, StringComparison.OrdinalIgnoreCase)));
        // More than one match is refused rather than guessing which record to update.
        if (existing.Count > 1) throw new Exception("The plate matches multiple camera records. No automatic match was made.");
        var request = new Dictionary<string, object> { { "id", cam.id }, { "plate", v.plate }, { "name", v.name }, { "phone", v.phone }, { "vehicleLocation", v.location }, { "confirmed", "yes" }, { "parkingSpace", "" }, { "price", "" }, { "currency", "IQD" }, { "list", v.list }, { "start", v.start }, { "end", v.end } };
        object result;
        bool added = existing.Count == 0;
        if (added) {
            // The result is round-tripped through JSON to turn it into a dictionary so its `token`
            // can be read. That token is then passed as confirmation of the shared-location check.
            var check = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(CheckRegistration(request, false)));
            request["sharedLocationConfirmed"] = "yes"; request["sharedLocationToken"] = S(check, "token");
            // Runs through `Audited` under an admin session carrying the actor's name.
            result = Audited("/api/add", request, new UserSession { username = actor, role = "admin" }, () => Add(cam, request, true));
        } else {
            var old = existing[0]; var currentRecord = CurrentRecord(cam, old.list, old.id, old.plate);
            DateTime currentStart, currentEnd;
            if (!DateTime.TryParse(old.start, out currentStart) || !DateTime.TryParse(old.end, out currentEnd) || currentEnd <= currentStart) throw new Exception("The existing record has unreadable validity dates; it was not changed.");
            // Existing records keep their current list, id and parking space. The read version is
            // passed so a change made since the read can be detected.
            request["list"] = old.list; request["targetList"] = old.list; request["recordId"] = old.id; request["oldPlate"] = old.plate; request["version"] = RecordVersion(currentRecord); request["parkingSpace"] = S(currentRecord, "CustomParkNo");
            // The camera's existing validity dates replace the imported ones, so an update changes
            // only owner, phone and location.
            request["start"] = old.start; request["end"] = old.end; result = ChangeRecord(cam, request, actor, false, true);
        }
        // Converts the add or change result into a dictionary so the `verified` flag can be read
        // the same way for both paths.
        var response = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(result));
        if (!response.ContainsKey("verified") || !object.Equals(response["verified"], true)) throw new Exception("The camera write was not verified.");
        return added;
    }
}
