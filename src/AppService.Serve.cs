/*
 * Serves one HTTP/1.1 request per TCP connection and writes at most one response. It reads the
 * header block byte by byte and parses the request line and headers, then routes by method and
 * path. GET requests get static web assets, the /api/open redirect or the /api/info JSON. Any
 * other request must be a POST whose bounded Content-Length body is read in full first. It then
 * passes, in order, the desktop event check, the host key and Origin checks, the account, setup
 * and licence routes, and finally per-route permission checks under the shared gate lock before
 * the audited dispatch. Every reply goes through Reply, which always closes the connection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

    partial class AppService : IDisposable
    {
        /// <summary>
        /// Handles a single request on the given client. The using block disposes the client on
        /// every return path, including the early returns that send no reply.
        /// </summary>
        void Serve(TcpClient client)
        {
            using (client)
            {
                // The outer catch swallows anything that escapes, such as timeouts, a closed
                // socket or an unexpected exception outside the inner handler. The client is then
                // disposed without a response.
                try
                {
                    // Timeouts are in milliseconds: 15 s for each read and 20 s for each write. A
                    // stalled peer makes the stream throw, which ends in the outer catch.
                    client.ReceiveTimeout = 15000;
                    client.SendTimeout = 20000;
                    NetworkStream s = client.GetStream();
                    // Reading one byte at a time means nothing past the blank line after the
                    // headers is consumed. The body read further down therefore starts exactly at
                    // the first payload byte.
                    List<byte> raw = new List<byte>();
                    int rollingMarker = 0;
                    // Caps the header block at 16384 bytes, counting the request line and the
                    // terminating blank line.
                    while (raw.Count < 16384)
                    {
                        int next = s.ReadByte();
                        if (next < 0) return;
                        raw.Add((byte)next);
                        // Holds the last four bytes read; each shift pushes the oldest byte out of
                        // the 32-bit int. After the bytes 0d 0a 0d 0a (CR LF CR LF) arrive in a
                        // row, the value equals 0x0d0a0d0a and the header block is complete.
                        rollingMarker = (rollingMarker << 8) | next;
                        if (rollingMarker == 0x0d0a0d0a) break;
                    }
                    // Reaching this point without the marker means the 16384-byte cap ended the
                    // loop, so the request gets a 431 status.
                    if (rollingMarker != 0x0d0a0d0a) { Reply(s, 431, "text/plain", "Headers too large"); return; }
                    // Lines are split on CRLF. The two empty strings left by the final CRLF CRLF
                    // have no colon, so the header loop ignores them. The request line must be
                    // "METHOD target version" separated by single spaces.
                    string[] lines = Encoding.ASCII.GetString(raw.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None), parts = lines[0].Split(' ');
                    // A request line without exactly three space-separated parts closes the
                    // connection with no reply at all.
                    if (parts.Length != 3) return;
                    // Header names compare case-insensitively, so "content-length" and
                    // "Content-Length" are the same key.
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string header in lines.Skip(1))
                    {
                        int colon = header.IndexOf(':');
                        // Lines with no colon, or with the colon first, are ignored rather than
                        // rejected.
                        if (colon > 0)
                        {
                            string name = header.Substring(0, colon);
                            // A repeated name, in any letter case, rejects the whole request. This
                            // way only one value per header, such as Content-Length, Host or
                            // Origin, ever reaches the checks below.
                            if (headers.ContainsKey(name)) { Reply(s, 400, "text/plain", "Duplicate header"); return; }
                            headers[name] = header.Substring(colon + 1).Trim();
                        }
                    }
                    // The body is only ever read by Content-Length, so any request carrying
                    // Transfer-Encoding is refused.
                    if (headers.ContainsKey("Transfer-Encoding")) { Reply(s, 400, "text/plain", "Unsupported encoding"); return; }
                    // The query string is dropped; all routing below compares only the part before
                    // the first '?'.
                    string path = parts[1].Split('?')[0];
                    if (parts[0] == "GET" && path == "/api/open")
                    {
                        // The remote end point decides locality, so only a connection from a
                        // loopback address is redirected.
                        if (!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address)) { Reply(s, 403, "text/plain", "Open BRARANIX Parking from the Windows shortcut."); return; }
                        // The 302 sends the browser to the root with the host key, and the desktop
                        // token when a desktop lifetime exists, in the URL fragment. The extra
                        // argument must be a complete header line ending in CRLF, because Reply
                        // inserts it unchanged before Content-Type.
                        Reply(s, 302, "text/plain", "Opening BRARANIX Parking…", "Location: /#key=" + key + (desktopLifetime == null ? "" : "&desktop=" + desktopLifetime.Token) + "\r\n"); return;
                    }
                    if (parts[0] == "GET" && !path.StartsWith("/api/"))
                    {
                        // "/" maps to index.html. The path is percent-decoded and its leading
                        // slashes are stripped before ReadWebAsset resolves it.
                        string requested = Uri.UnescapeDataString(path == "/" ? "/index.html" : path).TrimStart('/');
                        byte[] asset;
                        // Only FileNotFoundException becomes a 404. Any other failure reaches the
                        // outer catch and closes the connection without a reply.
                        try { asset = ReadWebAsset(requested); }
                        catch (FileNotFoundException) { Reply(s, 404, "text/plain", "Not found"); return; }
                        string extension = Path.GetExtension(requested).ToLowerInvariant();
                        // Each known extension maps to its content type. Anything else, including
                        // a name with no extension, is sent as application/json.
                        string contentType = extension == ".html" ? "text/html; charset=utf-8" : extension == ".js" ? "text/javascript; charset=utf-8" : extension == ".css" ? "text/css; charset=utf-8" : extension == ".svg" ? "image/svg+xml" : extension == ".png" ? "image/png" : extension == ".webp" ? "image/webp" : extension == ".mp3" ? "audio/mpeg" : extension == ".webmanifest" ? "application/manifest+json" : extension == ".xlsx" ? "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" : "application/json";
                        Reply(s, 200, contentType, asset); return;
                    }
                    // Needs neither the host key nor a session. setupLocal tells the page whether
                    // its own connection is from loopback, and processId is the value that
                    // /api/host-shutdown later checks.
                    if (parts[0] == "GET" && path == "/api/info") { Reply(s, 200, "application/json", Json().Serialize(new { processId = Process.GetCurrentProcess().Id, version = Assembly.GetExecutingAssembly().GetName().Version.ToString(), demo, sdkReady, cameraPaused = cameraConnectionsPaused, manualCameraAccess, archiveCacheVersion = 1, policyVersion = 3, licenseBindingVersion = 1, needsSetup = accounts.NeedsSetup(), profileGeneration = AccountProfileReplacement.Generation(dataDir), setupLocal = IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address) })); return; }
                    // Everything past here must be a POST whose Content-Length parses and lies
                    // between 1 and the limit. The limit is 67108864 bytes (64 MiB) for
                    // /api/backup/ paths and 1048576 bytes (1 MiB) for all others. A GET to any
                    // other /api/ path, a zero length or a non-numeric length all get this 400.
                    if (parts[0] != "POST" || !headers.ContainsKey("Content-Length") || !int.TryParse(headers["Content-Length"], out int length) || length < 1 || length > (path.StartsWith("/api/backup/") ? 67108864 : 1048576)) { Reply(s, 400, "text/plain", "Invalid request"); return; }
                    byte[] payload = new byte[length]; int offset = 0;
                    // Read can return fewer bytes than asked, so the loop repeats until the buffer
                    // is full. A return of 0 means the peer closed early, and the connection ends
                    // with no reply.
                    while (offset < length) { int read = s.Read(payload, offset, length - offset); if (read == 0) return; offset += read; }
                    // Desktop window events come before the host key check, so they work with only
                    // the desktop token.
                    if (path == "/api/desktop-window")
                    {
                        if (!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address) || desktopLifetime == null || (headers.TryGetValue("Origin", out string origin) && (!headers.TryGetValue("Host", out string host) || origin != "http://" + host))) { Reply(s, 403, "text/plain", "Desktop access only"); return; }
                        try
                        {
                            Dictionary<string, object> desktop = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                            string action = S(desktop, "action");
                            // Only "open" and "close" are accepted. Update gets the token, the
                            // window id, whether this is a close, and the current UTC time; a
                            // false result is a 403.
                            if ((action != "open" && action != "close") || !desktopLifetime.Update(S(desktop, "token"), S(desktop, "window"), action == "close", DateTime.UtcNow)) { Reply(s, 403, "text/plain", "Desktop token rejected"); return; }
                            Reply(s, 200, "application/json", "{\"ok\":true}");
                        }
                        catch { Reply(s, 400, "text/plain", "Invalid desktop event"); }
                        return;
                    }
                    // Every route below requires the X-Host-Key header to equal key. That is the
                    // same value that /api/open and the mobile invite links place in the URL
                    // fragment.
                    if (!(headers.TryGetValue("X-Host-Key", out string provided) && provided == key)) { Reply(s, 401, "application/json", "{\"error\":\"Open the complete link from the Windows host window.\"}"); return; }
                    // Same Origin-to-Host rule as for desktop events, applied to all keyed API
                    // routes.
                    if (headers.TryGetValue("Origin", out string origin2) && (!headers.TryGetValue("Host", out string host2) || origin2 != "http://" + host2)) { Reply(s, 403, "application/json", "{\"error\":\"Origin rejected\"}"); return; }
                    {
                        // Exceptions from here on become a 400 JSON body carrying the exception
                        // message. licenseRequired is set for BusinessLicenseRequiredException,
                        // and retryableLicenseActivation only for a RetryException raised on
                        // /api/license.
                        try
                        {
                            // A body that is not a JSON object fails here and is answered through
                            // the catch with a 400 error.
                            Dictionary<string, object> input = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
                            // hostRequest is true only for a loopback peer. Account lookups and
                            // licence checks below use it to tell this computer's requests from
                            // network clients.
                            bool hostRequest = IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address);
                            // Both start-fresh steps run under gate. Once a replacement is staged,
                            // repeat attempts fail until the app restarts.
                            if (path == "/api/start-fresh/send" || path == "/api/start-fresh")
                            {
                                bool gateTaken = false;
                                try
                                {
                                    // The ref flag records whether the lock was really taken, so
                                    // the finally exits the monitor only when it is held.
                                    Monitor.Enter(gate, ref gateTaken);
                                    if (accountReplacementPending) throw new Exception("Close and reopen the app to finish creating your new account.");
                                    Reply(s, 200, "application/json", Json().Serialize(ReplaceLocalAccount(path, input, hostRequest)));
                                }
                                finally { if (gateTaken) Monitor.Exit(gate); }
                                return;
                            }
                            // After a profile replacement is staged, every remaining route except
                            // host shutdown fails, so the app can still be closed to apply it.
                            if (accountReplacementPending && path != "/api/host-shutdown") throw new Exception("Close and reopen the app to finish creating your new account.");
                            if (path.StartsWith("/api/recovery/"))
                            {
                                headers.TryGetValue("Cookie", out string cookie);
                                // Recovery from a network client first passes the business licence
                                // check; requests from this computer skip it.
                                if (!hostRequest) RequireBusinessRequestLicense(headers, false);
                                object value = RecoveryAction(path, input, cookie, hostRequest);
                                Reply(s, 200, "application/json", Json().Serialize(value));
                                return;
                            }
                            if (path == "/api/host-shutdown")
                            {
                                // Shutdown requires a loopback peer and a registered handler. The
                                // body's processId, defaulting to 0, must also match this process,
                                // which /api/info reports.
                                if (!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address) || ShutdownRequested == null || I(input, "processId", 0) != Process.GetCurrentProcess().Id) { Reply(s, 403, "text/plain", "Local desktop shutdown rejected"); return; }
                                // The reply is written before the handler runs, so the caller gets
                                // its answer before shutdown begins.
                                Reply(s, 200, "application/json", "{\"closing\":true}");
                                ShutdownRequested();
                                return;
                            }
                            // First-Admin setup runs under gate, so two concurrent setups cannot
                            // both see NeedsSetup as true.
                            if (path == "/api/setup")
                            {
                                bool gateTaken = false;
                                try
                                {
                                    Monitor.Enter(gate, ref gateTaken);
                                    if (!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address)) throw new Exception("Create the first Admin on the Windows host using 127.0.0.1.");
                                    if (!accounts.NeedsSetup()) throw new Exception("Admin is already configured. Sign in instead.");
                                    // The password must be 8 to 128 characters long and equal its
                                    // confirmation. For example, a 7-character password or a
                                    // mismatched confirmation throws and is answered as a 400.
                                    if (S(input, "password").Length < 8 || S(input, "password").Length > 128 || S(input, "password") != S(input, "confirmation")) throw new Exception("Passwords must match and contain 8 to 128 characters.");
                                    string setupEmail = "", pendingEmail = "", enteredEmail = S(input, "email").Trim();
                                    // && binds tighter than ||, so deferral counts as chosen when
                                    // recoveryDeferred is the JSON value true or the string
                                    // "true".
                                    bool deferredRecovery = input.ContainsKey("recoveryDeferred") && Equals(input["recoveryDeferred"], true) || S(input, "recoveryDeferred") == "true";
                                    // Setup needs either a recovery email or an explicit choice to
                                    // add one later.
                                    if (enteredEmail == "" && !deferredRecovery) throw new Exception("Enter a recovery email or choose to add it later.");
                                    if (enteredEmail != "")
                                    {
                                        string normalized = EmailRecovery.Email(enteredEmail);
                                        // With both challengeId and code, the setup code is
                                        // consumed and its verified address becomes setupEmail.
                                        // Otherwise the normalized address is only stored as
                                        // pending.
                                        if (S(input, "challengeId") != "" && S(input, "code") != "") setupEmail = Recovery.Consume(S(input, "challengeId"), normalized, "setup", "setup", S(input, "code"), DateTime.UtcNow);
                                        else pendingEmail = normalized;
                                    }
                                    UserSession initial = null;
                                    // Setup returns the new session cookie value and fills initial
                                    // through its out parameter. Deferral is passed only when no
                                    // email was entered.
                                    string cookieValue = (string)SystemAudited("Create Admin", "admin", () => accounts.Setup(S(input, "password"), S(input, "confirmation"), out initial, setupEmail, pendingEmail, enteredEmail == "" && deferredRecovery));
                                    // The session cookie lasts 43200 seconds, which is 12 hours.
                                    // HttpOnly keeps it from page scripts, and SameSite=Strict
                                    // keeps it off cross-site requests.
                                    Reply(s, 200, "application/json", Json().Serialize(new { user = new { username = initial.username, role = initial.role, permissions = Accounts.EffectivePermissions(initial.role, initial.permissions) }, recoveryPending = accounts.AdminRecoveryPending(), recoveryDeferred = accounts.AdminRecoveryDeferred() }), "Set-Cookie: braranix_session=" + cookieValue + "; Path=/; HttpOnly; SameSite=Strict; Max-Age=43200\r\n");
                                }
                                finally { if (gateTaken) Monitor.Exit(gate); }
                                return;
                            }
                            // Claiming a mobile invite needs the host key but no session; the
                            // invite itself identifies the user and licence.
                            if (path == "/api/mobile/claim")
                            {
                                bool gateTaken = false;
                                try
                                {
                                    Monitor.Enter(gate, ref gateTaken);
                                    {
                                        string invitedLicense = accounts.InviteLicense(S(input, "invite"));
                                        // The invite's licence is checked before the claim. If
                                        // that check throws, the invite is not claimed and the
                                        // caller gets a 400.
                                        License(invitedLicense, false);
                                        UserSession mobileUser = null;
                                        string cookieValue = (string)SystemAudited("Connect mobile", accounts.InviteUser(S(input, "invite")), () => accounts.ClaimInvite(S(input, "invite"), out mobileUser));
                                        // The mobile cookie lasts 31536000 seconds, which is 365
                                        // days. The same reply clears any braranix_session cookie
                                        // by setting Max-Age=0.
                                        Reply(s, 200, "application/json", Json().Serialize(new { code = invitedLicense }), "Set-Cookie: braranix_mobile=" + cookieValue + "; Path=/; HttpOnly; SameSite=Strict; Max-Age=31536000\r\nSet-Cookie: braranix_session=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0\r\n");
                                    }
                                }
                                finally { if (gateTaken) Monitor.Exit(gate); }
                                return;
                            }
                            if (path == "/api/license")
                            {
                                // Activation gets whether the caller is on loopback. A
                                // RetryException from it is reported as retryable by the catch.
                                Reply(s, 200, "application/json", Json().Serialize(new { payload = ActivateBusinessLicense(S(input, "code"), IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address)) }));
                                return;
                            }
                            // The whole Cookie header is passed on; accounts.Current and the
                            // account methods pick out the session from it.
                            headers.TryGetValue("Cookie", out string sessionCookie);
                            bool accountRoute = path == "/api/user/status" || path == "/api/user/login" || path == "/api/user/logout";
                            // Status, login and logout come before the general licence check, so
                            // signing in works without one. Remote callers still need the request
                            // licence check first.
                            if (accountRoute)
                            {
                                if (!hostRequest) RequireBusinessRequestLicense(headers, false);
                                bool accountGateTaken = false;
                                try
                                {
                                    Monitor.Enter(gate, ref accountGateTaken);
                                    // stopped is read under gate, so a shutdown in progress
                                    // answers 503 instead of touching accounts. The finally still
                                    // releases the lock.
                                    if (stopped) { Reply(s, 503, "application/json", "{\"error\":\"Parking Business is closing.\"}"); return; }
                                    ServeLocalAccount(path, input, sessionCookie, hostRequest, s);
                                }
                                finally { if (accountGateTaken) Monitor.Exit(gate); }
                                return;
                            }
                            // Every route from here on needs a business licence. Release, cloud,
                            // online search and mobile invites use the returned value.
                            string license = RequireBusinessRequestLicense(headers, hostRequest);
                            // These parking requests hold gate only while the session is resolved.
                            // The action then runs unlocked, so it neither waits for nor blocks
                            // the gated routes further down.
                            if (IsIndependentParkingRequest(path))
                            {
                                bool parkingGateTaken = false;
                                UserSession parkingUser;
                                try
                                {
                                    Monitor.Enter(gate, ref parkingGateTaken);
                                    if (stopped) { Reply(s, 503, "application/json", "{\"error\":\"BRARANIX Parking is closing. Reopen the program before retrying.\"}"); return; }
                                    parkingUser = accounts.Current(sessionCookie, hostRequest);
                                }
                                finally { if (parkingGateTaken) Monitor.Exit(gate); }
                                // A missing or expired session gets 401 with loginRequired, which
                                // tells the page to show sign-in.
                                if (parkingUser == null) { Reply(s, 401, "application/json", "{\"error\":\"Sign in to continue.\",\"loginRequired\":true}"); return; }
                                // A non-null result from ParkingRequestDenied is the refusal
                                // message, returned as a 403.
                                string denied = ParkingRequestDenied(path, parkingUser, hostRequest);
                                if (denied != null) { Reply(s, 403, "application/json", Json().Serialize(new { error = denied })); return; }
                                // Debt listing and debt photos have their own handlers; every
                                // other independent parking path goes to ParkingAction.
                                object parkingValue = path == "/api/parking/debts" ? ParkingOutstandingDebts(input, parkingUser)
                                    : path == "/api/parking/debts/photo" ? ParkingOutstandingDebtPhoto(input, parkingUser)
                                    : ParkingAction(path, input, parkingUser);
                                Reply(s, 200, "application/json", Json().Serialize(parkingValue));
                                return;
                            }
                            // The remaining routes hold gate for the whole action, including
                            // writing the reply.
                            bool gateTaken2 = false;
                            try
                            {
                                Monitor.Enter(gate, ref gateTaken2);
                                if (stopped) { Reply(s, 503, "application/json", "{\"error\":\"BRARANIX Parking is closing. Reopen the program before retrying.\"}"); return; }
                                UserSession current = accounts.Current(sessionCookie, hostRequest);
                                // Licence release is checked before the sign-in requirement. It is
                                // allowed from loopback while no Admin exists yet, or for a
                                // signed-in Admin on loopback.
                                if (path == "/api/license/release")
                                {
                                    if (!IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address) || (!accounts.NeedsSetup() && (current == null || current.role != "admin"))) { Reply(s, 403, "application/json", "{\"error\":\"Only Admin on this computer can deactivate its license.\"}"); return; }
                                    ReleaseBusinessLicense(license);
                                    Reply(s, 200, "application/json", "{\"ok\":true}");
                                    return;
                                }
                                if (current == null) { Reply(s, 401, "application/json", "{\"error\":\"Sign in to continue.\",\"loginRequired\":true}"); return; }
                                // Archive requests that say their source is "application" are
                                // exempt from the camera pause below.
                                bool applicationArchive = S(input, "source") == "application" && (path == "/api/archive" || path == "/api/archive/availability" || path == "/api/archive/photo");
                                // While camera connections are paused, the listed camera routes
                                // get 423. With manualCameraAccess on, archive, availability,
                                // archive photo and camera test still pass. For example, paused
                                // with manual access: /api/read gets 423 and /api/archive
                                // continues.
                                if (cameraConnectionsPaused && !applicationArchive)
                                {
                                    if ((!manualCameraAccess || (path != "/api/archive" && path != "/api/archive/availability" && path != "/api/archive/photo" && path != "/api/camera/test")) && new[] { "/api/read", "/api/archive", "/api/archive/availability", "/api/archive/photo", "/api/snapshot", "/api/camera/test", "/api/sync/camera", "/api/add", "/api/edit", "/api/delete", "/api/block" }.Contains(path))
                                    {
                                        Reply(s, 423, "application/json", "{\"error\":\"Camera connections are paused.\"}");
                                        return;
                                    }
                                }
                                // The archive photo needs the archive permission and is handled
                                // before the general permission checks.
                                if (path == "/api/archive/photo")
                                {
                                    if (!Accounts.Can(current, "archive")) { Reply(s, 403, "application/json", "{\"error\":\"Archive permission required.\"}"); return; }
                                    object value = WithoutCameraGate(delegate { return ArchivePhotoAction(input); });
                                    Reply(s, 200, "application/json", Json().Serialize(value));
                                    return;
                                }
                                if (path.StartsWith("/api/parking/blocked/"))
                                {
                                    bool alertRoute = path == "/api/parking/blocked/alerts" || path == "/api/parking/blocked/photo";
                                    // Alerts and alert photos need CanSeeBlockedAlerts; every
                                    // other blocked-plate path is Admin only.
                                    if ((alertRoute && !CanSeeBlockedAlerts(current)) || (!alertRoute && current.role != "admin")) { Reply(s, 403, "application/json", "{\"error\":\"Blocked plate permission required.\"}"); return; }
                                    object value = ParkingBlockedAction(path, input, current);
                                    Reply(s, 200, "application/json", Json().Serialize(value));
                                    return;
                                }
                                if (path.StartsWith("/api/parking/capacity/"))
                                {
                                    bool monitorRoute = path == "/api/parking/capacity/status" || path == "/api/parking/capacity/branding";
                                    // Status and branding need capacity viewing, and config and
                                    // save need Admin. Any other capacity path needs only a
                                    // signed-in user here.
                                    if ((monitorRoute && !CanViewParkingCapacity(current)) || ((path == "/api/parking/capacity/config" || path == "/api/parking/capacity/save") && current.role != "admin")) { Reply(s, 403, "application/json", "{\"error\":\"Parking monitor or Admin permission is required.\"}"); return; }
                                    object value = ParkingCapacityAction(path, input, current);
                                    Reply(s, 200, "application/json", Json().Serialize(value));
                                    return;
                                }
                                if (path.StartsWith("/api/parking/"))
                                {
                                    // Payment needs CanRecordParkingPayment; other parking paths
                                    // reach ParkingAction with only a session checked here.
                                    if (path == "/api/parking/pay" && !CanRecordParkingPayment(current)) { Reply(s, 403, "application/json", Json().Serialize(new { error = "Payment requires Parking monitor and Accounting permissions." })); return; }
                                    object value = ParkingAction(path, input, current);
                                    Reply(s, 200, "application/json", Json().Serialize(value));
                                    return;
                                }
                                // Add, edit, delete and block are refused outright. While cameras
                                // are paused, the 423 above answers them first.
                                if (new[] { "/api/add", "/api/edit", "/api/delete", "/api/block" }.Contains(path)) throw new Exception("This action is unavailable in Parking Business.");
                                if (path.StartsWith("/api/sync/"))
                                {
                                    // Sync routes return before the permission table and the
                                    // audited dispatch below.
                                    object value = LoginSyncAction(path, sessionCookie, current, input);
                                    Reply(s, 200, "application/json", Json().Serialize(value));
                                    return;
                                }
                                // From here on each route group is checked against the user's
                                // permissions before anything runs; a failed check returns 403
                                // with no audit entry.
                                if ((path == "/api/history" && !Accounts.Can(current, "history")) || (path == "/api/accounting" && !Accounts.Can(current, "accounting"))) { Reply(s, 403, "application/json", "{\"error\":\"This account does not have permission to view this report.\"}"); return; }
                                if ((path == "/api/record" || path == "/api/block") && !Accounts.CanRegister(current)) { Reply(s, 403, "application/json", "{\"error\":\"Add vehicle permission is required for this action.\"}"); return; }
                                if (path == "/api/delete" && !Accounts.CanDelete(current)) { Reply(s, 403, "application/json", "{\"error\":\"Add vehicle permission is required to delete vehicles.\"}"); return; }
                                // Cloud, online search, user management, backup, update and the
                                // listed settings routes are Admin only.
                                if ((path.StartsWith("/api/cloud/") || path.StartsWith("/api/online-search/") || path.StartsWith("/api/users/") || path.StartsWith("/api/backup/") || path.StartsWith("/api/update/") || new[] { "/api/save", "/api/remove", "/api/validity-defaults", "/api/camera/test", "/api/location-parameters", "/api/update-preferences" }.Contains(path)) && current.role != "admin") { Reply(s, 403, "application/json", "{\"error\":\"Only Admin can access this action.\"}"); return; }
                                if (new[] { "/api/add", "/api/edit", "/api/registration-check" }.Contains(path) && !Accounts.CanRegister(current)) { Reply(s, 403, "application/json", "{\"error\":\"Add vehicle permission is required to register or edit vehicles.\"}"); return; }
                                // Archive needs the archive permission. Read and stored data need
                                // search, home or registration rights, and snapshot needs live,
                                // home or registration rights.
                                if (((path == "/api/archive" || path == "/api/archive/availability") && !Accounts.Can(current, "archive")) || ((path == "/api/read" || path == "/api/stored-data") && !Accounts.Can(current, "search") && !Accounts.Can(current, "home") && !Accounts.CanRegister(current)) || (path == "/api/snapshot" && !Accounts.Can(current, "live") && !Accounts.Can(current, "home") && !Accounts.CanRegister(current))) { Reply(s, 403, "application/json", "{\"error\":\"This account does not have permission for this page.\"}"); return; }
                                if (path == "/api/snapshot")
                                {
                                    // The camera is copied through a JSON round trip, so the
                                    // capture works on its own object rather than the entry held
                                    // in cameras.
                                    Cam cam = Find(S(input, "id")); Cam cameraCopy = Json().Deserialize<Cam>(Json().Serialize(cam));
                                    // Demo mode serves a stored PNG. Otherwise IsHik picks the
                                    // snapshot method; the other branch requests snapshot.cgi with
                                    // the camera's channel.
                                    byte[] bytes = WithoutCameraGate(() => demo ? ReadWebAsset("demo-preview.png") : IsHik(cameraCopy) ? HikSnapshot(cameraCopy) : GetCamera(cameraCopy, "snapshot.cgi", new Dictionary<string, string> { ["channel"] = cameraCopy.channel.ToString() }));
                                    // The content type follows the same choice: PNG for the demo
                                    // image and JPEG for a camera capture.
                                    Reply(s, 200, demo ? "image/png" : "image/jpeg", bytes);
                                    return;
                                }
                                // Every route that reaches this point runs inside Audited with the
                                // path, input and user. Any exception it lets through becomes the
                                // 400 error reply.
                                object ret = Audited(path, input, current, delegate
                                {
                                    if (path.StartsWith("/api/cloud/")) return CloudAction(path, input, license);
                                    if (path == "/api/online-search/status") return OnlineSearchStatus();
                                    if (path == "/api/online-search/save") return SaveOnlineSearch(input, license);
                                    if (path == "/api/online-search/users") return SaveOnlineReportUsers(input);
                                    if (path.StartsWith("/api/update/")) return UpdateAction(path, input, IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address));
                                    if (path.StartsWith("/api/backup/")) return BackupAction(path, input, current.username);
                                    if (path == "/api/update-preferences") return SaveUpdatePreferences(input, IPAddress.IsLoopback(((IPEndPoint)client.Client.RemoteEndPoint).Address));
                                    if (path == "/api/location-parameters") return SaveLocationParameters(input);
                                    if (path == "/api/camera/test") return TestCameraConnection(input);
                                    if (path == "/api/accounting") return ReadAccounting(input);
                                    if (path == "/api/registration-check") return CheckRegistration(input, false);
                                    if (path == "/api/validity-defaults") return SaveValidityDefaults(input);
                                    if (path == "/api/history") return ReadHistory(input);
                                    if (path == "/api/record") return RecordInfo(Find(S(input, "id")), input);
                                    if (path == "/api/edit" || path == "/api/delete") return ChangeRecord(Find(S(input, "id")), input, current.username, path == "/api/delete", false);
                                    if (path == "/api/users/list") return new { users = accounts.ListUsers() };
                                    // The role defaults to "user" when empty, and the account is
                                    // enabled unless enabled is the string "false". Permissions
                                    // are converted to a string array, or null when the field is
                                    // absent.
                                    if (path == "/api/users/save") { accounts.SaveUser(S(input, "username"), S(input, "password"), S(input, "enabled") != "false", S(input, "role") == "" ? "user" : S(input, "role"), input.ContainsKey("permissions") ? Json().Deserialize<string[]>(Json().Serialize(input["permissions"])) : null); return new { users = accounts.ListUsers() }; }
                                    // Delete and restore need confirmed set to "yes"; the path
                                    // alone decides which one is done.
                                    if (path == "/api/users/delete" || path == "/api/users/restore") { if (S(input, "confirmed") != "yes") throw new Exception("Confirm this account change first."); accounts.SetUserDeleted(S(input, "username"), path == "/api/users/delete"); return new { users = accounts.ListUsers() }; }
                                    if (path == "/api/users/mobile")
                                    {
                                        string invite = accounts.CreateInvite(S(input, "username"), S(input, "label"), license);
                                        int port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
                                        // Builds one link for each non-loopback IPv4 address of
                                        // this machine. Each link uses the local port of the
                                        // current connection and puts the host key and invite in
                                        // the fragment.
                                        string[] urls = Dns.GetHostAddresses(Dns.GetHostName()).Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a)).Select(a => "http://" + a + ":" + port + "/#key=" + key + "&mobile=" + invite).ToArray();
                                        // expiresMinutes is only reported to the page; no expiry
                                        // is set here.
                                        return new { links = urls, expiresMinutes = 15 };
                                    }
                                    if (path == "/api/users/revoke") { accounts.RevokeMobile(S(input, "id")); return new { users = accounts.ListUsers() }; }
                                    // Non-Admins get only each camera's id, name and location,
                                    // plus location parameters. Validity defaults are included
                                    // only with home or registration rights. Admins get the full
                                    // config, update preferences and recovery flags.
                                    if (path == "/api/config") return current.role != "admin" ? (object)new { cameras = cameras.Select(c => new { c.id, c.name, c.location }).ToArray(), locationParameters = ReadLocationParameters(), validityDefaults = Accounts.Can(current, "home") || Accounts.CanRegister(current) ? ReadValidityDefaults() : (RegistrationDefaults)null } : new { cameras = Config(), updatePreferences = ReadUpdatePreferences(), locationParameters = ReadLocationParameters(), validityDefaults = ReadValidityDefaults(), recoveryPending = accounts.AdminRecoveryPending(), recoveryDeferred = accounts.AdminRecoveryDeferred() };
                                    if (path == "/api/save") return Save(input);
                                    if (path == "/api/stored-data") return ReadStoredCamera(Find(S(input, "id")));
                                    // Reads from a copied camera, like the snapshot route.
                                    if (path == "/api/read") { Cam copy = Json().Deserialize<Cam>(Json().Serialize(Find(S(input, "id")))); return WithoutCameraGate<object>(() => Read(copy)); }
                                    if (path == "/api/archive/availability") return ArchiveAvailability(input);
                                    // The application source, or stable set to "true" in any case,
                                    // uses ArchiveSnapshot; any other request goes to
                                    // ManualCameraArchive.
                                    if (path == "/api/archive") { Cam copy = Json().Deserialize<Cam>(Json().Serialize(Find(S(input, "id")))); return applicationArchive || string.Equals(S(input, "stable"), "true", StringComparison.OrdinalIgnoreCase) ? ArchiveSnapshot(copy, input) : WithoutCameraGate<object>(() => ManualCameraArchive(copy, input)); }
                                    if (path == "/api/add") return Add(Find(S(input, "id")), input, false);
                                    // The camera list changes immediately, but outside demo mode
                                    // it is also saved by Persist.
                                    if (path == "/api/remove") { Cam cam = Find(S(input, "id")); cameras.Remove(cam); if (!demo) Persist(); return new { cameras = Config() }; }
                                    // A path that matches nothing above becomes a 400 carrying
                                    // this message.
                                    throw new Exception("Unknown action.");
                                });
                                Reply(s, 200, "application/json; charset=utf-8", Json().Serialize(ret));
                            }
                            finally { if (gateTaken2) Monitor.Exit(gate); }
                        }
                        catch (Exception ex) { Reply(s, 400, "application/json; charset=utf-8", Json().Serialize(new { error = ex.Message, licenseRequired = ex is BusinessLicenseRequiredException, retryableLicenseActivation = path == "/api/license" && ex is BraranixMachineLicenseBinding.RetryException })); }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Encodes the text as UTF-8 and sends it through the byte overload.
        /// </summary>
        static void Reply(NetworkStream stream, int code, string type, string text, string extra = "")
        {
            Reply(stream, code, type, Encoding.UTF8.GetBytes(text), extra);
        }
        static void Reply(NetworkStream stream, int code, string type, byte[] bytes, string extra = "")
        {
            // The status text is "OK" only for 200 and "Error" for every other code, including
            // 302. extra must be empty or whole header lines each ending in CRLF. Content-Length
            // is the byte count, and Connection: close ends the exchange. The
            // Content-Security-Policy limits scripts, styles and connections to this origin and
            // forbids framing.
            string header = "HTTP/1.1 " + code + " " + (code == 200 ? "OK" : "Error") + "\r\n" + extra + "Content-Type: " + type + "\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nReferrer-Policy: no-referrer\r\nContent-Security-Policy: default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' blob: data:; connect-src 'self'; frame-ancestors 'none'\r\n\r\n";
            byte[] head = Encoding.ASCII.GetBytes(header);
            // The header goes out as ASCII and the body as given, in two separate writes.
            stream.Write(head, 0, head.Length); stream.Write(bytes, 0, bytes.Length);
        }
        /// <summary>
        /// Status, sign-in and sign-out reply as /api/setup does, with user null when signed out.
        /// </summary>
        void ServeLocalAccount(string path, Dictionary<string, object> input, string sessionCookie, bool hostRequest, NetworkStream s)
        {
            // Resolves the current user first. Login replaces it through the out parameter, and
            // logout clears it.
            UserSession user = accounts.Current(sessionCookie, hostRequest);
            string cookies = "";
            if (path == "/api/user/login")
            {
                // Remembered logins are kept on this computer only, so "remember" is honoured only
                // for a request from it.
                bool remember = hostRequest && (input.ContainsKey("remember") && Equals(input["remember"], true) || S(input, "remember") == "true");
                // Login receives the existing cookie along with the credentials and remember flag,
                // and returns the new session token.
                string token = accounts.Login(S(input, "username"), S(input, "password"), out user, remember, sessionCookie);
                // A remembered login lasts Accounts.RememberedLoginSeconds; any other login lasts
                // 43200 seconds, which is 12 hours.
                cookies = "Set-Cookie: braranix_session=" + token + "; Path=/; HttpOnly; SameSite=Strict; Max-Age=" + (remember ? Accounts.RememberedLoginSeconds : 43200) + "\r\n";
            }
            if (path == "/api/user/logout")
            {
                // A phone signs out by disabling its device, and both cookies are cleared.
                if (user != null && user.mobile) { accounts.LogoutMobile(sessionCookie); cookies = "Set-Cookie: braranix_mobile=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0\r\n"; }
                // Logout runs even when no user is signed in, and the session cookie is always
                // expired.
                accounts.Logout(sessionCookie, hostRequest); user = null;
                cookies += "Set-Cookie: braranix_session=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0\r\n";
            }
            // As in /api/recovery/settings, the recovery flags are reported to Admin only.
            bool admin = user != null && user.role == "admin";
            // For non-Admins and signed-out callers, both recovery flags are always false.
            Reply(s, 200, "application/json", Json().Serialize(new { user = user == null ? null : new { username = user.username, role = user.role, permissions = Accounts.EffectivePermissions(user.role, user.permissions) }, recoveryPending = admin && accounts.AdminRecoveryPending(), recoveryDeferred = admin && accounts.AdminRecoveryDeferred() }), cookies);
        }
        /// <summary>
        /// Start fresh: a code goes to the Admin's recovery email, then a new profile holding only a
        /// new Admin is staged. The constructor swaps it in at the next start.
        /// </summary>
        object ReplaceLocalAccount(string path, Dictionary<string, object> input, bool hostRequest)
        {
            // The constructor applies a staged profile only outside demo mode, and only the
            // profile's own accounts file moves with it.
            if (demo || !accounts.UsesProfileAccountFile(dataDir)) throw new Exception("A new account cannot be created for this profile.");
            // The same Admin recovery binding is passed to Send and Consume, so a code only works
            // with the binding it was issued for.
            string email = EmailRecovery.Email(S(input, "email")), binding = accounts.AdminRecoveryBinding();
            // As for a password reset, the reply is the same whether or not a code was sent.
            if (path == "/api/start-fresh/send") return new { challengeId = Recovery.Send(email, NewAccountPurpose, binding, accounts.ContainsRecoveryEmail(email), DateTime.UtcNow, hostRequest), message = "If the account and email match, a verification code has been sent." };
            // The password is checked before the code is consumed, so a rejected password leaves
            // the challenge usable.
            string password = S(input, "password");
            // Same password rule as first-Admin setup: 8 to 128 characters, matching the
            // confirmation.
            if (password.Length < 8 || password.Length > 128 || password != S(input, "confirmation")) throw new Exception("Passwords must match and contain 8 to 128 characters.");
            // The email returned by Consume becomes the new Admin's recovery email.
            string verified = Recovery.Consume(S(input, "challengeId"), email, NewAccountPurpose, binding, S(input, "code"), DateTime.UtcNow);
            // The staged profile gets an accounts file holding a single enabled Admin named
            // "admin". It is written through ProtectedLocalFile and recorded as a system-audited
            // "Start fresh".
            SystemAudited("Start fresh", "admin", () => { AccountProfileReplacement.Stage(dataDir, dir => ProtectedLocalFile.Write(Path.Combine(dir, ProfileAccountFile), Json().Serialize(new[] { new UserEntry { username = "admin", role = "admin", password = password, recoveryEmail = verified, enabled = true } }))); return null; });
            // Setting this flag blocks every other route except host shutdown until the app
            // restarts.
            accountReplacementPending = true;
            return new { ok = true, message = "Close and reopen the app to finish creating your new account." };
        }
    }
