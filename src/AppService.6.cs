internal partial class AppService : System.IDisposable {
    /// <summary>
    /// Returns one window of filtered rows. The total is known only when the scan reached the end
    /// of the camera's matches.
    /// </summary>
    private object HikArchiveWindow(Cam c, System.DateTime start, System.DateTime end, string plate, int offset, int wanted) {
        AppService.ArchiveWindowRows window = HikArchiveRead(c, start, end, plate, offset, wanted, null);
        return SnapshotReply(c, window.records, offset, window.source, window.total);
    }
    /// <summary>
    /// Pages through one camera-side search and keeps the filtered rows from position offset
    /// onward, up to wanted rows. For example, with offset 3 the first three rows that pass the
    /// time and plate filter are skipped and the fourth is the first kept.
    /// </summary>
    private AppService.ArchiveWindowRows HikArchiveRead(Cam c, System.DateTime start, System.DateTime end, string plate, int offset, int wanted, System.Action<int, int> progress) {
        // The same searchID is sent on every page so the camera serves all pages from a single
        // search.
        string searchId = System.Guid.NewGuid().ToString("N");
        int pageSize = PageSize;
        int position = 0;
        int knownTotal = -1;
        int seen = 0;
        int requests = 0;
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> records = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();
        bool complete = false;
        System.Collections.Generic.HashSet<string> pageVersions = new System.Collections.Generic.HashSet<string>();
        // wanted == int.MaxValue marks a scan with no row limit. The budget also receives the
        // progress callback.
        AppService.ArchiveScanBudget budget = new AppService.ArchiveScanBudget(wanted == int.MaxValue, progress);
        budget.Page(0, 0);
        do {
            // A single-row probe is capped at 16 requests, so a plate filter that rarely matches
            // cannot page through a whole large archive.
            if (wanted == 1) {
                if (++requests > 16) {
                    throw new System.Exception("Calendar availability could not be confirmed within the bounded camera query.");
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
            System.Collections.Generic.Dictionary<string, object> reply = Json().Deserialize<System.Collections.Generic.Dictionary<string, object>>(response);
            int total, count;
            System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> rows = HikParkingReportRows(c, reply, start, end, plate, position, out total, out count);
            if (count > 0) {
                // A page whose matchResults hash was seen before would loop without progress.
                // Empty pages are not hashed, so they never count as repeats.
                if (!pageVersions.Add(RecordVersion(new System.Collections.Generic.Dictionary<string, object>(){{ "page", reply["matchResults"] }}))) {
                    throw new System.Exception("Hikvision repeated an archive page.");
                }
            }
            // If totalMatches changes between pages, the pages no longer line up, so the whole
            // read is abandoned instead of mixing two result sets.
            if (knownTotal >= 0 && knownTotal != total) {
                throw new System.Exception("Hikvision archive changed during reading. Search again.");
            }
            knownTotal = total;
            foreach (System.Collections.Generic.Dictionary<string, string> row in rows) {
                // seen counts only rows that survived the filter, so offset is measured in
                // filtered rows, not camera items.
                if (seen++ >= offset) {
                    records.Add(row);
                    budget.Add(row, records.Count);
                }
                if (records.Count == wanted) {
                    break;
                }
            }
            // The position advances by the raw item count, not by the kept rows, because the
            // camera pages over unfiltered matches.
            position += count;
            budget.Page(position, seen);
            // The scan is complete only when the camera ran out before wanted was filled. Stopping
            // early because wanted was reached leaves the total null.
            complete = position >= total && records.Count < wanted;
        } while (!complete && records.Count < wanted);
        AppService.ArchiveWindowRows result = new AppService.ArchiveWindowRows();
        result.records = records;
        result.source = "Hikvision Report / Parking Record";
        result.total = complete ? new System.Nullable<int>(seen) : default(System.Nullable<int>);
        return result;
    }
    private object HikParkingReportReply(Cam c, System.Collections.Generic.Dictionary<string, object> reply, System.DateTime start, System.DateTime end, string plate, int offset) {
        int total, count;
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> rows = HikParkingReportRows(c, reply, start, end, plate, offset, out total, out count);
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
    /// Checks one camera page and returns its rows. The rows are filtered again by time window
    /// (both ends inclusive) and by a case-insensitive plate substring. An empty plate matches
    /// every row, and rows.Count can be less than count.
    /// </summary>
    private System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> HikParkingReportRows(Cam c, System.Collections.Generic.Dictionary<string, object> reply, System.DateTime start, System.DateTime end, string plate, int offset, out int total, out int count) {
        string status = S(reply, "responseStatus");
        if (status != "OK" && status != "MORE" && status != "NO MATCHES") {
            throw new System.Exception("Hikvision Parking Record search was not confirmed.");
        }
        // Missing count fields fall back to -1, so they are rejected as invalid.
        total = I(reply, "totalMatches", -1);
        int reported = I(reply, "numOfMatches", -1);
        if (total < 0 || reported < 0 || reported > PageSize || offset < 0) {
            throw new System.Exception("Hikvision returned an invalid Parking Record count.");
        }
        System.Collections.IEnumerable matches = reply.ContainsKey("matchResults") ? reply["matchResults"] as System.Collections.IEnumerable : null;
        object[] items = matches == null ? new object[0] : System.Linq.Enumerable.ToArray<object>(System.Linq.Enumerable.Cast<object>(matches));
        count = items.Length;
        // The camera may report a full page size on its final page while returning fewer items.
        // This is tolerated only when the page ends exactly at total, or is empty at or after
        // total. For example, with a page size of 50 and a total of 105, the page at offset 100
        // may report 50 but hold 5.
        bool shortLastPage = reported == PageSize && count < PageSize && (offset + count == total || count == 0 && !(offset < total));
        // An empty page before total is rejected here. Otherwise the caller's position would never
        // advance and paging would not end.
        if (count > PageSize || count > reported || (count > 0 && offset + count > total || (offset < total && count == 0 || reported != count && !shortLastPage))) {
            throw new System.Exception("Hikvision returned an incomplete Parking Record page.");
        }
        System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>> rows = new System.Collections.Generic.List<System.Collections.Generic.Dictionary<string, string>>();
        foreach (object item in items) {
            System.Collections.Generic.Dictionary<string, object> record = item as System.Collections.Generic.Dictionary<string, object>;
            if (record == null) {
                throw new System.Exception("Hikvision returned an invalid Parking Record.");
            }
            // All camera fields are kept as strings. The normalized keys set below overwrite any
            // field with the same name.
            System.Collections.Generic.Dictionary<string, string> row = Strings(record);
            string captured = HikDate(S(record, "captureTime"));
            string plateNo = S(record, "plateNo");
            System.DateTime capturedAt;
            if (!System.DateTime.TryParse(captured, out capturedAt)) {
                throw new System.Exception("Hikvision returned an invalid archive timestamp.");
            }
            if (!(capturedAt < start) && !(capturedAt > end)) {
                if (plate == "" || plateNo.IndexOf(plate, System.StringComparison.OrdinalIgnoreCase) >= 0) {
                    row["PlateNumber"] = plateNo;
                    row["CapturedAt"] = captured;
                    row["RecNo"] = S(record, "indexID");
                    row["CameraName"] = c.name;
                    row["VehicleBrand"] = Value(row, new string[]{"vehicleBrand", "vehicleLogo", "carLogo"});
                    row["VehicleColor"] = Value(row, new string[]{"vehicleColor", "carColor"});
                    row["VehicleType"] = Value(row, new string[]{"vehicleType", "targetFuzzyType"});
                    row["Allowlist"] = ReportFlag(record, new string[]{"allowList", "whiteList", "isInWhiteList"});
                    row["Blocklist"] = ReportFlag(record, new string[]{"blockList", "blackList", "isInBlackList"});
                    rows.Add(row);
                }
            }
        }
        return rows;
    }
    /// <summary>
    /// The first key that is present with a recognizable 1/0/true/false value wins. A key with any
    /// other value falls through to the next key, and no match yields a dash.
    /// </summary>
    private static string ReportFlag(System.Collections.Generic.Dictionary<string, object> item, params string[] keys) {
        foreach (string key in keys) {
            if (item.ContainsKey(key)) {
                string value = System.Convert.ToString(item[key]);
                if (value == "1" || value.Equals("true", System.StringComparison.OrdinalIgnoreCase)) {
                    return "Yes";
                }
                if (value == "0" || value.Equals("false", System.StringComparison.OrdinalIgnoreCase)) {
                    return "No";
                }
            }
        }
        return "—";
    }
    /// <summary>
    /// Lazy creation through CompareExchange gives every concurrent first caller the same lock
    /// object.
    /// </summary>
    private object DecodedHistoryGate {
        get {
            if (decodedHistoryGate == null) {
                System.Threading.Interlocked.CompareExchange(ref decodedHistoryGate, new object(), null);
            }
            return decodedHistoryGate;
        }
    }
    private static bool SameHistoryFile(AppService.DecodedHistoryFile cached, System.IO.FileInfo info) {
        if (info.Exists && cached.length == info.Length) {
            return cached.ticks == info.LastWriteTimeUtc.Ticks;
        }
        return false;
    }
    /// <summary>
    /// Evicts entries until at most 64 files and 16,777,216 decoded characters remain. Removal
    /// follows the dictionary's enumeration order, and the sum is recomputed after each removal.
    /// </summary>
    private void LimitDecodedHistory() {
        if (decodedHistoryFiles == null) {
            return;
        }
        while (decodedHistoryFiles.Count > 64 || System.Linq.Enumerable.Sum(decodedHistoryFiles.Values, (AppService.DecodedHistoryFile x) => (long)x.characters) > 16777216L) {
            string oldest = System.Linq.Enumerable.First(decodedHistoryFiles.Keys);
            decodedHistoryFiles.Remove(oldest);
        }
    }
    /// <summary>
    /// Paths are made full and compared case-insensitively, so different spellings of one file
    /// share a cache entry. Callers get a copy of the array, never the cached list. A missing file
    /// throws from info.Length.
    /// </summary>
    private string[] ReadDecodedHistoryLines(string path) {
        path = System.IO.Path.GetFullPath(path);
        // The gate is a Monitor lock and is reentrant, so the callers below can hold it while
        // calling this method.
        lock (DecodedHistoryGate) {
            if (decodedHistoryFiles == null) {
                decodedHistoryFiles = new System.Collections.Generic.Dictionary<string, AppService.DecodedHistoryFile>(System.StringComparer.OrdinalIgnoreCase);
            }
            System.IO.FileInfo info = new System.IO.FileInfo(path);
            AppService.DecodedHistoryFile cached;
            if (decodedHistoryFiles.TryGetValue(path, out cached) && SameHistoryFile(cached, info)) {
                return cached.lines.ToArray();
            }
            decodedHistoryFiles.Remove(path);
            // Length and write time are taken before and after the read. If they differ, the file
            // changed mid-read; there is one retry, then an IOException.
            for (int attempt = 0; attempt < 2; attempt++) {
                info.Refresh();
                long length = info.Length;
                long ticks = info.LastWriteTimeUtc.Ticks;
                System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
                long characters = 0L;
                foreach (string raw in System.IO.File.ReadLines(path)) {
                    // Blank lines are skipped, so line indexes count only real entries.
                    if (!string.IsNullOrWhiteSpace(raw)) {
                        string line = ProtectedLocalFile.DecodeLine(raw);
                        lines.Add(line);
                        characters += line.Length;
                    }
                }
                System.IO.FileInfo after = new System.IO.FileInfo(path);
                if (after.Length == length && after.LastWriteTimeUtc.Ticks == ticks) {
                    // A file larger than the cache limit is still returned but never cached.
                    if (characters <= 16777216L) {
                        decodedHistoryFiles[path] = new AppService.DecodedHistoryFile(){length = length, ticks = ticks, characters = (int)characters, lines = lines};
                        LimitDecodedHistory();
                    }
                    return lines.ToArray();
                }
            }
            throw new System.IO.IOException("History changed while it was being read. Retry the operation.");
        }
    }
    /// <summary>
    /// The cached path parses only lines beyond those already parsed. This relies on cached lines
    /// only being appended to, which holds because a re-read replaces the whole cache entry. Above
    /// 20000 lines everything is parsed on each call without caching.
    /// </summary>
    private AppService.HistoryEntry[] ReadCachedHistoryEntries(string path) {
        path = System.IO.Path.GetFullPath(path);
        lock (DecodedHistoryGate) {
            string[] lines = ReadDecodedHistoryLines(path);
            AppService.DecodedHistoryFile cached;
            if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out cached) && lines.Length <= 20000) {
                if (cached.entries == null) {
                    cached.entries = new System.Collections.Generic.List<AppService.HistoryEntry>();
                }
                for (int index = cached.entries.Count; index < lines.Length; index++) {
                    AppService.HistoryEntry entry = Json().Deserialize<AppService.HistoryEntry>(lines[index]);
                    // A line that does not parse to an entry with an id throws. Entries parsed
                    // before it stay cached, so the next call stops at the same line again.
                    if (entry == null || string.IsNullOrEmpty(entry.id)) {
                        throw new System.Exception("Invalid History entry.");
                    }
                    cached.entries.Add(entry);
                }
                return cached.entries.ToArray();
            }
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(lines, (string line) => {
                AppService.HistoryEntry entry = Json().Deserialize<AppService.HistoryEntry>(line);
                if (entry == null || string.IsNullOrEmpty(entry.id)) {
                    throw new System.Exception("Invalid History entry.");
                }
                return entry;
            }));
        }
    }
    private string ReadHistorySnapshotJson(string path) {
        path = System.IO.Path.GetFullPath(path);
        lock (DecodedHistoryGate) {
            string[] lines = ReadDecodedHistoryLines(path);
            AppService.DecodedHistoryFile cached;
            if (decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out cached)) {
                // The line count is the invalidation key, because the cached lines only grow by
                // appending.
                if (cached.snapshotJson == null || cached.snapshotLines != lines.Length) {
                    // Serializing the joined text yields one JSON string literal, not an array.
                    cached.snapshotJson = Json().Serialize(string.Join("\n", lines));
                    cached.snapshotLines = lines.Length;
                }
                return cached.snapshotJson;
            }
            return Json().Serialize(string.Join("\n", lines));
        }
    }
    private void AppendDecodedHistoryLine(string path, string plain) {
        path = System.IO.Path.GetFullPath(path);
        // Encoding happens outside the lock to keep the locked section short.
        string encoded = ProtectedLocalFile.EncodeLine(plain) + System.Environment.NewLine;
        lock (DecodedHistoryGate) {
            System.IO.FileInfo info = new System.IO.FileInfo(path);
            AppService.DecodedHistoryFile cached = null;
            // The cache may be extended in place only if it matched the file before this write.
            bool current = decodedHistoryFiles != null && decodedHistoryFiles.TryGetValue(path, out cached) && SameHistoryFile(cached, info);
            long previousLength = info.Exists ? info.Length : 0L;
            try {
                // A BOM-less encoding keeps the file growth equal to GetByteCount of the line,
                // even when the file is created here. The size check below depends on that.
                System.IO.File.AppendAllText(path, encoded, new System.Text.UTF8Encoding(false));
                System.IO.FileInfo after = new System.IO.FileInfo(path);
                // Any other growth means another writer touched the file, so the cache entry is
                // dropped and the next read reloads it.
                if (current && after.Length == previousLength + System.Text.Encoding.UTF8.GetByteCount(encoded)) {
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
            return System.IO.Path.Combine(dataDir, "history");
        }
    }
    private void HistoryAppend(AppService.HistoryEntry e) {
        System.IO.Directory.CreateDirectory(HistoryFolder);
        // The daily file is chosen from the entry's own time and offset. The Pending line and its
        // final line therefore land in the same file, even if the action ends after midnight.
        AppendDecodedHistoryLine(System.IO.Path.Combine(HistoryFolder, System.DateTimeOffset.Parse(e.time).ToString("yyyy-MM-dd") + ".jsonl"), Json().Serialize(e));
    }
    private AppService.HistoryEntry HistoryStart(string actor, string action, Cam c, string plate, string list, object before, object intended, System.Nullable<decimal> price = default(System.Nullable<decimal>), string currency = "", string registrationLocation = "") {
        System.Collections.Generic.Dictionary<string, object> details = intended as System.Collections.Generic.Dictionary<string, object>;
        // The current cloud request id is reused when set, so the history id matches that request.
        // A Pending line is written before the action runs. Owner name and phone are read only
        // when intended is a dictionary.
        AppService.HistoryEntry entry = new AppService.HistoryEntry(){id = cloudCurrentRequestId != "" ? cloudCurrentRequestId : System.Guid.NewGuid().ToString("N"), time = System.DateTimeOffset.Now.ToString("o"), actor = actor, action = action, camera = c == null ? "" : c.name, cameraId = c == null ? "" : c.id, plate = plate, list = list, before = before, after = intended, price = price, currency = currency, registrationLocation = registrationLocation, ownerName = details != null ? S(details, "name") : "", phoneNumber = details != null ? S(details, "phone") : "", status = "Pending"};
        HistoryAppend(entry);
        return entry;
    }
    /// <summary>
    /// Appends a second line with the same id and the final status, then triggers a backup.
    /// </summary>
    private void HistoryEnd(AppService.HistoryEntry e, string status, object after, string note = "") {
        e.status = status;
        e.after = after;
        e.note = note;
        HistoryAppend(e);
        BackupAfterHistory(e);
    }
    private object SystemAudited(string action, string actor, System.Func<object> perform) {
        AppService.HistoryEntry entry = HistoryStart(actor, action, null, "", "", null, null, default(System.Nullable<decimal>), "", "");
        try {
            object result = perform();
            HistoryEnd(entry, "Completed", null, "");
            return result;
        } catch (System.Exception ex) {
            HistoryEnd(entry, "Failed", null, ex.Message);
            throw;
        }
    }
    /// <summary>
    /// Listed keys are removed by exact, case-sensitive match on top-level keys. The password
    /// itself is replaced by a flag saying whether a non-empty one was sent.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, object> SafeInput(System.Collections.Generic.Dictionary<string, object> body) {
        string[] hidden = new string[]{"password", "confirmation", "code", "invite", "license", "key", "version", "validityDefaultsVersion", "confirmed", "sharedLocationToken", "sharedLocationConfirmed", "logo"};
        System.Collections.Generic.Dictionary<string, object> safe = new System.Collections.Generic.Dictionary<string, object>();
        foreach (System.Collections.Generic.KeyValuePair<string, object> pair in body) {
            if (!System.Linq.Enumerable.Contains(hidden, pair.Key)) {
                safe[pair.Key] = pair.Value;
            }
        }
        if (body.ContainsKey("password")) {
            safe["passwordChanged"] = S(body, "password") != "";
        }
        return safe;
    }
    private object Audited(string path, System.Collections.Generic.Dictionary<string, object> body, UserSession user, System.Func<object> perform) {
        Cam camera = null;
        object before = null;
        // A before snapshot is taken only when an existing camera is saved or removed. For an add,
        // the camera is found but no before is recorded.
        if (path == "/api/save" || path == "/api/remove" || path == "/api/add") {
            if (S(body, "id") != "") {
                camera = cameras.Find((Cam x) => x.id == S(body, "id"));
            }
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
            AppService.RegistrationDefaults defaults = ReadValidityDefaults();
            before = new { enabled = defaults.enabled, expiryDate = defaults.expiryDate };
        }
        System.Collections.Generic.Dictionary<string, string> actions = new System.Collections.Generic.Dictionary<string, string>(){{ "/api/location-parameters", "Change Location Parameter" }, { "/api/validity-defaults", "Change registration expiry" }, { "/api/add", "Add plate" }, { "/api/save", "Save camera" }, { "/api/remove", "Remove camera configuration" }, { "/api/users/save", "Save User" }, { "/api/users/delete", "Delete User" }, { "/api/users/restore", "Restore User" }, { "/api/users/mobile", "Create mobile invitation" }, { "/api/users/revoke", "Disconnect mobile" }};
        string action;
        // Paths without an action name run without any history entry.
        if (!actions.TryGetValue(path, out action)) {
            return perform();
        }
        if (path == "/api/users/save") {
            action = accounts.UserExists(S(body, "username")) ? "Edit User" : "Create User";
        }
        // Add is validated before the Pending entry, so rejected input leaves no history line.
        if (path == "/api/add") {
            ValidateRegistrationLocation(body);
            CheckRegistration(body, true);
        }
        System.Nullable<decimal> price = path == "/api/add" ? PaymentAmount(body) : default(System.Nullable<decimal>);
        AppService.HistoryEntry entry = HistoryStart(user.username, action, camera, S(body, "plate"), S(body, "list"), before, SafeInput(body), price, price.HasValue ? S(body, "currency") : "", path == "/api/add" ? S(body, "vehicleLocation") : "");
        try {
            object result = perform();
            // A JSON round trip turns any result type into a dictionary, so verified and after can
            // be read uniformly.
            System.Collections.Generic.Dictionary<string, object> reply = Json().Deserialize<System.Collections.Generic.Dictionary<string, object>>(Json().Serialize(result));
            // A missing verified counts as confirmed. A present one must be exactly boolean true.
            bool verified = !reply.ContainsKey("verified") || object.Equals(reply["verified"], true);
            object after = reply.ContainsKey("after") ? reply["after"] : SafeInput(body);
            if (path == "/api/validity-defaults") {
                // The stored defaults are read back, so history records what was saved rather than
                // what was sent.
                AppService.RegistrationDefaults saved = ReadValidityDefaults();
                after = new { enabled = saved.enabled, expiryDate = saved.expiryDate };
            }
            HistoryEnd(entry, verified ? "Completed" : "Unconfirmed", after, verified ? "" : "Camera accepted the write; read-back differed. Refresh and inspect.");
            return result;
        } catch (System.Exception ex) {
            // Failed entries record the sanitized input as after. A failed add is marked for
            // camera verification.
            HistoryEnd(entry, path == "/api/add" ? "Failed / verify camera" : "Failed", SafeInput(body), ex.Message);
            throw;
        }
    }
    /// <summary>
    /// Allowlist maps to TrafficRedList and Blocklist to TrafficBlackList. Any other value throws,
    /// which lets callers use this purely as validation.
    /// </summary>
    private static string ListName(string list) {
        if (list != "Allowlist" && list != "Blocklist") {
            throw new System.Exception("Invalid list.");
        }
        if (list != "Allowlist") {
            return "TrafficBlackList";
        }
        return "TrafficRedList";
    }
    /// <summary>
    /// Keys are sorted before hashing, so the version does not depend on the dictionary's key
    /// order.
    /// </summary>
    private static string RecordVersion(System.Collections.Generic.Dictionary<string, object> @record) {
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create()) {
            return System.Convert.ToBase64String(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Json().Serialize(new System.Collections.Generic.SortedDictionary<string, object>(@record)))));
        }
    }
    /// <summary>
    /// Null values become empty strings.
    /// </summary>
    private static System.Collections.Generic.Dictionary<string, string> Strings(System.Collections.Generic.Dictionary<string, object> @record) {
        return System.Linq.Enumerable.ToDictionary(@record, (System.Collections.Generic.KeyValuePair<string, object> x) => x.Key, (System.Collections.Generic.KeyValuePair<string, object> x) => System.Convert.ToString(x.Value));
    }
    private System.Collections.Generic.Dictionary<string, object> CurrentRecord(Cam c, string list, string id, string plate) {
        if (IsHik(c) && !demo) {
            return HikCurrent(c, list, id, plate);
        }
        if (demo) {
            // Demo data is looked up by both id and list. The raw part is copied through JSON, and
            // a missing CustomParkNo defaults to "1".
            ResultRow row = samples[c.id].Find((ResultRow r) => r.id == id && r.list == list);
            if (row == null) {
                throw new System.Exception("Record not found. Refresh first.");
            }
            System.Collections.Generic.Dictionary<string, object> raw = Json().Deserialize<System.Collections.Generic.Dictionary<string, object>>(Json().Serialize(row.raw ?? new System.Collections.Generic.Dictionary<string, object>()));
            return new System.Collections.Generic.Dictionary<string, object>(){{ "RecNo", row.id }, { "PlateNumber", row.plate }, { "MasterOfCar", row.name }, { "TelephoneNumber", row.phone }, { "BeginTime", row.start }, { "CancelTime", row.end }, { "CustomParkNo", S(raw, "CustomParkNo") == "" ? "1" : S(raw, "CustomParkNo") }};
        }
        using (CameraRpc rpc = new CameraRpc(c, Password(c))) {
            System.Collections.Generic.Dictionary<string, object> found = rpc.Find(ListName(list), id, plate);
            if (found == null) {
                throw new System.Exception("Record not found. Refresh first.");
            }
            return found;
        }
    }
    private object RecordInfo(Cam c, System.Collections.Generic.Dictionary<string, object> body) {
        string list = S(body, "list");
        ListName(list);
        // A pending record takes precedence over the camera's copy.
        CameraBackupTypes.Plate pending = PendingRecord(c, list, S(body, "recordId"), S(body, "plate"));
        if (pending != null) {
            return PendingRecordInfo(c, pending);
        }
        // An imported id that is no longer pending no longer matches a camera record, so the user
        // is asked to refresh.
        if (S(body, "recordId").StartsWith("excel-", System.StringComparison.Ordinal)) {
            throw new System.Exception("This imported record has been sent or changed. Refresh Search and reopen it.");
        }
        System.Collections.Generic.Dictionary<string, object> current = CurrentRecord(c, list, S(body, "recordId"), S(body, "plate"));
        ResultRow row = Normalize(Strings(current), list);
        ApplyRegistrationLocations(c, new System.Collections.Generic.List<ResultRow>(){row});
        return new {
            record = row,
            version = RecordVersion(current),
            parkingSpace = current.ContainsKey("CustomParkNo") ? S(current, "CustomParkNo") : S(PreservedRegistration(c, list, S(body, "recordId"), S(body, "plate")) ?? new System.Collections.Generic.Dictionary<string, object>(), "CustomParkNo"),
            parkingEditable = current.ContainsKey("CustomParkNo"),
            phoneEditable = true,
            nameLimit = IsHik(c) ? 48 : string.IsNullOrEmpty(S(current, "MasterOfCarEx")) ? 15 : 63
        };
    }
}
