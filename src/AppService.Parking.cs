using System;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Globalization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using NetSDKCS;
using System.Windows.Forms;

internal partial class AppService : IDisposable
{
    // One bounded page; the browser never enumerates entire histories.
    object ReadParkingMonitorPlates(Dictionary<string, object> body) {
        string kind = S(body, "kind");
        int offset = I(body, "offset", 0);
        // Offset must be a whole page of 20, and kind is one of the three lists.
        if ((kind != "inside" && kind != "entries" && kind != "exits") || offset < 0 || offset % 20 != 0) throw new Exception("Invalid report page.");
        ParkingStore d = parking;
        // With no store loaded yet, it is loaded under the gate.
        if (d == null) lock (parkingGate) d = ParkingData();
        if (kind == "inside") {
            IEnumerable<ParkingVisit> active = d.visits.Where(v => v.status == "Inside");
            // Offset is clamped to the start of the last page. With 45 rows, 60 becomes 40; with 0
            // rows it becomes 0.
            int total = active.Count(); offset = Math.Min(offset, Math.Max(0, total - 1) / 20 * 20);
            return new {
                total = total, offset = offset, pageSize = 20,
                records = active.OrderByDescending(v => v.entry, StringComparer.Ordinal).ThenBy(v => v.id, StringComparer.Ordinal).Skip(offset).Take(20)
                    .Select(v => new { plate = v.plate, entryTime = v.entry }).ToArray()
            };
        }
        string day = ParkingHostDay();
        IEnumerable<ParkingEvent> events = d.events.Where(e => e.time.StartsWith(day, StringComparison.Ordinal)
            && (kind == "entries" ? IsCountedParkingEntry(e) : IsCountedParkingExit(e)));
        int total2 = events.Count(); offset = Math.Min(offset, Math.Max(0, total2 - 1) / 20 * 20);
        // Newest first, with id breaking ties so rows don't shift between pages.
        IEnumerable<ParkingEvent> page = events.OrderByDescending(e => e.time, StringComparer.Ordinal).ThenBy(e => e.id, StringComparer.Ordinal).Skip(offset).Take(20);
        if (kind == "entries") return new { total = total2, offset = offset, pageSize = 20, records = page.Select(e => new { plate = e.plate, entryTime = e.time }).ToArray() };
        // An exit row shows the paired entry time stored on the event.
        return new { total = total2, offset = offset, pageSize = 20, records = page.Select(e => new { plate = e.plate, entryTime = e.entryTime, exitTime = e.time }).ToArray() };
    }

