/*
 * Reads plate and parking archives from cameras and caches each search as an ArchiveSnapshotJob,
 * so callers can poll for its status and then page through the finished rows. The file also keeps
 * the hosted reporting settings: it loads and saves them, sends signed JSON posts, checks portal
 * addresses and applies enrollment results. ArchiveSnapshot creates or reuses jobs under gate and
 * calls StartArchiveSnapshotJobs. BuildArchiveSnapshot runs one job and, in its finally block,
 * frees its counters and starts the queued jobs. Camera reads pass through BusinessArchiveRead,
 * which allows one read per camera identity and also limits reads across all cameras with a shared
 * slot pool. Hosted state is cached in businessHosted and guarded by businessHostedGate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Text;
using System.Net.NetworkInformation;
using System.Net.Mail;
using System.Web.Script.Serialization;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Reflection.Emit;
using System.Windows.Forms;
using System.IO.Compression;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.WinForms;

internal partial class AppService : IDisposable
{
    /// <summary>
    /// Asks the camera for pages at a growing offset until a page reports no more rows. Every row
    /// is added to one list. Example: if the first page holds PageSize rows and hasMore is true,
    /// position becomes PageSize and the next request starts there.
    /// </summary>
    private List<Dictionary<string, string>> ReadCompleteParkingArchive(ArchiveSnapshotJob job, Action<int, int> progress)
    {
        List<Dictionary<string, string>> all = new List<Dictionary<string, string>>();
        // Fingerprints of the pages already seen. If a camera keeps returning the same page with
        // hasMore true, the loop would never end, so a repeat is rejected instead.
        HashSet<string> pages = new HashSet<string>();
        ArchiveScanBudget budget = new ArchiveScanBudget(true, progress);
        int position = 0;
        bool more;
        do
        {
            // The serialize and deserialize round trip turns whatever ParkingArchive returns into
            // a plain string-keyed dictionary, which lets records and hasMore be read uniformly.
            Dictionary<string, object> result = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(ParkingArchive(job.camera, new Dictionary<string, object> { { "start", job.start.ToString("yyyy-MM-dd HH:mm:ss") }, { "end", job.end.ToString("yyyy-MM-dd HH:mm:ss") }, { "plate", job.plate }, { "offset", position } })));
            IEnumerable records = result["records"] as IEnumerable;
            if (records == null) { throw new Exception("Camera returned an unsupported archive page."); }
            int count = 0;
            foreach (object raw in records)
            {
                // Each record is converted the same way into a string-to-string row.
                Dictionary<string, string> row = Json().Deserialize<Dictionary<string, string>>(Json().Serialize(raw));
                all.Add(row); budget.Add(row, all.Count); count++;
            }
            // More pages are expected only when hasMore reads as the text "true", in any letter
            // case. A missing or other value ends the loop.
            more = string.Equals(S(result, "hasMore"), "true", StringComparison.OrdinalIgnoreCase);
            // A page may never exceed PageSize rows, and a page claiming more rows must be exactly
            // full. Only the last page may be short or empty.
            if (count > PageSize || more && count != PageSize) { throw new Exception("Camera returned an incomplete archive page."); }
            // Empty pages skip the repeat check, so a final empty page is never mistaken for a
            // duplicate.
            if (count > 0 && !pages.Add(RecordVersion(new Dictionary<string, object> { { "page", result["records"] } }))) { throw new Exception("Camera repeated an archive page."); }
            position += count;
            budget.Page(position, all.Count);
        } while (more);
        return all;
    }

    /// <summary>
    /// Runs one queued job and stores either its rows or its error. ArchiveSnapshotCurrent is
    /// checked before and after the read, so a job cancelled or replaced during the read never
    /// receives results.
    /// </summary>
    private void BuildArchiveSnapshot(ArchiveSnapshotJob job)
    {
        // The read is deferred as a delegate so WithoutCameraGate decides how it runs.
        Func<List<Dictionary<string, string>>> read = () => ReadCompleteArchiveSnapshot(job);
        try
        {
            List<Dictionary<string, string>> complete;
            lock (gate)
            {
                if (!ArchiveSnapshotCurrent(job)) { return; }
                complete = WithoutCameraGate(read);
                if (!ArchiveSnapshotCurrent(job)) { return; }
                job.rows = complete; job.matched = complete.Count;
                job.complete = true; job.lastUsedUtc = DateTime.UtcNow;
            }
        }
        catch (Exception problem)
        {
            lock (gate)
            {
                if (ArchiveSnapshotCurrent(job))
                {
                    // A failure still marks the job complete with rows set to null. The next
                    // ArchiveSnapshot poll then throws this stored message back to the caller.
                    job.rows = null; job.error = problem.Message; job.complete = true;
                    job.lastUsedUtc = DateTime.UtcNow;
                }
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns. It frees the running flag, the
            // active count and the camera's busy mark, then starts any jobs that were waiting for
            // them.
            lock (gate)
            {
                job.running = false;
                archiveSnapshotActive--;
                archiveSnapshotBusyCameras.Remove(job.camera.id);
                PruneArchiveSnapshots();
                StartArchiveSnapshotJobs();
                StartArchiveAvailabilityJobs();
            }
        }
    }

    /// <summary>
    /// Validates one search request, finds or creates its job, and returns either a loading status
    /// or one page of rows.
    /// </summary>
    private object ArchiveSnapshot(Cam camera, Dictionary<string, object> d)
    {
        lock (gate)
        {
            if (stopped) { throw new Exception("Parking Business is closing. Reopen the program before retrying."); }
            DateTime start, end;
            // Both dates must parse and end may not be before start. The range is then capped at
            // 31 days.
            if (!DateTime.TryParse(S(d, "start"), out start) || !DateTime.TryParse(S(d, "end"), out end) || end < start) { throw new Exception("Choose a valid archive start and end date, in camera local time."); }
            if (end - start > TimeSpan.FromDays(31)) throw new Exception("Choose an archive range of at most 31 days.");
            string source = S(d, "source");
            if (source == "") { source = "snapshots"; }
            if (source != "snapshots" && source != "parking" && source != "application") { throw new Exception("Choose a supported archive source."); }
            string plate = S(d, "plate").Trim();
            // The plate is limited in UTF-8 bytes, not characters: 128 for the application source,
            // 32 when IsHik is true, and 31 otherwise. Example: 16 two-byte characters make 32
            // bytes, which passes only for IsHik cameras. Control characters and any of * ? [ ]
            // are rejected.
            if (Encoding.UTF8.GetByteCount(plate) > (source == "application" ? 128 : IsHik(camera) ? 32 : 31) || plate.Any(ch => char.IsControl(ch) || "*?[]".IndexOf(ch) >= 0)) { throw new Exception("Enter a plate without wildcard characters."); }
            int offset = I(d, "offset", 0); if (offset < 0 || offset > 50000) throw new Exception("Narrow the archive date range.");
            PruneArchiveSnapshots();
            string identity = ArchiveSnapshotIdentity(camera);
            // The key fingerprints camera identity, source, round-trip dates and plate. Identical
            // searches therefore map to the same job.
            string key = RecordVersion(new Dictionary<string, object> { { "identity", identity }, { "source", source }, { "start", start.ToString("o") }, { "end", end.ToString("o") }, { "plate", plate } });
            string queryId = S(d, "queryId");
            bool refresh = string.Equals(S(d, "refresh"), "true", StringComparison.OrdinalIgnoreCase);
            ArchiveSnapshotJob job = null;
            if (queryId != "")
            {
                // A follow-up poll must name a live job whose key still matches. Asking for a
                // refresh together with a queryId is always rejected.
                if (refresh || !archiveSnapshots.TryGetValue(queryId, out job) || job.key != key || !ArchiveSnapshotCurrent(job)) throw new Exception("This archive search has expired or changed. Search again.");
            }
            else
            {
                // Application-source searches never reuse a job unless a queryId is given, so each
                // new request reads afresh.
                if (source != "application") job = archiveSnapshots.Values.FirstOrDefault(j => j.key == key && ArchiveSnapshotCurrent(j));
                // A matching job is dropped on refresh. A finished mutableRange job is also
                // dropped once more than 30 seconds have passed since it started. Example: one
                // started 45 s ago is replaced.
                if (job != null && (refresh || (job.complete && job.mutableRange && DateTime.UtcNow - job.startedUtc > TimeSpan.FromSeconds(30))))
                {
                    CancelArchiveSnapshot(job);
                    // A running job is only cancelled here. It stays in the map until its own run
                    // ends.
                    if (!job.running) archiveSnapshots.Remove(job.id);
                    job = null;
                }
                if (job == null)
                {
                    // Evicts the least recently used idle jobs so that at most three remain.
                    // Example: six jobs with two running gives Take(3), leaving two running jobs
                    // and one idle job.
                    foreach (ArchiveSnapshotJob old in archiveSnapshots.Values.Where(j => !j.running).OrderBy(j => j.lastUsedUtc).Take(Math.Max(0, archiveSnapshots.Count - 3)).ToArray())
                    {
                        CancelArchiveSnapshot(old); archiveSnapshots.Remove(old.id);
                    }
                    // Running jobs are never evicted, so four or more still left means a new
                    // search is refused.
                    if (archiveSnapshots.Count >= 4) { throw new Exception("Other archive searches are still running. Wait for them to finish and search again."); }
                    // The camera is deep-copied through JSON, so later edits to the caller's Cam
                    // do not reach this job. The local epoch is read atomically.
                    job = new ArchiveSnapshotJob { id = Guid.NewGuid().ToString("N"), key = key, identity = identity, source = source, plate = plate, camera = Json().Deserialize<Cam>(Json().Serialize(camera)), start = start, end = end, refresh = refresh, localEpoch = Interlocked.Read(ref archiveLocalEpoch) };
                    // Application archives are read at once, inside gate, before the job is added.
                    if (source == "application") ReadApplicationArchive(job);
                    archiveSnapshots.Add(job.id, job);
                }
            }
            job.lastUsedUtc = DateTime.UtcNow;
            // Every poll gives queued jobs a chance to start.
            StartArchiveSnapshotJobs();
            if (job.error != "") { throw new Exception(job.error); }
            bool incomplete = !job.complete;
            // Rows are empty while loading. Once complete, each returned row is a copy, so callers
            // cannot change the cached rows.
            Dictionary<string, string>[] page = incomplete ? new Dictionary<string, string>[0] : job.rows.Skip(offset).Take(PageSize).Select(r => new Dictionary<string, string>(r)).ToArray();
            int? count = incomplete ? (int?)null : job.rows.Count;
            // hasMore compares the end of this page with the total. Example: total 250, offset 200
            // and 50 rows gives 250 < 250, which is false.
            return new { queryId = job.id, loading = incomplete, total = count, records = page, offset = offset, hasMore = !incomplete && offset + page.Length < count.Value, scannedRecords = job.scanned, matchedRecords = job.matched, loadingStage = job.loadingStage, storedRecords = job.storedRecords, fetchedRanges = job.fetchedRanges, archiveStorage = job.archiveStorage, storageWarning = job.storageWarning, coverageComplete = job.coverageComplete, storedOnly = job.storedOnly, cacheSeconds = 600, cameraName = camera.name, location = camera.location, source = source == "application" ? "Application archive" : IsHik(camera) ? "Hikvision Report / Parking Record" : source == "parking" ? "Camera TrafficParkingRecord" : "Snapshot Records / ANPR", timeBasis = "Camera local time" };
        }
    }

    /// <summary>
    /// Reuses rows only from a matching snapshots job that is fully covered, not mutable, has no
    /// error and was used within the last 10 minutes. Using it refreshes its last-used time, and
    /// copies of the rows are returned.
    /// </summary>
    private bool TryArchiveSnapshotRows(Cam c, DateTime start, DateTime end, string plate, out List<Dictionary<string, string>> rows)
    {
        DateTime now = DateTime.UtcNow;
        ArchiveSnapshotJob job = archiveSnapshots.Values.FirstOrDefault(j => j.camera.id == c.id && j.start == start && j.end == end && j.plate == plate && j.source == "snapshots" && j.complete && j.coverageComplete && !j.mutableRange && j.error == "" && j.rows != null && now - j.lastUsedUtc <= TimeSpan.FromMinutes(10) && ArchiveSnapshotCurrent(j));
        rows = null;
        if (job == null) return false;
        job.lastUsedUtc = now;
        rows = job.rows.Select(row => new Dictionary<string, string>(row)).ToList();
        return true;
    }

    /// <summary>
    /// Throws ArchiveScanStoppedException when the service is stopping, the license is inactive, or
    /// connections are paused without manual access. Waiting loops call it again, so blocked
    /// readers give up promptly.
    /// </summary>
    private void RequireBusinessArchiveRead()
    {
        if (stopped || !HasActiveBusinessLicense())
        {
            throw new ArchiveScanStoppedException("Activate your license to read camera archives.");
        }
        if (cameraConnectionsPaused && !manualCameraAccess)
        {
            throw new ArchiveScanStoppedException("Camera archive reading is paused.");
        }
    }

    private Cam BusinessArchiveCamera(Cam c)
    {
        // Works on a JSON copy, so the change to reader never touches the caller's camera.
        Cam copy = Json().Deserialize<Cam>(Json().Serialize(c));
        if (cameraConnectionsPaused && IsHik(copy)) copy.reader = "auto";
        return copy;
    }

    /// <summary>
    /// Two-level throttle. A reader first takes its camera identity's single-entry semaphore, then
    /// a shared slot, and releases them in reverse order. Taking the camera semaphore first means a
    /// reader that waits for its own camera holds no shared slot.
    /// </summary>
    private T BusinessArchiveRead<T>(Cam camera, Func<Cam, T> receive)
    {
        RequireBusinessArchiveRead();
        SemaphoreSlim cameraGate;
        string cameraIdentity;
        lock (businessArchiveReadGate)
        {
            cameraIdentity = ArchiveLocalIdentity(camera);
            if (!businessArchiveCameras.TryGetValue(cameraIdentity, out cameraGate))
            {
                // The test runs before each new entry is added, so at most 257 identity semaphores
                // are ever created.
                if (businessArchiveCameras.Count > 256)
                {
                    throw new ArchiveScanStoppedException("Too many camera configurations were changed. Reopen the program.");
                }
                businessArchiveCameras[cameraIdentity] = cameraGate = new SemaphoreSlim(1, 1);
            }
        }
        while (!cameraGate.Wait(200)) RequireBusinessArchiveRead();
        try
        {
            while (!businessArchiveSlots.Wait(200)) RequireBusinessArchiveRead();
            try
            {
                // Checked once more because both waits may have taken a long time.
                RequireBusinessArchiveRead();
                using (CameraTransport.ArchiveReadScope())
                {
                    // receive gets a fresh copy prepared by BusinessArchiveCamera. The read scope
                    // is disposed even if receive throws.
                    return receive(BusinessArchiveCamera(camera));
                }
            }
            finally
            {
                businessArchiveSlots.Release();
            }
        }
        finally
        {
            cameraGate.Release();
        }
    }

    private DateTime? ReadBusinessArchiveClock(Cam camera, string source)
    {
        return BusinessArchiveRead(camera, c =>
        {
            // IsHik cameras use CameraNow. Other cameras use the SDK clock only when reader is
            // "sdk" and the source is not parking, and the HTTP clock otherwise.
            if (IsHik(c)) return (DateTime?)CameraNow(c);
            return c.reader == "sdk" && source != "parking" ? ReadDahuaSdkClock(c) : ReadDahuaHttpClock(c);
        });
    }

    private List<Dictionary<string, string>> ReadNativeArchiveSnapshot(ArchiveSnapshotJob job, Action<int, int> progress)
    {
        // Checked before queuing, so a stopped service fails without taking any gate.
        RequireBusinessArchiveRead();
        // Only the camera, source, range and plate are passed on. The inner read gets a new job
        // and never changes the caller's job.
        return BusinessArchiveRead(job.camera, c => ReadNativeArchiveSnapshotCore(new ArchiveSnapshotJob { camera = c, source = job.source, start = job.start, end = job.end, plate = job.plate }, progress));
    }

    private DateTime? ArchiveRangeFirstDay(Cam camera, DateTime start, DateTime end, string plate)
    {
        // Runs the first-day lookup under the same per-camera and shared-slot throttle.
        return BusinessArchiveRead(camera, c => ArchiveRangeFirstDayCore(c, start, end, plate));
    }

    private ArchiveLocalResult ReadBusinessStoredArchive(Cam camera, string source, DateTime start, DateTime end, string plate, bool refresh = false)
    {
        RequireBusinessArchiveRead();
        // The epoch is read atomically and handed to ReadArchiveLocal with the request.
        long epoch = Interlocked.Read(ref archiveLocalEpoch);
        return ReadArchiveLocal(camera, source, start, end, plate, refresh, epoch, (from, to) => ReadNativeArchiveSnapshot(
            new ArchiveSnapshotJob { camera = camera, source = source, start = from, end = to, plate = plate },
            (scanned, matched) => RequireBusinessArchiveRead()), () =>
        {
            // Any clock read failure becomes null instead of failing the whole stored read.
            try { return ReadBusinessArchiveClock(camera, source); } catch { return null; }
        }, null);
    }

    private void ClearBusinessArchiveMemory()
    {
        // Archive state is cleared under gate and decoded history under its own lock. The two
        // snapshot JSON fields are then cleared without a lock.
        lock (gate) { InvalidateArchiveLocalState(); ClearArchiveSearches(); }
        lock (DecodedHistoryGate) { decodedHistoryFiles = null; }
        snapshotCameraJson = null; snapshotArchiveJson = null;
    }

    private string BusinessHostedFile { get { return Path.Combine(dataDir, "business-hosted-online.json"); } }
    private BusinessHostedState ReadBusinessHosted()
    {
        // Loaded once and then cached. A missing file yields default settings. A file that
        // deserializes to null leaves the field null, which the next line reports.
        if (businessHosted == null) businessHosted = ProtectedLocalFile.Exists(BusinessHostedFile) ? Json().Deserialize<BusinessHostedState>(ProtectedLocalFile.Read(BusinessHostedFile)) : new BusinessHostedState();
        if (businessHosted == null) throw new IOException("Hosted online settings could not be read. Restore the settings backup.");
        return businessHosted;
    }
    /// <summary>
    /// Writes the cached state as it stands, encrypted through ProtectedLocalFile.
    /// </summary>
    private void PersistBusinessHosted() { ProtectedLocalFile.Write(BusinessHostedFile, Json().Serialize(businessHosted)); }
    private object BusinessHostedStatus()
    {
        lock (businessHostedGate)
        {
            BusinessHostedState state = ReadBusinessHosted();
            DateTime contact;
            // Counts as live only when enabled, with no error, and with a round-trip lastContact
            // within the last 45 seconds. Example: 30 s ago is live and 60 s ago is not.
            bool live = state.enabled && state.lastError == "" && DateTime.TryParse(state.lastContact, null, DateTimeStyles.RoundtripKind, out contact) && contact.ToUniversalTime() > DateTime.UtcNow.AddSeconds(-45);
            return new { enabled = state.enabled, running = live, connected = live, publicUrl = BusinessHostedPortal(state), endpoint = BusinessHostedEndpoint, onlineState = state.onlineState, onlineExpires = state.onlineExpires, lastContact = state.lastContact, error = state.lastError, ownerApprovalRequired = true, revocationPending = state.revocationPending, tunnelRequired = false };
        }
    }
    /// <summary>
    /// A missing or null value becomes an empty string, so callers can compare with "" without null
    /// checks.
    /// </summary>
    private static string HostedValue(Dictionary<string, object> d, string key) { return d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key]) : ""; }
    private static byte[] HostedKey(string hex)
    {
        // Exactly 64 lowercase hex characters are required. Uppercase is rejected.
        if (!Regex.IsMatch(hex ?? "", "^[a-f0-9]{64}$")) throw new IOException("Hosted device key is invalid. Restore the settings backup.");
        // Each pair of hex digits becomes one byte, giving a 32-byte key.
        return Enumerable.Range(0, 32).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
    }
    private Dictionary<string, object> BusinessHostedPost(Dictionary<string, object> body, BusinessHostedState state, bool signed)
    {
        string payload = Json().Serialize(body);
        Dictionary<string, string> headers = HostedHeaders(payload, state.agentKey, signed);
        Dictionary<string, object> data;
        // When an override transport is set, it receives the same endpoint, payload and headers as
        // a real send.
        if (BusinessHostedTransportOverride != null)
            data = BusinessHostedTransportOverride(BusinessHostedEndpoint, payload, headers);
        else
            data = HostedSend(BusinessHostedEndpoint, payload, headers, "BRARANIX hosted reports");
        // Any reply without onlineProtocolVersion equal to 1 is treated as incompatible, even if
        // it also carries an error.
        if (data == null || !data.ContainsKey("onlineProtocolVersion") || Convert.ToInt32(data["onlineProtocolVersion"]) != 1) throw new IOException("The hosted reporting service needs a compatible update.");
        if (data.ContainsKey("error")) throw new IOException(HostedValue(data, "error"));
        return data;
    }
    private static Dictionary<string, string> HostedHeaders(string payload, string agentKey, bool signed)
    {
        // Unsigned requests carry no extra headers.
        Dictionary<string, string> headers = new Dictionary<string, string>();
        if (signed)
        {
            // Whole seconds since the Unix epoch, formatted with the invariant culture.
            string time = ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString(CultureInfo.InvariantCulture);
            string nonce = CloudCrypto.Random().Substring(0, 32);
            string signature;
            // HMAC-SHA256 over time, newline, nonce, newline and the exact payload string, keyed
            // by the decoded agent key and rendered as lowercase hex. The same payload string is
            // sent as the body.
            using (HMACSHA256 h = new HMACSHA256(HostedKey(agentKey))) signature = BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(time + "\n" + nonce + "\n" + payload))).Replace("-", "").ToLowerInvariant();
            headers["X-BRARANIX-Time"] = time; headers["X-BRARANIX-Nonce"] = nonce; headers["X-BRARANIX-Signature"] = signature; headers["Authorization"] = "BRARANIX " + signature;
        }
        return headers;
    }
    private static Dictionary<string, object> HostedSend(string endpoint, string payload, Dictionary<string, string> headers, string service)
    {
        Dictionary<string, object> data;
        // Direct fixed endpoint; redirects remain disabled.
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // POST with a 15-second timeout for both connecting and reading. Redirects are never
        // followed.
        HttpWebRequest r = (HttpWebRequest)WebRequest.Create(endpoint); r.Method = "POST"; r.ContentType = "application/json"; r.AllowAutoRedirect = false; r.Timeout = 15000; r.ReadWriteTimeout = 15000;
        foreach (KeyValuePair<string, string> h in headers) r.Headers[h.Key] = h.Value;
        byte[] data_bytes = Encoding.UTF8.GetBytes(payload); r.ContentLength = data_bytes.Length;
        try
        {
            using (Stream req = r.GetRequestStream()) req.Write(data_bytes, 0, data_bytes.Length);
            using (WebResponse resp = r.GetResponse())
            using (Stream s = resp.GetResponseStream())
            using (MemoryStream m = new MemoryStream())
            {
                byte[] buffer = new byte[8192]; int n;
                while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The size check runs before each write, capping the body at 262144 bytes.
                    // Example: 262000 bytes already held plus an 8192-byte chunk throws.
                    if (m.Length + n > 262144) throw new IOException("Hosted service response is too large.");
                    m.Write(buffer, 0, n);
                }
                data = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(m.ToArray()));
            }
        }
        catch (WebException hosted)
        {
            // Response is null when no reply came, for example on a timeout or DNS failure. In
            // that case only the generic message below is thrown.
            using (WebResponse err = hosted.Response)
            if (err != null)
            {
                using (Stream s = err.GetResponseStream())
                using (StreamReader sr = new StreamReader(s))
                {
                    // Reads at most 16384 characters of the error body.
                    char[] chars = new char[16384]; int count = sr.ReadBlock(chars, 0, chars.Length);
                    // An error field in the body becomes the thrown message. The catch only
                    // swallows ArgumentException from bad JSON, so this IOException still escapes.
                    try { Dictionary<string, object> errData = Json().Deserialize<Dictionary<string, object>>(new string(chars, 0, count)); string msg = HostedValue(errData, "error"); if (msg != "") throw new IOException(msg); } catch (ArgumentException) { }
                }
            }
            throw new IOException("Cannot reach " + service + ". Check the Internet connection and Windows time. " + hosted.Status, hosted);
        }
        return data;
    }
    // Public customer paths are exact; projectId alone never becomes a URL.
    private static bool IsBusinessPortalSlug(string slug)
    {
        // Slugs are 3 to 32 characters long, use lowercase letters, digits and hyphens, and cannot
        // start with a hyphen. \A and \z also reject a trailing newline.
        return Regex.IsMatch(slug ?? "", "\\A[a-z0-9][a-z0-9-]{2,31}\\z");
    }
    private static bool IsBusinessNamedPortal(string url, string slug)
    {
        // Exact string equality, so any change in case, port, path or query fails.
        return IsBusinessPortalSlug(slug) && url == "https://" + slug + ".parking-business.portal.example/online.php";
    }
    private static bool IsBusinessHostedPortal(string url, string slug)
    {
        // Accepts only the two fixed forms built from the slug, compared exactly.
        return IsBusinessPortalSlug(slug) && (url == "https://license.vendor.example/online.php?app=" + "braranix-parking-business&site=" + slug || url == "https://" + slug + ".business.vendor.example/online.php");
    }
    private static bool IsBusinessCustomerPortal(string url, string projectId)
    {
        // projectId must be exactly 32 lowercase hex characters.
        return Regex.IsMatch(projectId ?? "", "\\A[a-f0-9]{32}\\z") && url == "https://license.vendor.example/parking-business.php?ref=" + projectId;
    }
    private static string BusinessHostedPortal(BusinessHostedState state)
    {
        // Order of preference: the named portal, then the customer address, then the hosted public
        // address. If none validates, the result is an empty string.
        if (IsBusinessNamedPortal(state.customerPortalUrl, state.customerPortalSlug)) return state.customerPortalUrl;
        if (IsBusinessCustomerPortal(state.customerUrl, state.projectId)) return state.customerUrl;
        return IsBusinessHostedPortal(state.publicUrl, state.slug) ? state.publicUrl : "";
    }
    internal bool CanOpenBusinessHostedPortal(Uri candidate)
    {
        // Relative or null addresses are refused before any settings are read.
        if (candidate == null || !candidate.IsAbsoluteUri) return false;
        // The original text must equal the chosen portal exactly. Since that is empty when nothing
        // validates, no address matches then.
        lock (businessHostedGate) { BusinessHostedState state = ReadBusinessHosted(); return state.enabled && candidate.OriginalString == BusinessHostedPortal(state); }
    }
    private Dictionary<string, object> BusinessHostedEnroll(BusinessHostedState state, string license)
    {
        // License details supply the activation and expiry values sent with the request, or null
        // when absent.
        Dictionary<string, object> saved = MapCloud(License(license, false));
        Dictionary<string, object> body = new Dictionary<string, object> { { "action", "enroll" }, { "product", BusinessHostedProduct }, { "license", license }, { "deviceId", state.deviceId }, { "agentKey", state.agentKey }, { "softwareActivatedAt", saved.ContainsKey("activatedAt") ? saved["activatedAt"] : null }, { "softwareExpires", saved.ContainsKey("effectiveExpires") ? saved["effectiveExpires"] : null } };
        // Sent unsigned. The body carries the device id and agent key directly.
        Dictionary<string, object> data = BusinessHostedPost(body, state, false);
        // The reply must name this product and a 32-hex projectId. Its public address must also
        // validate before the reply is returned.
        if (HostedValue(data, "product") != BusinessHostedProduct || !Regex.IsMatch(HostedValue(data, "projectId"), "\\A[a-f0-9]{32}\\z")) throw new IOException("This online assignment does not belong to Parking Business.");
        if (!IsBusinessHostedPortal(HostedValue(data, "publicUrl"), HostedValue(data, "slug"))) throw new IOException("The owner service returned an invalid customer address.");
        return data;
    }
    private void ApplyBusinessEnrollment(BusinessHostedState state, Dictionary<string, object> data)
    {
        // Fills the enrollment fields on the given state. Nothing is written to disk here;
        // PersistBusinessHosted does that.
        state.projectId = HostedValue(data, "projectId"); state.slug = HostedValue(data, "slug");
        state.publicUrl = HostedValue(data, "publicUrl");
        string namedPortal = HostedValue(data, "customerPortalUrl");
        string requestedNamed = HostedValue(data, "customerPortalSlug");
        // A blank requested portal slug falls back to the enrolled slug.
        if (requestedNamed == "") requestedNamed = state.slug;
        string customerPortal = HostedValue(data, "customerUrl");
        state.customerPortalUrl = IsBusinessNamedPortal(namedPortal, requestedNamed) ? namedPortal : "";
        // The portal slug is kept only when the named address passed validation. Otherwise both
        // fields stay empty.
        state.customerPortalSlug = state.customerPortalUrl == "" ? "" : requestedNamed;
        // The customer address is kept only if it matches the new projectId.
        state.customerUrl = IsBusinessCustomerPortal(customerPortal, state.projectId) ? customerPortal : "";
        state.onlineExpires = HostedValue(data, "onlineExpires"); state.onlineState = "Authorized";
        // No further enrollment is attempted for 10 minutes after a successful one.
        businessHostedNextEnroll = DateTime.UtcNow.AddMinutes(10);
    }
}
