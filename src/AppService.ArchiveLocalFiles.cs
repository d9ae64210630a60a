/*
 * Keeps a per-camera local store of traffic-archive records and fills it from the camera only
 * where coverage is missing or near the camera clock. ReadArchiveLocal loads stored rows, works
 * out gap and tail ranges, fetches them through the caller's receive delegate, checks them, merges
 * them and commits each verified range. CommitArchiveLocalDay rewrites one day's index and shard
 * files under ArchiveLocalStoreGate. It writes the shards before the index and prunes replaced
 * shards last. A shared epoch counter, raised by InvalidateArchiveLocalState, makes commits
 * planned before an invalidation fail. The backup methods list and check the committed index/shard
 * sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.IO;
using System.IO.Compression;
using NetSDKCS;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Runtime.InteropServices.ComTypes;
using System.Net.Mime;
using System.Net.Mail;

internal partial class AppService : IDisposable {
    /// <summary>
    /// Merges new rows for one day into the stored index. The rows are split into shard files of at
    /// most about 1 MB each. The index is written only after its shards, so a reader never sees an
    /// index that names unwritten files.
    /// </summary>
    void CommitArchiveLocalDay(Cam c, string source, string plate, DateTime from, DateTime to, List<Dictionary<string, string>> rows, DateTime? clock, long epoch) {
        lock (ArchiveLocalStoreGate) {
            // The epoch is compared inside the gate. A search planned before
            // InvalidateArchiveLocalState raised the counter cannot write into the reset store.
            if (Interlocked.Read(ref archiveLocalEpoch) != epoch) throw new ArchiveScanStoppedException("Saved archive changed during this search. Search again.");
            var dir = ArchiveLocalFolder(c);
            var bucket = ArchiveLocalBucket(c, source, plate);
            var indexName = "index_" + bucket + ".json";
            var indexPath = Path.Combine(dir, indexName);
            var identity = ArchiveLocalIdentity(c, source);
            Directory.CreateDirectory(dir);
            // An existing index is reused only if its identity, plate and source equal this
            // request's. A mismatch stops the commit before any file changes.
            var index = ProtectedLocalFile.Exists(indexPath) ? ReadArchiveLocalDocument(c.id, indexName) :
                new ArchiveLocalDocument { kind = "archive-index", cameraId = c.id, identity = identity, source = source, plate = plate, bucket = bucket };
            if (index.identity != identity || index.plate != plate || index.source != source) throw new IOException("Saved archive identity changed.");
            // A compatible neighboring window joins the read/merge/write/prune transaction. This
            // cannot delete data accepted after the caller planned the request.
            var selected = new List<ArchiveLocalWindow>();
            bool expanded;
            // Grows the range to a fixed point by absorbing every same-date window that overlaps
            // it or touches it within one second. For example, 10:00–10:30 absorbs 10:30:01–11:00,
            // which can then pull in 11:00:01–11:15.
            do {
                expanded = false;
                foreach (var w in index.windows.Except(selected)) {
                    var ws = ArchiveLocalTime(w.start); var we = ArchiveLocalTime(w.end);
                    if (ws.Date != from.Date || we < from.AddSeconds(-1) || ws > to.AddSeconds(1)) continue;
                    selected.Add(w); if (ws < from) from = ws; if (we > to) to = we; expanded = true;
                }
            } while (expanded);
            var merged = new ArchiveLocalAccumulator();
            try {
                // The old rows of absorbed windows and the new rows go through one accumulator.
                // Duplicates collapse, and the accumulator's size limit turns into an IOException
                // before anything is written.
                foreach (var w in selected) merged.AddBatch(ReadArchiveLocalWindow(c, index, w, from, to, plate));
                merged.AddBatch(rows); rows = merged.Finish();
            } catch (ArchiveScanStoppedException x) {
                throw new IOException("A saved archive day exceeds the 50,000-record / 32 MB local merge limit. Previous records were retained. " + x.Message);
            }
            var old = index.windows.Except(selected).ToList();
            // 4096 is the cap on windows that survive beside the new one. It is checked before the
            // new window is added.
            if (old.Count >= 4096) throw new IOException("The local traffic archive index is full. Export an application backup before continuing.");
            var next = new ArchiveLocalWindow { start = ArchiveLocalStamp(from), end = ArchiveLocalStamp(to), checkedUtc = DateTime.UtcNow.ToString("o") };
            var writes = new Dictionary<string, string>(); var current = new ArchiveLocalDocument { kind = "archive-rows", cameraId = c.id, identity = identity, source = source, plate = plate, bucket = bucket };
            int size = 0, shard = 0; string stamp = Guid.NewGuid().ToString("N");
            // Starts a new shard when adding a row would push the current one past 1,048,576
            // bytes. With rows of 400,000 bytes, the third row (1,200,000) closes shard 000 with
            // two rows. A lone oversized row still gets its own shard because the current shard
            // must be non-empty to split.
            foreach (var row in rows) {
                // Every stored row must lie inside the committed range.
                if (!SnapshotMatches(row, from, to, plate)) throw new IOException("Archive records did not match their verified save range.");
                int bytes = Encoding.UTF8.GetByteCount(Json().Serialize(row));
                if (bytes > 4194304) throw new IOException("An archive record exceeds the local storage limit.");
                if (size + bytes > 1048576 && current.rows.Count > 0) {
                    // The GUID stamp gives this commit's shard names their own space. New shards
                    // never overwrite files that the old index still points to.
                    var name = "rows_" + bucket.Substring(0, 16) + "_" + stamp + "_" + (shard++).ToString("D3") + ".json";
                    writes[name] = Json().Serialize(current); next.shards.Add(name); current.rows.Clear(); size = 0;
                }
                current.rows.Add(new Dictionary<string, string>(row)); size += bytes;
            }
            // Flushes the last partial shard. If there are no rows, the new window lists no
            // shards.
            if (current.rows.Count > 0) {
                var name = "rows_" + bucket.Substring(0, 16) + "_" + stamp + "_" + (shard++).ToString("D3") + ".json";
                writes[name] = Json().Serialize(current); next.shards.Add(name);
            }
            old.Add(next);
            index.windows = old;
            // The camera clock is stored only when the caller supplied one. Otherwise the previous
            // clock values stay.
            if (clock.HasValue) { index.cameraClock = ArchiveLocalStamp(clock.Value); index.clockCheckedUtc = DateTime.UtcNow.ToString("o"); }
            writes[indexName] = Json().Serialize(index);
            // Enforce the whole-store bound before the first byte changes; capacity failure
            // leaves the prior generation intact.
            long before = Directory.GetFiles(Path.Combine(dataDir, "traffic-archive"), "*", SearchOption.AllDirectories).Sum(p => new FileInfo(p).Length);
            long writeCost = writes.Values.Sum(t => (long)Encoding.UTF8.GetByteCount(t) * 2L + 4096L);
            if (before + writeCost > 536870912L) throw new IOException("The local traffic archive reached 512 MB. Previous records were retained; this search was not saved. Export an application backup before continuing.");
            // Every file is validated as backup text before the first write. A rejected text
            // leaves the prior index and shards unchanged.
            foreach (var pair in writes) ValidateArchiveBackupText("traffic-archive/" + c.id + "/" + pair.Key, pair.Value);
            // Shards are written first and the index last. If the process stops in between, the
            // old index still names only the old shards.
            foreach (var pair in writes.Where(pair => pair.Key != indexName)) ProtectedLocalFile.Write(Path.Combine(dir, pair.Key), pair.Value);
            ProtectedLocalFile.Write(indexPath, writes[indexName]);
            // The new index lists exactly the shards still in use. It is the reference set for
            // pruning.
            var used = new HashSet<string>(index.windows.SelectMany(item => item.shards), StringComparer.Ordinal);
            // Only shards of merged windows that the new index no longer lists are removed, with
            // their .braranix and .bak companions. Delete failures are ignored because the new index is
            // already written; leftovers only take space and still count toward the 512 MB bound.
            foreach (var name in selected.SelectMany(item => item.shards).Where(shard => !used.Contains(shard)).Distinct()) {
                // Each removed shard name may have up to four on-disk forms. All existing forms
                // are deleted one by one.
                foreach (var file in new[] { name, name + ".braranix", name + ".bak", name + ".braranix.bak" }) { var path = Path.Combine(dir, file); if (File.Exists(path)) { try { File.Delete(path); } catch { } } }
            }
        }
    }
    /// <summary>
    /// Checks a backup's traffic-archive entries before any restore. Each entry must pass text
    /// validation and deserialize. Each index must find all of its shards as archive-rows documents
    /// with the same identity, source, plate and bucket. Every row must fall within its window.
    /// </summary>
    void ValidateArchiveBackupSet(Dictionary<string, string> files) {
        var documents = new Dictionary<string, ArchiveLocalDocument>(StringComparer.Ordinal);
        // Only keys under traffic-archive/ are examined. Other backup entries pass through
        // unchecked here.
        foreach (var pair in files.Where(pair => pair.Key.StartsWith("traffic-archive/", StringComparison.Ordinal))) {
            ValidateArchiveBackupText(pair.Key, pair.Value);
            documents[pair.Key] = Json().Deserialize<ArchiveLocalDocument>(pair.Value);
        }
        // Every index must prove that each of its record shards is present and matches its window.
        foreach (var indexEntry in documents.Where(pair => pair.Value.kind == "archive-index")) {
            var index = indexEntry.Value;
            foreach (var window in index.windows) foreach (var shard in window.shards) {
                // Shard names in the index are relative to the camera folder. The backup key is
                // rebuilt as traffic-archive/cameraId/name.
                var shardName = "traffic-archive/" + index.cameraId + "/" + shard;
                ArchiveLocalDocument data;
                if (!documents.TryGetValue(shardName, out data) || data.kind != "archive-rows" || data.identity != index.identity ||
                    data.source != index.source || data.plate != index.plate || data.bucket != index.bucket ||
                    data.rows.Any(row => !SnapshotMatches(row, ArchiveLocalTime(window.start), ArchiveLocalTime(window.end), index.plate)))
                    throw new IOException("Application backup contains incomplete traffic archive coverage. No application data was restored.");
            }
        }
    }
    /// <summary>
    /// Builds the ordinal-sorted list of relative paths that make up the committed archive: each
    /// index plus every shard it names. The gate keeps a commit from changing files during the
    /// scan. readText lets a caller supply text in place of the disk read. A missing root yields an
    /// empty list.
    /// </summary>
    List<string> CommittedArchiveBackupFiles(Func<string, string> readText) {
        lock (ArchiveLocalStoreGate) {
            var files = new HashSet<string>(StringComparer.Ordinal);
            var root = Path.Combine(dataDir, "traffic-archive");
            if (!Directory.Exists(root)) return files.ToList();
            // The pattern also matches .json.braranix and .json.bak files. The .braranix suffix is stripped
            // so an encrypted copy maps to its index name. Other suffixes are skipped, and the set
            // stops an index from being read twice.
            foreach (var candidate in Directory.GetFiles(root, "index_*.json*", SearchOption.AllDirectories)) {
                // Turns the absolute path into a forward-slash key relative to dataDir. This
                // matches the keys that ValidateArchiveBackupText and backups use.
                var relative = candidate.Substring(dataDir.Length + 1).Replace('\\', '/');
                // Removes the 9-character ".braranix" suffix.
                if (relative.EndsWith(".braranix", StringComparison.Ordinal)) relative = relative.Substring(0, relative.Length - 9);
                else if (!relative.EndsWith(".json", StringComparison.Ordinal)) continue;
                if (!files.Contains(relative)) {
                    var text = readText == null ? ProtectedLocalFile.Read(Path.Combine(dataDir, relative.Replace('/', Path.DirectorySeparatorChar))) : readText(relative);
                    ValidateArchiveBackupText(relative, text);
                    var index = Json().Deserialize<ArchiveLocalDocument>(text);
                    // Any index-named file whose kind is not archive-index fails the whole
                    // listing. It is not skipped.
                    if (index.kind != "archive-index") throw new IOException("Saved archive index has an unsupported type.");
                    files.Add(relative);
                    foreach (var shard in index.windows.SelectMany(window => window.shards)) {
                        var shardRelative = "traffic-archive/" + index.cameraId + "/" + shard;
                        // Shard existence is checked on disk even when readText is given. A
                        // committed index whose shard is gone fails the listing.
                        if (!ProtectedLocalFile.Exists(Path.Combine(dataDir, shardRelative.Replace('/', Path.DirectorySeparatorChar)))) throw new IOException("Saved traffic archive is missing a committed record shard.");
                        files.Add(shardRelative);
                    }
                }
            }
            return files.OrderBy(name => name, StringComparer.Ordinal).ToList();
        }
    }
    /// <summary>
    /// Serves one archive search from the store and, where needed, from the camera. For example,
    /// with start 08:00, end 12:00, clock 11:55 and stored coverage 08:00–11:30, there is no gap,
    /// but the tail rule requests 11:20–11:55. A camera failure returns stored rows with a warning
    /// only when some coverage was stored.
    /// </summary>
    ArchiveLocalResult ReadArchiveLocal(Cam c, string source, DateTime start, DateTime end, string plate, bool refresh, long epoch, Func<DateTime, DateTime, List<Dictionary<string, string>>> receive, Func<DateTime?> readClock, Action<string, int, int> report) {
        start = ArchiveLocalSecond(start); end = ArchiveLocalSecond(end);
        var loaded = LoadArchiveLocal(c, source, start, end, plate);
        var result = new ArchiveLocalResult { rows = loaded.rows, storedRecords = loaded.rows.Count };
        var gaps = ArchiveLocalGaps(start, end, loaded.coverage);
        var clock = loaded.clock;
        result.receivedComplete = gaps.Count == 0;
        // Ranges that end near the camera clock must still check the tail.
        bool tailNeeded = clock.HasValue && end >= clock.Value.AddMinutes(-10);
        result.mutableRange = tailNeeded || !clock.HasValue;
        if (gaps.Count == 0 && !refresh && !tailNeeded) return result;
        // The live clock is read only when gaps exist. A tail-only refresh keeps the stored clock
        // value.
        if (gaps.Count > 0) { var live = readClock == null ? null : readClock(); if (live.HasValue) clock = live; }
        result.mutableRange = !clock.HasValue || end >= clock.Value.AddMinutes(-10);
        var requests = new List<KeyValuePair<DateTime, DateTime>>(gaps);
        if (refresh || tailNeeded) {
            var tailEnd = end; if (clock.HasValue && tailEnd > clock.Value) tailEnd = ArchiveLocalSecond(clock.Value);
            // Re-read the ten minutes before the most recent stored time; duplicate rows are merged.
            var previous = loaded.coverage.Where(range => range.Key <= tailEnd && range.Value >= start).Select(range => range.Value < tailEnd ? range.Value : tailEnd).ToArray();
            var tailStart = (previous.Length == 0 ? tailEnd : previous.Max()).AddMinutes(-10);
            if (tailStart < start) tailStart = start;
            if (tailEnd >= start) requests.Add(new KeyValuePair<DateTime,DateTime>(tailStart, tailEnd));
        }
        requests = MergeArchiveLocalRanges(requests);
        // After merging, each request is cut at the camera clock. Requests that become empty are
        // dropped, so no request asks for time the camera has not reached.
        if (clock.HasValue) requests = requests.Select(range => new KeyValuePair<DateTime, DateTime>(range.Key, range.Value > clock.Value ? ArchiveLocalSecond(clock.Value) : range.Value)).Where(range => range.Value >= range.Key).ToList();
        var merged = new ArchiveLocalAccumulator();
        // Stored rows seed the accumulator so that re-read tail records merge with them.
        merged.AddBatch(loaded.rows);
        // Native identifier namespaces are collected per request and cross-checked against
        // the stored rows after all requests finish.
        var witnesses = new List<string[]>();
        try { foreach (var range in requests) {
            if (report != null) report("Receiving new archive records", result.storedRecords, result.fetchedRanges);
            var batch = receive(range.Key, range.Value);
            // Records outside the requested range are rejected.
            if (batch == null || batch.Any(row => !SnapshotMatches(row, range.Key, range.Value, plate))) throw new IOException("Camera returned records outside the requested archive gap.");
            merged.AddBatch(batch);
            // witnesses[i] lines up with requests[i]. The loop stops on the first failure, so the
            // later cross-check only runs once every request has produced one entry.
            witnesses.Add(batch.Select(ArchiveLocalNativeNamespace).Where(kind => kind != "").Distinct().ToArray());
            result.fetchedRanges++;
        } } catch (ArchiveScanStoppedException) { throw;
        } catch (Exception x) { if (loaded.coverage.Count == 0) throw; result.coverageComplete = gaps.Count == 0; result.storedOnly = true; result.warning = "Stored application archive. New camera data could not be checked: " + x.Message; return result; }
        for (int i = 0; i < requests.Count; i++) {
            var range = requests[i];
            var storedWitnesses = loaded.rows.Where(row => SnapshotMatches(row, range.Key, range.Value, plate)).Select(ArchiveLocalNativeNamespace).Where(kind => kind != "").Distinct().ToArray();
            var fetched = witnesses[i];
            // Only fires when both sides carry identifiers and none are shared. If either side has
            // none, the check passes.
            if (storedWitnesses.Length > 0 && fetched.Length > 0 && !storedWitnesses.Intersect(fetched).Any()) throw new IOException("Camera archive identifiers changed between record database and file search. Stored records were retained; this range could not be merged safely.");
        }
        var rows = merged.Finish();
        var verified = new List<KeyValuePair<DateTime, DateTime>>(loaded.coverage);
        // Each requested range counts as received up to its verified end.
        foreach (var range in requests) {
            // Verified coverage uses the same end rule as the commit loop below. receivedComplete
            // and coverageComplete then differ only by which commits succeeded.
            var saveEnd = ArchiveLocalVerifiedEnd(range.Key, range.Value, rows, clock);
            if (saveEnd >= range.Key) verified.Add(new KeyValuePair<DateTime, DateTime>(range.Key, saveEnd));
        }
        result.receivedComplete = ArchiveLocalGaps(start, end, verified).Count == 0;
        var updated = new List<KeyValuePair<DateTime, DateTime>>(loaded.coverage);
        result.storage = requests.Count == 0 ? "reused" : "saved";
        try { foreach (var range in requests) {
            var saveEnd = ArchiveLocalVerifiedEnd(range.Key, range.Value, rows, clock);
            // Each range is committed with only the merged rows inside its verified span. A range
            // is added to updated only after its commit returns.
            if (saveEnd >= range.Key) { CommitArchiveLocal(c, source, plate, range.Key, saveEnd, rows.Where(row => SnapshotMatches(row, range.Key, saveEnd, plate)).ToList(), clock, epoch); updated.Add(new KeyValuePair<DateTime,DateTime>(range.Key, saveEnd)); }
        } } catch (ArchiveScanStoppedException) { throw;
        } catch (Exception x) { result.storage = "not-saved"; result.warning = "The archive search completed, but new records could not be saved locally. Previous saved coverage was retained: " + x.Message; }
        result.rows = rows;
        result.coverageComplete = ArchiveLocalGaps(start, end, updated).Count == 0;
        // Appends to any earlier warning, separated by a space.
        if (!clock.HasValue) result.warning += (result.warning == "" ? "" : " ") + "Camera clock unavailable. Saved captures were kept; future checks may need to re-read uncovered time.";
        return result;
    }
    /// <summary>
    /// Gives the latest time in [start, end] that can be treated as final. It starts at end capped
    /// at the clock, or one second before start when there is no clock. It is then raised to the
    /// latest row capture time in the range. With no clock, range 10:00–11:00 and a row at 10:42,
    /// the result is 10:42. With no rows it is 09:59:59, which callers skip because it is before
    /// start.
    /// </summary>
    DateTime ArchiveLocalVerifiedEnd(DateTime start, DateTime end, List<Dictionary<string, string>> rows, DateTime? clock) {
        var safe = end; if (clock.HasValue && safe > clock.Value) safe = ArchiveLocalSecond(clock.Value); else if (!clock.HasValue) safe = start.AddSeconds(-1);
        foreach (var row in rows) { var at = DateTime.Parse(Value(row, "CapturedAt")); if (at >= start && at <= end && at > safe) safe = at; }
        return safe;
    }
    /// <summary>
    /// Invalidates the saved archive state. Raising the epoch inside the gate means no commit is
    /// part-way through when it changes. Any later commit carrying the old epoch throws. Running
    /// snapshot and availability jobs are then cancelled or stopped and the snapshots pruned.
    /// </summary>
    void InvalidateArchiveLocalState() {
        lock (ArchiveLocalStoreGate) Interlocked.Increment(ref archiveLocalEpoch);
        foreach (var job in archiveSnapshots.Values) CancelArchiveSnapshot(job);
        foreach (var job in archiveAvailabilityJobs.Values) StopArchiveAvailability(job, "Saved archive changed. Select the date again.");
        PruneArchiveSnapshots();
    }
}