    static void ParkingReportRange(Dictionary<string, object> body, out DateTime from, out DateTime to, out string plate, out int offset) {
        // Years up to 9998 are accepted, so AddDays(1) below cannot pass DateTime.MaxValue.
        if (!DateTime.TryParseExact(S(body, "start"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out from)
            || !DateTime.TryParseExact(S(body, "end"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out to)
            || to < from || to.Year >= 9999) throw new Exception("Choose a valid date range.");
        // The end becomes an exclusive bound at midnight after the chosen last day.
        to = to.AddDays(1); // inclusive end date
        plate = ParkingPlate(S(body, "plate"));
        offset = I(body, "offset", 0);
        if (offset < 0 || offset > 10000000) throw new Exception("Invalid report page.");
    }

    object ReadParkingAccounting(Dictionary<string, object> body, UserSession user) {
        DateTime from, to; string plate; int offset;
        ParkingReportRange(body, out from, out to, out plate, out offset);
        ParkingStore d = parking;
        if (d == null) lock (parkingGate) d = ParkingData();
        return ParkingAccountingReport(d, from, to, plate, offset, CanRecordParkingPayment(user));
    }

    object ParkingAction(string path, Dictionary<string, object> b, UserSession user) {
        if (path == "/api/parking/demo") {
            // The data plane enforces exact Demo/Admin; never rely on
            // intentionally spoofable browser headers as the only gate.
            if (!demo || user.role != "admin") throw new Exception("Synthetic plate tests are available only in Demo mode for Admin.");
            // Serialize every demo write against the real transaction path,
            // including concurrent entry simulations.
            lock (parkingGate) {
                ParkingStore d = Json().Deserialize<ParkingStore>(Json().Serialize(ParkingData()));
                string direction = S(b, "direction");
                if (direction != "entry" && direction != "exit") throw new Exception("Choose Entry or Exit.");
                string plate; DateTime time;
                if (direction == "entry") {
                    plate = "TEST-" + Guid.NewGuid().ToString("N").Substring(0, 5).ToUpperInvariant();
                    // The entry is backdated 90 minutes so the matching demo exit has a chargeable
                    // stay.
                    time = DateTime.Now.AddMinutes(-90);
                } else {
                    ParkingVisit x = d.visits.Where(v => v.status == "Inside" && v.plate.StartsWith("TEST-")).OrderByDescending(v => v.entry).FirstOrDefault();
                    if (x == null) throw new Exception("Simulate an entry first.");
                    plate = x.plate; time = DateTime.Now;
                }
                ParkingEvent e = new ParkingEvent { id = Guid.NewGuid().ToString("N"), plate = plate, direction = direction, time = ParkingTime(time), camera = "DEMO " + direction, photoNote = "Synthetic test — no camera image" };
                ParkingApply(d, e);
                // A demo visit gets a copy of the current tariff, not the one in force at its
                // backdated entry.
                if (direction == "entry") { ParkingVisit vv = d.visits.Find(v => v.id == e.id); if (vv != null) vv.tariff = Json().Deserialize<ParkingTariff>(Json().Serialize(d.settings.tariff)); }
                ProtectedLocalFile.Write(ParkingPath, Json().Serialize(d)); parking = d;
                parkingGeneration++;
                return new { record = e };
            }
        }
        if (path == "/api/parking/settings") return SaveParkingSettings(b, user);
        if (path == "/api/parking/pay") return RecordParkingPayment(b, user);
        if (path == "/api/parking/photo") return ParkingPhoto(S(b, "id"));
        if (path == "/api/parking/report") return ReadParkingAccounting(b, user);
        if (path == "/api/parking/plates") return ReadParkingMonitorPlates(b);
        // ParkingScan runs before the gate is taken, then the request falls through to the status
        // reply.
        if (path == "/api/parking/scan") { if (user.role != "admin") throw new Exception("Only Admin can synchronize archives."); ParkingScan(); }

        lock (parkingGate) {
            ParkingStore d = ParkingData();
            // Occupancy stays with monitoring and fee totals stay with
            // monitoring or accounting.
            bool monitor = Accounts.CanRegister(user), accountant = Accounts.Can(user, "accounting");
            if (path == "/api/parking/status" || path == "/api/parking/scan") {
                string day = ParkingHostDay(); ParkingStatusCounts counts = ParkingCounts(d, day);
                // Entry details are shown only when some camera is set to entry and none to exit.
                bool showEntries = d.settings.roles.Values.Contains("entry") && !d.settings.roles.Values.Contains("exit");
                return new { accountingDay = day, cameraPaused = cameraConnectionsPaused, settings = d.settings, imageStreams = new Dictionary<string, string>(parkingImageStatus),
                    lastSync = parkingLastSync, error = parkingError, scanning = parkingScanning != 0,
                    inside = monitor ? counts.inside : 0, todayEntries = monitor ? counts.entries : 0, todayExits = monitor ? counts.exits : 0,
                    todayTotal = monitor || accountant ? counts.total : 0m,
                    latest = monitor && counts.latestExit != null ? new object[] { ParkingEventReply(d, counts.latestExit, true, CanRecordParkingPayment(user)) } : new object[0], entryOnly = showEntries,
                    latestEntry = monitor && showEntries && counts.latestEntry != null ? ParkingEventReply(d, counts.latestEntry, true) : null };
            }
            if (path == "/api/parking/events") {
                DateTime from, to; string plate; int offset; ParkingReportRange(b, out from, out to, out plate, out offset);
                string first = ParkingTime(from), last = ParkingTime(to);
                // Times are compared as strings in the half-open range [first, last). An empty
                // plate matches every event; otherwise the normalized plate must contain it.
                var events = d.events.Where(e => string.CompareOrdinal(e.time, first) >= 0 && string.CompareOrdinal(e.time, last) < 0 && (plate == "" || ParkingPlate(e.plate).Contains(plate))).OrderByDescending(e => e.time, StringComparer.Ordinal).ToList();
                // An offset past the end gives an empty page with hasMore false.
                return new { total = events.Count, offset = offset, hasMore = offset + PageSize < events.Count, records = events.Skip(offset).Take(PageSize).Select(e => ParkingEventReply(d, e, monitor || accountant)).ToArray() };
            }
        }
        throw new Exception("Unknown parking action.");
    }

    static string ParkingEventKey(string camera, DateTime time, string plate) {
        // The same camera, time and normalized plate always give the same 64-character hex id.
        // Live and archive reads of one capture collide on it.
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(camera + "|" + ParkingTime(time) + "|" + ParkingPlate(plate)))).Replace("-", "");
    }

