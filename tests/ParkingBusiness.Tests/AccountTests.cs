using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class AccountTests
{
    const string Owner = "owner@example.test";

    [Fact]
    public void SignInWithTheRightPasswordOnlyThenStatusAndSignOut()
    {
        using (var app = new Service())
        {
            app.Setup();
            // Without a cookie, the status reply carries a null user.
            Assert.Null(app.Post("/api/user/status", null).Json["user"]);
            var wrong = app.Post("/api/user/login", new { username = "admin", password = "Wrong-pass-1" });
            Assert.Equal(400, wrong.Status);
            // The same message covers a wrong name, a wrong password and a disabled account, so
            // the reply does not say which one failed.
            Assert.Equal("Incorrect username or password, or the account is disabled.", wrong.Json["error"]);
            var login = app.Post("/api/user/login", new { username = "admin", password = "Admin-pass-1" });
            // 43200 seconds is 12 hours, the cookie lifetime of an ordinary login.
            Assert.Contains("Max-Age=43200", login.Headers["Set-Cookie"]);
            var cookie = "braranix_session=" + login.Cookie("braranix_session");
            var user = (Dictionary<string, object>)app.Post("/api/user/status", null, cookie).Json["user"];
            Assert.Equal("admin", user["username"]);
            Assert.Equal("admin", user["role"]);
            var logout = app.Post("/api/user/logout", null, cookie);
            // The reply blanks the cookie with Max-Age=0. The next status call then shows that the
            // old cookie value is also refused by the server, not just dropped by the browser.
            Assert.Contains("braranix_session=; Path=/; HttpOnly; SameSite=Strict; Max-Age=0", logout.Headers["Set-Cookie"]);
            Assert.Null(app.Post("/api/user/status", null, cookie).Json["user"]);
            // A remembered login from this computer lasts 30 days and is found in the remembered
            // logins file, not among the sessions.
            var remembered = app.Post("/api/user/login", new { username = "admin", password = "Admin-pass-1", remember = true });
            // 2592000 seconds is 30 × 86400, the 30 days named above.
            Assert.Contains("Max-Age=2592000", remembered.Headers["Set-Cookie"]);
            Assert.NotNull(app.Post("/api/user/status", null, "braranix_session=" + remembered.Cookie("braranix_session")).Json["user"]);
        }
    }

    [Fact]
    public void AUserWithOnlyTheLivePermissionLeavesSignInWorkingAfterARestart()
    {
        var app = new Service();
        string data = app.Data, file = Path.Combine(data, "accounts", "users.json");
        app.Setup();
        var protectedFile = Service.App.GetType("ProtectedLocalFile");
        // users.json is stored through ProtectedLocalFile, so it is read with that type's Read by
        // reflection, edited as a list of dictionaries, and written back with its Write so the app
        // can still read it.
        var users = Service.Serializer.Deserialize<List<Dictionary<string, object>>>((string)Service.Invoke(protectedFile, "Read", file));
        // The added user has only the live permission. The test checks that such an entry does not
        // stop the Admin from signing in once the app restarts.
        users.Add(new Dictionary<string, object> { ["username"] = "viewer", ["password"] = "Viewer-pass-1", ["role"] = "user", ["enabled"] = true, ["permissions"] = new[] { "live" } });
        Service.Invoke(protectedFile, "Write", file, Service.Serializer.Serialize(users));
        Assert.Equal(200, app.Post("/api/user/login", new { username = "admin", password = "Admin-pass-1" }).Status);
        ((IDisposable)app.Instance).Dispose();
        using (var restarted = new Service(false, data))
            Assert.Equal(200, restarted.Post("/api/user/login", new { username = "admin", password = "Admin-pass-1" }).Status);
    }

    [Fact]
    public void ForgottenPasswordIsResetWithTheCodeThatReachedTheMailServer()
    {
        using (var app = new Service())
        using (var smtp = Smtp(app))
        {
            SetupWithMail(app, smtp);
            var sent = app.Post("/api/recovery/send", new { email = Owner, purpose = "reset" });
            Assert.Equal(200, sent.Status);
            // The reset must quote the challengeId from the send reply together with the code
            // taken from the delivered mail.
            var reset = app.Post("/api/recovery/reset", new { email = Owner, challengeId = sent.Json["challengeId"], code = Code(smtp), password = "New-pass-22", confirmation = "New-pass-22" });
            Assert.Equal(true, reset.Json["ok"]);
            Assert.Equal(200, app.Post("/api/user/login", new { username = "admin", password = "New-pass-22" }).Status);
        }
    }

    [Fact]
    public void StartFreshStagesANewAdminWhoSignsInAfterARestart()
    {
        var app = new Service();
        string data = app.Data;
        using (var smtp = Smtp(app))
        {
            SetupWithMail(app, smtp);
            var sent = app.Post("/api/start-fresh/send", new { email = Owner });
            Assert.Equal(200, sent.Status);
            var fresh = app.Post("/api/start-fresh", new { email = Owner, challengeId = sent.Json["challengeId"], code = Code(smtp), password = "Fresh-pass-3", confirmation = "Fresh-pass-3" });
            Assert.Equal(true, fresh.Json["ok"]);
            // Until a restart, the running app answers status with this message instead of a user.
            Assert.Equal("Close and reopen the app to finish creating your new account.", app.Post("/api/user/status", null).Json["error"]);
            ((IDisposable)app.Instance).Dispose();
        }
        using (var restarted = new Service(false, data))
        {
            // After the restart the old Admin password fails with 400 and the staged one works.
            // This shows the new account takes over only when the app starts again.
            Assert.Equal(400, restarted.Post("/api/user/login", new { username = "admin", password = "Admin-pass-1" }).Status);
            Assert.Equal(200, restarted.Post("/api/user/login", new { username = "admin", password = "Fresh-pass-3" }).Status);
        }
        // The test removes any folders beside the data folder named after it plus -backup-, which
        // start fresh may leave outside the data folder.
        foreach (var backup in Directory.GetDirectories(Path.GetDirectoryName(data), Path.GetFileName(data) + "-backup-*")) Directory.Delete(backup, true);
    }

    /// <summary>
    /// The SMTP stand-in on 127.0.0.1:587 (STARTTLS) with the certificate that stubs/Smtp/make-cert
    /// made. Its mail folder lies in the data folder, which the test deletes.
    /// </summary>
    static SmtpStandIn Smtp(Service app)
    {
        // Port 587 makes the session start in plain text and upgrade with STARTTLS, since 465
        // would mean TLS from the first byte. The name and password match the ones SetupWithMail
        // saves.
        return new SmtpStandIn(587, SmtpStandIn.DefaultCertificate, Path.Combine(app.Data, "mail"), "recovery", "mail-pass");
    }

    /// <summary>Creates the Admin with a recovery email and points recovery mail at the stand-in.</summary>
    static void SetupWithMail(Service app, SmtpStandIn smtp)
    {
        var setup = app.Post("/api/setup", new { password = "Admin-pass-1", confirmation = "Admin-pass-1", email = Owner });
        var saved = app.Post("/api/recovery/settings", new { save = "yes", host = "localhost", from = "recovery@example.test", username = "recovery", password = "mail-pass", port = smtp.Port }, "braranix_session=" + setup.Cookie("braranix_session"));
        Assert.Equal(200, saved.Status);
    }

    static string Code(SmtpStandIn smtp)
    {
        // Single() fails the test unless exactly one mail was written, so each test sends exactly
        // one message.
        var mail = File.ReadAllText(Directory.GetFiles(smtp.MailFolder, "*.eml").Single());
        Assert.Contains("X-Envelope-To: " + Owner, mail);
        // The code is the six digits that follow "verification code is: " in the stored message.
        return Regex.Match(mail, @"verification code is: (\d{6})").Groups[1].Value;
    }
}
