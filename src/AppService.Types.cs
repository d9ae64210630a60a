/*
 * Declares the nested data types that AppService uses for archive scans, hosted and cloud options,
 * history, parking, blocklists and Excel imports, plus one iterator that replays saved archive
 * shards. Most types only hold fields with defaults. The logic sits in ArchiveScanBudget, which
 * caps full scans; in ParkingStore, which hands out modified clones and caches a read index; in
 * ParkingReplay, which keeps the latest event per key; and in ReadArchiveLocalWindow. ParkingStore
 * changes go through clones: CopyForTraffic deep-copies events and visits, CopyForPayment copies
 * only the payments dictionary, and CopyWithCheckpoints swaps only the checkpoints.
 */
using System;
using NetSDKCS;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;


partial class AppService : IDisposable {
    private sealed partial class ArchiveLocalAccumulator {
        /// <summary>
        /// Ordinal comparison, so keys that differ only in letter case stay separate entries.
        /// </summary>
        readonly Dictionary<string, int> seen = new Dictionary<string, int>(StringComparer.Ordinal);
        readonly List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
        /// <summary>
        /// Built with full set to true, so the record, size and time limits apply, and with no
        /// progress callback.
        /// </summary>
        readonly ArchiveScanBudget budget = new ArchiveScanBudget(true);
    }
    /// <summary>
    /// Mutable state of one archive snapshot job: its range and camera, status flags, counters and
    /// the rows gathered so far.
    /// </summary>
    private sealed class ArchiveSnapshotJob {
        public string id, key, identity, source, plate;
        public Cam camera;
        public DateTime start, end;
        /// <summary>
        /// createdUtc and lastUsedUtc are both stamped when the job object is constructed;
        /// startedUtc stays at its default until assigned.
        /// </summary>
        public DateTime createdUtc = DateTime.UtcNow, lastUsedUtc = DateTime.UtcNow, startedUtc;
        /// <summary>
        /// Only coverageComplete starts true; every other flag starts false.
        /// </summary>
        public bool started, running, complete, cancelled, refresh, storedOnly, mutableRange, coverageComplete = true;
        public int scanned, matched, storedRecords, fetchedRanges;
        public long localEpoch;
        public List<Dictionary<string, string>> rows;
        public string error = "", loadingStage = "Checking saved archive", archiveStorage = "", storageWarning = "";
    }
    /// <summary>
    /// Thrown by ArchiveScanBudget to stop a scan; its message is written as text a user can act
    /// on.
    /// </summary>
    private sealed class ArchiveScanStoppedException : Exception {
        public ArchiveScanStoppedException(string message) : base(message) {}
    }
    /// <summary>
    /// Limits on one archive scan. When full is false, Add and Page return at once and enforce
    /// nothing.
    /// </summary>
    private sealed class ArchiveScanBudget {
        readonly bool full;
        readonly Action<int, int> progress;
        /// <summary>
        /// The start time is taken at construction, so the five-minute limit in Page counts from
        /// when the budget is created, not from the first page.
        /// </summary>
        readonly DateTime began = DateTime.UtcNow;
        long textBytes;
        public ArchiveScanBudget(bool full, Action<int, int> report = null) {
            this.full = full;
            progress = report;
        }
        /// <summary>
        /// The caller passes the running record count; it is checked before the row's size is
        /// added.
        /// </summary>
        public void Add(Dictionary<string, string> row, int count) {
            if (!full) return;
            // The test is strictly greater, so 50,000 records pass and the 50,001st throws.
            if (count > 50000) throw new ArchiveScanStoppedException("More than 50,000 archive records. Narrow the date range.");
            // Size estimate: UTF-8 bytes of each key and value plus 64 per pair, with a null value
            // counted as empty. A pair "PlateNumber" (11 bytes) with "AB123" (5 bytes) adds 11 + 5
            // + 64 = 80.
            foreach (var pair in row) textBytes += Encoding.UTF8.GetByteCount(pair.Key) + Encoding.UTF8.GetByteCount(pair.Value ?? "") + 64;
            // The limit is 32 × 1024 × 1024 = 33,554,432 estimated bytes. The row that crosses it
            // is counted before the throw.
            if (textBytes > 32L * 1024 * 1024) throw new ArchiveScanStoppedException("The archive result is too large. Narrow the date range.");
        }
        public void Page(int scanned, int matched) {
            if (!full) return;
            // The timeout is checked before progress is reported, so a page that times out is
            // never reported.
            if (DateTime.UtcNow - began > TimeSpan.FromMinutes(5)) throw new ArchiveScanStoppedException("Archive search timed out. Narrow the date range and search again.");
            if (progress != null) progress(scanned, matched);
        }
    }
    private sealed class ArchiveWindowRows {
        public List<Dictionary<string, string>> records;
        /// <summary>
        /// Nullable, so an unknown total stays distinct from a total of zero.
        /// </summary>
        public int? total;
        public string source;
    }
    private sealed class BusinessHostedState {
        public bool enabled;
        public bool revocationPending;
        public string license = "";
        public string deviceId = "";
        public string agentKey = "";
        public string projectId = "";
        public string slug = "";
        public string publicUrl = "";
        public string customerUrl = "";
        public string customerPortalUrl = "";
        public string customerPortalSlug = "";
        public string onlineExpires = "";
        /// <summary>
        /// Starts as "Disabled", with empty strings elsewhere, so unset fields never read as null.
        /// </summary>
        public string onlineState = "Disabled";
        public string lastContact = "";
        public string lastError = "";
    }
    private sealed class BusinessLicenseRequiredException : Exception {
        public BusinessLicenseRequiredException(string message) : base(message) {}
    }
    private sealed class BackupPlan {
        public string actor;
        public string targetId;
        public string destinationVersion;
        public CameraBackupTypes.Document source;
        public bool update;
        public DateTime expires;
    }
    /// <summary>
    /// Derives from IOException, so handlers that catch IOException also catch this; Code carries a
    /// separate code beside the message.
    /// </summary>
    private class OnlineEntitlementException : IOException {
        public readonly string Code;
        public OnlineEntitlementException(string message, string code) : base(message) { Code = code; }
    }
    private class CloudOptions {
        public bool enabled; public string endpoint="", onlineState="", onlineExpires="", license="", deviceId="", tenantId="", deviceKey="", publicUrl="", slug="", lastContact="", lastError="";
        public Dictionary<string,string> records = new Dictionary<string,string>(), receipts = new Dictionary<string,string>(), history = new Dictionary<string,string>();
        public string usersHash="", settingsHash="";
    }
    private class CloudJournal { public string id="", lease="", phase="", state="", message=""; public Dictionary<string,object> command; }
    private sealed class HikPreviewRoute {
        public bool sdk; public int failures, httpChannel; public DateTime probeAfter;
    }
    private sealed class DecodedHistoryFile {
        public long length, ticks; public int characters;
        public List<string> lines; public List<HistoryEntry> entries; public string snapshotJson; public int snapshotLines;
    }
    private class HistoryEntry {
        public string id="", time="", actor="", action="", camera="", cameraId="", plate="", list="", status="", currency="";
        public bool localPhone, locationChanged, applicationOnly;
        public object before, after, preservedRecord;
        public string registrationLocation="";
        public string ownerName="", phoneNumber="";
        public string targetList="";
        public string originRegisteredAt="";
        public string note="";
        public decimal? price;
        /// <summary>
        /// MemberwiseClone makes a shallow copy: the string and value fields are copied, but the
        /// before, after and preservedRecord objects are shared with the original.
        /// </summary>
        public HistoryEntry Copy() {
            return (HistoryEntry)MemberwiseClone();
        }
    }
    /// <summary>
    /// Defaults: 15 free minutes, hourly mode, amount 1000.
    /// </summary>
    private class ParkingTariff { public int freeMinutes=15; public string mode="hourly"; public decimal amount=1000m; }
    private class ParkingTariffPeriod { public string from=""; public ParkingTariff tariff=new ParkingTariff(); }
    private class ParkingSettings { public bool enabled; public string start=""; public ParkingTariff tariff=new ParkingTariff(); public Dictionary<string,string> roles=new Dictionary<string,string>(); public List<ParkingTariffPeriod> tariffHistory=new List<ParkingTariffPeriod>(); public ParkingCapacitySettings capacitySettings=new ParkingCapacitySettings(); }
    private class ParkingEvent {
        public string id="", cameraId="", camera="", plate="", time="", direction="", status="", sessionId="", photo="", photoNote="", entryTime="";
        public bool feeExempt; public int photoVersion; public decimal? amount; public double? durationMinutes;
        /// <summary>
        /// Shallow copy. Every field here is a string or value type, so the copy can be changed
        /// without touching the original.
        /// </summary>
        public ParkingEvent Copy() { return (ParkingEvent)MemberwiseClone(); }
    }
    private class ParkingVisit { public string id="", plate="", entry="", exit="", entryCamera="", exitCamera=""; public ParkingTariff tariff; public decimal amount; public double minutes; public bool feeExempt; public string status="Inside"; public ParkingVisit Copy() { return (ParkingVisit)MemberwiseClone(); } }
    class ParkingStore {
        /// <summary>
        /// Volatile, so a thread reading the index sees the most recent reference written by
        /// ReadIndex or InvalidateTrafficReads.
        /// </summary>
        volatile ParkingReadIndex index;
        internal ParkingStatusCounts statusCounts;
        public ParkingSettings settings = new ParkingSettings();
        public List<ParkingEvent> events = new List<ParkingEvent>();
        public List<ParkingVisit> visits = new List<ParkingVisit>();
        public Dictionary<string,string> checkpoints = new Dictionary<string,string>();
        public Dictionary<string,ParkingPayment> payments = new Dictionary<string,ParkingPayment>();
        internal Dictionary<string,string> paidThrough;
        /// <summary>
        /// Reuses the cached index only while the counts of events, visits and payments equal those
        /// it was built from. With 10 indexed events, appending one makes events.Count 11 and
        /// forces a rebuild. An edit that leaves all three counts unchanged is not detected here
        /// and shows up only after InvalidateTrafficReads clears the cache.
        /// </summary>
        internal ParkingReadIndex ReadIndex() {
            var current = index;
            if (current != null && current.events.Count==events.Count && current.visits.Count==visits.Count && current.payments.Count==payments.Count)
                return current;
            // Builds a new index from the current lists and stores it for later calls.
            current = new ParkingReadIndex(this);
            index = current;
            return current;
        }
        /// <summary>
        /// Clears both cached views so the next read rebuilds them from the current lists.
        /// </summary>
        internal void InvalidateTrafficReads() {
            index = null;
            statusCounts = null;
        }
        /// <summary>
        /// Shallow clone that replaces only checkpoints; the events, visits, payments and cached
        /// index stay shared with the original store.
        /// </summary>
        internal ParkingStore CopyWithCheckpoints(Dictionary<string,string> updated) {
            ParkingStore copy=(ParkingStore)MemberwiseClone();
            copy.checkpoints=updated;
            return copy;
        }
        /// <summary>
        /// Gives the copy new lists of copied events and visits; settings, checkpoints and payments
        /// are still shared with the original.
        /// </summary>
        internal ParkingStore CopyForTraffic() {
            ParkingStore copy=(ParkingStore)MemberwiseClone();
            copy.events=events.Select(item=>item.Copy()).ToList();
            copy.visits=visits.Select(visit=>visit.Copy()).ToList();
            // Without this, the copy would keep the original's cached index, which points at the
            // original event and visit objects instead of the copies.
            copy.InvalidateTrafficReads();
            return copy;
        }
        /// <summary>
        /// Copies only the payments dictionary, with an ordinal comparer, so payments can be added
        /// or removed without changing the original. Events and visits remain shared.
        /// </summary>
        internal ParkingStore CopyForPayment() {
            ParkingStore copy=(ParkingStore)MemberwiseClone();
            copy.payments=new Dictionary<string,ParkingPayment>(payments,StringComparer.Ordinal);
            // index and paidThrough depend on payments, so both are reset; statusCounts is carried
            // over unchanged.
            copy.index=null; copy.paidThrough=null;
            return copy;
        }
    }
    /// <summary>
    /// Lookup tables built once from a ParkingStore snapshot by id. ToDictionary throws if two
    /// items share an id.
    /// </summary>
    private sealed class ParkingReadIndex {
        public readonly Dictionary<string,ParkingEvent> events;
        public readonly Dictionary<string,ParkingVisit> visits;
        public readonly Dictionary<string,ParkingPayment> payments;
        public readonly ILookup<string,ParkingEvent> calculatedExits;
        public ParkingReadIndex(ParkingStore data) {
            events=data.events.ToDictionary(item=>item.id,StringComparer.Ordinal);
            visits=data.visits.ToDictionary(item=>item.id,StringComparer.Ordinal);
            // Keyed by each payment's visitId rather than by the store's dictionary key, so two
            // payments for one visit make the build throw.
            payments=data.payments.Values.ToDictionary(item=>item.visitId,StringComparer.Ordinal);
            // Only exit events with status "Calculated" and a non-empty sessionId, grouped by
            // session; looking up a session with none gives an empty sequence.
            calculatedExits=data.events.Where(item=>item.direction=="exit" && item.status=="Calculated" && !string.IsNullOrEmpty(item.sessionId)).ToLookup(item=>item.sessionId,StringComparer.Ordinal);
        }
    }
    private sealed class ParkingStatusCounts {
        public string day;
        public int inside,entries,exits;
        public decimal total;
        public ParkingEvent latestEntry,latestExit;
    }
    private sealed class ParkingReplay {
        public readonly HashSet<string> ids=new HashSet<string>(StringComparer.Ordinal);
        public readonly Dictionary<string,ParkingEvent> latest=new Dictionary<string,ParkingEvent>(StringComparer.Ordinal);
        public readonly Dictionary<string,ParkingVisit> open=new Dictionary<string,ParkingVisit>(StringComparer.Ordinal);
        public void Remember(ParkingEvent item, string key) {
            // Duplicate reads and late-payment review events never become the latest event for a
            // key.
            if(item.status=="Duplicate read" || item.status==ParkingLatePaymentReview) return;
            ParkingEvent exists;
            // Times are compared as strings, ordinally. An item replaces the stored one only if
            // its time string is greater, so on equal times the first remembered item stays.
            if(!latest.TryGetValue(key,out exists) || string.CompareOrdinal(item.time,exists.time)>0) latest[key]=item;
        }
    }
    private sealed class LoginSyncState {
        public bool reading;
        public string configuration="";
        public HashSet<string> completed=new HashSet<string>();
        /// <summary>
        /// Expires 12 hours after the object is created.
        /// </summary>
        public DateTime expires=DateTime.UtcNow.AddHours(12);
    }
    private sealed class OnlineSearchOptions {
        /// <summary>
        /// Defaults: hosted mode on port 8798, disabled.
        /// </summary>
        public bool enabled; public string mode="hosted"; public string publicUrl=""; public string license=""; public int port=8798;
    }
    private class ParkingBlockedTarget { public bool applied; public string cameraId="", camera="", identity="", status="pending", error="", sentAt="", leaseUntil="", nativeVersion="", beforeList="", before="", expected=""; }
    private class ParkingExemptionPeriod { public string from="", to=""; }
    private class ParkingBlockedPlate { public string id="", plate="", key="", list="Blocklist", reason="", revision="", created="", updated="", actor="", lastRequest=""; public bool active=true; public List<ParkingBlockedTarget> targets=new List<ParkingBlockedTarget>(); public List<ParkingExemptionPeriod> exemptions=new List<ParkingExemptionPeriod>(); }
    private class ParkingBlockedAlert { public string id="", eventId="", blockId="", revision="", plate="", cameraId="", camera="", time="", observed="", reason="", direction="", photo="", photoNote="No recorded image"; public long sequence; public int photoVersion; }
    /// <summary>
    /// format starts at 1; sequence starts at zero.
    /// </summary>
    private class ParkingBlockedStore { public int format=1; public long sequence; public List<ParkingBlockedPlate> plates=new List<ParkingBlockedPlate>(); public List<ParkingBlockedAlert> alerts=new List<ParkingBlockedAlert>(); }
    private class ParkingCapacitySettings { public bool enabled, allowOverCapacity, hideProgramLogo; public int capacity; }
    private sealed class ParkingDebtPhotoWork {
        public string visitId;
        public long epoch;
        public bool allowCamera;
    }
    private sealed class ParkingPayment { public string visitId="", exitEventId="", plateKey="", exitTime="", paidAt="", actor=""; public decimal amount; }
    private sealed class PolicyDeliveryTotals { public int total,verified,pending,sending,failed,removed; }
    private class MonthlyActivation { public string tokenHash="", firstUtc="", expiresUtc="", lastUtc=""; }
    private class LocalRegistration { public string plate, location, phone, registeredAt; public Dictionary<string,object> preserved; }
    private class ParkingLiveImage { public string camera, plate; public DateTime time; public byte[] bytes; }
    private class UpdatePreferences { public bool automatic; public string status = "configured"; }
    private class LocationParameters { public string name="", address="", phone="", logo=""; }
    private class RegistrationDefaults { public bool enabled; public string expiryDate="", version=""; }
    private sealed class ExcelVehicle { public string cameraId, plate, name, phone, location, list, start, end; }
    private sealed class ExcelPlan { public string actor, digest; public DateTime expires; public List<ExcelVehicle> rows; public int skippedDuplicates; }
    private sealed class ExcelJob { public string id, state="Running", error="", plate=""; public int total, processed, added, updated; }
    private sealed class ArchiveCandidate { public string plate="", lastEntry="", camera="", cameraId="", direction="", token="", identity=""; }
    private sealed class ArchiveCursor { public Cam camera; public int offset; public bool done, coverageComplete = true; public string error="", warning="", storage=""; }
    private sealed class ArchiveSearchSession { public string id="", query="", start="", end="", cameraId=""; public DateTime expires; public List<ArchiveCandidate> records=new List<ArchiveCandidate>(); public List<ArchiveCursor> cameras=new List<ArchiveCursor>(); }