    // Exact no-plate words, not substrings — never merge unreadable reads.
    static bool ParkingRecognizedPlate(string plate) {
        string k = ParkingPlate(plate);
        return k.Length > 0 && !new[] { "UNKNOWN", "NOPLATE", "NA", "UNRECOGNIZED", "无牌车", "無牌車", "无车牌" }.Contains(k);
    }

    void ParkingRememberReading(Cam camera, string plate, DateTime time) {
        // Unrecognized plates are dropped before the lock is taken.
        if (!ParkingRecognizedPlate(plate)) return;
        lock (parkingGate) {
            // A reboot can recover unexpired cached plates while the
            // expired license still blocks live applications. Use the
            // same contract on both hot paths.
            if (!HasActiveBusinessLicense()) return;
            ParkingStore d = ParkingData();
            string role; d.settings.roles.TryGetValue(camera.id, out role);
            // Fresh reads are observed even when the camera is off, unassigned or paused. With no
            // role the direction is "off".
            if (Math.Abs((DateTime.Now - time).TotalMinutes) <= 5.0) ParkingObserveBlocked(new ParkingEvent { id = ParkingEventKey(camera.id, time, plate), plate = plate, cameraId = camera.id, camera = camera.name, time = ParkingTime(time), direction = role ?? "off" }, true);
            if (cameraConnectionsPaused || !d.settings.enabled || string.IsNullOrEmpty(role) || role == "off") return;
            // Disconnected or mid-retention cameras emit old receipt times. Never
            // settle occupancy with backdated events, even inside the checkpoint skew.
            if (Math.Abs((DateTime.Now - time).TotalMinutes) > 5.0) { parkingImageStatus[camera.id] = "Camera clock differs from this computer; synchronize the clocks."; return; }
            if (d.settings.start != "" && time < ParkingDate(d.settings.start)) return;
            // A key already stored means this capture was recorded, live or from an archive.
            string key = ParkingEventKey(camera.id, time, plate); if (d.ReadIndex().events.ContainsKey(key)) return;
            // The same snapshot may arrive on several workers. Copy the small
            // store, resolve the transition, then publish one immutable value
            // so no bill, entry or exit event can be lost.
            ParkingStore draft = d.CopyForTraffic();
            ParkingEvent e = new ParkingEvent { id = key, cameraId = camera.id, camera = camera.name, plate = plate, time = ParkingTime(time), direction = role, photoNote = "Waiting for this event image" };
            // Set only when some stored event is strictly later; then the draft is replayed in
            // time order.
            bool lateEvent = draft.events.Any(x => string.CompareOrdinal(x.time, e.time) > 0);
            ParkingApply(draft, e);
            // Chronologically earlier than already stored events: replay so
            // pairing and finalized charges match event-time order.
            if (lateEvent) ParkingReconcile(draft);
            ParkingAttachImage(e);
            // The store is written to disk before it is published. If the write throws, the
            // previous store stays live.
            ProtectedLocalFile.Write(ParkingPath, Json().Serialize(draft));
            parking = draft;
            ParkingObserveBlocked(e, true);
            ObserveParkingDebtPhoto(draft, e);
            parkingBackupPending = true;
        }
    }

    static ParkingTariff ParkingTariffAt(ParkingSettings settings, DateTime time) {
        ParkingTariffPeriod selected = settings.tariffHistory
            .Where(p => ParkingDate(p.from) <= time)
            .OrderByDescending(p => p.from)
            .FirstOrDefault();
        // With no period starting at or before this time, the current tariff applies. A copy is
        // returned so later edits don't change stored visits.
        ParkingTariff source = selected == null ? settings.tariff : selected.tariff;
        return new ParkingTariff { freeMinutes = source.freeMinutes, mode = source.mode, amount = source.amount };
    }

