/*
 * Manages a plate-registration service for parking cameras: reading allowlist and blocklist rows,
 * checking registrations, resetting local data and paging through snapshot archives. Camera rows
 * are enriched with locations, phones and names rebuilt by replaying the local History files, and
 * that rebuild is repeated on each call instead of being cached. Registration checks combine a
 * live lookup on the chosen camera with a scan of every camera's local backup, and they issue a
 * hash token the client must send back to confirm a shared Location. Snapshot archive reads fall
 * back from the record database to HTTP to the SDK, and each source returns one page plus a flag
 * for more rows.
 */
using System; using System.Collections; using System.Collections.Concurrent; using System.Collections.Generic;
using System.Diagnostics; using System.Globalization; using System.IO; using System.Linq; using System.Net; using System.Net.Sockets; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Text.RegularExpressions; using System.Threading; using System.Windows.Forms; using System.Web.Script.Serialization; using NetSDKCS;

internal partial class AppService : IDisposable {
    /// <summary>
    /// Shutdown order: flags and cancellations come first so background loops can see them, then
    /// the listener and camera work stop, and the native SDK cleanups run last.
    /// </summary>
    public void Dispose () {
        stopped = true; ClearBusinessArchiveMemory ();
        if (cloudStop != null) cloudStop.Cancel ();
        if (businessHostedStop != null) businessHostedStop.Cancel ();
        if (desktopUpdater != null) desktopUpdater.Dispose ();
        listener.Stop ();
        lock (gate) StopOnlineSearch ();
        StopParkingImages ();
        ShutdownCleanup.Run (delegate () { HikSdk.Cleanup (); }, 2500);
        // sdkReady is cleared under the gate before cleanup, so a second Dispose, or any code that
        // checks the flag, will not touch the released SDK again.
        lock (gate) { if (sdkReady) { sdkReady = false; ShutdownCleanup.Run (delegate () { NETClient.Cleanup (); }, 2500); } }
    }
    /// <summary>
    /// Builds the key used to compare Locations: null becomes empty, the ends are trimmed, each
    /// whitespace run becomes one space and letters are uppercased, so "  gate\t 3 " and "GATE 3"
    /// match.
    /// </summary>
    static string LocationKey (string value) { return Regex.Replace ((value ?? "").Trim (), @"\s+", " ").ToUpperInvariant (); }
    /// <summary>
    /// Reads a camera's live registrations and overlays local details on them; Hik cameras return
    /// both lists from one unfiltered read, while the others are read list by list.
    /// </summary>
    List<ResultRow> RegistrationRows (Cam c) {
        if (IsHik (c) && !demo) { List<ResultRow> rows = HikRead (c, ""); ApplyRegistrationLocations (c, rows); return rows; }
        // Demo mode returns a new list built from the stored sample rows instead of contacting a
        // camera.
        if (demo) { List<ResultRow> sample = samples[c.id].ToList (); ApplyRegistrationLocations (c, sample); return sample; }
        List<ResultRow> all = new List<ResultRow> ();
        foreach (string list in new[] {"Allowlist", "Blocklist"}) {
            if (c.reader == "sdk") all.AddRange (SdkRead (c, list, ""));
            else { string msg = ""; all.AddRange (DahuaReadList (c, list, out msg)); }
        }
        ApplyRegistrationLocations (c, all);
        return all;
    }
    /// <summary>
    /// Takes registrations from the camera's local backup instead of the camera, so checks across
    /// all cameras can run without network calls; a backup that cannot be loaded counts as an empty
    /// list.
    /// </summary>
    List<ResultRow> LocalRegistrationRows (Cam c) {
        if (demo) return RegistrationRows (c);
        CameraBackupTypes.Document document;
        try { document = LoadCameraBackup (c.id); } catch { return new List<ResultRow> (); }
        List<ResultRow> rows = document.records.Select (delegate (CameraBackupTypes.Plate p) {
            ResultRow row = Normalize (Strings (p.raw), p.list);
            row.id = p.id; row.plate = p.plate; row.name = p.name; row.phone = p.phone; row.registrationLocation = p.location;
            return row;
        }).ToList ();
        ApplyRegistrationLocations (c, rows);
        // ApplyRegistrationLocations first blanks every location, so a row with no matching
        // History entry gets the backup's own location back; the index pairing relies on rows
        // keeping the order of document.records.
        for (int index = 0; index < rows.Count; index++) if (rows[index].registrationLocation == "") rows[index].registrationLocation = document.records[index].location;
        return rows;
    }
    /// <summary>
    /// True when the plate is already in either list; Hik cameras count any row returned by the
    /// filtered read as a hit, whereas the other paths need an exact match.
    /// </summary>
    bool RegistrationPlateExists (Cam c, string plate) {
        if (IsHik (c) && !demo) return HikRead (c, plate).Any ();
        foreach (string list in new[] {"Allowlist", "Blocklist"}) {
            List<ResultRow> rows;
            if (demo) rows = samples[c.id];
            else if (c.reader == "sdk") rows = SdkRead (c, list, plate);
            else { try { rows = CgiRead (c, list, plate); } catch (Exception http) { try { rows = SdkRead (c, list, plate); } catch (Exception sdk) { throw new Exception ("Plate lookup failed. HTTP: " + http.Message + "; SDK: " + sdk.Message); } } }
            // The camera filter may return near matches, so only a row from this list whose
            // trimmed plate equals the input, ignoring case, counts.
            if (rows.Any (delegate (ResultRow r) { return r.list == list && string.Equals (r.plate.Trim (), plate, StringComparison.OrdinalIgnoreCase); })) return true;
        }
        return false;
    }
    /// <summary>
    /// With enforce false it only reports other plates at the same Location plus their token; with
    /// enforce true it also blocks the registration until the client echoes that token.
    /// </summary>
    object CheckRegistration (Dictionary<string,object> b, bool enforce) {
        Cam c = Find (S (b, "id")); string plate = S (b, "plate").Trim ();
        if (plate == "") throw new Exception ("Enter the plate number.");
        ValidateRegistrationLocation (b);
        // The duplicate-plate error is thrown inside the try, so it also arrives prefixed with the
        // camera name.
        try { if (RegistrationPlateExists (c, plate)) throw new Exception ("This plate already exists in the selected camera. Duplicate registration is not allowed."); }
        catch (Exception ex) { throw new Exception ("Pre-registration check on " + c.name + ": " + ex.Message); }
        List<object> duplicates = new List<object> ();
        foreach (Cam other in cameras) {
            List<ResultRow> rows = LocalRegistrationRows (other);
            // Matches rows whose Location key equals the request's on every camera, leaving out
            // rows with the same plate, so only other vehicles at that Location are listed.
            foreach (ResultRow row in rows.Where (delegate (ResultRow r) { return LocationKey (r.registrationLocation) == LocationKey (S (b, "vehicleLocation")) && !string.Equals (r.plate.Trim (), plate, StringComparison.OrdinalIgnoreCase); })) {
                duplicates.Add (new { cameraId = other.id, camera = other.name, list = row.list, id = row.id, plate = row.plate, location = row.registrationLocation });
            }
        }
        // Each match is serialized and the list is sorted by those strings, so the same set of
        // matches yields the same JSON, and the same token, whatever order the cameras are read
        // in.
        string canonical = Json ().Serialize (duplicates.OrderBy (delegate (object x) { return Json ().Serialize (x); }, StringComparer.Ordinal).ToArray ());
        string token;
        using (SHA256 hash = SHA256.Create ()) token = Convert.ToBase64String (hash.ComputeHash (Encoding.UTF8.GetBytes (canonical)));
        // A confirmation made against an older list fails once any plate is added to or removed
        // from that Location, because the token no longer matches; with no matches, no
        // confirmation is needed.
        if (enforce && duplicates.Count > 0 && (S (b, "sharedLocationConfirmed") != "yes" || S (b, "sharedLocationToken") != token)) throw new Exception ("Other plates use this Location. Review and confirm the current matching plates before registering.");
        return new { matches = duplicates, token = token };
    }
    /// <summary>
    /// Accepts 1 to 160 characters after trimming, with no control characters, so tabs and line
    /// breaks are rejected; the trimmed value is written back into the request for later readers.
    /// </summary>
    void ValidateRegistrationLocation (Dictionary<string,object> b) {
        string location = S (b, "vehicleLocation").Trim ();
        if (location.Length<1||location.Length>160||location.Any (delegate (char ch) { return char.IsControl (ch); })) throw new Exception ("Enter a Location (1–160 characters on one line).");
        b["vehicleLocation"] = location;
    }
    /// <summary>
    /// Records a location change in the audit entry only when an edit actually sends
    /// vehicleLocation; otherwise the entry keeps its previous location state.
    /// </summary>
    void SetEditedLocation (HistoryEntry audit, Dictionary<string,object> b, bool editing) {
        if (editing && b.ContainsKey ("vehicleLocation")) {
            ValidateRegistrationLocation (b); audit.locationChanged = true; audit.registrationLocation = S (b, "vehicleLocation");
        }
    }
    /// <summary>
    /// Rebuilds the current local registration details of one camera by replaying its completed
    /// plate actions from History, keyed as "list|RecNo".
    /// </summary>
    Dictionary<string,LocalRegistration> LocalRegistrationDetails (Cam c) {
        Dictionary<string,HistoryEntry> byId = new Dictionary<string,HistoryEntry> ();
        // Files are read in ordinal name order and any entry that does not decode stops the whole
        // rebuild.
        if (Directory.Exists (HistoryFolder)) foreach (string file in Directory.GetFiles (HistoryFolder, "*.jsonl").OrderBy (delegate (string f) { return f; }, StringComparer.Ordinal)) foreach (string encoded in File.ReadLines (file)) if (!string.IsNullOrWhiteSpace (encoded)) {
            HistoryEntry e = Json ().Deserialize<HistoryEntry> (ProtectedLocalFile.DecodeLine (encoded));
            if (e == null || string.IsNullOrEmpty (e.id)) throw new Exception ("Invalid History entry.");
            // A later line with the same entry id replaces an earlier one, so only the last
            // recorded state of each action is replayed.
            if (e.cameraId == c.id && new[]{"Add plate","Edit plate","Delete plate","Block plate","Restore plate"}.Contains(e.action)) byId[e.id] = e;
        }
        Dictionary<string,LocalRegistration> rows = new Dictionary<string,LocalRegistration> ();
        // Entries marked applicationOnly never changed the camera and are skipped; the rest are
        // applied oldest first by time.
        foreach (HistoryEntry e in byId.Values.Where(delegate (HistoryEntry x) { return x.status == "Completed" && !x.applicationOnly; }).OrderBy(delegate (HistoryEntry x) { return x.time; })) {
            Dictionary<string,object> before = e.before as Dictionary<string,object> ?? new Dictionary<string,object> ();
            Dictionary<string,object> after = e.after as Dictionary<string,object> ?? new Dictionary<string,object> ();
            string id = S (after, "RecNo");
            if (id == "") id = S (before, "RecNo");
            if (id == "") continue;
            string key = e.list + "|" + id;
            // A move between lists, for example Allowlist|7 plate ABC to Blocklist|3, removes the
            // source key and keeps its location, phone and date only when the source still holds
            // the plate recorded in before.
            if (!string.IsNullOrEmpty (e.targetList)) { string sourceKey=e.list+"|"+S(before,"RecNo"); LocalRegistration previous; bool sourceMatches=rows.TryGetValue(sourceKey,out previous)&&previous.plate==S(before,"PlateNumber"); string oldLocation=sourceMatches?previous.location:"",oldPhone=sourceMatches?previous.phone:""; rows.Remove(sourceKey); rows[e.targetList+"|"+S(after,"RecNo")]=new LocalRegistration{plate=S(after,"PlateNumber"),location=e.locationChanged?e.registrationLocation:oldLocation,registeredAt=sourceMatches?previous.registeredAt:"",phone=e.localPhone?e.phoneNumber:oldPhone,preserved=e.preservedRecord as Dictionary<string,object>}; }
            else if (e.action == "Add plate" || e.action == "Restore plate") rows[key] = new LocalRegistration{plate=S(after,"PlateNumber"),location=e.registrationLocation??"",registeredAt=e.action=="Restore plate"?e.originRegisteredAt:e.time,phone=e.phoneNumber??""}; else if (e.action == "Delete plate") rows.Remove (key);
            else { LocalRegistration registration; if (rows.TryGetValue (key, out registration) && registration.plate == S (before, "PlateNumber")) { registration.plate = S (after, "PlateNumber"); if (e.locationChanged) registration.location = e.registrationLocation; if (e.localPhone) registration.phone = e.phoneNumber; } else if (e.localPhone || e.locationChanged) rows[key] = new LocalRegistration{plate=S(after,"PlateNumber"),location=e.locationChanged?e.registrationLocation:"",phone=e.phoneNumber,registeredAt=""}; }
        }
        return rows;
    }
    /// <summary>
    /// Returns the record kept from a move only while the list, id and plate still match; otherwise
    /// it returns null.
    /// </summary>
    Dictionary<string,object> PreservedRegistration (Cam c, string list, string id, string plate) {
        LocalRegistration row;
        if (!LocalRegistrationDetails (c).TryGetValue (list + "|" + id, out row) || row.plate != plate) return null;
        return row.preserved;
    }
    /// <summary>
    /// Clears every row's location, then fills location, date, phone and name from local details
    /// only where list, id and exact plate all match.
    /// </summary>
    void ApplyRegistrationLocations (Cam c, List<ResultRow> rows) {
        Dictionary<string,LocalRegistration> local = LocalRegistrationDetails (c);
        foreach (ResultRow row in rows) {
            row.registrationLocation = ""; LocalRegistration registration;
            if (local.TryGetValue (row.list + "|" + row.id, out registration) && registration.plate == row.plate) {
                row.registrationLocation = registration.location;
                row.registeredAt = registration.registeredAt ?? "";
                // A phone read from the camera always wins, and a local phone fills only an empty
                // one.
                if (!string.IsNullOrEmpty (registration.phone) && row.phone == "") { row.phone = registration.phone; row.phoneSource = "BRARANIX Parking local database"; }
                if (registration.preserved != null) {
                    ResultRow preserved = Normalize (Strings (registration.preserved), row.list);
                    // The record kept from a move is the second fallback, used only when the phone
                    // is still empty.
                    if (row.phone == "" && preserved.phone != "") { row.phone = preserved.phone; row.phoneSource = "Local registration details (not exposed by this camera list)"; }
                    if (row.name == "") row.name = preserved.name;
                }
            }
        }
        ApplyImportedMetadata (c, rows);
    }
    /// <summary>
    /// Moves all local data into a new safety folder instead of deleting it, and clears the
    /// in-memory state that depends on it.
    /// </summary>
    object ResetApplicationData (Dictionary<string,object> b) {
        // Both the literal RESET and an explicit yes or no backup answer are required before
        // anything is touched.
        if (S (b, "confirmed") != "RESET" || !new[]{"yes","no"}.Contains(S(b,"hasBackup"))) throw new Exception ("Confirm Reset data and declare whether you have a backup.");
        // CompareExchange with 0 and 0 reads the counter atomically without changing it.
        if (Interlocked.CompareExchange (ref blockedSyncing, 0, 0) != 0) throw new Exception ("Wait for blocked plate delivery before restoring or resetting data.");
        lock (parkingGate) {
            // These in-memory clears happen before the file moves, so they stay in effect even if
            // the moves are rolled back.
            parkingGeneration++;
            parking = null; parkingError = ""; ClearBlockedCache(); ClearBusinessArchiveMemory();
            // The UTC timestamp plus a GUID gives every reset its own folder, so earlier safety
            // copies are never overwritten.
            string safety = Path.Combine (BackupFolder, "reset-safety", DateTime.UtcNow.ToString ("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid ().ToString ("N"));
            Directory.CreateDirectory (safety);
            List<string> moved = new List<string> ();
            // Each file is checked with four suffixes, for example cameras.json.braranix.bak,
            // giving 24 candidate paths.
            foreach (string file in new[] { "cameras.json", "location-parameters.json", "registration-defaults.json", "registration-audit.jsonl", "hourly-parking.json", "parking-blocked-plates.json" })
                foreach (string suffix in new[] { "", ".braranix", ".bak", ".braranix.bak" })
                { string path = Path.Combine (dataDir, file + suffix); if (File.Exists (path)) moved.Add (path); }
            List<string> movedFiles = new List<string> ();
            bool movedHistory = false, movedPhotos = false, movedArchive = false;
            string archiveFolder = Path.Combine (dataDir, "traffic-archive"), photosFolder = Path.Combine (dataDir, "parking-photos");
            try {
                // The archive folder is checked before anything moves: a reparse point or a path
                // outside dataDir aborts the reset with nothing changed.
                if (Directory.Exists (archiveFolder) && ((File.GetAttributes (archiveFolder) & FileAttributes.ReparsePoint) != 0 || !Path.GetFullPath (archiveFolder).StartsWith (Path.GetFullPath (dataDir) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) throw new IOException ("Invalid traffic archive folder.");
                foreach (string path in moved) { File.Move (path, Path.Combine (safety, Path.GetFileName (path))); movedFiles.Add (path); }
                if (Directory.Exists (HistoryFolder)) { Directory.Move (HistoryFolder, Path.Combine (safety, "history")); movedHistory = true; }
                if (Directory.Exists (photosFolder)) { Directory.Move (photosFolder, Path.Combine (safety, "parking-photos")); movedPhotos = true; }
                if (Directory.Exists (archiveFolder)) { Directory.Move (archiveFolder, Path.Combine (safety, "traffic-archive")); movedArchive = true; }
            } catch {
                // On any failure, whatever was moved is moved back in reverse order and the
                // original error is rethrown.
                if (movedArchive) Directory.Move (Path.Combine (safety, "traffic-archive"), archiveFolder);
                if (movedPhotos) Directory.Move (Path.Combine (safety, "parking-photos"), photosFolder);
                if (movedHistory) Directory.Move (Path.Combine (safety, "history"), HistoryFolder);
                foreach (string path in movedFiles.AsEnumerable ().Reverse ()) File.Move (Path.Combine (safety, Path.GetFileName (path)), path);
                throw;
            }
            // Only after every move succeeds are the camera list, image state and backup plans
            // cleared and automatic backups switched off.
            cameras.Clear (); parkingImages.Clear (); backupPlans.Clear ();
            CameraBackupTypes.State state = ReadBackupState (); state.automatic = false; WriteBackupState (state);
            return new { ok = true, safetyFolder = safety };
        }
    }
    /// <summary>
    /// True only for these two SDK result codes.
    /// </summary>
    static bool SnapshotSdkEmpty (uint code) { return code == 0x80000018 || code == 0x8000047B; }
    /// <summary>
    /// Hik cameras and the parking source have their own readers; an empty source or snapshots
    /// reads camera snapshot records.
    /// </summary>
    object Archive (Cam c, Dictionary<string,object> b) {
        if (IsHik (c) && !demo) return HikArchive (c, b);
        string source = S (b, "source"); if (source == "parking") return ParkingArchive (c, b); if (source != "" && source != "snapshots") throw new Exception ("Choose a supported archive source.");
        DateTime start, end;
        // Dates are parsed as given and compared without time-zone conversion, matching the
        // camera-local time basis.
        if (!DateTime.TryParse (S (b, "start"), out start) || !DateTime.TryParse (S (b, "end"), out end) || end < start) throw new Exception ("Choose a valid archive start and end date, in camera local time.");
        string plate = S (b, "plate").Trim ();
        // The plate must fit in 31 UTF-8 bytes and contain no wildcard characters, because the
        // record query wraps it in '*' itself.
        if (Encoding.UTF8.GetByteCount (plate) > 31 || plate.IndexOfAny (new[]{'*','?','[',']'}) >= 0) throw new Exception ("Enter a plate without wildcard characters.");
        int offset = I (b, "offset", 0);
        // The offset counts matching records, and values above 50000 are refused.
        if (offset < 0 || offset > 50000) throw new Exception ("Narrow the archive date range.");
        if (demo) return new { records = new object[0], offset = offset, hasMore = false, cameraName = c.name, location = c.location, source = "Snapshot Records / ANPR (demo)", timeBasis = "Camera local time" };
        if (c.reader == "sdk") return SnapshotSdk (c, start, end, plate, offset);
        // Non-SDK cameras try the record database, then HTTP, then the SDK, and report all three
        // errors if every source fails.
        try { return SnapshotRpc (c, start, end, plate, offset); } catch (Exception ex) { try { return SnapshotHttp (c, start, end, plate, offset); } catch (Exception httpEx) { try { return SnapshotSdk (c, start, end, plate, offset); } catch (Exception sdkEx) { throw new Exception ("Snapshot Records / ANPR could not be read. Record database: " + ex.Message + " HTTP: " + httpEx.Message + " SDK: " + sdkEx.Message); } } }
    }
    object SnapshotRpc (Cam c, DateTime start, DateTime end, string plate, int offset) {
        // Asks for one row more than a page. SnapshotReply returns at most PageSize rows and sets
        // hasMore when more were read.
        return SnapshotRpcWindow (c, start, end, plate, offset, PageSize + 1);
    }
    object SnapshotRpcWindow (Cam c, DateTime start, DateTime end, string plate, int offset, int wanted) {
        var rows = SnapshotRpcRead (c, start, end, plate, offset, wanted, null);
        return SnapshotReply (c, rows.records, offset, rows.source, rows.total);
    }
    /// <summary>
    /// Pages through the camera's record finder and keeps matching records after skipping the first
    /// offset matches, stopping once wanted rows are collected or every reported record has been
    /// scanned.
    /// </summary>
    ArchiveWindowRows SnapshotRpcRead (Cam c, DateTime start, DateTime end, string plate, int offset, int wanted, Action<int,int> progress) {
        using (CameraRpc rpc = new CameraRpc (c, Password (c))) {
            object finder = rpc.Instance ("RecordFinder", "TrafficSnapEventInfo");
            DateTime unix = new DateTime (1970, 1, 1);
            // The range is sent as seconds since 1970-01-01 of the local times, with no time-zone
            // conversion.
            Dictionary<string,object> condition = new Dictionary<string,object> { {"Time", new object[] { "<>", (long)(start - unix).TotalSeconds, (long)(end - unix).TotalSeconds }} };
            if (plate != "") condition["PlateNumber"] = "*" + plate + "*";
            rpc.Call ("RecordFinder.startFind", new { condition = condition }, finder);
            Dictionary<string,object> size = (Dictionary<string,object>) rpc.Call ("RecordFinder.getQuerySize", null, finder)["params"];
            int count = Convert.ToInt32 (size["count"]); if (count < 0) throw new Exception ("Invalid snapshot database count.");
            int pageSize = 51;
            int scanned = 0, matched = 0, page = 0;
            var rows = new List<Dictionary<string,string>> ();
            HashSet<string> pages = new HashSet<string> ();
            // The budget is told whether the read is unbounded and receives each kept row and each
            // page's progress.
            ArchiveScanBudget budget=new ArchiveScanBudget(wanted==int.MaxValue,progress);
            budget.Page(0,0);
            while (scanned < count && rows.Count < wanted) {
                // A request for one row is a calendar probe and may read at most 16 pages of 51
                // records, that is 816 records.
                if (wanted == 1) { if (++page > 16) throw new Exception ("Calendar availability could not be confirmed within the bounded camera query."); }
                Dictionary<string,object> found = (Dictionary<string,object>) rpc.Call ("RecordFinder.doSeekFind", new { offset = scanned, count = pageSize }, finder)["params"];
                // Each page is rejected if it is malformed, larger than asked, past the reported
                // count, empty too early, or identical to an earlier page, which stops a camera
                // from looping the scan.
                ArrayList records = found["records"] as ArrayList; if (records == null || records.Count > pageSize || scanned + records.Count > count) throw new Exception ("Unsupported snapshot database response."); if (records.Count == 0) throw new Exception ("Snapshot database ended before its reported total."); if (!pages.Add (RecordVersion (new Dictionary<string,object> { {"page", records} }))) throw new Exception ("Camera repeated a snapshot database page.");
                foreach (object raw in records) {
                    Dictionary<string,object> item = raw as Dictionary<string,object>; if (item == null) throw new Exception ("Unsupported snapshot record.");
                    Dictionary<string,string> row = Strings (item);
                    long timestamp; if (!long.TryParse (Value (row, "Time"), out timestamp)) throw new Exception ("Invalid snapshot timestamp.");
                    try { row["CapturedAt"] = unix.AddSeconds (timestamp).ToString ("yyyy-MM-dd HH:mm:ss"); } catch { throw new Exception ("Invalid snapshot timestamp."); }
                    row["EventCode"] = Value (row, "Event");
                    // Event 34 is labelled ANPR and 201 Manual snapshot; any other code is shown
                    // as is.
                    row["EventType"] = Value (row, "Event") == "34" ? "ANPR" : Value (row, "Event") == "201" ? "Manual snapshot" : Value (row, "Event");
                    string direction = Value (row, "JunctionDirection");
                    row["CaptureDirection"] = direction == "0" ? "Approaching" : direction == "1" ? "Departing" : "Unknown";
                    row["Allowlist"] = Value (row, "RedAttribute") == "1" ? "Yes" : (Value (row, "RedAttribute") == "0" ? "No" : "Unknown");
                    row["Blocklist"] = Value (row, "BlackAttribute") == "1" ? "Yes" : (Value (row, "BlackAttribute") == "0" ? "No" : "Unknown");
                    row["VehicleType"] = Value (row, "Category");
                    row["CameraName"] = c.name;
                    // The range and plate are checked again locally, so records the camera returns
                    // outside the condition are dropped.
                    if (!SnapshotMatches (row, start, end, plate)) continue;
                    // Offset skips matches, not scanned records: with offset 20, the first 20
                    // matching records are counted but not kept.
                    if (matched++ >= offset) { rows.Add (row); budget.Add(row,rows.Count); }
                    if (rows.Count == wanted) break;
                }
                // A page cut short by the break still adds its full size, so scanned records how
                // far the camera was read.
                scanned += records.Count;
                budget.Page(scanned,matched);
            }
            // The total is known only after a full scan that filled fewer rows than wanted; for
            // example, 120 records with 30 matches and wanted 101 gives a total of 30, while an
            // early stop gives null.
            return new ArchiveWindowRows { records = rows, source = "Snapshot Records / ANPR (camera record database)", total = scanned<count||rows.Count>=wanted?(int?)null:(int?)matched };
        }
    }
    /// <summary>
    /// Parses "key=value" lines; lines with no '=' or with '=' first are skipped, keys are trimmed,
    /// values lose only a trailing '\r', and repeated keys keep the last value.
    /// </summary>
    Dictionary<string,string> MediaValues (string text) {
        Dictionary<string,string> values = new Dictionary<string,string> ();
        foreach (string line in text.Split ('\n')) { int split=line.IndexOf('='); if (split>0) values[line.Substring(0,split).Trim()]=line.Substring(split+1).TrimEnd ('\r'); }
        return values;
    }
    object SnapshotReply (Cam c, List<Dictionary<string,string>> records, int offset, string source, int? total=null) {
        // The extra row read past PageSize is never returned; it only sets hasMore.
        return new { total = total, records = records.Take(PageSize).ToArray(), offset = offset, hasMore = records.Count > PageSize, cameraName = c.name, location = c.location, source = source, timeBasis = "Camera local time" };
    }
    /// <summary>
    /// Both ends of the range are inclusive, and the plate matches as a substring ignoring case; an
    /// unparsable time throws instead of skipping the row.
    /// </summary>
    bool SnapshotMatches (Dictionary<string,string> row, DateTime start, DateTime end, string plate) {
        DateTime timestamp;
        if (!DateTime.TryParse (Value (row, "CapturedAt"), out timestamp)) throw new Exception ("Camera returned an invalid snapshot timestamp."); return timestamp >= start && timestamp <= end && (plate == "" || Value (row, "PlateNumber").IndexOf (plate, StringComparison.OrdinalIgnoreCase) >= 0);
    }
    /// <summary>
    /// Reads the same one-row-over page as the record-database path, through HTTP.
    /// </summary>
    object SnapshotHttp (Cam c, DateTime start, DateTime end, string plate, int offset) {
        return SnapshotHttpWindow (c, start, end, plate, offset, PageSize + 1);
    }
    object SnapshotHttpWindow (Cam c, DateTime start, DateTime end, string plate, int offset, int wanted) {
        ArchiveWindowRows rows=SnapshotHttpRead(c,start,end,plate,offset,wanted,null);
        return SnapshotReply (c, rows.records, offset, rows.source, rows.total);
    }
}
