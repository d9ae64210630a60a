/*
 * These tests cover the app's first-run surface: the open route's redirect with a pairing key, the
 * info flags before and after setup, the password length rule of setup, and history lines that are
 * stored in a form that does not show as plain text yet are read back through ReadHistory.
 */
using System;
using System.Collections;
using System.Linq;
using Xunit;

public class AppTests
{
    [Fact]
    public void OpenRedirectsWithThePairingKeyAndInfoAsksForSetup()
    {
        using (var app = new Service())
        {
            var open = app.Send("GET", "/api/open", null);
            Assert.Equal(302, open.Status);
            // The key sits in the URL fragment and is exactly 48 lowercase hex digits.
            Assert.Matches("^/#key=[0-9a-f]{48}$", open.Headers["Location"]);
            var info = app.Send("GET", "/api/info", null).Json;
            Assert.Equal(true, info["needsSetup"]);
            Assert.Equal(false, info["sdkReady"]);
        }
    }

    [Fact]
    public void SetupCreatesTheAdminAndRefusesAShortPassword()
    {
        using (var app = new Service())
        {
            // A five-character password is refused with 400 before any Admin exists.
            var shortPassword = app.Post("/api/setup", new { password = "short", confirmation = "short", recoveryDeferred = "true" });
            Assert.Equal(400, shortPassword.Status);
            Assert.Contains("8 to 128 characters", shortPassword.Body);
            var reply = app.Post("/api/setup", new { password = "Admin-pass-1", confirmation = "Admin-pass-1", recoveryDeferred = "true" });
            Assert.Equal(200, reply.Status);
            Assert.NotNull(reply.Cookie("braranix_session"));
            Assert.Equal("admin", ((System.Collections.Generic.Dictionary<string, object>)reply.Json["user"])["username"]);
            Assert.Equal(false, app.Send("GET", "/api/info", null).Json["needsSetup"]);
        }
    }

    [Fact]
    public void HistoryLinesAreProtectedAndReadBack()
    {
        using (var app = new Service())
        {
            app.Setup();
            var files = System.IO.Directory.GetFiles(System.IO.Path.Combine(app.Data, "history"), "*.jsonl");
            // The history file holds no plain "Create Admin" text, yet ReadHistory returns that
            // record, so lines are stored in a protected form and decoded on read.
            Assert.DoesNotContain("Create Admin", System.IO.File.ReadAllText(files.Single()));
            // The range runs from 00:00:00 to 23:59:59 of today's local date.
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            var history = app.Call("ReadHistory", Service.Input("start", today + " 00:00:00", "end", today + " 23:59:59"));
            Assert.Contains(((ArrayList)history["records"]).Cast<System.Collections.Generic.Dictionary<string, object>>(), r => (string)r["action"] == "Create Admin" && (string)r["status"] == "Completed");
        }
    }
}