    /// <summary>
    /// Lazy iterator: it reads the window's shards in order, checks each shard and row against the
    /// coverage index, and yields only rows that SnapshotMatches accepts. Because it is an
    /// iterator, an IOException comes up during enumeration, possibly after earlier rows have
    /// already been yielded.
    /// </summary>
    private IEnumerable<Dictionary<string, string>> ReadArchiveLocalWindow(Cam c, ArchiveLocalDocument index, ArchiveLocalWindow window, DateTime start, DateTime end, string plate) {
        // The window bounds are parsed once and used for every row in every shard.
        DateTime coveredFrom = ArchiveLocalTime(window.start), coveredTo = ArchiveLocalTime(window.end);
        foreach (string shard in window.shards) {
            ArchiveLocalDocument document = ReadArchiveLocalDocument(c.id, shard);
            // The shard must be an "archive-rows" document with the same identity, source, plate
            // and bucket as the index; any mismatch fails the whole read.
            if (document.kind != "archive-rows" || document.identity != index.identity || document.source != index.source || document.plate != index.plate || document.bucket != index.bucket)
                throw new IOException("Saved archive shards do not match their coverage index.");
            foreach (Dictionary<string, string> row in document.rows) {
                DateTime captured;
                // Each row needs a parseable CapturedAt between the bounds, both inclusive, and,
                // when the index has a plate, a PlateNumber that contains it ignoring case. A row
                // that fails either check ends the read instead of being skipped.
                if (!DateTime.TryParse(Value(row, new[] { "CapturedAt" }), out captured) || captured < coveredFrom || captured > coveredTo
                    || index.plate != "" && Value(row, new[] { "PlateNumber" }).IndexOf(index.plate, StringComparison.OrdinalIgnoreCase) < 0)
                    throw new IOException("Saved archive records are outside their verified coverage.");
                // Rows outside the requested range or plate are skipped silently; only rows that
                // break coverage cause an error.
                if (!SnapshotMatches(row, start, end, plate)) continue;
                yield return row;
            }
        }
    }
}
