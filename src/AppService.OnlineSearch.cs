/*
 * Tracks each browser's progress through a camera data sync at sign-in, and runs an optional
 * loopback HTTP endpoint that serves report pages and filtered JSON reports to one configured
 * public address. Sync progress is keyed by a hash of the session cookie and starts over when it
 * expires or when the camera configuration snapshot changes. Online options are read lazily from a
 * protected file and replaced by SaveOnlineSearch, which stops the listener, starts it with the
 * new settings and restores the previous settings if a step throws. Each accepted connection goes
 * to ServeOnlineSearch within the onlineSlots limit, and shared state is read under gate. A remote
 * sign-in maps a random cookie token to an account session in onlineSessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

internal partial class AppService : IDisposable {
    /// <summary>
    /// The key is the hash of the first braranix_session or braranix_mobile pair, name and value together.
    /// Requests carrying neither cookie all share one key.
    /// </summary>
    private string LoginSyncKey(string cookie) {
        string basis = "";
        // The names are tried in this order, so a braranix_session pair wins over a
        // braranix_mobile pair even when the mobile cookie comes first in the header.
        foreach (string name in new[] { "braranix_session=", "braranix_mobile=" }) {
            // Segments are trimmed before matching, and the prefix includes the equals sign, so a
            // cookie whose name only starts with braranix_session does not match.
            string value = (cookie ?? "").Split(';').Select(p => p.Trim()).FirstOrDefault(p => p.StartsWith(name, StringComparison.Ordinal));
            if (value != null) { basis = value; break; }
        }
        using (SHA256 hash = SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(basis)));
    }
    private string LoginSyncConfiguration() {
        // Connection fields of every camera are serialized in id order, so list order does not
        // matter. Changing any of these fields, or adding or removing a camera, yields a different
        // string and discards sync progress in LoginSyncFor.
        return Json().Serialize(cameras.Select(c => new { c.id, c.ip, c.httpPort, c.sdkPort, c.username, c.secret, c.reader, c.channel, c.vendor }).OrderBy(c => c.id));
    }
    private LoginSyncState LoginSyncFor(string cookie) {
        string key = LoginSyncKey(cookie);
        string config = LoginSyncConfiguration();
        LoginSyncState state;
        // A new empty state replaces one that is missing, expired or built for a different camera
        // configuration.
        if (!loginSync.TryGetValue(key, out state) || state.expires < DateTime.UtcNow || state.configuration != config) {
            // Expired entries under other keys are pruned only here, when a state has to be
            // recreated.
            foreach (string old in loginSync.Where(p => p.Value.expires < DateTime.UtcNow).Select(p => p.Key).ToArray()) loginSync.Remove(old);
            state = new LoginSyncState { configuration = config }; loginSync[key] = state;
        }
        return state;
    }
    private bool LoginSyncRequired(UserSession user, string cookie) {
        // With 3 cameras and 2 completed ids this is true. With no cameras, or without register
        // permission, no sync is demanded.
        return Accounts.CanRegister(user) && cameras.Count > 0 && LoginSyncFor(cookie).completed.Count < cameras.Count;
    }
    private object LoginSyncAction(string path, string cookie, UserSession user, Dictionary<string, object> body) {
        if (!Accounts.CanRegister(user)) throw new Exception("Add vehicle permission is required to sync camera data.");
        LoginSyncState state = LoginSyncFor(cookie);
        // "begin" resets progress, "camera" reads one camera, and "status" only reports; each path
        // except a fresh camera read ends in the progress reply at the bottom.
        if (path == "/api/sync/begin") {
            // The reading flag keeps two reads, or a reset during a read, from running on the same
            // state at once.
            if (state.reading) throw new Exception("Sync is already running.");
            state.completed.Clear();
        } else if (path == "/api/sync/camera") {
            if (state.reading) throw new Exception("Sync is already running.");
            Cam target = Find(S(body, "id"));
            // A camera already marked complete is not read again; the request falls through to the
            // status reply.
            if (!state.completed.Contains(target.id)) {
                state.reading = true;
                try {
                    // The JSON round trip hands Read a separate Cam object built from the target's
                    // fields.
                    Cam copy = Json().Deserialize<Cam>(Json().Serialize(target));
                    object result = WithoutCameraGate(() => Read(copy));
                    // The result is turned into a dictionary so its "complete" and "warnings"
                    // entries can be checked whatever type Read returned.
                    Dictionary<string, object> reply = Json().Deserialize<Dictionary<string, object>>(Json().Serialize(result));
                    if (!Convert.ToBoolean(reply["complete"])) throw new Exception("Sync incomplete for " + target.name + ". " + string.Join("; ", Json().Deserialize<string[]>(Json().Serialize(reply["warnings"]))));
                    // The configuration is checked again after the read so a camera changed during
                    // the read is not recorded as synced against old settings.
                    if (state.configuration != LoginSyncConfiguration()) throw new Exception("Camera configuration changed. Restart Sync Data.");
                    state.completed.Add(target.id);
                    // Completing the second of 3 cameras gives required true, completed 2, total
                    // 3, plus the camera data.
                    return new { required = state.completed.Count < cameras.Count, completed = state.completed.Count, total = cameras.Count, data = result };
                } finally {
                    // The flag is cleared even when the read or a check throws, so the same camera
                    // can be retried.
                    state.reading = false;
                }
            }
        } else if (path != "/api/sync/status") throw new Exception("Unknown sync action.");
        return new { required = LoginSyncRequired(user, cookie), completed = state.completed.Count, total = cameras.Count, completedIds = state.completed.ToArray() };
    }
    private OnlineSearchOptions ReadOnlineOptions() {
        string path = Path.Combine(dataDir, "online-search.json");
        // Without a saved file the defaults of OnlineSearchOptions apply.
        if (!ProtectedLocalFile.Exists(path)) return new OnlineSearchOptions();
        string text = ProtectedLocalFile.Read(path);
        OnlineSearchOptions result = Json().Deserialize<OnlineSearchOptions>(text);
        // The text is parsed a second time to tell an absent "mode" key apart from a default
        // value; files without it are treated as dedicated.
        if (!Json().Deserialize<Dictionary<string, object>>(text).ContainsKey("mode")) result.mode = "dedicated";
        if (result.mode != "hosted" && result.mode != "dedicated") throw new IOException("Online report mode is invalid.");
        return result;
    }
    private object OnlineSearchStatus() {
        // The cached options are used when present; otherwise the file is read on each call and
        // not cached here.
        OnlineSearchOptions o = onlineOptions ?? ReadOnlineOptions();
        if (o.mode == "hosted") {
            // The hosted status goes through a JSON round trip into a dictionary so the fields
            // below can be overwritten; localService is blank because no local listener runs in
            // hosted mode.
            Dictionary<string, object> hosted = MapCloud(Json().DeserializeObject(Json().Serialize(BusinessHostedStatus())));
            hosted["mode"] = "hosted"; hosted["port"] = o.port; hosted["localService"] = "";
            hosted["users"] = accounts.OnlineReportChoices();
            return hosted;
        }
        // running is true only while a listener object is held.
        return new { mode = "dedicated", enabled = o.enabled, running = onlineListener != null, publicUrl = o.publicUrl, port = o.port, localService = "http://127.0.0.1:" + o.port, tunnelRequired = true, error = onlineStartupError, users = accounts.OnlineReportChoices() };
    }
    private object SaveOnlineReportUsers(Dictionary<string,object> input) {
        object value;
        if (!input.TryGetValue("users", out value)) throw new Exception("Choose the accounts for Online Access.");
        accounts.SetOnlineReportUsers(Json().Deserialize<string[]>(Json().Serialize(value)));
        return OnlineSearchStatus();
    }
    internal bool CanOpenOnlineReportPortal(Uri candidate) {
        if (candidate == null || !candidate.IsAbsoluteUri) return false;
        lock (gate) {
            OnlineSearchOptions o = onlineOptions ?? ReadOnlineOptions();
            if (!o.enabled) return false;
            if (o.mode == "hosted") return CanOpenBusinessHostedPortal(candidate);
            Uri expected;
            // The stored address is checked again with the same rules SaveOnlineSearch applies,
            // and the candidate must match it exactly. In dedicated mode this holds only while the
            // listener is running.
            return onlineListener != null && Uri.TryCreate(o.publicUrl, UriKind.Absolute, out expected) && expected.Scheme == Uri.UriSchemeHttps && expected.AbsolutePath == "/" && expected.Query == "" && expected.Fragment == "" && expected.UserInfo == "" && expected.Host != "localhost" && Uri.CheckHostName(expected.Host) == UriHostNameType.Dns && candidate.AbsoluteUri == expected.AbsoluteUri;
        }
    }
    private object SaveOnlineSearch(Dictionary<string, object> b, string license) {
        // Any value other than exactly "true" counts as off here; the lines below then require
        // exactly "true" or "false".
        bool enabled = S(b, "enabled") == "true";
        string mode = S(b, "mode"); if (mode == "") mode = "dedicated";
        if (mode != "hosted" && mode != "dedicated") throw new Exception("Choose a valid Online Reports connection.");
        if (mode == "hosted") {
            if (S(b, "enabled") != "true" && S(b, "enabled") != "false") throw new Exception("Choose ON or OFF.");
            SaveBusinessHosted(enabled, license); StopOnlineSearch();
            // The port is carried over from the previous options so switching back to dedicated
            // mode reuses it; the license is kept only while enabled.
            onlineOptions = new OnlineSearchOptions { mode = "hosted", enabled = enabled, license = enabled ? license : "", port = (onlineOptions ?? ReadOnlineOptions()).port };
            ProtectedLocalFile.Write(Path.Combine(dataDir, "online-search.json"), Json().Serialize(onlineOptions));
            return OnlineSearchStatus();
        }
        if (S(b, "enabled") != "true" && S(b, "enabled") != "false") throw new Exception("Choose ON or OFF.");
        // Port 8798 applies when no port is supplied.
        int port = I(b, "port", 8798);
        // The port must differ from the main listener's port; for example 80 fails the range test
        // and the main port fails the equality test.
        if (port < 1024 || port > 65535 || port == ((IPEndPoint)listener.LocalEndpoint).Port) throw new Exception("Choose a separate local port from 1024 to 65535.");
        string address = S(b, "publicUrl").Trim().TrimEnd('/');
        if (enabled) { Uri candidate; if (!Uri.TryCreate(address, UriKind.Absolute, out candidate) || candidate.Scheme != "https" || candidate.AbsolutePath != "/" || candidate.Query != "" || candidate.Fragment != "" || candidate.UserInfo != "" || candidate.Host == "localhost" || Uri.CheckHostName(candidate.Host) != UriHostNameType.Dns) throw new Exception("Enter your dedicated HTTPS search address, for example https://search.example.com."); }
        // Reducing to scheme, host and port yields System.Uri's normalized form, which lowercases
        // scheme and host. ServeOnlineSearch compares the Origin header with this stored string.
        if (enabled) address = new Uri(address).GetLeftPart(UriPartial.Authority);
        OnlineSearchOptions previous = onlineOptions ?? ReadOnlineOptions();
        OnlineSearchOptions replacement = new OnlineSearchOptions { mode = "dedicated", enabled = enabled, port = port, publicUrl = address, license = enabled ? license : "" };
        // Stopping first frees the old port and signs out every online session before the new
        // listener binds.
        StopOnlineSearch();
        try {
            // Saving dedicated settings switches hosted mode off.
            onlineOptions = replacement; StartOnlineSearch(); SaveBusinessHosted(false, license);
            onlineStartupError = "";
            ProtectedLocalFile.Write(Path.Combine(dataDir, "online-search.json"), Json().Serialize(replacement));
        } catch {
            // On failure the previous options are restored and restarted, and the exception is
            // rethrown to the caller.
            StopOnlineSearch(); onlineOptions = previous; StartOnlineSearch(); throw;
        }
        return OnlineSearchStatus();
    }
    private void StartOnlineSearch() {
        if (onlineOptions == null) onlineOptions = ReadOnlineOptions();
        // Nothing happens unless the mode is dedicated and enabled, and no listener exists yet, so
        // repeated calls do not bind a second socket.
        if (onlineOptions.mode != "dedicated" || !onlineOptions.enabled || onlineListener != null) return;
        // The listener binds to loopback only, so outside traffic must come in through a tunnel or
        // proxy, matching tunnelRequired in the status.
        TcpListener server = new TcpListener(IPAddress.Loopback, onlineOptions.port);
        server.Start();
        onlineListener = server;
        Task.Run(delegate {
            // The loop compares against the captured listener, so after a restart the old loop
            // exits instead of accepting on a replaced socket.
            while (!stopped && onlineListener == server) {
                try {
                    TcpClient client = server.AcceptTcpClient();
                    // Wait(0) does not block: when every slot is taken the connection is closed at
                    // once.
                    if (!onlineSlots.Wait(0)) { client.Close(); continue; }
                    Task.Run(delegate { try { ServeOnlineSearch(client); } finally { onlineSlots.Release(); } });
                } catch { if (stopped || onlineListener != server) break; }
            }
        });
    }
    private void StopOnlineSearch() {
        // The field is cleared before Stop so the accept loop sees the change when its pending
        // accept fails.
        TcpListener old = onlineListener; onlineListener = null; if (old != null) old.Stop();
        // Every remote sign-in is ended, so any reconfiguration or shutdown signs out all online
        // users.
        foreach (string token in onlineSessions.Values) accounts.Logout("braranix_session=" + token, false);
        onlineSessions.Clear();
    }
    private static string OnlineToken() {
        byte[] b = new byte[32]; using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
        // 32 random bytes become 64 uppercase hexadecimal characters once the dashes are removed.
        return BitConverter.ToString(b).Replace("-", "");
    }
    private static string OnlineCookie(string cookie) {
        // Returns the value of the first __Host- prefixed online cookie, or an empty string when
        // it is absent.
        return (cookie ?? "").Split(';').Select(p => p.Trim()).Where(p => p.StartsWith("__Host-braranix_online=", StringComparison.Ordinal)).Select(p => p.Substring("__Host-braranix_online=".Length)).FirstOrDefault() ?? "";
    }
    private UserSession OnlineUser(string cookie) {
        string token; if (!onlineSessions.TryGetValue(OnlineCookie(cookie), out token)) return null;
        UserSession user = accounts.Current("braranix_session=" + token, false);
        // A user whose underlying session ended, or whose online access was withdrawn after
        // sign-in, gets null.
        return user == null || !accounts.HasOnlineReportAccess(user.username) ? null : user;
    }
    private void OnlineReply(NetworkStream stream, int status, object data, string extra = "") { Reply(stream, status, "application/json; charset=utf-8", Json().Serialize(data), extra); }
    private object ReadOnlineReport(string path, Dictionary<string, object> input, UserSession user) {
        // Each route has a whitelist of record fields. Parking events gain the money fields only
        // for users with accounting permission.
        string[] allowed; object raw;
        if (path == "/api/activity") { raw = ReadHistory(input); allowed = new[] { "id", "plate", "time", "actor", "action", "camera", "status" }; }
        else if (path == "/api/accounting") { raw = ParkingAction("/api/parking/report", input, user); allowed = new[] { "id", "plate", "entry", "exit", "entryCamera", "exitCamera", "status", "minutes", "amount", "paidAmount", "amountDue", "paidAt", "feeExempt" }; }
        else { raw = ParkingAction("/api/parking/events", input, user); allowed = new[] { "id", "plate", "time", "camera", "direction", "status", "entryTime", "durationMinutes" }; if (Accounts.Can(user, "accounting")) allowed = allowed.Concat(new[] { "amount", "paidAmount", "amountDue", "paidAt", "feeExempt" }).ToArray(); }
        Dictionary<string, object> result = MapCloud(Json().DeserializeObject(Json().Serialize(raw)));
        // Every record keeps only whitelisted keys; for example a record field named "notes" would
        // be dropped from every route.
        result["records"] = ((System.Collections.IEnumerable)result["records"]).Cast<object>().Select(row => MapCloud(row).Where(field => allowed.Contains(field.Key)).ToDictionary(field => field.Key, field => field.Value)).ToArray();
        return result;
    }
    private void ServeOnlineSearch(TcpClient client) {
        using (client)
        try {
            client.ReceiveTimeout = 10000; client.SendTimeout = 10000;
            using (NetworkStream stream = client.GetStream()) {
                Func<string> line = delegate {
                    List<byte> raw = new List<byte>();
                    int read;
                    // Reads bytes up to a line feed, drops carriage returns and stops past 8192
                    // bytes. At end of stream it returns whatever was read.
                    while ((read = stream.ReadByte()) >= 0 && read != 10) { if (raw.Count >= 8192) throw new Exception("Header too long."); if (read != 13) raw.Add((byte)read); }
                    return Encoding.ASCII.GetString(raw.ToArray());
                };
                string[] first = line().Split(' ');
                // The request line must have exactly method, target and version; anything else
                // closes the connection without a reply.
                if (first.Length != 3) return;
                Dictionary<string, string> h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); int length = 0;
                // At most 39 headers are accepted: a non-empty line at i == 39 is stored and then
                // the request is dropped. Malformed lines and repeated header names also end it
                // silently.
                for (int i = 0; i < 40; i++) {
                    string row = line(); if (row == "") break;
                    int separator = row.IndexOf(':'); if (separator <= 0) return;
                    string name = row.Substring(0, separator); if (h.ContainsKey(name)) return;
                    h[name] = row.Substring(separator + 1).Trim(); if (i == 39) return;
                }
                string host, origin, cookieHeader;
                h.TryGetValue("Host", out host); h.TryGetValue("Origin", out origin); h.TryGetValue("Cookie", out cookieHeader);
                OnlineSearchOptions current;
                // The options are captured under gate; later steps compare against this same
                // object.
                lock (gate) { current = onlineOptions; if (current == null || !current.enabled) { OnlineReply(stream, 503, new { error = "Online search is disabled." }); return; } }
                Uri expected = new Uri(current.publicUrl);
                if (!string.Equals(host, expected.Authority, StringComparison.OrdinalIgnoreCase)) { OnlineReply(stream, 403, new { error = "Search address is not configured for this host." }); return; }
                // The query string is ignored when choosing a route.
                string route = first[1].Split('?')[0];
                if (first[0] == "GET") {
                    Dictionary<string, string> pages = new Dictionary<string, string>{{"/","online-search.html"},{"/online-search.js","online-search.js"},{"/online-search.css","online-search.css"},{"/logo.png","parking-business-logo.png"}};
                    string asset; if (!pages.TryGetValue(route, out asset)) { OnlineReply(stream, 404, new { error = "Not found." }); return; }
                    // The enabled flag is read again under gate right before the asset is sent;
                    // the content type follows the file extension.
                    lock (gate) { if (!onlineOptions.enabled) { OnlineReply(stream, 503, new { error = "Online search is disabled." }); return; } Reply(stream, 200, asset.EndsWith(".html") ? "text/html; charset=utf-8" : (asset.EndsWith(".js") ? "text/javascript; charset=utf-8" : (asset.EndsWith(".css") ? "text/css; charset=utf-8" : "image/png")), ReadWebAsset(asset)); }
                    return;
                }
                byte[] body = null;
                if (first[0] == "POST") {
                    // A POST needs a Content-Length from 2, the size of "{}", up to 8192, and no
                    // Transfer-Encoding header.
                    if (!h.ContainsKey("Content-Length") || !int.TryParse(h["Content-Length"], out length) || length < 2 || length > 8192 || h.ContainsKey("Transfer-Encoding")) { OnlineReply(stream, 400, new { error = "Request rejected." }); return; }
                    body = new byte[length]; int total = 0;
                    // The body is read until complete; if the peer closes early the request ends
                    // without a reply.
                    while (total < length) { int read = stream.Read(body, total, length - total); if (read <= 0) return; total += read; }
                }
                // Only POST requests to these routes go further; other methods and paths get 404.
                if (first[0] != "POST" || !new[] { "/api/login", "/api/logout", "/api/status", "/api/accounting", "/api/history", "/api/activity" }.Contains(route)) { OnlineReply(stream, 404, new { error = "Not found." }); return; }
                // Origin must equal the stored address string exactly, which has no trailing
                // slash, and the body must be declared as JSON.
                if (origin != current.publicUrl || !h.ContainsKey("Content-Type") || !h["Content-Type"].StartsWith("application/json", StringComparison.OrdinalIgnoreCase) || !h.ContainsKey("Content-Length") || !int.TryParse(h["Content-Length"], out length) || length < 2 || length > 8192 || h.ContainsKey("Transfer-Encoding")) { OnlineReply(stream, 403, new { error = "Request rejected." }); return; }
                Dictionary<string, object> b = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(body));
                lock (gate) {
                    // SaveOnlineSearch always assigns a new options object, so a reference
                    // mismatch means the settings changed while this request was being read.
                    if (!ReferenceEquals(onlineOptions, current) || !current.enabled) { OnlineReply(stream, 503, new { error = "Online search is disabled." }); return; }
                    // The license is checked on every request, and a failure hides its details
                    // from the remote user.
                    try { License(current.license, false); } catch { OnlineReply(stream, 503, new { error = "Online search is unavailable. Contact the administrator." }); return; }
                    if (route == "/api/login") {
                        while (onlineLogins.Count > 0 && onlineLogins.Peek() < DateTime.UtcNow.AddMinutes(-1)) onlineLogins.Dequeue();
                        if (onlineLogins.Count >= 30) { OnlineReply(stream, 429, new { error = "Sign-in temporarily limited. Try again later." }); return; }
                        onlineLogins.Enqueue(DateTime.UtcNow);
                        // Entries whose sessions have ended are removed before the cap of 200
                        // below is applied.
                        foreach (string expired in onlineSessions.Where(p => accounts.Current("braranix_session=" + p.Value, false) == null).Select(p => p.Key).ToArray()) onlineSessions.Remove(expired);
                        UserSession user; string session;
                        try { session = accounts.Login(S(b, "username"), S(b, "password"), out user, false); }
                        catch { OnlineReply(stream, 401, new { error = "Sign-in failed or temporarily limited. Check your details or try later." }); return; }
                        // An account without online access is signed out again at once, so no
                        // session is left behind.
                        if (!accounts.HasOnlineReportAccess(user.username)) { accounts.Logout("braranix_session=" + session, false); OnlineReply(stream, 403, new { error = "Online Access must be enabled for this reporting account." }); return; }
                        string replaced;
                        // A browser that signs in again replaces its previous online session
                        // rather than holding two.
                        if (onlineSessions.TryGetValue(OnlineCookie(cookieHeader), out replaced)) { accounts.Logout("braranix_session=" + replaced, false); onlineSessions.Remove(OnlineCookie(cookieHeader)); }
                        if (onlineSessions.Count >= 200) { accounts.Logout("braranix_session=" + session, false); OnlineReply(stream, 429, new { error = "Online search is busy. Try later." }); return; }
                        string token = OnlineToken(); onlineSessions[token] = session;
                        // Max-Age 43200 seconds is 12 hours; the __Host- prefix together with
                        // Secure and Path=/ binds the cookie to this exact host.
                        OnlineReply(stream, 200, new { username = user.username, accounting = Accounts.Can(user, "accounting"), history = Accounts.Can(user, "history") }, "Set-Cookie: __Host-braranix_online=" + token + "; Path=/; Secure; HttpOnly; SameSite=Strict; Max-Age=43200\r\n");
                        return;
                    }
                    if (route == "/api/logout") {
                        string old; if (onlineSessions.TryGetValue(OnlineCookie(cookieHeader), out old)) { accounts.Logout("braranix_session=" + old, false); onlineSessions.Remove(OnlineCookie(cookieHeader)); }
                        OnlineReply(stream, 200, new { ok = true }, "Set-Cookie: __Host-braranix_online=; Path=/; Secure; HttpOnly; SameSite=Strict; Max-Age=0\r\n"); return;
                    }
                    UserSession online = OnlineUser(cookieHeader);
                    // Remote users need at least one of the accounting or history permissions for
                    // any report route.
                    if (online == null || (!Accounts.Can(online, "accounting") && !Accounts.Can(online, "history"))) { OnlineReply(stream, 401, new { error = "Sign in with a reporting account." }); return; }
                    if (route == "/api/status") { OnlineReply(stream, 200, new { username = online.username, accounting = Accounts.Can(online, "accounting"), history = Accounts.Can(online, "history") }); return; }
                    if (route == "/api/accounting" && !Accounts.Can(online, "accounting")) { OnlineReply(stream, 403, new { error = "Report permission required." }); return; }
                    if ((route == "/api/history" || route == "/api/activity") && !Accounts.Can(online, "history")) { OnlineReply(stream, 403, new { error = "Report permission required." }); return; }
                    OnlineReply(stream, 200, ReadOnlineReport(route, b, online));
                }
            }
        } catch {
            // A best-effort 400 is sent if the connection is still open, and any failure while
            // sending it is ignored.
            try { if (client.Connected) OnlineReply(client.GetStream(), 400, new { error = "The request could not be completed." }); } catch {}
        }
    }
    private void ScheduleManualPolicyDelivery(string id) {
        // Delivery is queued only while camera connections are paused and manual camera access is
        // on.
        if (!cameraConnectionsPaused || !manualCameraAccess) return;
        Task.Run(delegate {
            bool held = false;
            try {
                // Passing held by reference lets the finally block release the gate only if it was
                // actually taken; deliveries run one at a time.
                Monitor.Enter(manualPolicyDeliveryGate, ref held);
                using (CameraTransport.PolicyWriteScope()) SyncBlockedPlates(id);
            } finally { if (held) Monitor.Exit(manualPolicyDeliveryGate); }
        });
    }
    private bool ParkingFeeExempt(string plate, DateTime time) {
        // A period includes its start and excludes its end, and an empty end means open-ended.
        // With from 08:00 and to 10:00, a time of 10:00 is not exempt.
        lock (blockedGate) { string key = ParkingPlate(plate); return BlockedData().plates.Any(p => p.key == key && p.exemptions.Any(period => ParkingDate(period.from) <= time && (period.to == "" || time < ParkingDate(period.to)))); }
    }
    /// <summary>
    /// True when any plate entry is active and on the "Blocklist" list.
    /// </summary>
    private bool HasBlockedPlatePolicies() { lock (blockedGate) return BlockedData().plates.Any(p => p.active && p.list == "Blocklist"); }
}
