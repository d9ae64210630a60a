/*
 * Edits and deletes plate registrations on cameras, checking the record version first and reading
 * the record back afterwards; reads the change history; and keeps the hourly parking ledger. A
 * registration change passes through routing to pending, Hik or move handlers, then field checks,
 * one write and a read-back comparison, with a history entry opened before the write and closed
 * after it. The ledger is loaded once into the `parking` field and checked field by field.
 * Settings saves and photo lookups take `parkingGate` before touching it. Charges come from
 * `ParkingCharge`, and daily status counts are cached on the store per host day.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using NetSDKCS;

partial class AppService : IDisposable
{
  /// <summary>
  /// Returns an object carrying `verified`, `message` and `warnings`, or throws. Every throw after
  /// `HistoryStart` is rethrown as "not verified", and the history entry is closed as unconfirmed.
  /// </summary>
  object ChangeRecord(Cam c, Dictionary<string, object> b, string actor, bool remove, bool sendingImported = false)
  {
    // Pending records are routed to `ChangePendingRecord` only when not sending imported rows and
    // while `cloudCurrentRequestId` is empty.
    if (!sendingImported && cloudCurrentRequestId == "")
    {
      var pending = PendingRecord(c, S(b, "list"), S(b, "recordId"), S(b, "oldPlate"));
      if (pending != null) return ChangePendingRecord(c, pending, b, actor, remove);
      // An "excel-" id that `PendingRecord` no longer finds has already been sent or changed, so
      // editing it here is refused.
      if (S(b, "recordId").StartsWith("excel-", StringComparison.Ordinal))
        throw new Exception("This imported record has been sent or changed. Refresh Search and reopen it.");
    }
    if (remove == false && b.ContainsKey("vehicleLocation")) ValidateRegistrationLocation(b);
    // Hik cameras outside demo mode go wholly to `HikChange`, so the confirmation and version
    // checks below do not run here for them.
    if (IsHik(c) && !demo) return HikChange(c, b, actor, remove);
    string list = S(b, "list"), model = ListName(list), id = S(b, "recordId"), oldPlate = S(b, "oldPlate");
    if (S(b, "confirmed") != "yes") throw new Exception("Confirm the selected record first.");
    var original = CurrentRecord(c, list, id, oldPlate);
    // The caller must send back the version it was shown. Any change on the camera since then
    // makes `RecordVersion` differ, and the save is refused.
    if (S(b, "version") != RecordVersion(original)) throw new Exception("This record changed. Reopen it before saving.");
    // The copy keeps `original` untouched as the history before-state while `updated` collects the
    // new values.
    var updated = new Dictionary<string, object>(original);
    string plate = S(b, "plate").Trim(), newName = S(b, "name"), phone = S(b, "phone"),
      space = S(b, "parkingSpace");
    if (!remove)
    {
      var request = Normalize(Strings(original), list);
      string ownerName = request.name; ApplyRegistrationLocations(c, new List<ResultRow> { request });
      // `ownerName` is read from the normalized request before locations are applied. When
      // `MasterOfCarEx` is non-empty and equals that name, the owner is written there with a
      // 63-byte limit; otherwise it goes to `MasterOfCar` with 15.
      string ownerField = S(original, "MasterOfCarEx") != "" && ownerName == S(original, "MasterOfCarEx") ? "MasterOfCarEx" : "MasterOfCar";
      // The limits count UTF-8 bytes, not characters. An 8-letter Arabic name is 16 bytes, so it
      // fails the 15-byte `MasterOfCar` limit. The end date must be strictly after the start date.
      if (plate == "" || Encoding.UTF8.GetByteCount(plate) > 31 || Encoding.UTF8.GetByteCount(newName) > (ownerField == "MasterOfCarEx" ? 63 : 15) || Encoding.UTF8.GetByteCount(space) > 31 || Encoding.UTF8.GetByteCount(phone) > 31 || !DateTime.TryParse(S(b, "start"), out var start) || !DateTime.TryParse(S(b, "end"), out var end) || end <= start) throw new Exception("Check plate, owner length, phone, parking space and validity dates.");
      if (string.IsNullOrWhiteSpace(phone)) throw new Exception("Enter a phone number.");
      // The duplicate check runs only when the plate changed. It ignores this record's own id and
      // compares case-insensitively.
      if (plate != oldPlate && CgiDuplicate(c, list, plate, id)) throw new Exception("That plate already exists in the selected list.");
      updated["PlateNumber"] = plate; updated[ownerField] = newName; updated["BeginTime"] = start.ToString("yyyy-MM-dd HH:mm:ss"); updated["CancelTime"] = end.ToString("yyyy-MM-dd HH:mm:ss");
      // Phone and parking space are written only to fields the camera record already has. A
      // missing phone field is kept on the history entry instead.
      if (updated.ContainsKey("TelephoneNumber")) updated["TelephoneNumber"] = phone;
      if (updated.ContainsKey("CustomParkNo")) updated["CustomParkNo"] = space;
    }
    // A different target list goes to `MoveRegistration`, which always throws here.
    if (!remove && S(b, "targetList") != "" && S(b, "targetList") != list) return MoveRegistration(c, b, actor, updated, false);
    // Deletes log no after-state. `SetEditedLocation` records a location only for edits.
    var e = HistoryStart(actor, remove ? "Delete plate" : "Edit plate", c, oldPlate, list, original, remove ? null : updated); SetEditedLocation(e, b, !remove);
    e.localPhone = !remove && !original.ContainsKey("TelephoneNumber"); if (e.localPhone) e.phoneNumber = phone;
    try
    {
      Dictionary<string, object> back = null;
      if (demo)
      {
        // Demo mode replaces the sample row in memory. On delete the row is only removed, so
        // `back` stays null, which counts as verified.
        var rows = samples[c.id];
        var existing = rows.Find(r => r.id == id && r.list == list);
        rows.Remove(existing);
        if (!remove) { rows.Add(Normalize(Strings(updated), list)); back = CurrentRecord(c, list, id, plate); }
      }
      else using (var r = new CameraRpc(c, Password(c))) { var snap = r.Find(model, id, oldPlate); if (snap == null || RecordVersion(snap) != S(b, "version")) throw new Exception("Record changed while editing. Reopen it."); var updater = r.Instance("RecordUpdater", model);
          // Just before writing, the record is read again and its version rechecked. Removal and
          // update address the row by `recno` parsed from the id, and a non-numeric id throws into
          // the catch. The read-back uses the new plate after an edit.
          if (remove) r.Call("RecordUpdater.remove", new { recno = int.Parse(id) }, updater); else r.Call("RecordUpdater.update", new { recno = int.Parse(id), record = updated }, updater); back = r.Find(model, id, remove ? oldPlate : plate); }
      // An edit is verified only if every written field, except `CreateTime`, reads back with the
      // same string value. A delete is verified when the read-back finds nothing.
      bool ok = remove ? back == null : back != null && updated.All(pair => pair.Key == "CreateTime" || Convert.ToString(back.ContainsKey(pair.Key) ? back[pair.Key] : null) == Convert.ToString(pair.Value));
      HistoryEnd(e, ok ? "Completed" : "Unconfirmed", back, ok ? "" : "Camera returned different fields after the write. Inspect before retrying.");
      return new { verified = ok, message = ok ? (remove ? "Record deleted and verified." : "Record updated and verified.") : "Write accepted; verification differs. Refresh and inspect.", warnings = ok ? new string[0] : new[] { "Read-back differs; inspect camera before another write." } };
    } catch (Exception ex) { HistoryEnd(e, "Unconfirmed / verify camera", null, ex.Message); throw new Exception("The operation was not verified. Refresh the camera before retrying. " + ex.Message); }
  }
  // Only a cloud command other than add, edit or delete gets here, and Parking Business moves no
  // registration between lists.
  object MoveRegistration(Cam c, Dictionary<string, object> b, string actor, Dictionary<string, object> updated, bool block) { throw new Exception("This action is unavailable in Parking Business."); }
  /// <summary>
  /// Both paths compare plates case-insensitively and ignore the record with the same id. Outside
  /// demo mode only the rows `CgiRead` returns for that plate are checked.
  /// </summary>
  bool CgiDuplicate(Cam c, string list, string plate, string id) {
    if (demo) return samples[c.id].Any(r => r.list == list && r.id != id && string.Equals(r.plate, plate, StringComparison.OrdinalIgnoreCase));
    return CgiRead(c, list, plate).Any(r => r.id != id && string.Equals(r.plate, plate, StringComparison.OrdinalIgnoreCase));
  }
  /// <summary>
  /// Matches a case-insensitive substring against the entry plate and both key spellings of the
  /// before and after states. A search therefore finds changes by either the old or the new plate.
  /// </summary>
  static bool HistoryPlateMatch(HistoryEntry e, string query)
  {
    var before = e.before as Dictionary<string, object> ?? new Dictionary<string, object>();
    var after = e.after as Dictionary<string, object> ?? new Dictionary<string, object>();
    return new[] { e.plate, S(before, "PlateNumber"), S(before, "plate"), S(after, "PlateNumber"), S(after, "plate") }.Any(p => (p ?? "").IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
  }
  /// <summary>
  /// Group filters such as "Allowlist", "users" and "settings" expand to fixed lists of action
  /// names. Any other value must equal the action exactly.
  /// </summary>
  bool HistoryActionMatch(HistoryEntry e, string filter)
  {
    if (filter == "" || filter == "all") return true;
    if (filter == "Allowlist") return new[] { "Add fee exemption", "Edit fee exemption", "Change exempt vehicle plate", "Remove fee exemption", "Send Allowlist plate", "Retry Allowlist delivery" }.Contains(e.action);
    if (filter == "Block plate") return new[] { "Block plate", "Block entered plate", "Edit blocked plate", "Unblock entered plate", "Send Blocklist plate", "Blocked plate detected", "Retry Blocklist delivery", "Retry blocked plate delivery" }.Contains(e.action);
    if (filter == "users") return new[] { "Create User", "Edit User", "Save User", "Create Admin", "Delete User", "Restore User" }.Contains(e.action);
    if (filter == "settings") return new[] { "Change parking tariff", "Change parking camera directions", "Change parking capacity", "Save camera", "Remove camera configuration", "Change registration expiry", "Change Location Parameter" }.Contains(e.action);
    return e.action == filter;
  }
  object ReadHistory(Dictionary<string, object> b)
  {
    string actionFilter = S(b, "action");
    // Only these filter values are accepted, even though `HistoryActionMatch` could match other
    // action names.
    if (!new[] { "", "all", "Add plate", "Edit plate", "Delete plate", "Block plate", "Create User", "users", "settings", "Connect mobile", "Create mobile invitation", "Disconnect mobile", "Allowlist", "Blocked plate detected" }.Contains(actionFilter)) throw new Exception("Choose a supported History change type.");
    DateTime start, end;
    // The span may be at most 366 days, so a 367-day range is rejected. End may equal start.
    if (!DateTime.TryParse(S(b, "start"), out start) || !DateTime.TryParse(S(b, "end"), out end) || end < start || end - start > TimeSpan.FromDays(366)) throw new Exception("Choose a History range of up to 366 days.");
    int offset = I(b, "offset", 0); if (offset < 0 || offset > 200000) throw new Exception("Invalid page.");
    var entries = new Dictionary<string, HistoryEntry>(); DateTime day;
    // Files are chosen by the date in their name, compared by day only. Entries are keyed by id,
    // so a repeated id keeps the last one read, and more than 200000 entries aborts the read.
    if (Directory.Exists(HistoryFolder)) foreach (var f in Directory.EnumerateFiles(HistoryFolder, "*.jsonl")) if (DateTime.TryParse(Path.GetFileNameWithoutExtension(f), out day) && day.Date >= start.Date && day.Date <= end.Date) foreach (var entry in ReadCachedHistoryEntries(f)) { entries[entry.id] = entry; if (entries.Count > 200000) throw new Exception("Narrow the History date range."); }
    string legacy = Path.Combine(dataDir, "registration-audit.jsonl");
    // Each legacy line gets an id from the SHA-256 of its text, so the same line always maps to
    // the same entry. Lines that fail to parse or lack a usable time are skipped.
    if (File.Exists(legacy)) foreach (var line in ReadDecodedHistoryLines(legacy)) try { var row = Json().Deserialize<Dictionary<string, object>>(line); string time = S(row, "time"); if (!DateTime.TryParse(time, out day) || day < start || day > end) continue; string id; using (var sha = SHA256.Create()) id = "legacy-" + Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(line))); entries[id] = new HistoryEntry { id = id, time = time, actor = "Legacy / unknown", action = "Add plate", camera = S(row, "camera"), plate = S(row, "plate"), list = S(row, "list"), status = "Legacy", after = row, note = "Imported from the previous host registration log; actor was not recorded." }; } catch {}
    // Here the exact times are applied, after the day-level file selection. Entries whose status
    // starts with "Failed" are hidden, and the rest are sorted newest first by their time text.
    var filtered = entries.Values.Where(e => !e.status.StartsWith("Failed", StringComparison.OrdinalIgnoreCase) && HistoryActionMatch(e, actionFilter) && DateTime.TryParse(e.time, out var at) && at >= start && at <= end && (S(b, "plate") == "" || HistoryPlateMatch(e, S(b, "plate")))).OrderByDescending(e => e.time).ToList();
    // `hasMore` is true while rows remain past this page, that is while offset + `PageSize` <
    // total.
    return new { records = filtered.Skip(offset).Take(PageSize).ToArray(), total = filtered.Count, offset, hasMore = offset + PageSize < filtered.Count };
  }
  string ParkingPath { get { return Path.Combine(dataDir, "hourly-parking.json"); } }
  /// <summary>
  /// The first successful call caches the ledger in `parking`. A missing file yields a fresh
  /// `ParkingStore`, which still has to pass validation. A store that is null or fails validation
  /// throws and is never cached.
  /// </summary>
  ParkingStore ParkingData()
  {
    if (parking != null) return parking;
    var cached = ProtectedLocalFile.Exists(ParkingPath)
        ? Json().Deserialize<ParkingStore>(ProtectedLocalFile.Read(ParkingPath))
        : new ParkingStore();
    if (cached == null) throw new Exception("Parking ledger is unreadable. Restore its backup.");
    ValidateParkingStore(cached);
    parking = cached;
    QueueParkingDebtPhotoCleanup();
    return parking;
  }
  static void ValidateParkingTariff(ParkingTariff tariff)
  {
    // `freeMinutes` is capped at 10080, one week. The amount must be a whole number from 0 to
    // 999999999.
    if (tariff == null || tariff.freeMinutes < 0 || tariff.freeMinutes > 10080 || !new[] { "hourly", "fixed" }.Contains(tariff.mode) || tariff.amount < 0 || tariff.amount > 999999999 || tariff.amount != decimal.Truncate(tariff.amount)) throw new Exception("Invalid parking tariff in stored data.");
  }
  static void ValidateParkingStore(ParkingStore data)
  {
    if (data == null || data.settings == null || data.settings.roles == null || data.settings.tariffHistory == null || data.events == null || data.visits == null || data.checkpoints == null) throw new Exception("Parking ledger is incomplete.");
    ValidateParkingCapacity(data.settings.capacitySettings);
    ValidateParkingTariff(data.settings.tariff);
    // A blank start is allowed only while automatic reading is off.
    if (data.settings.start != "") ParkingDate(data.settings.start); else if (data.settings.enabled) throw new Exception("Enabled parking is missing its start time.");
    foreach (var role in data.settings.roles.Values)
      if (!new[] { "entry", "exit", "off" }.Contains(role)) throw new Exception("Invalid camera direction in parking data.");
    foreach (var checkpoint in data.checkpoints.Values) ParkingDate(checkpoint);
    foreach (var period in data.settings.tariffHistory) { ParkingDate(period.from); ValidateParkingTariff(period.tariff); }
    var ids = new HashSet<string>();
    foreach (var e in data.events)
    {
      // Event ids must be unique and match the pattern. A photo must be empty or a 64-character
      // uppercase hex name equal to the event's own id. Amounts may be null but not negative or
      // fractional.
      if (e == null || !Regex.IsMatch(e.id ?? "", "^[A-Za-z0-9_-]{1,80}$") || !ids.Add(e.id) || !new[] { "entry", "exit" }.Contains(e.direction) || e.plate == null || e.plate.Length > 128 || e.amount < 0 || e.amount.HasValue && e.amount.Value != decimal.Truncate(e.amount.Value) || e.photo != "" && (!Regex.IsMatch(e.photo ?? "", "^[A-F0-9]{64}$") || e.photo != e.id)) throw new Exception("Invalid traffic event in parking data.");
      ParkingDate(e.time);
    }
    var visits = new HashSet<string>();
    foreach (var v in data.visits)
    {
      // Each visit id must be unique and must also be an event id.
      if (v == null || !visits.Add(v.id) || !ids.Contains(v.id) || !new[] { "Inside", "Calculated" }.Contains(v.status) || string.IsNullOrEmpty(v.plate)) throw new Exception("Invalid visit in parking data.");
      ValidateParkingTariff(v.tariff);
      DateTime entry = ParkingDate(v.entry);
      // An open visit has an empty exit, status "Inside" and amount 0.
      if (v.exit == "") { if (v.status != "Inside" || v.amount != 0) throw new Exception("Invalid open visit in parking data."); continue; }
      DateTime exit = ParkingDate(v.exit);
      // Stored amounts are recomputed with `ParkingCharge`. Any change to the charge rules would
      // make existing calculated visits fail here, and the ledger would not load.
      if (exit < entry || v.status != "Calculated" || v.amount != (v.feeExempt ? 0 : ParkingCharge(entry, exit, v.tariff))) throw new Exception("Invalid calculated visit in parking data.");
    }
    ValidateParkingPayments(data);
  }
  static string ParkingTime(DateTime value) { return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
  /// <summary>
  /// `ParseExact` throws on any other format, so every call to it also validates the date.
  /// </summary>
  static DateTime ParkingDate(string value) { return DateTime.ParseExact(value, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
  /// <summary>
  /// Spaces and hyphens are dropped, any Unicode decimal digit becomes ASCII, and letters are
  /// uppercased. Arabic-Indic ١٢٣ followed by "-ab" becomes "123AB".
  /// </summary>
  static string ParkingPlate(string value)
  {
    var normalized = (value ?? "").Normalize(NormalizationForm.FormKC);
    var result = new StringBuilder();
    foreach (char c in normalized)
    {
      if (char.IsWhiteSpace(c) || c == '-') continue;
      if (char.GetUnicodeCategory(c) == UnicodeCategory.DecimalDigitNumber) result.Append((char)('0' + (int)char.GetNumericValue(c)));
      else result.Append(char.ToUpperInvariant(c));
    }
    return result.ToString();
  }
  /// <summary>
  /// With 15 free minutes, a 95-minute stay leaves 80 chargeable minutes. Hourly mode rounds that
  /// up to 2 started hours times the amount, while fixed mode charges the amount once. A stay no
  /// longer than the free minutes costs 0.
  /// </summary>
  static decimal ParkingCharge(DateTime entry, DateTime exit, ParkingTariff tariff)
  {
    if (exit < entry) throw new Exception("Exit precedes entry. Check camera clocks.");
    double chargeable = (exit - entry).TotalMinutes - tariff.freeMinutes;
    if (chargeable <= 0) return 0m;
    if (tariff.mode == "fixed") return tariff.amount;
    return (decimal)Math.Ceiling(chargeable / 60.0) * tariff.amount;
  }
  /// <summary>
  /// Each loop runs on the thread pool and is not awaited, so calling a starter twice runs a second
  /// loop.
  /// </summary>
  void StartParkingWorker() { Task.Run(() => ParkingScanLoop()); }
  void StartParkingImages() { Task.Run(() => ParkingImageSupervisorLoop()); }
  void StartBlockedPlateWorker() { Task.Run(() => BlockedPlateLoop()); }
  /// <summary>
  /// Roles are sorted by camera id so the text stays stable between saves. A camera no longer
  /// configured shows its id.
  /// </summary>
  object ParkingAudit(ParkingSettings settings) { return new Dictionary<string, object>{ { "Free minutes", settings.tariff.freeMinutes }, { "Billing method", settings.tariff.mode == "hourly" ? "Per started hour" : "Fixed per visit" }, { "Rate (IQD)", settings.tariff.amount }, { "Automatic reading", settings.enabled ? "On" : "Off" }, { "Camera directions", string.Join("; ", settings.roles.OrderBy(p => p.Key).Select(p => (cameras.Find(c => c.id == p.Key) == null ? p.Key : cameras.Find(c => c.id == p.Key).name) + ": " + p.Value)) } }; }
  /// <summary>
  /// Section "tariff" or "cameras" updates only that part. An empty section updates both, and then
  /// a missing "roles" key clears all camera directions.
  /// </summary>
  object SaveParkingSettings(Dictionary<string, object> body, UserSession user)
  {
    if (user.role != "admin") throw new Exception("Only Admin can change parking settings.");
    string section = S(body, "section");
    if (section != "" && section != "tariff" && section != "cameras") throw new Exception("Unknown parking settings section.");
    lock (parkingGate)
    {
      var old = ParkingData();
      // The JSON round trip makes a deep copy. The cached `old` stays unchanged for the audit, and
      // the cache is replaced only after the file write.
      var data = Json().Deserialize<ParkingStore>(Json().Serialize(old));
      string when = ParkingTime(DateTime.Now);
      if (section != "cameras")
      {
        var mode = S(body, "mode");
        // `NumberStyles.None` accepts digits only, so "1500" passes while "-1", "1500.5" and
        // "1,500" are rejected.
        if (!int.TryParse(S(body, "freeMinutes"), out var free) || free < 0 || free > 10080 || !decimal.TryParse(S(body, "amount"), NumberStyles.None, CultureInfo.InvariantCulture, out var amount) || amount < 0 || amount > 999999999 || (mode != "hourly" && mode != "fixed")) throw new Exception("Enter free minutes (0–10080), a whole IQD amount and Hourly or Fixed.");
        var tariff = new ParkingTariff{freeMinutes=free,mode=mode,amount=amount};
        // The first tariff change records the previous tariff from year 1, so earlier periods keep
        // their old rate.
        if (data.settings.tariffHistory.Count == 0) data.settings.tariffHistory.Add(new ParkingTariffPeriod{from="0001-01-01 00:00:00",tariff=data.settings.tariff});
        // A period is added only when a value really changed.
        if (old.settings.tariff.freeMinutes != free || old.settings.tariff.mode != mode || old.settings.tariff.amount != amount) data.settings.tariffHistory.Add(new ParkingTariffPeriod{from=when,tariff=tariff});
        data.settings.tariff=tariff;
      }
      if (section != "tariff")
      {
        Dictionary<string,string> roles;
        if (section=="cameras" && (!body.ContainsKey("roles") || !body.ContainsKey("enabled"))) throw new Exception("Invalid camera direction.");
        // The JSON round trip turns the loosely typed roles value into a string dictionary.
        roles=body.ContainsKey("roles")?Json().Deserialize<Dictionary<string,string>>(Json().Serialize(body["roles"])):new Dictionary<string,string>();
        if(roles==null||roles.Any(role=>!cameras.Any(c=>c.id==role.Key)||(role.Value!="entry"&&role.Value!="exit"&&role.Value!="off")))throw new Exception("Invalid camera direction.");
        bool enabled=string.Equals(S(body,"enabled"),"true",StringComparison.OrdinalIgnoreCase);
        if(enabled&&!roles.Values.Any(role=>role=="entry"||role=="exit"))throw new Exception("Assign at least one camera to Entry or Exit before enabling automatic plate reading.");
        // A camera whose direction is new or changed gets a checkpoint set to now. Cameras left
        // out of the roles keep their old checkpoint.
        foreach(var role in roles)if(!data.settings.roles.TryGetValue(role.Key,out var previous)||previous!=role.Value)data.checkpoints[role.Key]=when;
        data.settings.enabled=enabled;data.settings.roles=roles;
      }
      if (data.settings.start == "") data.settings.start = when;
      string action = section == "cameras" ? "Change parking camera directions" : "Change parking tariff";
      // The audit entry is opened before the write. The cache, `parkingError` and
      // `parkingGeneration` change only after `ProtectedLocalFile.Write` returns.
      var history = HistoryStart(user.username, action, null, "", "", ParkingAudit(old.settings), ParkingAudit(data.settings));
      ProtectedLocalFile.Write(ParkingPath, Json().Serialize(data));
      parking = data; parkingError = ""; parkingGeneration++; HistoryEnd(history, "Completed", ParkingAudit(data.settings)); return new { settings = data.settings };
    }
  }
  static bool IsIndependentParkingRequest(string path)
  {
    switch (path)
    {
      // These parking endpoints are listed here and have their access checked by
      // `ParkingRequestDenied`.
      case "/api/parking/status": case "/api/parking/plates": case "/api/parking/scan": case "/api/parking/photo": case "/api/parking/report": case "/api/parking/events": case "/api/parking/debts": case "/api/parking/debts/photo": return true;
      default: return false;
    }
  }
  /// <summary>
  /// Returns a denial message, or null when allowed. Debt endpoints also require a local request.
  /// </summary>
  static string ParkingRequestDenied(string path, UserSession user, bool local)
  {
    if (path == "/api/parking/plates" && !Accounts.CanRegister(user)) return "Parking monitor permission required.";
    if ((path == "/api/parking/debts" || path == "/api/parking/debts/photo") && (!local || !Accounts.Can(user, "accounting"))) return "View outstanding debts on this Windows computer with Accounting permission.";
    if ((path == "/api/parking/report" && !Accounts.Can(user, "accounting")) || (path == "/api/parking/events" && !Accounts.Can(user, "search") && !Accounts.Can(user, "history")) || (path == "/api/parking/photo" && !Accounts.CanRegister(user) && !Accounts.Can(user, "search") && !Accounts.Can(user, "history"))) return "Report permission required.";
    return null;
  }
  object ParkingPhoto(string id)
  {
    // Only the name and note are copied under the lock. The file is read after the lock is
    // released.
    string name, note; lock (parkingGate) {
      if (!ParkingData().ReadIndex().events.TryGetValue(id, out var item)) return new { image = "", note = "Image unavailable" };
      name = item.photo; note = item.photoNote; }
    // The name must be 64 uppercase hex characters, so it cannot carry path separators into
    // `Path.Combine`.
    if (string.IsNullOrEmpty(name) || !Regex.IsMatch(name, "^[A-F0-9]{64}$")) return new { image = "", note = note };
    string path = Path.Combine(dataDir, "parking-photos", name); return new { image = ProtectedLocalFile.Exists(path) ? ProtectedLocalFile.Read(path) : "", note = note };
  }
  static bool IsCountedParkingEntry(ParkingEvent item)
  { return item.direction == "entry" && item.status == "Entered"; }
  static bool IsCountedParkingExit(ParkingEvent item)
  {
    // Exits count unless they are duplicate reads or awaiting late-payment review.
    return item.direction == "exit" && item.status != "Duplicate read" &&
        item.status != ParkingLatePaymentReview;
  }
  static string ParkingHostDay()
  { return DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
  /// <summary>
  /// Counts are cached on the store per day and rebuilt when the cache is missing or from another
  /// day. "Inside" counts all open visits regardless of day, and the total sums amounts of visits
  /// that exited on that day.
  /// </summary>
  static ParkingStatusCounts ParkingCounts(ParkingStore data, string day)
  {
    if (data.statusCounts != null && data.statusCounts.day == day)
      return data.statusCounts;
    var counts = new ParkingStatusCounts { day = day };
    foreach (var visit in data.visits)
    {
      if (visit.status == "Inside") counts.inside++;
      if (visit.exit.StartsWith(day, StringComparison.Ordinal)) counts.total += visit.amount;
    }
    foreach (var item in data.events)
    {
      if (IsCountedParkingEntry(item))
      {
        if (item.time.StartsWith(day, StringComparison.Ordinal)) counts.entries++;
        // The latest entry and exit are found across all days by ordinal comparison, which is
        // chronological only for the fixed-width `ParkingTime` format.
        if (counts.latestEntry == null || string.CompareOrdinal(item.time, counts.latestEntry.time) > 0)
          counts.latestEntry = item;
      }
      if (IsCountedParkingExit(item))
      {
        if (item.time.StartsWith(day, StringComparison.Ordinal)) counts.exits++;
        if (counts.latestExit == null || string.CompareOrdinal(item.time, counts.latestExit.time) > 0)
          counts.latestExit = item;
      }
    }
    // Storing the counts lets later calls for the same day skip the scan.
    return data.statusCounts = counts;
  }
}
