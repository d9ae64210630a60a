/*
 * Keeps a store of Blocklist and Allowlist plates in a protected local file, serves the admin and
 * monitor API actions for it, and records alerts when a camera sees a blocked plate. Reads use the
 * cached instance from BlockedData. Edits work on a deep copy from BlockedCopy, and SaveBlocked
 * validates that copy, writes it and only then installs it as the cache. Camera events enter
 * through ParkingObserveBlocked, which adds a deduplicated and throttled alert for active
 * Blocklist matches. Shared state is guarded by blockedGate, and the alerts listing takes
 * parkingGate before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

internal partial class AppService : IDisposable
{
    /// <summary>
    /// Throws on the first bad item. Plate ids must be unique 32-character lowercase hex, and
    /// normalized keys must be unique across both lists and must equal ParkingPlate of the stored
    /// plate. A plate may have only one target per camera. The ParkingDate calls only run the
    /// parser, and their results are used just to order exemption periods.
    /// </summary>
    static void ValidateBlockedStore(ParkingBlockedStore value)
    {
        if (value == null || value.format != 1 || value.plates == null ||
            value.alerts == null || value.sequence < 0 || value.plates.Count > 10000 ||
            value.alerts.Count > 300) throw new Exception("Blocked plate data is invalid. Restore its backup.");
        // The ids set is reused after the plate loop to check that each alert's blockId names a
        // plate in this store.
        var ids = new HashSet<string>(); var keys = new HashSet<string>();
        foreach (var p in value.plates)
            if (p == null || !Regex.IsMatch(p.id ?? "", "^[a-f0-9]{32}$") || !ids.Add(p.id) ||
                !keys.Add(p.key) || !new[] { "Allowlist", "Blocklist" }.Contains(p.list) || p.exemptions == null ||
                p.key != ParkingPlate(p.plate) || string.IsNullOrEmpty(p.key) ||
                p.plate.Length > 128 || p.reason == null || p.reason.Length > 500 || p.targets == null ||
                p.targets.Select(t => t.cameraId).Distinct().Count() != p.targets.Count)
                throw new Exception("Blocked plate data is invalid. Restore its backup.");
            else {
                ParkingDate(p.created); ParkingDate(p.updated);
                // An empty lastRequest means no request has been made, so it is not parsed.
                if (p.lastRequest != "") ParkingDate(p.lastRequest);
                foreach (var period in p.exemptions) {
                    if (period == null) throw new Exception("Invalid fee exemption period.");
                    var start = ParkingDate(period.from);
                    // An empty "to" marks an open period. Otherwise the end may equal the start
                    // but must not come before it.
                    if (period.to != "" && ParkingDate(period.to) < start)
                        throw new Exception("Invalid fee exemption period.");
                }
                foreach (var t in p.targets)
                    if (t == null || !new[] { "pending", "sending", "sent", "failed", "removed" }.Contains(t.status) ||
                        t.before == null || t.before.Length > 1048576 || t.expected == null ||
                        t.expected.Length > 1048576) throw new Exception("Blocked camera delivery data is invalid.");
            }
        // Each alert sequence must lie between 1 and the store's counter, which
        // ParkingObserveBlocked increments once per new alert.
        foreach (var a in value.alerts)
            if (a == null || !Regex.IsMatch(a.id ?? "", "^[A-F0-9]{64}$") ||
                !Regex.IsMatch(a.eventId ?? "", "^[A-F0-9]{64}$") || a.sequence < 1 ||
                a.sequence > value.sequence || !ids.Contains(a.blockId))
                throw new Exception("Blocked plate alert data is invalid.");
    }

    /// <summary>
    /// Loads lazily on the first call and caches the result. If the file is missing, a new store is
    /// used, and it still goes through validation. If validation throws, the cache stays null, so
    /// the next call tries the load again.
    /// </summary>
    ParkingBlockedStore BlockedData() {
        if (blockedStore != null) return blockedStore;
        var loaded = ProtectedLocalFile.Exists(BlockedPath)
            ? Json().Deserialize<ParkingBlockedStore>(ProtectedLocalFile.Read(BlockedPath)) : new ParkingBlockedStore();
        ValidateBlockedStore(loaded); blockedStore = loaded;
        return loaded;
    }

    ParkingBlockedStore BlockedCopy() {
        // A JSON round trip gives a detached copy, so edits do not touch the cached store until
        // SaveBlocked accepts them.
        return Json().Deserialize<ParkingBlockedStore>(Json().Serialize(BlockedData()));
    }

    /// <summary>
    /// Validation comes before the write, and the write comes before the cache swap. If either step
    /// throws, the previous cached store stays in place and blockedError is not cleared.
    /// </summary>
    void SaveBlocked(ParkingBlockedStore next) {
        ValidateBlockedStore(next);
        ProtectedLocalFile.Write(BlockedPath, Json().Serialize(next));
        blockedStore = next; blockedError = "";
    }

    void ClearBlockedCache() {
        ClearArchiveSearches();
        lock (blockedGate) { blockedStore = null; blockedError = ""; }
    }

    /// <summary>
    /// Viewing blocked alerts and photos uses the same permission check as Accounts.CanRegister.
    /// </summary>
    bool CanSeeBlockedAlerts(UserSession user) {
        return Accounts.CanRegister(user);
    }

    /// <summary>
    /// The client reply leaves out each target's before, expected and identity payloads.
    /// </summary>
    object BlockedReply(ParkingBlockedPlate p) {
        return new {
            id = p.id, list = p.list, plate = p.plate, reason = p.reason,
            revision = p.revision, active = p.active, created = p.created,
            updated = p.updated, actor = p.actor, progress = PolicyProgress(p),
            cameras = p.targets.Select(t => new { cameraId = t.cameraId, camera = t.camera,
                status = t.status, error = t.error, sentAt = t.sentAt, applied = t.applied }).ToArray()
        };
    }

    /// <summary>
    /// The photo and alerts routes need only monitor permission. Every later route is admin-only.
    /// </summary>
    object ParkingBlockedAction(string path, Dictionary<string, object> b, UserSession user) {
        if (path == "/api/parking/blocked/photo") {
            if (!CanSeeBlockedAlerts(user)) throw new Exception("Parking monitor permission is required.");
            return ReadBlockedPhoto(b);
        }
        if (path == "/api/parking/blocked/alerts") {
            if (!CanSeeBlockedAlerts(user)) throw new Exception("Parking monitor permission is required.");
            // The locks are taken as parkingGate first and then blockedGate, because ParkingData
            // is read inside.
            lock (parkingGate) lock (blockedGate) {
                try {
                    var data = BlockedData();
                    // The five-minute cutoff is compared as ordinal strings, so it depends on
                    // ParkingTime text sorting in time order.
                    var since = ParkingTime(DateTime.Now.AddMinutes(-5));
                    // An alert is shown only while its plate is still an active Blocklist entry at
                    // the same revision. Unblocking or editing the plate therefore hides its
                    // earlier alerts. At most the 20 highest sequences are returned.
                    var alerts = data.alerts.Where(a => string.CompareOrdinal(a.observed, since) >= 0 &&
                        data.plates.Any(p => p.id == a.blockId && p.active && p.list == "Blocklist" &&
                        p.revision == a.revision)).OrderByDescending(a => a.sequence).Take(20)
                        .Select(a => {
                            // Photo fields come from the event currently stored, when it still
                            // exists, and fall back to the copy kept on the alert.
                            var stored = ParkingData().events.Find(x => x.id == a.eventId);
                            return new { id = a.id, eventId = a.eventId, sequence = a.sequence,
                                plate = a.plate, camera = a.camera, time = a.time,
                                observed = a.observed, reason = a.reason, direction = a.direction,
                                photo = stored != null ? stored.photo : a.photo,
                                photoVersion = stored != null ? stored.photoVersion : a.photoVersion,
                                photoNote = stored != null ? stored.photoNote : a.photoNote };
                        })
                        .ToArray();
                    return new { records = alerts, error = blockedError, monitorErrors = blockedMonitorErrors.Values.ToArray() };
                } catch (Exception ex) {
                    // The real message is kept in blockedError for later replies, and the caller
                    // gets a generic text.
                    blockedError = ex.Message;
                    return new { records = new object[0], error = "Blocked plate alerts are unavailable. Contact Admin." };
                }
            }
        }
        if (user.role != "admin") throw new Exception("Only Admin can manage blocked plates.");
        if (path == "/api/parking/blocked/search") return SearchCameraPlates(b);
        if (path == "/api/parking/blocked/list") {
            // The query is normalized like stored keys and then matched as a substring of each
            // key.
            var query = ParkingPlate(S(b, "query")); var offset = I(b, "offset", 0);
            if (query.Length > 128 || offset < 0 || offset > 1000000) throw new Exception("Invalid search page.");
            lock (blockedGate) {
                var list = S(b, "list") == "Allowlist" ? "Allowlist" : "Blocklist";
                // Inactive plates stay listed while any camera target is not yet "sent" or still
                // has applied set, so unfinished removals remain visible.
                var all = BlockedData().plates.Where(p => p.list == list &&
                    (p.active || p.targets.Any(t => t.status != "sent" || t.applied)) &&
                    (query == "" || p.key.Contains(query))).OrderByDescending(p => p.updated).ToList();
                // Pages hold 25 records. For example, offset 25 with 60 matches returns records 25
                // to 49, and hasMore is true because 50 < 60.
                return new { policyVersion = 3, lastTransfer = LatestPolicyTransfer(BlockedData(), list),
                    cameraPaused = cameraConnectionsPaused, manualCameraAccess = manualCameraAccess,
                    records = all.Skip(offset).Take(25).Select(BlockedReply).ToArray(),
                    total = all.Count, offset = offset, hasMore = offset + 25 < all.Count,
                    error = blockedError };
            }
        }
        if (path == "/api/parking/blocked/save") return SaveParkingPlatePolicy(b, user);
        if (path == "/api/parking/blocked/unblock" || path == "/api/parking/blocked/retry") {
            if (S(b, "confirmed") != "yes") throw new Exception("Confirm this blocked plate change first.");
            lock (blockedGate) {
                // All edits go to a copy and become visible only when SaveBlocked succeeds below.
                var next = BlockedCopy();
                var p = next.plates.Find(x => x.id == S(b, "id"));
                // The revision acts as an optimistic check, so a stale client cannot overwrite a
                // newer edit.
                if (p == null || p.revision != S(b, "revision")) throw new Exception("This blocked plate changed. Refresh and reopen it.");
                if (p.targets.Any(t => t.status == "sending")) throw new Exception("Camera delivery is in progress. Wait before editing this plate.");
                var before = BlockedReply(p);
                // Unblock deactivates the plate, closes open Allowlist exemptions and issues a new
                // revision. Retry keeps the revision and only requeues delivery.
                if (path.EndsWith("unblock")) {
                    p.active = false;
                    if (p.list == "Allowlist")
                        foreach (var open in p.exemptions.Where(x => x.to == "")) open.to = ParkingTime(DateTime.Now);
                    p.revision = Guid.NewGuid().ToString("N"); p.updated = ParkingTime(DateTime.Now);
                }
                p.actor = user.username; p.lastRequest = ParkingTime(DateTime.Now);
                QueueBlockedTargets(p, cameras);
                // The history entry starts before the save. If SaveBlocked throws, HistoryEnd is
                // not reached and delivery is not scheduled.
                var transfer = HistoryStart(user.username, path.EndsWith("unblock") ? p.list == "Allowlist" ? "Remove fee exemption" : "Unblock entered plate" : "Retry " + p.list + " delivery",
                    null, p.plate, p.list, before, BlockedReply(p));
                SaveBlocked(next);
                HistoryEnd(transfer, "Completed", BlockedReply(p));
                ScheduleManualPolicyDelivery(p.id);
                return new { record = BlockedReply(p), message = p.active ? "Sending to all cameras." :
                    (p.list == "Allowlist" ? "Fee exemption removed. Removing Allowlist from all cameras." : "Unblocking on all cameras.") };
            }
        }
        throw new Exception("Unknown blocked plate action.");
    }

    /// <summary>
    /// Resets one target per configured camera to "pending" and creates missing targets. When a
    /// camera's identity differs from the stored one, its saved before and expected state is
    /// cleared. Targets for cameras not in the list are left unchanged.
    /// </summary>
    void QueueBlockedTargets(ParkingBlockedPlate p, IEnumerable<Cam> configured) {
        foreach (var c in configured) {
            var target = p.targets.Find(x => x.cameraId == c.id);
            if (target == null) { target = new ParkingBlockedTarget { cameraId = c.id }; p.targets.Add(target); }
            var wantedIdentity = BlockedIdentity(c);
            if (target.identity != "" && target.identity != wantedIdentity) {
                target.before = ""; target.beforeList = "";
                target.nativeVersion = ""; target.expected = "";
            }
            target.identity = wantedIdentity;
            target.camera = c.name; target.status = "pending"; target.error = "";
        }
    }

    void ParkingObserveBlocked(ParkingEvent e, bool live = false) {
        try {
            if (!HasActiveBusinessLicense()) return;
            var eventAge = DateTime.Now - ParkingDate(e.time);
            // Events more than five minutes in the past or future are ignored.
            if (Math.Abs(eventAge.TotalMinutes) > 5) return;
            lock (blockedGate) {
                var data = BlockedData();
                var match = data.plates.Find(x => x.active && x.list == "Blocklist" && x.key == ParkingPlate(e.plate));
                // Replayed (non-live) events older than the plate's last update are ignored.
                if (match == null || (!live && string.CompareOrdinal(e.time, match.updated) < 0)) return;
                // The key combines plate id, revision, event time, plate text and camera. The same
                // sighting therefore yields the same id, and the next line drops it as a
                // duplicate.
                var identity = ParkingEventKey(match.id + "|" + match.revision, ParkingDate(e.time), e.plate + "|" + e.cameraId);
                if (data.alerts.Any(a => a.id == identity)) return;
                var last = data.alerts.Where(a => a.blockId == match.id && a.revision == match.revision && a.cameraId == e.cameraId)
                    .OrderByDescending(a => a.sequence).FirstOrDefault();
                // This throttles repeats per plate revision and camera. A sighting at 12:00:20
                // after one at 12:00:00 is 20 seconds apart, under 30, so it is skipped.
                if (last != null && Math.Abs((ParkingDate(e.time) - ParkingDate(last.time)).TotalSeconds) < 30) return;
                var next = BlockedCopy();
                next.sequence++;
                next.alerts.Add(new ParkingBlockedAlert { id = identity, eventId = e.id,
                    blockId = match.id, revision = match.revision, plate = e.plate,
                    cameraId = e.cameraId, camera = e.camera, time = e.time, observed = ParkingTime(DateTime.Now),
                    direction = e.direction, reason = match.reason, sequence = next.sequence });
                while (next.alerts.Count > 300) next.alerts.RemoveAt(0);
                SaveBlocked(next);
                HistoryAppend(new HistoryEntry { id = Guid.NewGuid().ToString("N"),
                    time = DateTimeOffset.Now.ToString("o"), actor = "Camera",
                    action = "Blocked plate detected", camera = e.camera, cameraId = e.cameraId, plate = e.plate, list = "Blocklist", status = "Blocked",
                    after = new { time = e.time, direction = e.direction,
                        reason = match.reason, eventId = e.id } });
            }
        } catch {
            // Any failure, including a failed save, is swallowed so event handling continues, and
            // the alerts route reports it through blockedError.
            lock (blockedGate) blockedError = "Blocked plate alerts could not be saved. Contact Admin.";
        }
    }
}