    // Returns the created open session, if this event opened one.
    ParkingVisit ParkingApply(ParkingStore d, ParkingEvent e, ParkingReplay replay = null) {
        // Serialized by ParkingReconcile while rebuilding on-device data;
        // concurrent camera handlers use the bounded fresh-store guard.
        if (replay == null ? d.events.Any(x => x.id == e.id) : !replay.ids.Add(e.id)) return null;
        // This mutation is not hidden inside the small bounded settings
        // accessor, so bypass it and retire any request-scoped snapshot.
        d.InvalidateTrafficReads();
        DateTime t = ParkingDate(e.time);
        string normalized = ParkingPlate(e.plate);
        // Unreadable plates are kept for review and never open or close a visit.
        if (normalized == "" || new[] { "UNKNOWN", "NOPLATE", "N/A" }.Contains(normalized)) {
            e.status = "Unreadable plate - review"; d.events.Add(e); return null;
        }
        if (ParkingSettledTime(d, normalized, e.time)) {
            // A historical or offline archive replay may arrive after a
            // customer has paid. Preserve the event for audit, but do not
            // reopen a settled session or reclassify the known payment.
            e.status = ParkingLatePaymentReview; d.events.Add(e); return null;
        }
        ParkingEvent latest; ParkingVisit open = null;
        if (replay == null) {
            // Persistent arrival order is authoritative. Never reject a true
            // chronological payment because a delayed archive/photo exists;
            // duplicate retries are bounded by identical plate and direction.
            string earliest = ParkingTime(new DateTime(Math.Max(0, t.Ticks - 300000000L)));
            latest = d.events.Where(x => string.CompareOrdinal(x.time, earliest) >= 0 && string.CompareOrdinal(x.time, e.time) <= 0 && x.status != "Duplicate read" && x.status != ParkingLatePaymentReview && ParkingPlate(x.plate) == normalized).OrderByDescending(x => x.time, StringComparer.Ordinal).FirstOrDefault();
            open = d.visits.Where(v => v.status == "Inside" && string.CompareOrdinal(v.entry, e.time) <= 0 && ParkingPlate(v.plate) == normalized).OrderByDescending(v => v.entry, StringComparer.Ordinal).FirstOrDefault();
        } else {
            replay.latest.TryGetValue(normalized, out latest);
            replay.open.TryGetValue(normalized, out open);
        }
        // A repeat in the same direction under 30 seconds is kept but only marked. An entry 29 s
        // after an entry is a duplicate; at 30 s it goes on and becomes "Already inside - review".
        if (latest != null && latest.direction == e.direction && (t - ParkingDate(latest.time)).TotalSeconds < 30) { e.status = "Duplicate read"; d.events.Add(e); return null; }

        ParkingVisit created = null;
        if (e.direction == "entry") {
            // A second entry while inside is recorded and linked to the open visit, but opens
            // nothing.
            if (open != null) { e.status = "Already inside - review"; e.sessionId = open.id; }
            else {
                // An arrival crossing an effective schedule keeps that
                // schedule. A later card/currency change cannot silently
                // reprice a car already parked.
                created = new ParkingVisit { id = e.id, plate = e.plate, entry = e.time, entryCamera = e.camera, tariff = ParkingTariffAt(d.settings, t), feeExempt = ParkingFeeExempt(e.plate, t) };
                e.feeExempt = created.feeExempt;
                d.visits.Add(created); e.sessionId = created.id; e.status = "Entered";
                if (replay != null) replay.open[normalized] = created;
            }
        } else {
            // An exempt plate with no matching entry is recorded at zero instead of flagged.
            if (open == null) { e.status = "No matching entry - review"; if (ParkingFeeExempt(e.plate, t)) { e.feeExempt = true; e.amount = 0m; e.status = "Exempt - Allowlist"; } }
            else {
                open.exit = e.time; open.exitCamera = e.camera; open.minutes = (t - ParkingDate(open.entry)).TotalMinutes;
                // Exemption at either entry or exit frees the visit.
                open.feeExempt = open.feeExempt || ParkingFeeExempt(e.plate, t);
                open.amount = open.feeExempt ? 0m : ParkingCharge(ParkingDate(open.entry), t, open.tariff); e.feeExempt = open.feeExempt;
                open.status = "Calculated"; e.amount = open.amount; e.entryTime = open.entry; e.durationMinutes = open.minutes; e.sessionId = open.id;
                e.status = open.feeExempt ? "Exempt - Allowlist" : "Calculated";
                if (replay != null) replay.open.Remove(normalized);
            }
        }
        d.events.Add(e);
        if (replay != null) replay.Remember(e, normalized);
        return created;
    }

