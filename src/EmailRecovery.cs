/*
 * Issues and checks recovery codes sent by email, then turns a successful "reset" check into a
 * short-lived, single-use reset token. Send rate-limits requests, replaces any earlier challenge
 * for the same address and purpose, and then does one of two things: it draws a local code and
 * delivers it through the injected sender or SMTP, or it asks the desktop relay to issue the code.
 * Consume checks a code against the challenge id, email, purpose and binding. VerifyReset builds
 * on Consume, and ConsumeReset redeems the token that VerifyReset returns. All challenges, grants
 * and rate-limit state live in memory, while the SMTP settings are kept in a protected file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Text;
using System.Security.Cryptography;

internal sealed class EmailRecovery {
    /// <summary>
    /// A pending code. For a local code, hash holds Digest(id + code). For a relay-issued code,
    /// remoteId is set and hash stays null.
    /// </summary>
    private sealed class Challenge {
        public string email;
        public string purpose;
        public string binding;
        public string hash;
        public string remoteId;
        public DateTime expires;
        public int attempts;
    }

    /// <summary>
    /// Stored under the digest of its token, so the token itself is never kept.
    /// </summary>
    private sealed class ResetGrant {
        public string email;
        public string binding;
        public DateTime expires;
    }

    private readonly string configPath;
    private readonly Action<string, string> sender;
    private readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
    private readonly Dictionary<string, ResetGrant> resetGrants = new Dictionary<string, ResetGrant>();
    /// <summary>
    /// Time of the last send for each purpose+email key.
    /// </summary>
    private readonly Dictionary<string, DateTime> sent = new Dictionary<string, DateTime>();
    /// <summary>
    /// Send times from the last hour, across all addresses.
    /// </summary>
    private readonly Queue<DateTime> requests = new Queue<DateTime>();
    /// <summary>
    /// Replaceable delegates that default to the desktop relay.
    /// </summary>
    internal Func<string, string, string> RequestDesktopCode = DesktopRecoveryRelay.RequestDesktopCode;
    internal Action<string, string, string, string> VerifyDesktopCode = DesktopRecoveryRelay.VerifyDesktopCode;

    public EmailRecovery(string data, Action<string, string> sender = null) {
        configPath = Path.Combine(data, "recovery-mail.json");
        this.sender = sender;
    }

    internal RecoveryMailSettings Settings() {
        return ProtectedLocalFile.Exists(configPath)
            ? AppService.Json().Deserialize<RecoveryMailSettings>(ProtectedLocalFile.Read(configPath))
            : new RecoveryMailSettings();
    }
    public bool Ready { get { return true; } }
    public static string Email(string email) {
        email = (email ?? "").Trim();
        if (email.Length > 254 || email.Any(ch => ch > 127) || email.Contains("\r") || email.Contains("\n"))
            throw new Exception("Enter a valid email address.");
        try {
            var parsed = new MailAddress(email);
            if (parsed.Address != email || email.IndexOf('@') < 1) throw new Exception();
            return email.ToLowerInvariant();
        } catch {
            throw new Exception("Enter a valid email address.");
        }
    }
    public object PublicSettings() {
        var c = Settings();
        // Only whether a password is set is exposed, never the password itself.
        return new { host = c.host, from = c.from, username = c.username, port = c.port, hasPassword = c.password != "", ready = Ready };
    }
    public void Save(Dictionary<string,object> b) {
        var old = Settings();
        var c = new RecoveryMailSettings {
            host = AppService.S(b, "host").Trim(), from = Email(AppService.S(b, "from")),
            username = AppService.S(b, "username").Trim(), password = AppService.S(b, "password"),
            port = AppService.I(b, "port", 587)
        };
        if (c.host.Length < 1 || c.host.Length > 253 || Uri.CheckHostName(c.host) == UriHostNameType.Unknown || (c.port != 465 && c.port != 587 && c.port != 2525) || c.username.Length > 254 || c.password.Length > 512)
            throw new Exception("Check SMTP host, port and credentials.");
        // A blank password keeps the stored one only while host and username are unchanged.
        // Changing either of them drops the stored password.
        if (c.password == "" && c.host == old.host && c.username == old.username) c.password = old.password;
        ProtectedLocalFile.Write(configPath, AppService.Json().Serialize(c));
        // Settings changed, so outstanding challenges and grants are discarded.
        Clear();
    }
    private static string Digest(string value) { using (var h = SHA256.Create()) return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(value))); }
    /// <summary>
    /// Folds the length difference and every byte difference together, with no early exit.
    /// </summary>
    private static bool Same(string a, string b) { var x = Encoding.UTF8.GetBytes(a); var y = Encoding.UTF8.GetBytes(b); int d = x.Length ^ y.Length; for (int i = 0; i < Math.Min(x.Length, y.Length); i++) d |= x[i] ^ y[i]; return d == 0; }
    public string Send(string email, string purpose, string binding, bool eligible, DateTime now, bool local = true) {
        email = Email(email);
        foreach (var expired in challenges.Where(x => x.Value.expires <= now).Select(x => x.Key).ToArray()) challenges.Remove(expired);
        while (requests.Count > 0 && requests.Peek() <= now.AddHours(-1)) requests.Dequeue();
        var key = purpose + email;
        DateTime last;
        // The eleventh request within an hour, or a repeat for the same key within 60 seconds, is
        // refused.
        if (requests.Count >= 10 || (sent.TryGetValue(key, out last) && last > now.AddSeconds(-60))) throw new Exception("Please wait before requesting another code.");
        requests.Enqueue(now);
        sent[key] = now;
        foreach (var previous in challenges.Where(x => x.Value.email == email && x.Value.purpose == purpose).Select(x => x.Key).ToArray()) challenges.Remove(previous);
        var id = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        // Ineligible requests still count toward the limits and get an id with no challenge behind
        // it, so Consume fails with the usual generic message.
        if (!eligible) return id;
        var s = Settings();
        // The relay is used when no sender was injected and the call is either not local or no
        // SMTP password is stored.
        if (sender == null && (!local || string.IsNullOrEmpty(s.password))) {
            var remoteId = RequestDesktopCode(email, purpose);
            challenges[id] = new Challenge { email = email, purpose = purpose, binding = binding, remoteId = remoteId,
                expires = DateTime.UtcNow.AddMinutes(10) };
            return id;
        }
        var bytes = new byte[4]; uint n;
        // 4294000000 is 4294 × 1000000, so redrawing values at or above it keeps n % 1000000
        // uniform.
        using (var random = RandomNumberGenerator.Create()) do { random.GetBytes(bytes); n = BitConverter.ToUInt32(bytes, 0); } while (n >= 4294000000U);
        // For example, n = 42 gives "000042".
        var code = (n % 1000000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
        if (sender != null) sender(email, code); else RecoverySmtp.Send(s, email, code);
        challenges[id] = new Challenge { email = email, purpose = purpose, binding = binding, hash = Digest(id + code),
            expires = DateTime.UtcNow.AddMinutes(10) };
        return id;
    }
    public string Consume(string id, string email, string purpose, string binding, string code, DateTime now) {
        email = Email(email);
        Challenge c;
        if (!challenges.TryGetValue(id ?? "", out c)) throw new Exception("Invalid or expired verification code.");
        // The attempt is counted before any check, so malformed codes use up tries too.
        c.attempts++;
        // A sixth call always removes the challenge.
        if (c.expires <= now || c.attempts > 5) { challenges.Remove(id); throw new Exception("Invalid or expired verification code."); }
        bool ok = c.email == email && c.purpose == purpose && c.binding == binding && code != null && code.Length == 6 &&
            code.All(ch => ch >= '0' && ch <= '9');
        if (ok && c.remoteId != null)
            try { VerifyDesktopCode(c.remoteId, email, purpose, code); }
            catch (DesktopRecoveryCodeRejectedException) { ok = false; }
            catch (DesktopRecoveryRelayException) { c.attempts--; throw; }
        else if (ok) ok = Same(c.hash, Digest(id + code));
        // A wrong fifth attempt removes the challenge.
        if (!ok) { if (c.attempts >= 5) challenges.Remove(id); throw new Exception("Invalid or expired verification code."); }
        // Success removes the challenge, so each code works once.
        challenges.Remove(id);
        return email;
    }
    internal string VerifyReset(string challengeId, string email, string binding, string code, DateTime now) {
        // Consume throws on any failure, so a token is issued only after a successful check.
        Consume(challengeId, email, "reset", binding, code, now);
        // Expired grants and any earlier grant for this binding are dropped, which leaves one
        // grant per binding.
        foreach (var id in resetGrants.Where(x => x.Value.expires <= now || x.Value.binding == binding).Select(x => x.Key).ToArray())
            resetGrants.Remove(id);
        var token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
        resetGrants[Digest(token)] = new ResetGrant { email = email, binding = binding, expires = now.AddMinutes(5) };
        return token;
    }
    internal void ConsumeReset(string token, string email, string binding, DateTime now) {
        // A token is two "N"-format GUIDs, 64 characters long.
        if (string.IsNullOrEmpty(token) || token.Length != 64) throw new Exception("Password reset verification expired. Request a new code.");
        var key = Digest(token);
        ResetGrant g;
        if (!resetGrants.TryGetValue(key, out g) || g.expires <= now || g.email != email || !Same(g.binding, binding))
            throw new Exception("Password reset verification expired. Request a new code.");
        // Removed only on success, so a failed redeem leaves the grant in place until it expires.
        resetGrants.Remove(key);
    }
    /// <summary>
    /// The rate-limit state in sent and requests is left untouched.
    /// </summary>
    public void Clear() { challenges.Clear(); resetGrants.Clear(); }
}
