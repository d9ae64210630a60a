/*
 * Reads camera parking archives in validated pages, keeps a per-file cache of decoded history
 * lines, writes audit history entries around operations, and loads single records for editing.
 * Archive reads go from HikArchiveWindow to HikArchiveRead, which sends HikRequest pages and
 * checks each one through HikParkingReportRows. It uses RecordVersion hashes and the reported
 * total to catch pages that repeat or archives that change during the read. History writers
 * (HistoryStart, HistoryEnd, HistoryAppend) and the readers share the decodedHistoryFiles cache,
 * and every access to it is made under the DecodedHistoryGate lock. Audited and SystemAudited
 * write a Pending entry before the work runs and a second entry with the outcome afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal partial class AppService : IDisposable {
    /// <summary>
    /// Skips `offset` matching rows, collects up to `wanted` rows and passes them to SnapshotReply.
    /// The total is passed only when the scan reached the end of the archive; otherwise it is null.
    /// </summary>
    private object HikArchiveWindow(Cam c, DateTime start, DateTime end, string plate, int offset, int wanted) {
        ArchiveWindowRows window = HikArchiveRead(c, start, end, plate, offset, wanted, null);
        return SnapshotReply(c, window.records, offset, window.source, window.total);
    }
    /// <summary>
    /// Pages through one camera search until `wanted` rows are kept or the camera's total is
    /// reached. Rows removed by the time or plate filter still advance `position` but are never
    /// counted in `seen`.
    /// </summary>
    private ArchiveWindowRows HikArchiveRead(Cam c, DateTime start, DateTime end, string plate, int offset, int wanted, Action<int, int> progress) {
        // The same searchID is sent with every page request in this read.
        string searchId = Guid.NewGuid().ToString("N");
        int pageSize = PageSize;
        int position = 0;
        // A value of -1 means no page has been read yet, so the first total is accepted without
        // comparison.
        int knownTotal = -1;
        int seen = 0;
        int requests = 0;
        List<Dictionary<string, string>> records = new List<Dictionary<string, string>>();
        bool complete = false;
        HashSet<string> pageVersions = new HashSet<string>();
        ArchiveScanBudget budget = new ArchiveScanBudget(wanted == int.MaxValue, progress);
        budget.Page(0, 0);
        do {
            // A single-row probe may send at most 16 requests. Otherwise pages with no matching
            // rows could keep the loop going until the whole archive was scanned.
            if (wanted == 1) {
                if (++requests > 16) {
                    throw new Exception("Calendar availability could not be confirmed within the bounded camera query.");
                }
            }
            var query = new {
                searchID = searchId,
                searchResultPosition = position + 1,
                maxResults = pageSize,
                plateNo = plate,
                relativeParkingNum = new int[0],
                startTime = start.ToString("yyyy-MM-ddTHH:mm:ss") + "+08:00",
                endTime = end.ToString("yyyy-MM-ddTHH:mm:ss") + "+08:00"
            };
            string response = HikRequest(c, "POST", "/ISAPI/Parking/channels/" + c.channel + "/SearchParkingRecordData?format=json", Json().Serialize(query), true);
            Dictionary<string, object> reply = Json().Deserialize<Dictionary<string, object>>(response);
            int total, count;
            List<Dictionary<string, string>> rows = HikParkingReportRows(c, reply, start, end, plate, position, out total, out count);
            if (count > 0) {
                // Each non-empty page's raw matchResults is hashed. If the camera returns the same
                // page twice, the read stops here instead of looping or duplicating rows.
                if (!pageVersions.Add(RecordVersion(new Dictionary<string, object> {{ "page", reply["matchResults"] }}))) {
                    throw new Exception("Hikvision repeated an archive page.");
                }
            }
            // totalMatches must stay the same on every page. A change means records shifted during
            // the read, which would make the offsets unreliable.
            if (knownTotal >= 0 && knownTotal != total) {
                throw new Exception("Hikvision archive changed during reading. Search again.");
            }
            knownTotal = total;
            foreach (Dictionary<string, string> row in rows) {
                // `seen` counts every filtered row, including skipped ones. With offset 2, the row
                // counted as seen 2 (the third row) is the first one kept.
                if (seen++ >= offset) {
                    records.Add(row);
                    budget.Add(row, records.Count);
                }
                if (records.Count == wanted) {
                    break;
                }
            }
            // The position advances by the raw item count even after an early break, because the
            // camera pages over unfiltered items.
            position += count;
            budget.Page(position, seen);
            // The read counts as complete only when every page is read and the window is still not
            // full. If the window fills exactly on the last page, the total stays unknown.
            complete = position >= total && records.Count < wanted;
        } while (!complete && records.Count < wanted);
        // `seen` is a valid total of filtered matches only after a complete scan.
        return new ArchiveWindowRows { records = records, source = "Hikvision Report / Parking Record", total = complete ? seen : (int?)null };
    }
    /// <summary>
    /// Builds a one-page reply. Its total and hasMore use the camera's unfiltered counts, so
    /// `records` can hold fewer rows than the page had items.
    /// </summary>
    private object HikParkingReportReply(Cam c, Dictionary<string, object> reply, DateTime start, DateTime end, string plate, int offset) {
        int total, count;
        List<Dictionary<string, string>> rows = HikParkingReportRows(c, reply, start, end, plate, offset, out total, out count);
        return new {
            total = total,
            records = rows.ToArray(),
            offset = offset,
            hasMore = offset + count < total,
            cameraName = c.name,
            location = c.location,
            source = "Hikvision Report / Parking Record",
            timeBasis = "Camera local time"
        };
    }
    /// <summary>
    /// Checks the reply's status and counts, then turns matches into string rows with normalised
    /// columns. `total` and `count` are the raw camera values, set before any filtering.
    /// </summary>
    private List<Dictionary<string, string>> HikParkingReportRows(Cam c, Dictionary<string, object> reply, DateTime start, DateTime end, string plate, int offset, out int total, out int count) {
        string status = S(reply, "responseStatus");
        // NO MATCHES is accepted, so an empty search returns no rows instead of failing.
        if (status != "OK" && status != "MORE" && status != "NO MATCHES") {
            throw new Exception("Hikvision Parking Record search was not confirmed.");
        }
        total = I(reply, "totalMatches", -1);
        int reported = I(reply, "numOfMatches", -1);
        // The default of -1 marks a count field that is missing.
        if (total < 0 || reported < 0 || reported > PageSize || offset < 0) {
            throw new Exception("Hikvision returned an invalid Parking Record count.");
        }
        IEnumerable matches = reply.ContainsKey("matchResults") ? reply["matchResults"] as IEnumerable : null;
        object[] items = matches == null ? new object[0] : matches.Cast<object>().ToArray();
        count = items.Length;
        // Accepts a full-page numOfMatches with fewer items only when those items end exactly at
        // the total, or when the page is empty and offset is at or past the total. Example:
        // PageSize 30, total 95, offset 90, reported 30 and 5 items gives 95 == total, so the page
        // is accepted.
        bool shortLastPage = reported == PageSize && count < PageSize && (offset + count == total || count == 0 && !(offset < total));
        // Rejects pages that are oversized, hold more items than reported, run past the total,
        // come back empty before the total, or differ from the reported count in a way
        // shortLastPage does not cover.
        if (count > PageSize || count > reported || (count > 0 && offset + count > total || (offset < total && count == 0 || reported != count && !shortLastPage))) {
            throw new Exception("Hikvision returned an incomplete Parking Record page.");
        }
        List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
        foreach (object item in items) {
            Dictionary<string, object> record = item as Dictionary<string, object>;
            if (record == null) {
                throw new Exception("Hikvision returned an invalid Parking Record.");
            }
            // All raw fields are kept as strings, and the normalised columns below are added on
            // top of them.
            Dictionary<string, string> row = Strings(record);
            string captured = HikDate(S(record, "captureTime"));
            string plateNo = S(record, "plateNo");
            DateTime capturedAt;
            // TryParse uses the current culture's date rules.
            if (!DateTime.TryParse(captured, out capturedAt)) {
                throw new Exception("Hikvision returned an invalid archive timestamp.");
            }
            // Both bounds are inclusive. The range is checked again here even though the query
            // already sent it to the camera.
            if (!(capturedAt < start) && !(capturedAt > end)) {
                // An empty plate matches every record; otherwise the match is a case-insensitive
                // substring.
                if (plate == "" || plateNo.IndexOf(plate, StringComparison.OrdinalIgnoreCase) >= 0) {
                    row["PlateNumber"] = plateNo;
                    row["CapturedAt"] = captured;
                    row["RecNo"] = S(record, "indexID");
                    row["CameraName"] = c.name;
                    row["VehicleBrand"] = Value(row, "vehicleBrand", "vehicleLogo", "carLogo");
                    row["VehicleColor"] = Value(row, "vehicleColor", "carColor");
                    row["VehicleType"] = Value(row, "vehicleType", "targetFuzzyType");
                    row["Allowlist"] = ReportFlag(record, "allowList", "whiteList", "isInWhiteList");
                    row["Blocklist"] = ReportFlag(record, "blockList", "blackList", "isInBlackList");
                    rows.Add(row);
                }
            }
        }
        return rows;
    }
    /// <summary>
    /// Checks the keys in order, and the first one holding 1/true or 0/false decides. Unrecognised
    /// values fall through to the next key. Example: whiteList "2" with isInWhiteList "true" gives
    /// Yes. If no key decides, a dash is returned.
    /// </summary>
    private static string ReportFlag(Dictionary<string, object> item, params string[] keys) {
        foreach (string key in keys) {
            if (item.ContainsKey(key)) {
                string value = Convert.ToString(item[key]);
                if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) {
                    return "Yes";
                }
                if (value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) {
                    return "No";
                }
            }
        }
        return "—";
    }
    /// <summary>
    /// Creates the lock object lazily. CompareExchange stores only the first object created, so
    /// concurrent first callers all lock on the same instance.
    /// </summary>
    private object DecodedHistoryGate {
        get {
            if (decodedHistoryGate == null) {
                Interlocked.CompareExchange(ref decodedHistoryGate, new object(), null);
            }
            return decodedHistoryGate;
        }
    }
    /// <summary>
    /// A cached entry is valid only if the file exists and both its byte length and last-write
    /// ticks match.
    /// </summary>
    private static bool SameHistoryFile(DecodedHistoryFile cached, FileInfo info) {
        if (info.Exists && cached.length == info.Length) {
            return cached.ticks == info.LastWriteTimeUtc.Ticks;
        }
        return false;
    }
    /// <summary>
    /// Removes entries, first key in enumeration order first, while more than 64 files are cached
    /// or the decoded characters exceed the limit.
    /// </summary>
    private void LimitDecodedHistory() {
        if (decodedHistoryFiles == null) {
            return;
        }
        while (decodedHistoryFiles.Count > 64 || decodedHistoryFiles.Values.Sum(x => (long)x.characters) > DecodedHistoryCharacterLimit) {
            string oldest = decodedHistoryFiles.Keys.First();
            decodedHistoryFiles.Remove(oldest);
        }
    }
    /// <summary>
    /// Returns decoded non-blank lines, taken from the cache when the file is unchanged. Otherwise
    /// it reads the file at most twice and accepts a read only if length and timestamp match before
    /// and after. Callers get a copy, so they cannot change cached lists.
    /// </summary>
    private string[] ReadDecodedHistoryLines(string path) {
        // The full path lets different spellings of one file share a single cache key, compared
        // case-insensitively.
        path = Path.GetFullPath(path);
        lock (DecodedHistoryGate) {
            if (decodedHistoryFiles == null) {
                decodedHistoryFiles = new Dictionary<string, DecodedHistoryFile>(StringComparer.OrdinalIgnoreCase);
            }
            FileInfo info = new FileInfo(path);
            DecodedHistoryFile cached;
            if (decodedHistoryFiles.TryGetValue(path, out cached) && SameHistoryFile(cached, info)) {
                return cached.lines.ToArray();
            }
            // The stale entry is dropped first, so a failed reread cannot leave it in the cache.
            decodedHistoryFiles.Remove(path);
            for (int attempt = 0; attempt < 2; attempt++) {
                info.Refresh();
                long length = info.Length;
                long ticks = info.LastWriteTimeUtc.Ticks;
                List<string> lines = new List<string>();
                long characters = 0L;
                foreach (string raw in File.ReadLines(path)) {
                    if (!string.IsNullOrWhiteSpace(raw)) {
                        string line = ProtectedLocalFile.DecodeLine(raw);
                        lines.Add(line);
                        characters += line.Length;
                    }
                }
                FileInfo after = new FileInfo(path);
                if (after.Length == length && after.LastWriteTimeUtc.Ticks == ticks) {
                    // A file whose decoded text exceeds the limit on its own is still returned but
                    // is not cached.
                    if (characters <= DecodedHistoryCharacterLimit) {
                        decodedHistoryFiles[path] = new DecodedHistoryFile {length = length, ticks = ticks, characters = (int)characters, lines = lines};
                        LimitDecodedHistory();
                    }
                    return lines.ToArray();
                }
            }
            throw new IOException("History changed while it was being read. Retry the operation.");
        }
    }
    /// <summary>
    /// The nested lock in ReadDecodedHistoryLines is re-entrant. Only lines past the already-parsed
    /// entries are parsed. Example: 100 entries cached and 103 lines now gives parsing of indices
    /// 100 to 102. The cache is used only up to 20000 lines.
    /// </summary>
    private HistoryEntry[] ReadCachedHistoryEntries(string path) {
        path = Path.GetFullPath(path);
        lock (DecodedHistoryGate) {
            string[] lines = ReadDecodedHistoryLines(path);
            DecodedHistoryFile cached;
            if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out cached) && lines.Length <= 20000) {
                if (cached.entries == null) {
                    cached.entries = new List<HistoryEntry>();
                }
                for (int index = cached.entries.Count; index < lines.Length; index++) {
                    HistoryEntry entry = Json().Deserialize<HistoryEntry>(lines[index]);
                    if (entry == null || string.IsNullOrEmpty(entry.id)) {
                        throw new Exception("Invalid History entry.");
                    }
                    cached.entries.Add(entry);
                }
                return cached.entries.ToArray();
            }
            // Without a usable cache entry, every line is parsed on each call and nothing is
            // stored.
            return lines.Select(line => {
                HistoryEntry entry = Json().Deserialize<HistoryEntry>(line);
                if (entry == null || string.IsNullOrEmpty(entry.id)) {
                    throw new Exception("Invalid History entry.");
                }
                return entry;
            }).ToArray();
        }
    }
    /// <summary>
    /// Serialises the joined lines as one JSON string and reuses it while the line count stays the
    /// same.
    /// </summary>
    private string ReadHistorySnapshotJson(string path) {
        path = Path.GetFullPath(path);
        lock (DecodedHistoryGate) {
            string[] lines = ReadDecodedHistoryLines(path);
            DecodedHistoryFile cached;
            if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out cached)) {
                if (cached.snapshotJson == null || cached.snapshotLines != lines.Length) {
                    cached.snapshotJson = Json().Serialize(string.Join("\n", lines));
                    cached.snapshotLines = lines.Length;
                }
                return cached.snapshotJson;
            }
            return Json().Serialize(string.Join("\n", lines));
        }
    }
    /// <summary>
    /// Appends one encoded line as UTF-8 without a BOM. The cache is updated in place only if it
    /// matched the file beforehand and the file grew by exactly the appended bytes; otherwise the
    /// entry is dropped so the next read reloads it.
    /// </summary>
    private void AppendDecodedHistoryLine(string path, string plain) {
        path = Path.GetFullPath(path);
        string encoded = ProtectedLocalFile.EncodeLine(plain) + Environment.NewLine;
        lock (DecodedHistoryGate) {
            FileInfo info = new FileInfo(path);
            DecodedHistoryFile cached = null;
            bool current = decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out cached) && SameHistoryFile(cached, info);
            long previousLength = info.Exists ? info.Length : 0L;
            try {
                File.AppendAllText(path, encoded, new UTF8Encoding(false));
                FileInfo after = new FileInfo(path);
                // If any other writer added bytes, the length check fails and the cache entry is
                // discarded.
                if (current && after.Length == previousLength + Encoding.UTF8.GetByteCount(encoded)) {
                    cached.lines.Add(plain);
                    cached.characters += plain.Length;
                    cached.length = after.Length;
                    cached.ticks = after.LastWriteTimeUtc.Ticks;
                    LimitDecodedHistory();
                } else if (decodedHistoryFiles != null) {
                    decodedHistoryFiles.Remove(path);
                }
            } catch {
                if (decodedHistoryFiles != null) {
                    decodedHistoryFiles.Remove(path);
                }
                throw;
            }
        }
    }
    private string HistoryFolder {
        get {
            return Path.Combine(dataDir, "history");
        }
    }
    /// <summary>
    /// Each day gets its own file, named from the entry's own time in that time's offset.
    /// HistoryEnd keeps e.time, so the start and end lines land in the same file.
    /// </summary>
    private void HistoryAppend(HistoryEntry e) {
        Directory.CreateDirectory(HistoryFolder);
        AppendDecodedHistoryLine(Path.Combine(HistoryFolder, DateTimeOffset.Parse(e.time).ToString("yyyy-MM-dd") + ".jsonl"), Json().Serialize(e));
    }
    /// <summary>
    /// Writes a Pending entry straight away, so an interrupted operation still leaves a record. The
    /// id reuses cloudCurrentRequestId when it is non-empty. Owner name and phone come from
    /// `intended` only when it is a dictionary.
    /// </summary>
    private HistoryEntry HistoryStart(string actor, string action, Cam c, string plate, string list, object before, object intended, decimal? price = null, string currency = "", string registrationLocation = "") {
        Dictionary<string, object> details = intended as Dictionary<string, object>;
        HistoryEntry entry = new HistoryEntry {id = cloudCurrentRequestId != "" ? cloudCurrentRequestId : Guid.NewGuid().ToString("N"), time = DateTimeOffset.Now.ToString("o"), actor = actor, action = action, camera = c == null ? "" : c.name, cameraId = c == null ? "" : c.id, plate = plate, list = list, before = before, after = intended, price = price, currency = currency, registrationLocation = registrationLocation, ownerName = details != null ? S(details, "name") : "", phoneNumber = details != null ? S(details, "phone") : "", status = "Pending"};
        HistoryAppend(entry);
        return entry;
    }
    /// <summary>
    /// Appends a second line with the same id instead of rewriting the first, then runs the backup
    /// step.
    /// </summary>
    private void HistoryEnd(HistoryEntry e, string status, object after, string note = "") {
        e.status = status;
        e.after = after;
        e.note = note;
        HistoryAppend(e);
        BackupAfterHistory(e);
    }
    private object SystemAudited(string action, string actor, Func<object> perform) {
        HistoryEntry entry = HistoryStart(actor, action, null, "", "", null, null);
        try {
            object result = perform();
            HistoryEnd(entry, "Completed", null);
            return result;
        } catch (Exception ex) {
            HistoryEnd(entry, "Failed", null, ex.Message);
            throw;
        }
    }
    /// <summary>
    /// Copies the body minus the listed keys, matched exactly and case-sensitively. For a password,
    /// only whether a non-empty one was sent is recorded.
    /// </summary>
    private static Dictionary<string, object> SafeInput(Dictionary<string, object> body) {
        string[] hidden = new string[]{"password", "confirmation", "code", "invite", "license", "key", "version", "validityDefaultsVersion", "confirmed", "sharedLocationToken", "sharedLocationConfirmed", "logo"};
        Dictionary<string, object> safe = new Dictionary<string, object>();
        foreach (KeyValuePair<string, object> pair in body) {
            if (!hidden.Contains(pair.Key)) {
                safe[pair.Key] = pair.Value;
            }
        }
        if (body.ContainsKey("password")) {
            safe["passwordChanged"] = S(body, "password") != "";
        }
        return safe;
    }
    /// <summary>
    /// Only paths in the action map are audited; other paths run `perform` directly. Before-state
    /// for cameras and expiry defaults is captured before the work runs.
    /// </summary>
    private object Audited(string path, Dictionary<string, object> body, UserSession user, Func<object> perform) {
        Cam camera = null;
        object before = null;
        if (path == "/api/save" || path == "/api/remove" || path == "/api/add") {
            if (S(body, "id") != "") {
                camera = cameras.Find(x => x.id == S(body, "id"));
            }
            // Adding a plate records no camera before-state.
            if (camera != null && path != "/api/add") {
                before = new {
                    name = camera.name,
                    location = camera.location,
                    ip = camera.ip,
                    httpPort = camera.httpPort,
                    sdkPort = camera.sdkPort,
                    reader = camera.reader
                };
            }
        }
        if (path == "/api/validity-defaults") {
            RegistrationDefaults defaults = ReadValidityDefaults();
            before = new { enabled = defaults.enabled, expiryDate = defaults.expiryDate };
        }
        Dictionary<string, string> actions = new Dictionary<string, string> {{ "/api/location-parameters", "Change Location Parameter" }, { "/api/validity-defaults", "Change registration expiry" }, { "/api/add", "Add plate" }, { "/api/save", "Save camera" }, { "/api/remove", "Remove camera configuration" }, { "/api/users/save", "Save User" }, { "/api/users/delete", "Delete User" }, { "/api/users/restore", "Restore User" }, { "/api/users/mobile", "Create mobile invitation" }, { "/api/users/revoke", "Disconnect mobile" }};
        string action;
        if (!actions.TryGetValue(path, out action)) {
            return perform();
        }
        if (path == "/api/users/save") {
            action = accounts.UserExists(S(body, "username")) ? "Edit User" : "Create User";
        }
        // Validation runs before the Pending entry, so invalid add requests throw without leaving
        // any history.
        if (path == "/api/add") {
            ValidateRegistrationLocation(body);
            CheckRegistration(body, true);
        }
        decimal? price = path == "/api/add" ? PaymentAmount(body) : null;
        HistoryEntry entry = HistoryStart(user.username, action, camera, S(body, "plate"), S(body, "list"), before, SafeInput(body), price, price.HasValue ? S(body, "currency") : "", path == "/api/add" ? S(body, "vehicleLocation") : "");
        try {
            object result = perform();
            // The result is round-tripped through JSON so `verified` and `after` can be read
            // whatever type it has.
            Dictionary<string, object> reply = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(result));
            // A missing `verified` counts as verified; when present, only a literal true counts.
            bool verified = !reply.ContainsKey("verified") || object.Equals(reply["verified"], true);
            object after = reply.ContainsKey("after") ? reply["after"] : SafeInput(body);
            if (path == "/api/validity-defaults") {
                // The after-state is read back from storage rather than taken from the reply.
                RegistrationDefaults saved = ReadValidityDefaults();
                after = new { enabled = saved.enabled, expiryDate = saved.expiryDate };
            }
            HistoryEnd(entry, verified ? "Completed" : "Unconfirmed", after, verified ? "" : "Camera accepted the write; read-back differed. Refresh and inspect.");
            return result;
        } catch (Exception ex) {
            // Failures record the sanitised input as the after-state and the exception message as
            // the note.
            HistoryEnd(entry, path == "/api/add" ? "Failed / verify camera" : "Failed", SafeInput(body), ex.Message);
            throw;
        }
    }
    /// <summary>
    /// Maps Allowlist to TrafficRedList and Blocklist to TrafficBlackList, and throws on anything
    /// else, so it also works as a validator.
    /// </summary>
    private static string ListName(string list) {
        if (list != "Allowlist" && list != "Blocklist") {
            throw new Exception("Invalid list.");
        }
        if (list != "Allowlist") {
            return "TrafficBlackList";
        }
        return "TrafficRedList";
    }
    /// <summary>
    /// Returns a Base64 SHA-256 of the JSON with top-level keys sorted. Nested dictionaries keep
    /// their own key order.
    /// </summary>
    private static string RecordVersion(Dictionary<string, object> @record) {
        using (SHA256 sha = SHA256.Create()) {
            return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(Json().Serialize(new SortedDictionary<string, object>(@record)))));
        }
    }
    private static Dictionary<string, string> Strings(Dictionary<string, object> @record) {
        return @record.ToDictionary(x => x.Key, x => Convert.ToString(x.Value));
    }
    /// <summary>
    /// Hikvision cameras outside demo mode use HikCurrent. Demo mode reshapes a sample row into the
    /// field names a camera would return, with CustomParkNo defaulting to "1". Other cameras are
    /// queried over CameraRpc.
    /// </summary>
    private Dictionary<string, object> CurrentRecord(Cam c, string list, string id, string plate) {
        if (IsHik(c) && !demo) {
            return HikCurrent(c, list, id, plate);
        }
        if (demo) {
            ResultRow row = samples[c.id].Find(r => r.id == id && r.list == list);
            if (row == null) {
                throw new Exception("Record not found. Refresh first.");
            }
            // The JSON round-trip turns the sample's raw data into a plain dictionary copy.
            Dictionary<string, object> raw = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(row.raw ?? new Dictionary<string, object>()));
            return new Dictionary<string, object> {{ "RecNo", row.id }, { "PlateNumber", row.plate }, { "MasterOfCar", row.name }, { "TelephoneNumber", row.phone }, { "BeginTime", row.start }, { "CancelTime", row.end }, { "CustomParkNo", S(raw, "CustomParkNo") == "" ? "1" : S(raw, "CustomParkNo") }};
        }
        using (CameraRpc rpc = new CameraRpc(c, Password(c))) {
            Dictionary<string, object> found = rpc.Find(ListName(list), id, plate);
            if (found == null) {
                throw new Exception("Record not found. Refresh first.");
            }
            return found;
        }
    }
    /// <summary>
    /// Pending records are answered first, and excel- ids that are no longer pending are rejected.
    /// The returned version hash lets a later edit detect changes.
    /// </summary>
    private object RecordInfo(Cam c, Dictionary<string, object> body) {
        string list = S(body, "list");
        // The return value is discarded; the call only rejects an invalid list.
        ListName(list);
        CameraBackupTypes.Plate pending = PendingRecord(c, list, S(body, "recordId"), S(body, "plate"));
        if (pending != null) {
            return PendingRecordInfo(c, pending);
        }
        if (S(body, "recordId").StartsWith("excel-", StringComparison.Ordinal)) {
            throw new Exception("This imported record has been sent or changed. Refresh Search and reopen it.");
        }
        Dictionary<string, object> current = CurrentRecord(c, list, S(body, "recordId"), S(body, "plate"));
        ResultRow row = Normalize(Strings(current), list);
        ApplyRegistrationLocations(c, new List<ResultRow> {row});
        return new {
            record = row,
            version = RecordVersion(current),
            parkingSpace = current.ContainsKey("CustomParkNo") ? S(current, "CustomParkNo") : S(PreservedRegistration(c, list, S(body, "recordId"), S(body, "plate")) ?? new Dictionary<string, object>(), "CustomParkNo"),
            parkingEditable = current.ContainsKey("CustomParkNo"),
            phoneEditable = true,
            nameLimit = IsHik(c) ? 48 : string.IsNullOrEmpty(S(current, "MasterOfCarEx")) ? 15 : 63
        };
    }
}