    void ParkingReconcile(ParkingStore d) {
        d.InvalidateTrafficReads();
        Dictionary<string, ParkingVisit> finalized = d.visits.Where(v => v.status == "Calculated").ToDictionary(v => v.id);
        // Visit ids must be unique, or ToDictionary throws.
        var sessionTariffs = d.visits.ToDictionary(v => v.id, v => v.tariff);
        // At equal times exits sort before entries, so a car leaving and one arriving in the same
        // second close the old visit before opening a new one.
        var ordered = d.events.OrderBy(e => e.time).ThenBy(e => e.direction == "exit" ? 0 : 1).ToList();
        d.events = new List<ParkingEvent>();
        // Keep settled history and rematch every other entry.
        d.visits = finalized.Values.Where(v => ParkingSettledTime(d, ParkingPlate(v.plate), v.exit)).ToList();
        var replay = new ParkingReplay();
        foreach (ParkingEvent e in ordered) {
            string normalized = ParkingPlate(e.plate);
            // Settled events pass through unchanged but still feed the replay state, so later
            // events see them as the latest read.
            if (ParkingSettledTime(d, normalized, e.time)) {
                d.events.Add(e);
                replay.ids.Add(e.id);
                replay.Remember(e, normalized);
                continue;
            }
            e.status = "";
            // Derived fields are cleared so ParkingApply recomputes them from event order alone.
            e.amount = null; e.feeExempt = false; e.sessionId = ""; e.entryTime = ""; e.durationMinutes = null;
            ParkingVisit created = ParkingApply(d, e, replay);
            ParkingTariff tariff;
            // A visit reopened from the same entry event gets back the tariff it held before the
            // replay, not a fresh lookup.
            if (created != null && sessionTariffs.TryGetValue(e.id, out tariff)) created.tariff = tariff;
        }
        ILookup<string, ParkingEvent> sessionEvents = d.events.Where(e => e.direction == "exit").ToLookup(e => e.sessionId, StringComparer.Ordinal);
        foreach (ParkingVisit v in d.visits.Where(v => v.status == "Calculated"))
            if (finalized.TryGetValue(v.id, out var old) && old.entry == v.entry && old.exit == v.exit) {
                v.feeExempt = old.feeExempt;
                v.amount = old.amount;
                foreach (ParkingEvent e in sessionEvents[v.id]) {
                    e.feeExempt = v.feeExempt;
                    e.amount = v.amount;
                    e.status = v.feeExempt ? "Exempt - Allowlist" : "Calculated";
                }
            }
    }

    List<ParkingEvent> ParkingCameraEvents(ParkingStore draft, Cam camera, string role, DateTime until, Func<string, bool> known) {
        List<ParkingEvent> updates = new List<ParkingEvent>();
        // One archive may report the same plate twice; apply the richest
        // single read once without delaying the checkpoint or losing rows.
        HashSet<string> pending = new HashSet<string>(StringComparer.Ordinal);
        // Reading starts 5 minutes before the checkpoint, or before the start setting if there is
        // none. Reads repeated in that overlap are dropped by key.
        DateTime pageStart = ParkingDate(draft.checkpoints.ContainsKey(camera.id) ? draft.checkpoints[camera.id] : draft.settings.start).AddMinutes(-5);
        while (pageStart < until) {
            // Pages cover one day at most; the last is clipped to until.
            DateTime pageUntil = pageStart.AddDays(1); if (pageUntil > until) pageUntil = until;
            var read = ReadBusinessStoredArchive(camera, "snapshots", pageStart, pageUntil, "", true);
            // Never advance a checkpoint across a gap. Cached rows are useful
            // while the camera is offline, but an interpolated range is not complete.
            if (read.storedOnly || !read.receivedComplete) throw new Exception("Archive is incomplete; checkpoint was not advanced. " + read.warning);
            foreach (var row in read.rows) {
                string plate = Value(row, "PlateNumber");
                if (!ParkingRecognizedPlate(plate)) continue;
                DateTime t;
                // Camera archives are sometimes local, time-only, or otherwise
                // inaccurate. Never stamp/delete them with the server day range.
                if (!DateTime.TryParse(Value(row, "CapturedAt"), out t) || t < pageStart || t > pageUntil) throw new Exception("Archive time is invalid.");
                if (t < ParkingDate(draft.settings.start)) continue;
                string key = ParkingEventKey(camera.id, t, plate);
                if (known(key)) continue;
                // Within one pass only the first row for a key is kept.
                if (!pending.Add(key)) continue;
                ParkingEvent e = new ParkingEvent { id = key, cameraId = camera.id, camera = camera.name, plate = plate, time = ParkingTime(t), direction = role };
                ParkingCapture(camera, row.ToDictionary(pair => pair.Key, pair => (object)pair.Value), e);
                updates.Add(e);
            }
            if (pageUntil == until) break;
            pageStart = pageUntil;
        }
        return updates;
    }

