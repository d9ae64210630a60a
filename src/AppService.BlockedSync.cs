/*
 * Delivers blocked-plate jobs to the configured cameras and manages the parking capacity settings.
 * SyncBlockedPlates first reconciles each job's per-camera targets with a snapshot of the camera
 * list under blockedGate. It then claims one pending or sending target at a time, marks it sending
 * and delivers it outside the lock. A checkpoint callback persists intermediate state during
 * delivery, and the final status is written back only if the job revision and camera identity
 * still match. SendBlockedToCamera reads the camera's current registration, records the prior
 * state once, writes a block with a one-year lease or restores or removes it on unblock, and
 * verifies each write by reading it back. The capacity methods validate, report and persist the
 * capacity settings under parkingGate, with history recorded around each save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;

internal partial class AppService : IDisposable
{
    /// <summary>
    /// onlyId limits the run to one plate job; null processes every job. The method returns
    /// silently instead of throwing, so callers get no signal when a run is skipped.
    /// </summary>
    void SyncBlockedPlates(string onlyId = null)
    {
        // The CompareExchange test comes last so blockedSyncing is only set once every other check
        // has passed. If it were evaluated earlier and a later check returned, the flag would stay
        // at 1 forever, because this return is outside the try whose finally clears it.
        if ((cameraConnectionsPaused && !(manualCameraAccess && CameraTransport.PolicyWriteActive)) ||
            stopped || !HasActiveBusinessLicense() || Interlocked.CompareExchange(ref blockedSyncing, 1, 0) != 0)
        {
            return;
        }
        try
        {
            List<Cam> configured;
            // The JSON round trip gives a deep copy of the cameras taken under gate, so edits to
            // the camera list during a long sync do not affect this run.
            lock (gate) configured = cameras.Select(c => Json().Deserialize<Cam>(Json().Serialize(c))).ToList();
            bool changed;
            lock (blockedGate)
            {
                var data = BlockedCopy();
                changed = false;
                // Reconciliation: targets are created, reset or re-queued here, and the data is
                // saved only when a change was made.
                foreach (var job in data.plates.Where(p => onlyId == null || p.id == onlyId))
                {
                    foreach (var c in configured)
                    {
                        var target = job.targets.Find(t => t.cameraId == c.id);
                        // An active job with no target for this camera gets a new one. An inactive
                        // job with no target gets nothing, since there is nothing to undo.
                        if (job.active && target == null)
                        {
                            job.targets.Add(new ParkingBlockedTarget
                            {
                                cameraId = c.id,
                                camera = c.name,
                                identity = BlockedIdentity(c)
                            });
                            changed = true;
                        }
                        else if (target != null && target.identity != BlockedIdentity(c))
                        {
                            target.identity = BlockedIdentity(c);
                            target.before = "";
                            target.beforeList = "";
                            target.nativeVersion = "";
                            target.expected = "";
                            target.status = "pending";
                            changed = true;
                        }
                        else if (target != null && target.status == "sent" &&
                                 ((target.applied != job.active) || (job.active && target.leaseUntil != "" &&
                                  ParkingDate(target.leaseUntil) < DateTime.Now.AddDays(7))))
                        {
                            target.status = "pending";
                            changed = true;
                        }
                    }
                    // Targets whose camera is no longer configured are marked removed once. The
                    // continue keeps an already removed target from setting changed and forcing a
                    // save on every sync.
                    foreach (var target in job.targets.Where(t => !configured.Any(c => c.id == t.cameraId)))
                    {
                        if (target.status == "removed") continue;
                        target.status = "removed";
                        target.error = "Camera removed from Settings; its previous block could not be changed.";
                        changed = true;
                    }
                }
                if (changed) SaveBlocked(data);
            }
            foreach (var camera in configured)
            {
                // Each camera is drained in turn. The loop ends when no matching pending or
                // sending target remains, or when the app stops or the license lapses.
                while (!stopped && HasActiveBusinessLicense())
                {
                    ParkingBlockedPlate job;
                    ParkingBlockedTarget clientTarget;
                    lock (blockedGate)
                    {
                        var data = BlockedCopy();
                        job = data.plates.Find(p =>
                            (onlyId == null || p.id == onlyId) &&
                            p.targets.Any(t => t.cameraId == camera.id && (t.status == "pending" || t.status == "sending")));
                        if (job == null) break;
                        var target = job.targets.Find(t => t.cameraId == camera.id);
                        // The sending status is saved before any network work, so stored data
                        // shows the attempt even if the process dies during delivery.
                        target.status = "sending";
                        target.error = "";
                        SaveBlocked(data);
                        // The delivery works on a detached copy of the job. clientTarget can be
                        // mutated outside the lock without touching stored data until the final
                        // write-back.
                        job = Json().Deserialize<ParkingBlockedPlate>(Json().Serialize(job));
                        clientTarget = job.targets.Find(t => t.cameraId == camera.id);
                    }
                    try
                    {
                        // The delivery code calls checkpoint to persist before, beforeList,
                        // nativeVersion, expected and leaseUntil between camera steps. It throws
                        // to abort delivery when the app stopped or the license lapsed, or when
                        // the stored job's revision or this camera's identity no longer matches.
                        void checkpoint(ParkingBlockedTarget t)
                        {
                            if (stopped || !HasActiveBusinessLicense())
                            {
                                throw new Exception("Delivery paused. Reopen the application and retry.");
                            }
                            lock (blockedGate)
                            {
                                var durable = BlockedCopy();
                                var durableResult = durable.plates.Find(x => x.id == job.id && x.revision == job.revision);
                                var durableTarget = durableResult?.targets.Find(x => x.cameraId == camera.id && x.identity == BlockedIdentity(camera));
                                if (durableTarget == null)
                                {
                                    throw new Exception("Camera or blocked plate changed during delivery.");
                                }
                                durableTarget.before = t.before;
                                durableTarget.beforeList = t.beforeList;
                                durableTarget.nativeVersion = t.nativeVersion;
                                durableTarget.expected = t.expected;
                                durableTarget.leaseUntil = t.leaseUntil;
                                SaveBlocked(durable);
                            }
                        }
                        // On return the target counts as sent, and applied records whether the
                        // plate was left blocked or unblocked. Any exception, including one from
                        // checkpoint, marks the target failed with the exception's message.
                        SendParkingPolicyToCamera(camera, job, clientTarget, checkpoint);
                        clientTarget.status = "sent";
                        clientTarget.error = "";
                        clientTarget.applied = job.active;
                        clientTarget.sentAt = ParkingTime(DateTime.Now);
                    }
                    catch (Exception e)
                    {
                        clientTarget.status = "failed";
                        clientTarget.error = e.Message;
                    }
                    // The result is stored only into the same job revision and camera identity. If
                    // the job was edited meanwhile, this result is dropped and the newer
                    // revision's targets govern. Once written back, sent or failed replaces
                    // sending, so the loop's next search moves on.
                    lock (blockedGate)
                    {
                        var durable = BlockedCopy();
                        var durableJob = durable.plates.Find(x => x.id == job.id && x.revision == job.revision);
                        if (durableJob != null)
                        {
                            var idx = durableJob.targets.FindIndex(t => t.cameraId == camera.id && t.identity == BlockedIdentity(camera));
                            if (idx >= 0)
                            {
                                durableJob.targets[idx] = clientTarget;
                                SaveBlocked(durable);
                            }
                        }
                    }
                    // One history entry is recorded per attempt. Only sent counts as Completed;
                    // failures are logged as Unconfirmed with the error text.
                    var transfer = HistoryStart(job.actor, "Send " + job.list + " plate", camera, job.plate, job.list, null,
                        new { active = job.active, revision = job.revision });
                    HistoryEnd(transfer, clientTarget.status == "sent" ? "Completed" : "Unconfirmed",
                        new { status = clientTarget.status, active = job.active }, clientTarget.error);
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref blockedSyncing, 0);
        }
    }

    /// <summary>
    /// These are the same pause and license rules as the sync guard, but this method throws. It is
    /// called again right before each camera write, so a pause or license loss during a long
    /// delivery stops the next modification.
    /// </summary>
    void RequireBlockedWrite()
    {
        if (cameraConnectionsPaused && !(manualCameraAccess && CameraTransport.PolicyWriteActive))
        {
            throw new Exception("Camera connections are paused.");
        }
        if (stopped || !HasActiveBusinessLicense())
        {
            throw new Exception("Activate your license before sending blocked plates.");
        }
    }

    /// <summary>
    /// Mutates target in place and calls checkpoint after each meaningful step. Cameras that pass
    /// IsHik use the Hik calls; all others use CameraRpc with TrafficBlackList as the block list
    /// and TrafficRedList as the allow list.
    /// </summary>
    void SendBlockedToCamera(Cam c, ParkingBlockedPlate p, ParkingBlockedTarget target, Action<ParkingBlockedTarget> checkpoint)
    {
        if (demo) throw new Exception("Real camera delivery is unavailable in Demo mode.");
        RequireBlockedWrite();
        // A begin time of 2000-01-01 makes the block effective immediately. The cancel time one
        // year ahead is stored as leaseUntil, which the sync renews seven days before it expires.
        var beginTime = new DateTime(2000, 1, 1);
        var cancelTime = DateTime.Now.AddYears(1);
        target.leaseUntil = ParkingTime(cancelTime);
        if (IsHik(c))
        {
            // Rows are matched by the normalized plate against p.key. If more than one row
            // matches, the method refuses, since it cannot tell which registration to change.
            var rows = HikRead(c, "").Where(r => ParkingPlate(r.plate) == p.key).ToList();
            if (rows.Count > 1) throw new Exception("Multiple matching camera registrations. Review this plate before retrying.");
            var row = rows.FirstOrDefault();
            var current = row?.raw as Dictionary<string, object>;
            if (p.active)
            {
                // If a previous attempt stored a nativeVersion and the camera's version now
                // differs, delivery proceeds only when the record equals the body saved in
                // expected. That means the last write landed but its read-back was not recorded;
                // any other difference is treated as an outside change.
                if (current != null && target.nativeVersion != "" && RecordVersion(current) != target.nativeVersion &&
                    !(target.expected != "" && HikMatches(Json().Deserialize<Dictionary<string, object>>(target.expected), current, true)))
                {
                    throw new Exception("Camera registration changed outside this program. Review before retrying.");
                }
                // The prior state is captured only on the first attempt, when both fields are
                // empty. Absent marks that no record existed. It is checkpointed before any write
                // so that the restore data survives an interruption.
                if (target.before == "" && target.beforeList == "")
                {
                    if (current != null)
                    {
                        target.before = Json().Serialize(current);
                        target.beforeList = row.list;
                    }
                    else target.beforeList = "Absent";
                    checkpoint(target);
                }
                // An existing record is copied so its other fields are kept and only the time
                // window changes. A new record uses the plate for both RecNo and PlateNumber.
                var body = current == null ? new Dictionary<string, object> { { "RecNo", p.plate }, { "PlateNumber", p.plate }, { "MasterOfCar", "PB Block" } } : new Dictionary<string, object>(current);
                body["BeginTime"] = ParkingTime(beginTime);
                body["CancelTime"] = ParkingTime(cancelTime);
                // Saving expected before the write lets the version check above recognize this
                // program's own write on a retry.
                target.expected = Json().Serialize(body);
                checkpoint(target);
                RequireBlockedWrite();
                // The write adds a record when none existed and modifies one otherwise. It is then
                // read back and compared before the new version is recorded and expected is
                // cleared.
                HikWrite(c, body, "Blocklist", current == null ? "add" : "modify");
                var read = HikCurrent(c, "Blocklist", "", S(body, "PlateNumber"));
                if (!HikMatches(body, read, true)) throw new Exception("Camera accepted the block but read-back differs. Review before retrying.");
                target.nativeVersion = RecordVersion(read);
                target.expected = "";
                checkpoint(target);
            }
            else if (current != null)
            {
                // Unblocking acts only on a record currently in Blocklist. A record in any other
                // list is left untouched, and when there is no record there is nothing to do.
                if (row.list != "Blocklist") return;
                if (target.nativeVersion != "" && RecordVersion(current) != target.nativeVersion)
                {
                    throw new Exception("Camera registration changed outside this program. Review before unblocking.");
                }
                RequireBlockedWrite();
                // A prior Allowlist record is restored with a modify into Allowlist and verified.
                // Otherwise the plate is deleted and verified by reading it again, which must
                // return no rows.
                if (target.beforeList == "Allowlist" && target.before != "")
                {
                    var original = Json().Deserialize<Dictionary<string, object>>(target.before);
                    HikWrite(c, original, "Allowlist", "modify");
                    if (!HikMatches(original, HikCurrent(c, "Allowlist", "", S(original, "PlateNumber")), false))
                    {
                        throw new Exception("Original registration restoration was not verified.");
                    }
                }
                else
                {
                    HikConfirm(HikRequest(c, "PUT", "/ISAPI/Traffic/channels/1/DelLicensePlateAuditData?format=json",
                        Json().Serialize(new { deleteAllEnabled = false, licensePlate = new[] { row.plate } }), true));
                    if (HikRead(c, row.plate).Any()) throw new Exception("Camera unblock was not verified.");
                }
                // Clearing nativeVersion turns off the version check on a later block attempt.
                target.nativeVersion = "";
            }
            return;
        }
        using (var rpc = new CameraRpc(c, Password(c)))
        {
            // Records in both lists are matched by the normalized plate. A duplicate in either
            // list stops delivery before anything is written.
            var blackRecords = rpc.AllRecords("TrafficBlackList")
                .Where(r => ParkingPlate(S(r, "PlateNumber")) == p.key).ToList();
            var allowRecords = rpc.AllRecords("TrafficRedList")
                .Where(r => ParkingPlate(S(r, "PlateNumber")) == p.key).ToList();
            if (blackRecords.Count > 1 || allowRecords.Count > 1)
            {
                throw new Exception("Multiple matching camera registrations. Review this plate before retrying.");
            }
            var black = blackRecords.FirstOrDefault();
            var allow = allowRecords.FirstOrDefault();
            if (p.active)
            {
                if (black != null && target.nativeVersion != "" && RecordVersion(black) != target.nativeVersion &&
                    !(target.expected != "" && TransferMatches(Json().Deserialize<Dictionary<string, object>>(target.expected), black, "Blocklist")))
                {
                    throw new Exception("Camera registration changed outside this program. Review before retrying.");
                }
                if (target.before == "" && target.beforeList == "")
                {
                    // When the plate is in both lists, the allow record is kept as the prior
                    // state, since that is what an unblock restores.
                    if (allow != null || black != null) { target.before = Json().Serialize(allow ?? black); target.beforeList = allow != null ? "Allowlist" : "Blocklist"; }
                    else target.beforeList = "Absent";
                    checkpoint(target);
                }
                // The body is built from the block record, else the allow record, else a new
                // record. RecNo and CreateTime are stripped from it; an update passes the record
                // number separately.
                var body = black != null ? new Dictionary<string, object>(black) : allow != null ? new Dictionary<string, object>(allow) : new Dictionary<string, object> { { "PlateNumber", p.plate }, { "MasterOfCar", "PB Block" } };
                body.Remove("RecNo"); body.Remove("CreateTime"); body["BeginTime"] = ParkingTime(beginTime); body["CancelTime"] = ParkingTime(cancelTime);
                target.expected = Json().Serialize(body);
                checkpoint(target);
                RequireBlockedWrite();
                var updater = rpc.Instance("RecordUpdater", "TrafficBlackList");
                // Insert is used when no block record exists; otherwise the existing record is
                // updated by its RecNo.
                if (black == null) rpc.Call("RecordUpdater.insert", new { record = body }, updater);
                else rpc.Call("RecordUpdater.update", new { recno = Convert.ToInt32(black["RecNo"]), record = body }, updater);
                var read = rpc.Find("TrafficBlackList", "", S(body, "PlateNumber"));
                if (!TransferMatches(body, read, "Blocklist")) throw new Exception("Camera block read-back differs. Review before retrying.");
                target.nativeVersion = RecordVersion(read);
                target.expected = "";
                checkpoint(target);
                // The allow record is removed only after the block is verified and checkpointed,
                // and only if it is unchanged since it was read. A changed allow record throws but
                // leaves the verified block in place.
                if (allow != null)
                {
                    var freshAllow = rpc.Find("TrafficRedList", S(allow, "RecNo"), S(allow, "PlateNumber"));
                    if (freshAllow == null || RecordVersion(freshAllow) != RecordVersion(allow))
                    {
                        throw new Exception("Original registration changed. The verified block was kept; review both lists.");
                    }
                    RequireBlockedWrite();
                    var allowUpdater = rpc.Instance("RecordUpdater", "TrafficRedList");
                    rpc.Call("RecordUpdater.remove", new { recno = Convert.ToInt32(allow["RecNo"]) }, allowUpdater);
                    if (rpc.Find("TrafficRedList", S(allow, "RecNo"), S(allow, "PlateNumber")) != null)
                    {
                        throw new Exception("Allowlist removal was not verified. Review both lists.");
                    }
                }
            }
            else if (black != null)
            {
                // Unblock order: the original allow record is restored first (inserted if missing)
                // and verified, then the block is removed. A failed restore therefore leaves the
                // block in place rather than leaving the plate unregistered.
                if (target.nativeVersion != "" && RecordVersion(black) != target.nativeVersion)
                {
                    throw new Exception("Camera registration changed outside this program. Review before unblocking.");
                }
                if (target.beforeList == "Allowlist" && target.before != "")
                {
                    var body = Json().Deserialize<Dictionary<string, object>>(target.before);
                    body.Remove("RecNo");
                    body.Remove("CreateTime");
                    if (allow == null)
                    {
                        RequireBlockedWrite();
                        var allowUpdater = rpc.Instance("RecordUpdater", "TrafficRedList");
                        rpc.Call("RecordUpdater.insert", new { record = body }, allowUpdater);
                        allow = rpc.Find("TrafficRedList", "", S(body, "PlateNumber"));
                    }
                    if (!TransferMatches(body, allow, "Allowlist"))
                    {
                        throw new Exception("Original registration restoration was not verified. Block retained.");
                    }
                }
                // The block is read again by RecNo and plate. If it is already gone the unblock
                // counts as done; if its version changed, removal is refused.
                var freshBlack = rpc.Find("TrafficBlackList", S(black, "RecNo"), S(black, "PlateNumber"));
                if (freshBlack == null) return;
                if (RecordVersion(freshBlack) != RecordVersion(black))
                {
                    throw new Exception("Camera block changed before removal. Review before retrying.");
                }
                RequireBlockedWrite();
                var updater = rpc.Instance("RecordUpdater", "TrafficBlackList");
                rpc.Call("RecordUpdater.remove", new { recno = Convert.ToInt32(black["RecNo"]) }, updater);
                if (rpc.Find("TrafficBlackList", S(black, "RecNo"), S(black, "PlateNumber")) != null) throw new Exception("Camera unblock was not verified.");
                target.nativeVersion = "";
            }
        }
    }

    /// <summary>
    /// Capacity must be in 0..1000000, and at least 1 when the display is enabled. Example: enabled
    /// with capacity 0 throws, while disabled with 0 passes. A null value also throws.
    /// </summary>
    static void ValidateParkingCapacity(ParkingCapacitySettings value)
    {
        if (value == null || value.capacity < 0 || value.capacity > 1000000 || (value.enabled && value.capacity < 1))
        {
            throw new Exception("Enter a whole capacity from 0 to 1000000, or 1 to 1000000 when enabled.");
        }
    }

    /// <summary>
    /// Viewing requires either registration rights or the accounting permission.
    /// </summary>
    static bool CanViewParkingCapacity(UserSession user)
    {
        return Accounts.CanRegister(user) || Accounts.Can(user, "accounting");
    }

    /// <summary>
    /// Builds display-labelled values used as the before and after snapshots in the capacity
    /// history entries.
    /// </summary>
    object ParkingCapacityAudit(ParkingCapacitySettings value)
    {
        return new Dictionary<string, object>
        {
            { "Capacity display", value.enabled ? "On" : "Off" },
            { "Parking capacity", value.capacity },
            { "Allow over capacity", value.allowOverCapacity ? "Yes" : "No" },
            { "Hide program logo on display", value.hideProgramLogo ? "Yes" : "No" }
        };
    }

    object ParkingCapacityStatus(ParkingStore data)
    {
        var settings = data.settings.capacitySettings;
        // Only visits with status Inside count as vehicles present.
        var vehicles = data.visits.Count(visit => visit.status == "Inside");
        var entrySequence = 0; ParkingEvent lastEvent = null;
        // entrySequence counts every Entered event. The latest entry is chosen by ordinal
        // comparison of the time strings, and because of the >= test a tie goes to the one later
        // in the list.
        foreach (var record in data.events.Where(item => item.status == "Entered"))
        {
            entrySequence++;
            if (lastEvent == null || string.CompareOrdinal(record.time, lastEvent.time) >= 0) lastEvent = record;
        }
        return new
        {
            settings = new
            {
                enabled = settings.enabled,
                capacity = settings.capacity,
                allowOverCapacity = settings.allowOverCapacity,
                hideProgramLogo = settings.hideProgramLogo
            },
            inside = vehicles,
            available = Math.Max(0, settings.capacity - vehicles),
            overCapacity = Math.Max(0, vehicles - settings.capacity),
            full = settings.enabled && vehicles >= settings.capacity,
            entrySequence = entrySequence,
            latestEntry = lastEvent == null ? null : new { id = lastEvent.id, time = lastEvent.time }
        };
    }

    /// <summary>
    /// branding returns the location name and logo only while the capacity display is enabled, and
    /// otherwise empty location values. status needs view rights, while config and save need the
    /// admin role.
    /// </summary>
    object ParkingCapacityAction(string path, Dictionary<string, object> body, UserSession user)
    {
        if (path == "/api/parking/capacity/branding")
        {
            if (!CanViewParkingCapacity(user)) throw new Exception("Parking monitor or Accounting permission is required.");
            var enabled = false;
            lock (parkingGate) enabled = ParkingData().settings.capacitySettings.enabled;
            var location = enabled ? ReadLocationParameters() : new LocationParameters();
            return new { name = location.name, logo = location.logo };
        }
        if (path != "/api/parking/capacity/status" && path != "/api/parking/capacity/config" && path != "/api/parking/capacity/save")
        {
            throw new Exception("Unknown capacity action.");
        }
        if (path == "/api/parking/capacity/status")
        {
            if (!CanViewParkingCapacity(user)) throw new Exception("Parking monitor or Accounting permission is required.");
        }
        else if (user == null || user.role != "admin")
        {
            throw new Exception("Only Admin can configure parking capacity.");
        }
        lock (parkingGate)
        {
            var current = ParkingData();
            // status and config both return the current status; only save continues past this
            // point.
            if (path != "/api/parking/capacity/save") return ParkingCapacityStatus(current);
            // The flags must be the exact strings true or false; anything else, including a
            // missing key, is rejected.
            var enabled = S(body, "enabled"); var exempt = S(body, "allowOverCapacity");
            if ((enabled != "true" && enabled != "false") || (exempt != "true" && exempt != "false"))
            {
                throw new Exception("Choose ON or OFF for capacity and over-capacity permission.");
            }
            // NumberStyles.None rejects signs, spaces, decimals and group separators, so inputs
            // such as -1, " 5" or 1,000 fail, and values too large for an int fail TryParse.
            if (!int.TryParse(S(body, "capacity"), NumberStyles.None, CultureInfo.InvariantCulture, out var capacity))
            {
                throw new Exception("Enter a whole capacity from 0 to 1000000, or 1 to 1000000 when enabled.");
            }
            // hideProgramLogo is optional: when the key is absent, the stored setting is kept.
            var hideProgramLogo = current.settings.capacitySettings.hideProgramLogo;
            if (body.ContainsKey("hideProgramLogo"))
            {
                var input = S(body, "hideProgramLogo");
                if (input != "true" && input != "false")
                {
                    throw new Exception("Choose ON or OFF for the display logo setting.");
                }
                hideProgramLogo = input == "true";
            }
            var value = new ParkingCapacitySettings
            {
                enabled = enabled == "true",
                capacity = capacity,
                allowOverCapacity = exempt == "true",
                hideProgramLogo = hideProgramLogo
            };
            ValidateParkingCapacity(value);
            // Changes are applied to a copy, so a failed file write leaves the in-memory parking
            // data unchanged. The copy replaces it, and parkingGeneration is bumped, only after
            // the write succeeds.
            var updated = Json().Deserialize<ParkingStore>(Json().Serialize(current));
            updated.settings.capacitySettings = value;
            var started = HistoryStart(user.username, "Change parking capacity", null, "", "",
                ParkingCapacityAudit(current.settings.capacitySettings), ParkingCapacityAudit(value));
            try { ProtectedLocalFile.Write(ParkingPath, Json().Serialize(updated)); }
            catch (Exception e) { HistoryEnd(started, "Failed", ParkingCapacityAudit(current.settings.capacitySettings), e.Message); throw; }
            parking = updated; parkingGeneration++;
            HistoryEnd(started, "Completed", ParkingCapacityAudit(value));
            return ParkingCapacityStatus(updated);
        }
    }

    /// <summary>
    /// A visit is outstanding only when it is Calculated, has an exit, is not fee-exempt and has a
    /// positive amount; a null visit is not.
    /// </summary>
    static bool IsOutstandingParkingVisit(ParkingVisit visit)
    {
        return visit != null && visit.status == "Calculated" && visit.exit != "" &&
            !visit.feeExempt && visit.amount > 0;
    }

    static void RequireParkingDebtAccounting(UserSession user)
    {
        // Throws UnauthorizedAccessException rather than a plain Exception, so callers can tell a
        // permission failure apart from other errors.
        if (!Accounts.Can(user, "accounting"))
        {
            throw new UnauthorizedAccessException("Accounting permission is required.");
        }
    }
}
