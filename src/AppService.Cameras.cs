/*
 * Keeps the list of saved cameras and reads allowlist and blocklist records from them. The
 * constructor runs first. It loads or creates a pairing key, loads the saved cameras, and on a
 * first run outside demo mode copies the bundled setup. It then starts the native SDK, opens the
 * TCP listener and starts the background workers. Save and TestCameraConnection both run form
 * input through ApplyCameraForm. Test works on a copy, so the saved camera is never changed.
 * Records are read either by paging HTTP recordFinder responses (CgiRead) or through the native
 * SDK under the shared gate (SdkRead). Both paths build each row with Normalize, which picks the
 * owner, phone and status from the raw key/value pairs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Security.Cryptography;
using System.IO;
using System.Web.Script.Serialization;
using NetSDKCS;

partial class AppService : IDisposable {
    private readonly Dictionary<string, ArchiveSnapshotJob> archiveSnapshots = new Dictionary<string, ArchiveSnapshotJob>();
    private readonly HashSet<string> archiveSnapshotBusyCameras = new HashSet<string>();
    private readonly object businessArchiveReadGate = new object();
    /// <summary>
    /// Created with both initial and maximum count set to 2, so at most two holders at once. A
    /// Release beyond that throws SemaphoreFullException.
    /// </summary>
    private readonly SemaphoreSlim businessArchiveSlots = new SemaphoreSlim(2, 2);
    private readonly Dictionary<string, SemaphoreSlim> businessArchiveCameras = new Dictionary<string, SemaphoreSlim>();
    private readonly object businessHostedGate = new object();
    private readonly object businessLicenseGate = new object();
    private string businessLicenseToken = "";
    private readonly Dictionary<string, BackupPlan> backupPlans = new Dictionary<string, BackupPlan>();
    private DateTime cloudMetadataNext = DateTime.MinValue;
    private string cloudCurrentRequestId = "";
    private readonly object cloudStateGate = new object();
    private readonly Dictionary<string, HikPreviewRoute> hikPreviewRoutes = new Dictionary<string, HikPreviewRoute>();
    private readonly object hikPreviewGate = new object();
    private readonly object parkingGate = new object();
    private string parkingError = "", parkingLastSync = "";
    private DateTime parkingLastPersist = DateTime.MinValue;
    private readonly Dictionary<string, LoginSyncState> loginSync = new Dictionary<string, LoginSyncState>();
    private string onlineStartupError = "";
    private readonly Queue<DateTime> onlineLogins = new Queue<DateTime>();
    /// <summary>
    /// Starts with 12 free slots and has no maximum count.
    /// </summary>
    private readonly SemaphoreSlim onlineSlots = new SemaphoreSlim(12);
    private readonly Dictionary<string, string> onlineSessions = new Dictionary<string, string>();
    private readonly object manualPolicyDeliveryGate = new object();
    private DateTime blockedLastArchiveScan = DateTime.MinValue;
    private readonly Dictionary<string, string> blockedMonitorErrors = new Dictionary<string, string>();
    private readonly object blockedGate = new object();
    private string blockedError = "";
    private readonly object parkingDebtPhotoGate = new object();
    /// <summary>
    /// Keys here and in parkingDebtPhotoScheduled use ordinal comparison, so matching is exact and
    /// case-sensitive.
    /// </summary>
    private readonly Dictionary<string, DateTime> parkingDebtPhotoRetries = new Dictionary<string, DateTime>(StringComparer.Ordinal);
    private readonly Queue<ParkingDebtPhotoWork> parkingDebtPhotoQueue = new Queue<ParkingDebtPhotoWork>();
    private readonly HashSet<string> parkingDebtPhotoScheduled = new HashSet<string>(StringComparer.Ordinal);
    private DateTime parkingDebtNextCleanup = DateTime.MinValue;
    private readonly List<System.Threading.Tasks.Task> parkingImageTasks = new List<System.Threading.Tasks.Task>();
    private readonly List<HttpWebRequest> parkingImageRequests = new List<HttpWebRequest>();
    private readonly List<ParkingLiveImage> parkingImages = new List<ParkingLiveImage>();
    private readonly Dictionary<string, string> parkingImageWorkers = new Dictionary<string, string>();
    private readonly Dictionary<string, string> parkingImageStatus = new Dictionary<string, string>();
    /// <summary>
    /// Read once at construction and true only when the variable is exactly "1". When camera I/O is
    /// paused, it still lets the blocked-plate worker and parking images start.
    /// </summary>
    private readonly bool manualCameraAccess = Environment.GetEnvironmentVariable("BRARANIX_MANUAL_CAMERA_ACCESS") == "1";
    private readonly Dictionary<string, Tuple<ArchiveCandidate, DateTime>> archiveTokens = new Dictionary<string, Tuple<ArchiveCandidate, DateTime>>();
    private readonly object archiveSearchGate = new object();
    private readonly Dictionary<string, ArchiveSearchSession> archiveSearches = new Dictionary<string, ArchiveSearchSession>();
    private readonly Dictionary<string, ArchiveAvailabilityJob> archiveAvailabilityJobs = new Dictionary<string, ArchiveAvailabilityJob>();
    private readonly HashSet<string> archiveAvailabilityBusyCameras = new HashSet<string>();
    private readonly SemaphoreSlim archivePhotoSlots = new SemaphoreSlim(2, 2);
    /// <summary>
    /// When true, the native SDK is never initialised and the parking worker is not started.
    /// </summary>
    private readonly bool cameraConnectionsPaused = Environment.GetEnvironmentVariable("BRARANIX_CAMERA_IO_PAUSED") == "1";
    /// <summary>
    /// Held by SdkRead, so native SDK record reads run one at a time.
    /// </summary>
    private readonly object gate = new object();
    /// <summary>
    /// List order matters, because Config numbers displayChannel by position in this list.
    /// </summary>
    private readonly List<Cam> cameras = new List<Cam>();
    /// <summary>
    /// Holds demo rows by camera id. Only the demo branch of the constructor fills it here.
    /// </summary>
    private readonly Dictionary<string, List<ResultRow>> samples = new Dictionary<string, List<ResultRow>>();
    private readonly object licenseGate = new object();
    private readonly object updateGate = new object();
    private readonly object updatePreferenceGate = new object();
    private readonly Dictionary<string, ExcelPlan> excelPlans = new Dictionary<string, ExcelPlan>();
    private readonly Dictionary<string, ExcelJob> excelJobs = new Dictionary<string, ExcelJob>();
    private readonly object excelJobsGate = new object();
    /// <summary>
    /// The order of steps matters. The data directory, key and camera list must be ready before the
    /// listener and workers start using them.
    /// </summary>
    public AppService(string webRoot, string storage, int port, bool loopback, bool demoMode) {
        root = webRoot; dataDir = storage; demo = demoMode;
        // Runs only outside demo mode, before the data directory is created.
        if (!demo) { AccountProfileReplacement.Apply(dataDir, ProfileAccountFile, ProtectedLocalFile.Exists); }
        Directory.CreateDirectory(dataDir);
        ProtectedLocalFile.PrepareHistory(dataDir);
        var keyFile = Path.Combine(dataDir, "pairing-key.bin");
        // The key file is protected with CurrentUser scope, so only the same Windows account can
        // read it. This call is not caught, so an unreadable file makes the constructor throw.
        if (File.Exists(keyFile)) key = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(keyFile), null, DataProtectionScope.CurrentUser));
        else {
            // The 24 random bytes become 48 lowercase hex characters. For example, bytes 0A 1F
            // give "0a1f".
            var raw = new byte[24]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(raw);
            key = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
            File.WriteAllBytes(keyFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(key), null, DataProtectionScope.CurrentUser));
        }
        var file = Path.Combine(dataDir, "cameras.json");
        // Seeding runs only outside demo mode, when Generation returns empty and no cameras file
        // exists yet. Each of the two files is copied only if the bundled copy exists and the data
        // directory lacks it.
        if (!demo && AccountProfileReplacement.Generation(dataDir) == "" && !ProtectedLocalFile.Exists(file)) {
            var baseline = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "InitialConfig");
            try {
                foreach (var generated in new[] { "cameras.json", "hourly-parking.json" }) {
                    if (ProtectedLocalFile.Exists(Path.Combine(baseline, generated)) &&
                        !ProtectedLocalFile.Exists(Path.Combine(dataDir, generated)))
                        ProtectedLocalFile.Write(Path.Combine(dataDir, generated), ProtectedLocalFile.Read(Path.Combine(baseline, generated)));
                }
            } catch { parkingError = "Saved camera setup belongs to another Windows account. Enter camera connections in Settings."; }
        }
        if (ProtectedLocalFile.Exists(file)) cameras.AddRange(Json().Deserialize<List<Cam>>(ProtectedLocalFile.Read(file)));
        // Demo mode throws away any loaded cameras and uses two fixed ones. Each gets an empty
        // sample list before rows are added, so later lookups by id find an entry.
        if (demo) {
            cameras.Clear();
            cameras.Add(new Cam { id = "demo-entry", name = "Main Entrance", location = "North Gate", ip = "192.0.2.10" });
            cameras.Add(new Cam { id = "demo-exit", name = "Basement B1", location = "South Gate", ip = "192.0.2.11" });
            foreach (var c in cameras) samples[c.id] = new List<ResultRow>();
            samples[cameras[0].id].Add(DemoRow("1", "SNA1234Z", "Alex Wong", "0712345678", "Allowlist"));
            samples[cameras[0].id].Add(DemoRow("2", "JKB9012L", "Daniel Lim", "0765432187", "Blocklist"));
            samples[cameras[1].id].Add(DemoRow("3", "SGH5678K", "Priya Sharma", "0787654321", "Allowlist"));
        }
        disconnectCallback = new fDisConnectCallBack((loginId, deviceIp, devicePort, user) => { });
        reconnectCallback = new fHaveReConnectCallBack((loginId, deviceIp, devicePort, user) => { });
        try {
            // Init is skipped while camera I/O is paused. Init returning false or throwing leaves
            // sdkReady false, and SdkReadLocked then refuses to run.
            sdkReady = !cameraConnectionsPaused && NETClient.Init(disconnectCallback, IntPtr.Zero, null);
            // Auto-reconnect is registered only after a successful Init.
            if (sdkReady) NETClient.SetAutoReconnect(reconnectCallback, IntPtr.Zero);
        } catch { sdkReady = false; }
        var usersFile = Path.Combine(dataDir, "accounts", "users.json");
        // Writes a one-entry account file only when none exists, so existing accounts are never
        // replaced.
        if (!ProtectedLocalFile.Exists(usersFile)) ProtectedLocalFile.Write(usersFile, "[{\"username\":\"admin\",\"password\":\"\",\"role\":\"admin\",\"enabled\":true}]");
        accounts = new Accounts(usersFile);
        // Loopback binds only the local interface; otherwise the listener accepts on all
        // interfaces. Start is not caught here, so a port already in use fails the constructor.
        listener = new TcpListener(loopback ? IPAddress.Loopback : IPAddress.Any, port);
        listener.Start();
        System.Threading.Tasks.Task.Run(Accept);
        // With camera I/O active, all three workers start. When paused, only manual camera access
        // brings back the blocked-plate worker and parking images, and the parking worker stays
        // off.
        if (!cameraConnectionsPaused) {
            StartParkingWorker();
            StartParkingImages();
            StartBlockedPlateWorker();
        } else if (manualCameraAccess) {
            StartBlockedPlateWorker();
            StartParkingImages();
        }
        StartCloudWorker();
        StartBusinessHostedWorker();
        // A failure here does not stop the service. The message is kept for display.
        try { StartOnlineSearch(); } catch { onlineStartupError = "The local search port could not start. Choose another port and save settings."; }
    }
    /// <summary>
    /// The raw dictionary uses the same keys as camera records, so code that reads raw sees demo
    /// rows the same way as real ones.
    /// </summary>
    private ResultRow DemoRow(string id, string plate, string name, string phone, string list) {
        return new ResultRow { id = id, plate = plate, name = name, phone = phone, phoneSource = "Demo data", list = list, start = "2026-10-25 08:00:00", end = "2030-01-30 23:59:59", status = "Active", legacyOwner = name, extendedOwner = "", raw = new Dictionary<string, string> { { "RecNo", id }, { "PlateNumber", plate }, { "MasterOfCar", name }, { "Telephone", phone }, { "BeginTime", "2026-10-25 08:00:00" }, { "CancelTime", "2030-01-30 23:59:59" } } };
    }
    public string AccessKey { get { return key; } }
    /// <summary>
    /// Never exposes the stored secret, only whether one exists. In demo mode every camera reports
    /// a password. displayChannel is 1-based list position, so the third camera gets 3.
    /// </summary>
    private object Config() { return cameras.Select((c, i) => new { displayChannel = i + 1, id = c.id, name = c.name, location = c.location, ip = c.ip, username = c.username, httpPort = c.httpPort, sdkPort = c.sdkPort, channel = c.channel, phoneField = c.phoneField, reader = c.reader, vendor = c.vendor, hasPassword = !string.IsNullOrEmpty(c.secret) || demo }).ToArray(); }
    /// <summary>
    /// An unknown id throws a message meant for the user, not a null.
    /// </summary>
    private Cam Find(string id) { var c = cameras.Find(x => x.id == id); if (c == null) throw new Exception("Select a saved camera."); return c; }
    /// <summary>
    /// An empty or unknown id creates a camera with a 32-character hex Guid. ApplyCameraForm throws
    /// before adding, so invalid input never enters the list. The file is written only outside demo
    /// mode.
    /// </summary>
    private object Save(Dictionary<string, object> body) {
        var id = S(body, "id"); var c = cameras.Find(x => x.id == id);
        if (c == null) { c = new Cam { id = Guid.NewGuid().ToString("N") }; }
        ApplyCameraForm(body, c);
        if (!cameras.Contains(c)) cameras.Add(c);
        if (!demo) {
            Persist();
        }
        return new { id = c.id, cameras = Config() };
    }
    private void ApplyCameraForm(Dictionary<string, object> body, Cam c) {
        // The name must be 1 to 80 characters after trimming, the IP must parse as IPv4 (IPv6 is
        // rejected), and the username must not be blank.
        var name = S(body, "name").Trim(); var ip = S(body, "ip").Trim(); var user = S(body, "username").Trim(); IPAddress parsed;
        if (name.Length < 1 || name.Length > 80 || !IPAddress.TryParse(ip, out parsed) || parsed.AddressFamily != AddressFamily.InterNetwork || user.Length < 1) throw new Exception("Enter a camera name, valid IPv4 address and username.");
        int http = I(body, "httpPort", 80), sdk = I(body, "sdkPort", 37777), chan = cameras.Contains(c) ? c.channel : 1;
        if (http < 1 || http > 65535 || sdk < 1 || sdk > 65535 || chan < 1 || chan > 256) throw new Exception("Invalid port or channel.");
        // A blank vendor keeps the camera's current vendor, or "dahua" when that is null.
        var vendor = S(body, "vendor") == "" ? (c.vendor ?? "dahua") : S(body, "vendor");
        if (vendor != "dahua" && vendor != "hikvision") throw new Exception("Choose Dahua or Hikvision.");
        var phone = S(body, "phoneField");
        // Only these eight exact, case-sensitive values are accepted for the phone mapping.
        if (!(new[] { "auto", "TelephoneNumber", "Telephone", "PhoneNumber", "Phone", "Mobile", "Local", "LegacyOwner" }).Contains(phone)) throw new Exception("Invalid phone mapping.");
        // All checks run before any assignment, so a rejected form leaves the camera untouched.
        c.vendor = vendor;
        c.name = name; c.location = S(body, "location"); c.ip = ip; c.username = user; c.httpPort = http; c.sdkPort = sdk; c.channel = chan;
        // Any reader value other than "sdk" is stored as "auto".
        c.reader = S(body, "reader") == "sdk" ? "sdk" : "auto";
        c.phoneField = phone;
        // A blank password keeps the existing secret. A new one is stored only in its Protect
        // form.
        if (S(body, "password") != "") c.secret = Protect(S(body, "password"));
    }
    /// <summary>
    /// Tests the camera as the Settings form has it, checked as Save checks it; a blank password
    /// keeps the saved camera's. Only the clock and RPC login calls run, also while camera I/O is
    /// paused.
    /// </summary>
    private object TestCameraConnection(Dictionary<string, object> input) {
        var saved = cameras.Find(x => x.id == S(input, "id"));
        // The JSON round trip gives a separate copy that keeps the saved secret. Form values
        // applied to it never reach the saved camera.
        var c = saved == null ? new Cam() : Json().Deserialize<Cam>(Json().Serialize(saved));
        ApplyCameraForm(input, c);
        // Demo mode answers at once with local time and never contacts a camera.
        if (demo) return new { ok = true, cameraTime = ParkingTime(DateTime.Now), method = "Demo", warnings = new string[0] };
        return WithoutCameraGate<object>(() => {
            using (CameraTransport.ConnectionReadScope()) {
                // For Hikvision only the clock is read. Its exception escapes to the caller
                // instead of becoming a warning.
                if (IsHik(c)) return new { ok = true, cameraTime = ParkingTime(HikNow(c)), method = "Hikvision ISAPI", warnings = new string[0] };
                // Dahua is reached through its HTTP clock and an RPC login; either one is enough and
                // the other's failure becomes a warning.
                var reached = new List<string>(); var warnings = new List<string>(); var time = "";
                // For example, if HTTP fails and RPC succeeds, the result has method "RPC login",
                // an empty cameraTime and one warning starting "HTTP: ".
                try { time = ParkingTime(CameraNow(c)); reached.Add("HTTP clock"); } catch (Exception ex) { warnings.Add("HTTP: " + ex.Message); }
                try { using (var rpc = new CameraRpc(c, Password(c))) rpc.Call("global.getCurrentTime", null); reached.Add("RPC login"); } catch (Exception ex) { warnings.Add("RPC: " + ex.Message); }
                // Fails only when both attempts failed, and the message joins both warnings.
                if (reached.Count == 0) throw new Exception("The camera could not be reached. " + string.Join(" ", warnings));
                return new { ok = true, cameraTime = time, method = string.Join(" / ", reached), warnings = warnings };
            }
        });
    }
    /// <summary>
    /// Keys and values are percent-escaped. A key such as condition.QueryResultBegin keeps its dot,
    /// since the dot is unreserved.
    /// </summary>
    private string Url(Cam c, string file, Dictionary<string, string> q) { return "http://" + c.ip + ":" + c.httpPort + "/cgi-bin/" + file + "?" + string.Join("&", q.Select(k => Uri.EscapeDataString(k.Key) + "=" + Uri.EscapeDataString(k.Value))); }
    private byte[] GetCamera(Cam c, string file, Dictionary<string, string> q) {
        // Builds a label for CameraTransport.Run. A missing action or name simply leaves an empty
        // part.
        var op = "CGI " + file + " " + (q.ContainsKey("action") ? q["action"] : "") + " " + (q.ContainsKey("name") ? q["name"] : "");
        return CameraTransport.Run(op, delegate {
            // Bypasses any proxy and does not follow redirects, so a redirect reaches the status
            // check below.
            var req = (HttpWebRequest)WebRequest.Create(Url(c, file, q)); req.Proxy = null; req.AllowAutoRedirect = false;
            // PreAuthenticate is set after Configure, so it overrides whatever Configure set for
            // it.
            req.Credentials = new NetworkCredential(c.username, Password(c)); CameraTransport.Configure(req); req.PreAuthenticate = false;
            using (var res = (HttpWebResponse)req.GetResponse()) {
            // Any status other than 200 is rejected, including other success codes such as 204.
            if (res.StatusCode != HttpStatusCode.OK) throw new Exception("Camera returned HTTP " + (int)res.StatusCode);
            using (var body = res.GetResponseStream()) using (var mem = new MemoryStream()) {
                var tmp = new byte[8192]; int n;
                // The limit is 33554432 bytes (32 MiB). It is checked before each chunk is
                // written, so the buffer never grows past it.
                while ((n = body.Read(tmp, 0, tmp.Length)) > 0) { if (mem.Length + n > 33554432) throw new Exception("Camera response too large."); mem.Write(tmp, 0, n); }
                return mem.ToArray();
            }
            }
        });
    }
    /// <summary>
    /// Returns the value of the first listed key that is present and not blank, or "" when none is.
    /// </summary>
    private static string Value(Dictionary<string, string> raw, params string[] keys) { foreach (var k in keys) { string v; if (raw.TryGetValue(k, out v) && !string.IsNullOrWhiteSpace(v)) return v; } return ""; }
    /// <summary>
    /// Allows an optional leading plus, then 7 to 24 digits, spaces, parentheses or hyphens. For
    /// example, "(012) 345-678" matches, and any letter fails.
    /// </summary>
    private static bool PhoneLike(string s) { return Regex.IsMatch(s ?? "", @"^\+?[\d ()-]{7,24}$"); }
    private static ResultRow Normalize(Dictionary<string, string> raw, string list) {
        var legacy = Value(raw, "MasterOfCar", "MasterofCar"); var extended = Value(raw, "MasterOfCarEx");
        // The extended owner field wins whenever it is not blank.
        var owner = extended != "" ? extended : legacy;
        var phone = Value(raw, "TelephoneNumber", "Telephone", "PhoneNumber", "Phone", "Mobile", "Tel");
        var source = phone != "" ? "Camera phone field" : "No separate phone value";
        // Inference runs only when no phone field exists and the two owner fields differ.
        // Whichever one alone looks like a phone becomes the phone and the other the owner. If
        // both or neither look phone-like, nothing is inferred.
        if (phone == "" && legacy != "" && extended != "" && legacy != extended) {
            if (PhoneLike(legacy) && !PhoneLike(extended)) { phone = legacy; owner = extended; source = "Legacy owner field (inferred)"; }
            else if (PhoneLike(extended) && !PhoneLike(legacy)) { phone = extended; owner = legacy; source = "Extended owner field (inferred)"; }
        }
        var start = Value(raw, "BeginTime", "StartTime"); var end = Value(raw, "CancelTime", "EndTime");
        var status = "Unknown";
        DateTime s, en;
        // Both dates must parse under the current culture, or the status stays "Unknown". The
        // comparison uses local time, and a moment equal to either end counts as "Active".
        if (DateTime.TryParse(start, out s) && DateTime.TryParse(end, out en)) status = DateTime.Now < s ? "Upcoming" : DateTime.Now > en ? "Expired" : "Active";
        // Each vehicle field tries flat and dotted key variants in order. The whole raw dictionary
        // is kept on the row.
        return new ResultRow { id = Value(raw, "RecNo", "RecordNo"), plate = Value(raw, "PlateNumber"), name = owner, phone = phone,
            phoneSource = source, list = list, start = start, end = end, status = status, legacyOwner = legacy, extendedOwner = extended,
            vehicleLogo = Value(raw, "VehicleLogo", "Vehicle.VehicleLogo", "Vehicle.Logo", "Logo"),
            vehicleBrand = Value(raw, "VehicleBrand", "Vehicle.Brand", "Brand", "VehicleSign", "Vehicle.VehicleSign"),
            vehicleColor = Value(raw, "VehicleColor", "Vehicle.Color", "Vehicle.ColorName"),
            plateColor = Value(raw, "PlateColor", "TrafficCar.PlateColor"),
            vehicleModel = Value(raw, "VehicleModel", "Vehicle.Model", "Model", "VehicleSubBrand"),
            vehicleType = Value(raw, "VehicleType", "Vehicle.Type"),
            plateType = Value(raw, "PlateType", "TrafficCar.PlateType"),
            raw = raw };
    }
    private List<ResultRow> CgiRead(Cam c, string list, string plate) {
        // Hikvision reads every record for the plate and filters by list in memory.
        if (IsHik(c)) return HikRead(c, plate).Where(r => r.list == list).ToList();
        var rows = new List<ResultRow>(); var seenAll = new HashSet<string>(); int begin = 0, found = 0, total = -1;
        do {
            // "Allowlist" selects the red list; any other list value selects the black list. Each
            // request asks for 100 records starting at begin.
            var q = new Dictionary<string, string> { { "action", "find" }, { "name", list == "Allowlist" ? "TrafficRedList" : "TrafficBlackList" }, { "count", "100" }, { "condition.QueryCount", "100" }, { "condition.QueryResultBegin", begin.ToString() } };
            if (plate != "") q["condition.PlateNumber"] = plate;
            var text = Encoding.UTF8.GetString(GetCamera(c, "recordFinder.cgi", q));
            // found and total are reset for every page, so a page that lacks them is caught below
            // instead of reusing old values.
            var records = new SortedDictionary<int, Dictionary<string, string>>(); found = -1; total = -1;
            foreach (var line in text.Split('\n')) {
                var i = line.IndexOf('='); if (i < 0) continue;
                var key = line.Substring(0, i).Trim(); var val = line.Substring(i + 1).TrimEnd('\r');
                if (key == "found") int.TryParse(val, out found);
                if (key == "totalCount") int.TryParse(val, out total);
                // Lines of the form records[n].Field are grouped by index n. The sorted dictionary
                // keeps index order whatever order the lines arrive in.
                var m = Regex.Match(key, @"^records\[(\d+)\]\.(.+)$");
                if (m.Success) { var n = int.Parse(m.Groups[1].Value); if (!records.ContainsKey(n)) records[n] = new Dictionary<string, string>(); records[n][m.Groups[2].Value] = val; }
            }
            // The reported found count must equal the number of distinct record indexes, or the
            // whole read fails.
            if (found < 0 || found != records.Count) throw new Exception("Unsupported or incomplete camera list response.");
            foreach (var raw in records.Values) {
                var row = Normalize(raw, list);
                // A repeated id and plate pair across pages discards everything read so far rather
                // than returning partial data.
                if (!seenAll.Add(row.id + "|" + row.plate)) throw new Exception("Camera repeated a page; incomplete results discarded.");
                rows.Add(row);
            }
            // With totalCount 250, begin goes 0, 100, 200, then 250 after a last page of 50, and
            // the loop breaks. Without totalCount, paging continues only while a page holds 100
            // records.
            begin += found;
            if (total >= 0 && begin >= total) break;
            // An empty page ends the loop quietly only when the total is unknown (-1) or already
            // reached. Otherwise the camera stopped short of its own total.
            if (found == 0) { if (total <= begin) break; throw new Exception("Camera ended list early."); }
        } while (total >= 0 || found >= 100);
        return rows;
    }
    /// <summary>
    /// Taking gate keeps native SDK sessions from this path one at a time.
    /// </summary>
    private List<ResultRow> SdkRead(Cam c, string list, string plate = "") { lock (gate) return SdkReadLocked(c, list, plate); }
    private List<ResultRow> SdkReadLocked(Cam c, string list, string plate = "") {
        if (!sdkReady) throw new Exception("Native SDK unavailable.");
        var inTime = new NET_DEVICEINFO_Ex();
        // Each read logs in afresh. The finally block below always logs out.
        var login = NETClient.LoginWithHighLevelSecurity(c.ip, (ushort)c.sdkPort, c.username, Password(c), EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref inTime);
        if (login == IntPtr.Zero) throw new Exception(NETClient.GetLastError());
        IntPtr finder = IntPtr.Zero;
        try {
            var cond = new NET_FIND_RECORD_TRAFFICREDLIST_CONDITION { dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NET_FIND_RECORD_TRAFFICREDLIST_CONDITION)), szPlateNumber = plate };
            if (!NETClient.FindRecord(login, list == "Allowlist" ? EM_NET_RECORD_TYPE.TRAFFICREDLIST : EM_NET_RECORD_TYPE.TRAFFICBLACKLIST, cond, typeof(NET_FIND_RECORD_TRAFFICREDLIST_CONDITION), ref finder, 10000)) throw new Exception(NETClient.GetLastError());
            var all = new List<ResultRow>(); var seenAll = new HashSet<string>(); int returned;
            do {
                var outs = new List<object>();
                // Each of the 100 output records is given its size and a 16-entry authority array
                // before the SDK fills them.
                for (int i = 0; i < 100; i++) outs.Add(new NET_TRAFFIC_LIST_RECORD { dwSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(typeof(NET_TRAFFIC_LIST_RECORD)), stAuthrityTypes = new NET_AUTHORITY_TYPE[16] });
                returned = 0;
                if (NETClient.FindNextRecord(finder, 100, ref returned, ref outs, typeof(NET_TRAFFIC_LIST_RECORD), 10000) < 0) throw new Exception(NETClient.GetLastError());
                // A count outside 0 to 100 aborts the read before any entry is used.
                if (returned < 0 || returned > 100 || returned > outs.Count) throw new Exception("SDK returned invalid count.");
                foreach (NET_TRAFFIC_LIST_RECORD record in outs.Take(returned)) {
                    // SDK fields are copied under the camera's CGI key names, so Normalize treats
                    // SDK and HTTP records the same way.
                    var raw = new Dictionary<string, string> { { "RecNo", record.nRecordNo.ToString() }, { "PlateNumber", record.szPlateNumber ?? "" },
                        { "MasterOfCar", record.szMasterofCar ?? "" }, { "MasterOfCarEx", record.szMasterOfCarEx ?? "" },
                        { "BeginTime", record.stBeginTime.ToString() }, { "CancelTime", record.stCancelTime.ToString() } };
                    raw["PlateType"] = record.emPlateType.ToString(); raw["PlateColor"] = record.emPlateColor.ToString();
                    raw["VehicleType"] = record.emVehicleType.ToString(); raw["VehicleColor"] = record.emVehicleColor.ToString();
                    var row = Normalize(raw, list); if (!seenAll.Add(row.id + "|" + row.plate)) throw new Exception("SDK repeated a page."); all.Add(row);
                }
            } while (returned >= 100);
            return all;
        } finally {
            // The finder is closed before logout, and both run even when reading threw.
            if (finder != IntPtr.Zero) NETClient.FindRecordClose(finder);
            NETClient.Logout(login);
        }
    }
}