    // An archive row carries no image of its own. A live image buffered for the same capture is
    // attached; otherwise the debt-photo worker fetches the recorded image when a debt needs it.
    void ParkingCapture(Cam camera, Dictionary<string, object> row, ParkingEvent e) { e.photoNote = "No recorded image"; ParkingAttachImage(e); }

    void ParkingScan() {
        // The archive sync runs only with a licence, while not stopping and while camera
        // connections are not paused.
        if (!HasActiveBusinessLicense() || stopped || cameraConnectionsPaused) return;
        ParkingSync();
    }

    // Reads each entry and exit camera's archive since its checkpoint and applies the new reads
    // as ParkingRememberReading applies a live one. One pass runs at a time. A camera that fails
    // keeps its checkpoint, and its error is shown in status.
    void ParkingSync() {
        if (System.Threading.Interlocked.CompareExchange(ref parkingScanning, 1, 0) != 0) return;
        try {
            ParkingStore d; int generation; List<Cam> selected;
            lock (parkingGate) { d = ParkingData(); generation = parkingGeneration; }
            if (!d.settings.enabled) return;
            lock (gate) selected = cameras.Where(c => d.settings.roles.ContainsKey(c.id) && d.settings.roles[c.id] != "off").Select(c => Json().Deserialize<Cam>(Json().Serialize(c))).ToList();
            Dictionary<string, string> checkpoints = new Dictionary<string, string>(d.checkpoints);
            List<ParkingEvent> found = new List<ParkingEvent>(); List<string> errors = new List<string>();
            foreach (Cam camera in selected) {
                try {
                    // The end stays behind the camera clock, so the newest part of the archive is
                    // never left as a gap that would stop the checkpoint.
                    DateTime until = (ReadBusinessArchiveClock(camera, "snapshots") ?? DateTime.Now).AddSeconds(-5);
                    found.AddRange(ParkingCameraEvents(d, camera, d.settings.roles[camera.id], until, k => d.ReadIndex().events.ContainsKey(k)));
                    checkpoints[camera.id] = ParkingTime(until);
                } catch (Exception e) { errors.Add(camera.name + ": " + e.Message); }
            }
            lock (parkingGate) {
                // A settings change, restore, reset, payment or licence release during the read
                // discards this pass; the next pass reads again from the stored checkpoints.
                if (parkingGeneration != generation) return;
                ParkingStore current = ParkingData();
                ParkingStore draft = found.Count == 0 ? current.CopyWithCheckpoints(checkpoints) : current.CopyForTraffic();
                draft.checkpoints = checkpoints;
                found = found.OrderBy(e => e.time, StringComparer.Ordinal).ThenBy(e => e.direction == "exit" ? 0 : 1).ToList();
                bool lateEvent = found.Count > 0 && draft.events.Any(x => string.CompareOrdinal(x.time, found[0].time) > 0);
                foreach (ParkingEvent e in found) ParkingApply(draft, e);
                if (lateEvent) ParkingReconcile(draft);
                ProtectedLocalFile.Write(ParkingPath, Json().Serialize(draft));
                parking = draft;
                foreach (ParkingEvent e in found) { ParkingObserveBlocked(e, false); ObserveParkingDebtPhoto(draft, e); }
                if (found.Count > 0) parkingBackupPending = true;
                if (errors.Count == 0) parkingLastSync = ParkingTime(DateTime.Now);
                parkingError = string.Join(" ", errors);
            }
            // Traffic recorded under parkingGate leaves its backup pending. It is taken here,
            // outside that lock, when automatic backup is on.
            if (parkingBackupPending && ReadBackupState().automatic) { parkingBackupPending = false; try { SaveApplicationSnapshot(); } catch { parkingBackupPending = true; throw; } }
        } finally { System.Threading.Interlocked.Exchange(ref parkingScanning, 0); }
    }

    object ParkingReadArchive(Cam camera, Dictionary<string, object> query) { return Archive(camera, query); }
}
