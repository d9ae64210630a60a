/*
 * Two parts share this file. A static relay posts JSON requests to a remote recovery service,
 * which emails a code and later checks it, and turns HTTP failures into user-facing exceptions. An
 * updater fetches a signed manifest, either on a timer or on demand, and checks its RSA signature
 * and fields. It then downloads the installer to a temporary file, checks its size and SHA-256
 * hash, moves it into place, and launches msiexec once an admin confirms. Updater state is guarded
 * by one lock, callers must go through Check, then Download, then Install, and the busy flag keeps
 * these steps from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Mail;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NetSDKCS;
static class DesktopRecoveryRelay {
    const string DesktopEndpoint = "https://braranix.example/braranix-time-recovery/products.php";
    /// <summary>
    /// Asks the service to email a code. The returned challenge id must be exactly 64 lowercase hex
    /// characters or the call throws, and callers pass it back to VerifyDesktopCode.
    /// </summary>
    internal static string RequestDesktopCode(string email, string purpose) {
        var response = DesktopRequest(new { action = "send", product = "parking-business", email, purpose });
        object value; var id = response.TryGetValue("challengeId", out value) ? value as string : null;
        if (id == null || !Regex.IsMatch(id, "\\A[0-9a-f]{64}\\z")) throw new DesktopRecoveryRelayException("Recovery email service returned an invalid response.");
        return id;
    }
    /// <summary>
    /// Returns normally only when the service answers OK with ok true. A 422 while verifying
    /// becomes DesktopRecoveryCodeRejectedException, so a wrong code can be told apart from a
    /// service failure.
    /// </summary>
    internal static void VerifyDesktopCode(string id, string email, string purpose, string code) {
        DesktopRequest(new { action = "verify", product = "parking-business", challengeId = id, email, purpose, code }, true);
    }
    /// <summary>
    /// Sends the payload as a UTF-8 JSON POST with redirects disabled and 45-second timeouts, and
    /// returns the parsed reply only when it is accepted.
    /// </summary>
    static Dictionary<string,object> DesktopRequest(object payload, bool verifying = false) {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        try {
            var request = (HttpWebRequest)WebRequest.Create(DesktopEndpoint);
            request.Method = "POST"; request.ContentType = "application/json"; request.Timeout = 45000;
            request.ReadWriteTimeout = 45000; request.AllowAutoRedirect = false;
            byte[] body = Encoding.UTF8.GetBytes(AppService.Json().Serialize(payload));
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream()) { requestStream.Write(body, 0, body.Length); }
            using (var response = (HttpWebResponse)request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream())) {
                // The buffer is one character larger than the largest accepted reply. A
                // 2048-character body gives count 2048 and is parsed, while a longer body fills
                // all 2049 slots and is rejected unread.
                var buffer = new char[2049];
                int count = reader.ReadBlock(buffer, 0, buffer.Length);
                if (count == buffer.Length) throw new DesktopRecoveryRelayException("Recovery email service returned an invalid response.");
                var result = AppService.Json().Deserialize<Dictionary<string,object>>(new string(buffer, 0, count));
                // Equals(ok, true) needs a JSON boolean true, so a string "true" or the number 1
                // is rejected.
                object ok; if (response.StatusCode != HttpStatusCode.OK || result == null || !result.TryGetValue("ok", out ok) || !Equals(ok, true)) {
                    throw new DesktopRecoveryRelayException("Recovery email service returned an invalid response.");
                }
                return result;
            }
        } catch (WebException exception) {
            var response = exception.Response as HttpWebResponse;
            // Status 0 means no HTTP response arrived at all, such as a DNS, TLS or timeout
            // failure, and maps to the connectivity message.
            int status = response == null ? 0 : (int)response.StatusCode;
            if (response != null) response.Dispose();
            if (verifying && status == 422) throw new DesktopRecoveryCodeRejectedException();
            if (status == 429) throw new DesktopRecoveryRelayException("Please wait before requesting another code.");
            if (status == 0) throw new DesktopRecoveryRelayException("Cannot reach BRARANIX email recovery. Check this laptop's Internet connection, Windows date and HTTPS access.");
            throw new DesktopRecoveryRelayException("Email recovery is currently unavailable. Contact BRARANIX support.");
        } catch (ArgumentException) {
            throw new DesktopRecoveryRelayException("Recovery email service returned an invalid response.");
        }
    }
}
sealed class DesktopUpdater : IDisposable {
    internal const string Channel = "https://braranix.example/braranix-parking-business-updates/";
    internal const string Feed = Channel + "latest.json", Product = "braranix-parking-business", InstallerPrefix = "Parking-Business-Setup-";
    /// <summary>
    /// Size caps are 64 KiB for the manifest and 200 MiB (200 × 1024 × 1024 bytes) for the
    /// installer.
    /// </summary>
    const long ManifestLimit = 65536, InstallerLimit = 209715200;
    /// <summary>
    /// Field names are lowercase so that they match the manifest's JSON keys when deserialized.
    /// </summary>
    internal sealed class Manifest {
        public string product, version, url, sha256;
        public long bytes;
    }
    /// <summary>
    /// Throws on invalid UTF-8 instead of silently substituting characters.
    /// </summary>
    static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Guards phase, message, latest, readyFile, downloaded, total, busy, candidate and timer.
    /// </summary>
    readonly object sync = new object();
    readonly string folder, publicKey;
    readonly Version current;
    readonly Func<bool> automatic;
    System.Threading.Timer timer;
    /// <summary>
    /// Volatile so that download loops can see disposal without taking the lock.
    /// </summary>
    volatile bool disposed;
    /// <summary>
    /// True while a check, download or Setup run is in progress, and blocks new ones from starting.
    /// </summary>
    bool busy;
    string phase = "idle", message = "Ready to check for updates.", latest = "", readyFile = "";
    long downloaded, total;
    Manifest candidate;
    /// <summary>
    /// When set, these replace the network fetches and the msiexec launch in Fetch, CopyPackage and
    /// Install.
    /// </summary>
    internal Func<string, long, byte[]> FetchOverride;
    internal Action<string> InstallerOverride;
    /// <summary>
    /// Downloads go under the data folder's updates subfolder. The preference is read again on
    /// every timer tick and every Status call.
    /// </summary>
    internal DesktopUpdater(string data, string key, Version version, Func<bool> preference) {
        folder = Path.Combine(data, "updates"); publicKey = key; current = version; automatic = preference;
    }
    internal void Start() {
        lock (sync) {
            if (timer != null || disposed) return;
            // First tick comes after 45 seconds, then every 6 hours (21,600,000 ms). Exceptions
            // are swallowed so that a failed tick cannot escape the timer callback.
            timer = new System.Threading.Timer(delegate { try { if (automatic()) Check(true); } catch (Exception) { } }, null, 45000, 6 * 60 * 60 * 1000);
        }
    }
    internal object Status() {
        // Returns an anonymous snapshot taken under the lock, and ready is derived from phase.
        lock (sync) return new { status=phase, message, currentVersion=current.ToString(), latestVersion=latest, downloaded, total, busy, ready=phase=="ready", automatic=automatic() };
    }
    static HttpWebRequest Request(string url) {
        ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        // With redirects off, only the exact URL is fetched. No-cache makes each check see the
        // current manifest.
        var request = (HttpWebRequest)WebRequest.Create(url); request.AllowAutoRedirect = false; request.Timeout = 20000; request.ReadWriteTimeout = 20000;
        request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore); return request;
    }
    /// <summary>
    /// Reads the whole body into memory. An unknown ContentLength (-1) passes the first test, and
    /// the loop then enforces the limit, so with limit 65536 eight 8192-byte chunks are accepted
    /// and one more byte throws.
    /// </summary>
    byte[] Fetch(string url, long limit) {
        if (FetchOverride != null) { var fake = FetchOverride(url, limit); if (fake == null || fake.LongLength > limit) throw new IOException("Update response is invalid or too large."); return fake; }
        using (var response = (HttpWebResponse)Request(url).GetResponse()) {
            if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new IOException("Update server returned an unexpected response.");
            using (var stream = response.GetResponseStream()) using (var memory = new MemoryStream()) {
                var buffer = new byte[8192]; int count;
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (disposed || memory.Length + count > limit) throw new IOException("Update response was cancelled or too large."); memory.Write(buffer, 0, count); }
                return memory.ToArray();
            }
        }
    }
    /// <summary>
    /// The envelope must hold exactly two string keys, payload and signature, both base64. The
    /// signature is checked over the decoded payload bytes with SHA-256, using a public-only key of
    /// at least 2048 bits, before the payload is parsed.
    /// </summary>
    internal Manifest Verify(byte[] bytes) {
        if (bytes == null || bytes.LongLength == 0 || bytes.LongLength > ManifestLimit) throw new InvalidDataException("Update manifest is invalid.");
        var envelope = AppService.Json().Deserialize<Dictionary<string,string>>(StrictUtf8.GetString(bytes));
        string payload, signature;
        if (envelope == null || envelope.Count != 2 || !envelope.TryGetValue("payload", out payload) || !envelope.TryGetValue("signature", out signature) || payload == null || signature == null) throw new InvalidDataException("Update manifest is invalid.");
        var payloadBytes = Convert.FromBase64String(payload); var signatureBytes = Convert.FromBase64String(signature);
        using (var rsa = new RSACryptoServiceProvider()) { rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKey); if (!rsa.PublicOnly || rsa.KeySize < 2048 || !rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), signatureBytes)) throw new CryptographicException("Update signature is invalid."); }
        var m = AppService.Json().Deserialize<Manifest>(StrictUtf8.GetString(payloadBytes)); Version parsed;
        // The version must be canonical: the regex plus the ToString(3) round trip rejects
        // "1.02.3", since it parses and prints as "1.2.3". Parts are capped at 255, 255 and 65535,
        // and bytes must fall between 1 and InstallerLimit.
        if (m == null || m.product != Product || !Regex.IsMatch(m.version ?? "", @"\A[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,5}\z") || !Version.TryParse(m.version, out parsed) || m.version != parsed.ToString(3) || parsed.Major > 255 || parsed.Minor > 255 || parsed.Build > 65535 || m.bytes < 1 || m.bytes > InstallerLimit || !Regex.IsMatch(m.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z")) throw new InvalidDataException("Update manifest is invalid for Parking Business.");
        // The URL must equal the channel prefix built from the version, so version 2.1.0 is
        // accepted only with the installer name ending Setup-2.1.0.msi under Channel.
        if (m.url != Channel + InstallerPrefix + m.version + ".msi") throw new InvalidDataException("Update address is not trusted.");
        return m;
    }
    /// <summary>
    /// The length is compared first, so a file of the wrong size is never hashed. The hash is read
    /// from the stream's current position, which is 0 for the freshly opened streams passed here.
    /// </summary>
    static bool Matches(FileStream stream, Manifest manifest) {
        if (stream.Length != manifest.bytes) return false;
        using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").Equals(manifest.sha256, StringComparison.OrdinalIgnoreCase);
    }
    static bool IsReparse(string path) { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
    /// <summary>
    /// Returns an open stream shared read-only, so the file cannot be rewritten while it is held,
    /// or null when the file is missing, a reparse point, or a mismatch. The caller owns the
    /// stream, and a hashing error disposes it before rethrowing.
    /// </summary>
    static FileStream OpenVerifiedPackage(string path, Manifest manifest) {
        if (!File.Exists(path) || IsReparse(path)) return null;
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        try { if (Matches(stream, manifest)) return stream; } catch { stream.Dispose(); throw; }
        stream.Dispose(); return null;
    }
    internal void Check(bool download) {
        // Resets state before queueing work, so Status shows checking at once. Returns quietly
        // when busy, disposed or already installed.
        lock (sync) { if (disposed || busy || phase == "installed") return; busy = true; candidate = null; latest = readyFile = ""; downloaded = total = 0; phase = "checking"; message = "Checking the signed update feed…"; }
        ThreadPool.QueueUserWorkItem(delegate {
            try {
                var manifest = Verify(Fetch(Feed, ManifestLimit));
                // An equal or older version ends in current with no candidate set, and only a
                // newer version is kept as the candidate.
                lock (sync) { if (disposed) return; latest = manifest.version; if (new Version(manifest.version) <= current) { phase = "current"; message = "You have the latest version."; return; } candidate = manifest; phase = "available"; message = "Version " + manifest.version + " is available."; }
                // Automatic download needs both the caller's flag and the stored preference.
                if (download && automatic()) DownloadCore(manifest);
            } catch (WebException exception) {
                var response = exception.Response as HttpWebResponse;
                try {
                    // A 404 or 410 for the feed with no candidate means nothing is published yet,
                    // which is not an error. Other web failures go to Fail.
                    lock (sync) { if (candidate == null && response != null && (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)) { phase = "unpublished"; message = "No verified Parking Business update is published yet."; } else Fail(exception); }
                } finally { if (response != null) response.Dispose(); }
            }
            catch (Exception exception) { Fail(exception); }
            finally { lock (sync) busy = false; }
        });
    }
    /// <summary>
    /// Throws unless a prior Check found a newer candidate, but returns quietly when busy or
    /// disposed.
    /// </summary>
    internal void Download() { Manifest manifest; lock (sync) { if (disposed || busy) return; manifest = candidate; if (manifest == null || new Version(manifest.version) <= current) throw new InvalidOperationException("Check for a newer version first."); busy = true; } ThreadPool.QueueUserWorkItem(delegate { try { DownloadCore(manifest); } catch (Exception error) { Fail(error); } finally { lock (sync) busy = false; } }); }
    void CopyPackage(Manifest manifest, Stream output) {
        if (FetchOverride != null) { var bytes = Fetch(manifest.url, manifest.bytes); output.Write(bytes, 0, bytes.Length); lock (sync) downloaded = bytes.Length; return; }
        using (var response = (HttpWebResponse)Request(manifest.url).GetResponse())
        {
            // A declared length must equal the signed size. An unknown length is allowed and
            // checked in the loop.
            if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != manifest.bytes)) throw new IOException("Installer size does not match the signed manifest.");
            using (var input = response.GetResponseStream()) {
                var buffer = new byte[65536]; long count = 0; int read;
                // Progress is published under the lock after each chunk so that Status can report
                // it.
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0) { if (disposed || count + read > manifest.bytes) throw new IOException("Installer download was cancelled or too large."); output.Write(buffer, 0, read); count += read; lock(sync) downloaded = count; }
            }
        }
    }
    void DownloadCore(Manifest manifest) {
        // The folder is created first, then refused if it is a reparse point such as a junction.
        Directory.CreateDirectory(folder); if (IsReparse(folder)) throw new IOException("The update folder is not trusted.");
        var final = Path.Combine(folder, InstallerPrefix + manifest.version + ".msi");
        // A random name per attempt keeps downloads apart, and CreateNew fails rather than
        // overwrite.
        var partial = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".partial");
        lock (sync) { if (disposed) return; phase = "downloading"; message = "Downloading version " + manifest.version + "…"; downloaded = 0; total = manifest.bytes; }
        // An already verified final file is reused without downloading, but its installer metadata
        // is still checked.
        bool verified; using (var existing = OpenVerifiedPackage(final, manifest)) { verified = existing != null; if (verified) BusinessInstallerMetadata.RequireMatch(final, manifest.version); }
        if (!verified) {
            try {
                using (var copy = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None)) CopyPackage(manifest, copy);
                if (disposed) return;
                // The written file is reopened and hashed from disk before it is trusted.
                using (var stream = OpenVerifiedPackage(partial, manifest)) { if (stream == null) throw new InvalidDataException("Installer verification failed."); BusinessInstallerMetadata.RequireMatch(partial, manifest.version); }
                // Replace handles a stale existing file; otherwise Move puts the new file in
                // place.
                if (File.Exists(final)) { if (IsReparse(final)) throw new IOException("The update installer path is not trusted."); File.Replace(partial, final, null); } else File.Move(partial, final);
            } finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        lock (sync) { if (disposed) return; readyFile = final; downloaded = manifest.bytes; phase = "ready"; message = "Version " + manifest.version + " is verified and ready. Admin confirmation is required to install."; }
    }
    /// <summary>
    /// Clears readyFile so Install cannot proceed, but keeps candidate so Download can be retried.
    /// </summary>
    void Fail(Exception error) { lock (sync) { readyFile = ""; phase = "error"; message = "Update could not be completed: " + error.Message; } }
    internal object Install(bool confirmed, bool local) {
        lock(sync) {
            if (!confirmed || !local) throw new InvalidOperationException("Confirm installation from this Windows computer.");
            if (disposed || busy || phase != "ready" || candidate == null || new Version(candidate.version) <= current) throw new InvalidOperationException("A verified newer installer is not ready. Check for updates again.");
            if (IsReparse(folder)) throw new IOException("The update folder is not trusted.");
            // The guard stream stays open through Setup, so the verified file cannot be swapped
            // before msiexec reads it.
            var guard = OpenVerifiedPackage(readyFile, candidate); if (guard == null) { var change = new InvalidDataException("Installer verification failed. Download the update again."); Fail(change); throw change; }
            try {
                BusinessInstallerMetadata.RequireMatch(readyFile, candidate.version);
                // The override path releases the guard at once, since nothing waits on it, and
                // finishes as Setup does with exit code 0.
                if (InstallerOverride != null) { InstallerOverride(readyFile); guard.Dispose(); phase = "installed"; message = "Windows Setup finished. Reopen Parking Business to run the new version."; return Status(); }
                else {
                    var msiexec = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec.exe");
                    // Runs msiexec with /i and /norestart on the quoted installer path.
                    var process = Process.Start(new ProcessStartInfo(msiexec, "/i \"" + readyFile + "\" /norestart") { UseShellExecute = true });
                    if (process == null) throw new IOException("Windows Setup could not start.");
                    // Ownership of the guard and the process passes to WaitForSetup, which
                    // disposes both.
                    ThreadPool.QueueUserWorkItem(delegate { WaitForSetup(process, guard); });
                }
            } catch { guard.Dispose(); throw; }
            // Busy stays true until WaitForSetup clears it, which blocks Check and Download while
            // Setup runs.
            busy = true; phase = "installing"; message = "Windows Setup opened. Follow its prompts to install the update.";
            return Status();
        }
    }
    void WaitForSetup(Process process, FileStream guard) {
        int code;
        // Exit code is -1 when the process cannot be waited on.
        using (process) using (guard) { try { process.WaitForExit(); code = process.ExitCode; } catch (InvalidOperationException) { code = -1; } catch (System.ComponentModel.Win32Exception) { code = -1; } }
        // Code 0 means success, 3010 means success with a restart needed, and 1602 means
        // cancelled. Any failure returns to ready, so Install can retry the same file.
        lock (sync) { if (disposed) return; busy = false; if (code == 0 || code == 3010) { phase = "installed"; message = code == 3010 ? "Windows Setup finished. Restart Windows to complete the update." : "Windows Setup finished. Reopen Parking Business to run the new version."; } else { phase = "ready"; message = code == 1602 ? "Windows Setup was cancelled." : "Windows Setup did not complete. Exit code: " + code + "."; } }
    }
    /// <summary>
    /// Stops the timer and sets the flag that in-flight loops check so they can stop.
    /// </summary>
    public void Dispose() { lock (sync) { disposed = true; if (timer != null) timer.Dispose(); } }
}
