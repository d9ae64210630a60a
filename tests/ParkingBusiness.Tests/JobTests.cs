/*
 * Covers the remaining handlers, with a fresh Service per fact: licence activation, location,
 * tariff, capacity, history and accounting, users, phone invites, updates, Online Access and
 * camera list sync. Licence-guarded routes are reached either through Post and Send, which return
 * an HTTP status and JSON body, or through Call and Invoke on the handlers themselves. SignIn and
 * Refused shorten patterns the facts repeat, and Portal speaks raw HTTP to the Online Access
 * listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

/// <summary>The jobs that no other issue tests, behind the licence check where their route is.</summary>
public class JobTests
{
    /// <summary>
    /// Login fills out parameters, so it is called through an argument array; its result is the
    /// session value, which Current reads back from a cookie header to give the signed-in account.
    /// </summary>
    static object SignIn(Service app, string user, string password)
    {
        var args = new object[] { user, password, null, false, null };
        var cookie = (string)Service.Invoke(app.Accounts, "Login", args);
        return Service.Invoke(app.Accounts, "Current", "braranix_session=" + cookie, true);
    }
    static Exception Refused(Action action) { return Assert.ThrowsAny<Exception>(action); }

    [Fact]
    public void LicenceActivationRefusesAndGuardsTheRoutesBehindIt()
    {
        using (var app = new Service())
        {
            var cookie = app.Setup();
            // Both a malformed string and a well-formed-looking code are refused with 400 and a
            // non-empty error.
            foreach (var code in new[] { "not a code", "ABC12345" })
            {
                var reply = app.Post("/api/license", new { code });
                Assert.Equal(400, reply.Status);
                Assert.NotEqual("", reply.Json["error"]);
            }
            foreach (var path in new[] { "/api/config", "/api/parking/status", "/api/history", "/api/users/list" })
            {
                // An X-License header with the refused code does not open the route, and a request
                // with neither body nor header gets the same answer.
                var reply = app.Send("POST", path, "{}", cookie, new Dictionary<string, string> { ["X-License"] = "ABC12345" });
                Assert.Equal(400, reply.Status);
                Assert.Equal(true, reply.Json["licenseRequired"]);
                Assert.Equal(true, app.Post(path, null, cookie).Json["licenseRequired"]);
            }
        }
    }

    [Fact]
    public void LocationDetailsAreSavedAndANonPngLogoRefused()
    {
        using (var app = new Service())
        using (var png = new MemoryStream())
        {
            // A 4 × 4 bitmap saved as PNG gives a small real PNG to send as a data URL.
            using (var logo = new Bitmap(4, 4)) logo.Save(png, ImageFormat.Png);
            app.Call("SaveLocationParameters", Service.Input("name", "Central Car Park", "address", "1 Main Street", "phone", "555", "logo", "data:image/png;base64," + Convert.ToBase64String(png.ToArray())));
            var saved = Service.Map(Service.Invoke(app.Instance, "ReadLocationParameters"));
            Assert.Equal("Central Car Park", saved["name"]);
            Assert.StartsWith("data:image/png;base64,", (string)saved["logo"]);
            // The data URL claims image/png but holds GIF header bytes, so the check goes by the
            // content, not the label.
            var error = Refused(() => app.Call("SaveLocationParameters", Service.Input("name", "X", "logo", "data:image/png;base64," + Convert.ToBase64String(Encoding.ASCII.GetBytes("GIF89a not a png")))));
            Assert.Contains("not a valid PNG", error.Message);
        }
    }

    [Fact]
    public void TariffIsSavedWithItsHistoryAndReadingNeedsACamera()
    {
        using (var app = new Service())
        {
            var admin = app.Admin();
            // One tariff save leaves two entries in tariffHistory, and the amount comes back as
            // the number 750.
            var settings = (Dictionary<string, object>)app.Call("ParkingAction", "/api/parking/settings", Service.Input("section", "tariff", "freeMinutes", "20", "mode", "hourly", "amount", "750"), admin)["settings"];
            Assert.Equal(750, Convert.ToInt32(((Dictionary<string, object>)settings["tariff"])["amount"]));
            Assert.Equal(2, ((ArrayList)settings["tariffHistory"]).Count);
            // Enabling the cameras section with no roles assigned is refused.
            var error = Refused(() => app.Call("ParkingAction", "/api/parking/settings", Service.Input("section", "cameras", "roles", new Dictionary<string, object>(), "enabled", "true"), admin));
            Assert.Contains("Assign at least one camera", error.Message);
        }
    }

    [Fact]
    public void CapacityFillsWithADemoEntryAndDemoReadsAreRefusedOutsideDemoMode()
    {
        using (var app = new Service(demo: true))
        {
            var admin = app.Admin();
            // Capacity 1 with over-capacity off: the empty park is not full, and one demo entry
            // makes it full with one vehicle inside.
            app.Call("ParkingCapacityAction", "/api/parking/capacity/save", Service.Input("enabled", "true", "allowOverCapacity", "false", "capacity", "1"), admin);
            Assert.Equal(false, app.Call("ParkingCapacityAction", "/api/parking/capacity/status", Service.Input(), admin)["full"]);
            app.Call("ParkingAction", "/api/parking/demo", Service.Input("direction", "entry"), admin);
            var status = app.Call("ParkingCapacityAction", "/api/parking/capacity/status", Service.Input(), admin);
            Assert.Equal(true, status["full"]);
            Assert.Equal(1, status["inside"]);
        }
        // A Service built without the demo flag refuses the demo entry.
        using (var app = new Service())
            Assert.Contains("only in Demo mode", Refused(() => app.Call("ParkingAction", "/api/parking/demo", Service.Input("direction", "entry"), app.Admin())).Message);
    }

    [Fact]
    public void HistoryFiltersByActionAndPlateAndAccountingSumsAMonth()
    {
        using (var app = new Service())
        {
            var admin = app.Admin();
            app.Call("ParkingAction", "/api/parking/settings", Service.Input("section", "tariff", "freeMinutes", "0", "mode", "fixed", "amount", "500"), admin);
            // HistoryStart opens an Add plate entry for AB123 with 2500 in IQD, and HistoryEnd
            // closes it as Completed; the tariff save above writes its own entry.
            var added = Service.Invoke(app.Instance, "HistoryStart", "admin", "Add plate", null, "AB123", "Allowlist", null, null, (decimal?)2500m, "IQD", "");
            Service.Invoke(app.Instance, "HistoryEnd", added, "Completed", null, "");
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            // The end bound reaches the last second of today, so both entries fall inside, and the
            // settings filter keeps only the tariff change.
            var settings = Service.Rows(app.Call("ReadHistory", Service.Input("start", today, "end", today + " 23:59:59", "action", "settings"))["records"]).ToList();
            Assert.Equal(new[] { "Change parking tariff" }, settings.Select(r => (string)r["action"]));
            var plate = Service.Rows(app.Call("ReadHistory", Service.Input("start", today, "end", today + " 23:59:59", "plate", "AB123"))["records"]).ToList();
            Assert.Equal(new[] { "Add plate" }, plate.Select(r => (string)r["action"]));
            // The month's IQD total is the 2500 from that one entry, and it counts one
            // registration.
            var month = app.Call("ReadAccounting", Service.Input("month", DateTime.Now.ToString("yyyy-MM")));
            Assert.Equal(2500, Convert.ToInt32(month["IQD"]));
            Assert.Equal(1, month["registeredCount"]);
            // A month string not in year-month order is refused.
            Assert.Contains("valid accounting month", Refused(() => app.Call("ReadAccounting", Service.Input("month", "13-2026"))).Message);
        }
    }

    [Fact]
    public void UsersKeepTheirPermissionsAndAreDeletedAndRestored()
    {
        using (var app = new Service())
        {
            app.Admin();
            var accounts = app.Accounts;
            // The clerk has only the history permission, and ParkingRequestDenied gives null for
            // events but a value for report.
            Service.Invoke(accounts, "SaveUser", "clerk", "Clerk-pass-1", true, "user", new[] { "history" });
            var clerk = SignIn(app, "clerk", "Clerk-pass-1");
            Assert.Null(Service.Invoke(app.Instance.GetType(), "ParkingRequestDenied", "/api/parking/events", clerk, true));
            Assert.NotNull(Service.Invoke(app.Instance.GetType(), "ParkingRequestDenied", "/api/parking/report", clerk, true));
            // A deleted user cannot sign in, and restoring brings the account back with deleted
            // false.
            Service.Invoke(accounts, "SetUserDeleted", "clerk", true);
            Refused(() => SignIn(app, "clerk", "Clerk-pass-1"));
            Service.Invoke(accounts, "SetUserDeleted", "clerk", false);
            var restored = Service.Rows(Service.Map(new { users = Service.Invoke(accounts, "ListUsers") })["users"]).Single(u => (string)u["username"] == "clerk");
            Assert.Equal(false, restored["deleted"]);
        }
    }

    [Fact]
    public void APhoneInviteIsClaimedOnceAndItsDeviceRevoked()
    {
        using (var app = new Service())
        {
            app.Admin();
            var accounts = app.Accounts;
            Service.Invoke(accounts, "SaveUser", "guard", "Guard-pass-1", true, "user", new[] { "home" });
            // CreateInvite returns the invite code, and ClaimInvite, which has an out parameter,
            // turns it into a mobile token only once.
            var invite = (string)Service.Invoke(accounts, "CreateInvite", "guard", "Gate phone", "LICENSE");
            var args = new object[] { invite, null };
            var token = (string)Service.Invoke(accounts, "ClaimInvite", args);
            Assert.Contains("expired or was already used", Refused(() => Service.Invoke(accounts, "ClaimInvite", new object[] { invite, null })).Message);
            // The token is read from a mobile cookie header; once its device is revoked, the same
            // token no longer yields an account.
            Assert.NotNull(Service.Invoke(accounts, "CurrentMobile", "braranix_mobile=" + token));
            // ListUsers is wrapped in an anonymous object so Service.Map can read it, and the
            // device id comes from the guard's entry.
            var device = Service.Rows(Service.Rows(Service.Map(new { users = Service.Invoke(accounts, "ListUsers") })["users"]).Single(u => (string)u["username"] == "guard")["devices"]).Single();
            Service.Invoke(accounts, "RevokeMobile", (string)device["id"]);
            Assert.Null(Service.Invoke(accounts, "CurrentMobile", "braranix_mobile=" + token));
        }
    }

    [Fact]
    public void UpdateCheckOffersASignedNewerVersionAndRefusesABadSignature()
    {
        // A fresh 2048-bit RSA key signs the update; its public half is written as XML into a web
        // folder that also holds an empty index.html.
        using (var key = new RSACryptoServiceProvider(2048))
        {
            var web = Service.Temp();
            File.WriteAllText(Path.Combine(web, "index.html"), "");
            File.WriteAllText(Path.Combine(web, "business-update-public-key.xml"), key.ToXmlString(false));
            using (var app = new Service(web: web))
            {
                app.Admin();
                app.Call("SaveUpdatePreferences", Service.Input("automatic", "false"), true);
                var payload = Encoding.UTF8.GetBytes(Service.Serializer.Serialize(new { product = "braranix-parking-business", version = "9.1.0", url = "https://braranix.example/braranix-parking-business-updates/Parking-Business-Setup-9.1.0.msi", sha256 = new string('0', 64), bytes = 10 }));
                // SignData with SHA-256 gives a PKCS#1 v1.5 signature over the exact payload
                // bytes.
                var signature = key.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
                var updater = Service.Invoke(app.Instance, "get_Updates");
                // FetchOverride answers every fetch with the base64 payload and signature,
                // encoding the signature array at call time, so the byte flipped below changes
                // what the next check receives.
                updater.GetType().GetField("FetchOverride", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(updater, (Func<string, long, byte[]>)((url, limit) =>
                    Encoding.UTF8.GetBytes(Service.Serializer.Serialize(new Dictionary<string, string> { ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(signature) }))));
                Func<Dictionary<string, object>> check = () =>
                {
                    app.Call("UpdateAction", "/api/update/check", Service.Input(), true);
                    // Polls status up to 100 times at 100 ms while busy, then returns the settled
                    // status.
                    for (int i = 0; i < 100 && (bool)app.Call("UpdateAction", "/api/update/status", Service.Input(), true)["busy"]; i++) Thread.Sleep(100);
                    return app.Call("UpdateAction", "/api/update/status", Service.Input(), true);
                };
                var offered = check();
                Assert.Equal("available", offered["status"]);
                Assert.Equal("9.1.0", offered["latestVersion"]);
                // XOR with 0xFF flips every bit of the first signature byte, so verification fails
                // and the check ends in error.
                signature[0] ^= 0xFF;
                Assert.Equal("error", check()["status"]);
            }
        }
    }

    static string Portal(int port, string request)
    {
        // Writes the request as given over a raw TCP connection and reads until the server closes
        // it, so the reply includes the status line and headers.
        using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", port))
        using (var stream = client.GetStream())
        {
            var bytes = Encoding.UTF8.GetBytes(request);
            stream.Write(bytes, 0, bytes.Length);
            return new StreamReader(stream).ReadToEnd();
        }
    }

    [Fact]
    public void OnlineAccessServesItsPortalAndRefusesAUserNotChosen()
    {
        using (var app = new Service())
        {
            app.Admin();
            Service.Invoke(app.Accounts, "SaveUser", "clerk", "Clerk-pass-1", true, "user", new[] { "history" });
            int port = Service.FreePort();
            // Dedicated mode listens on the chosen free port, and the public URL's host is reused
            // in the Host and Origin headers below.
            var status = app.Call("SaveOnlineSearch", Service.Input("enabled", "true", "mode", "dedicated", "port", port.ToString(), "publicUrl", "https://reports.example.test"), "LICENSE");
            Assert.Equal(true, status["running"]);
            // The clerk account exists but was never chosen for online use.
            Assert.Equal(false, Service.Rows(status["users"]).Single(u => (string)u["username"] == "clerk")["onlineEnabled"]);
            var page = Portal(port, "GET / HTTP/1.1\r\nHost: reports.example.test\r\n\r\n");
            Assert.StartsWith("HTTP/1.1 200", page);
            Assert.Contains("text/html", page);
            var body = "{\"username\":\"clerk\",\"password\":\"Clerk-pass-1\"}";
            var login = Portal(port, "POST /api/login HTTP/1.1\r\nHost: reports.example.test\r\nOrigin: https://reports.example.test\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
            // The clerk's login is refused with 403 or 503, and no online session cookie is set.
            Assert.DoesNotContain("braranix_online=", login);
            Assert.Matches("^HTTP/1.1 (403|503)", login);
        }
    }

    [Fact]
    public void CameraListsAreStoredCheckedAndSyncedAtSignIn()
    {
        using (var camera = Cameras.Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var cookie = app.Setup();
            // Current with the cookie and true gives the admin account that LoginSyncAction takes.
            var admin = Service.Invoke(app.Accounts, "Current", cookie, true);
            var cam = CameraTests.Save(app, camera);
            var id = Service.Map(cam)["id"];
            CameraTests.Insert(app, cam, "TrafficRedList", "ALW1");
            // After a plate is inserted straight into the camera's allow list, sign-in sync
            // reports that a sync is required.
            Assert.Equal(true, app.Call("LoginSyncAction", "/api/sync/status", cookie, admin, Service.Input())["required"]);
            // The camera sync reaches the camera, so it runs under the gate; afterwards no sync is
            // required.
            var synced = Service.Map(CameraTests.Gated(app, "LoginSyncAction", "/api/sync/camera", cookie, admin, Service.Input("id", id)));
            Assert.Equal(false, synced["required"]);
            var stored = Service.Rows(app.Call("ReadStoredCamera", cam)["records"]).Single();
            Assert.Equal("ALW1", stored["plate"]);
            // RecordInfo finds the stored record by list, id and plate, and its name is the
            // MasterOfCar value Insert wrote.
            var record = app.Call("RecordInfo", cam, Service.Input("list", "Allowlist", "recordId", stored["id"], "plate", "ALW1"));
            Assert.Equal("Owner", ((Dictionary<string, object>)record["record"])["name"]);
            // Registering a plate that is already on the camera's list is refused.
            Assert.Contains("already exists", Refused(() => CameraTests.Gated(app, "CheckRegistration", Service.Input("id", id, "plate", "ALW1", "vehicleLocation", "Level 1"), false)).Message);
            app.Call("SaveValidityDefaults", Service.Input("enabled", "true", "expiryDate", DateTime.Today.AddYears(1).ToString("yyyy-MM-dd")));
            Assert.Equal(true, Service.Map(Service.Invoke(app.Instance, "ReadValidityDefaults"))["enabled"]);
            // An expiry date in the past is refused.
            Assert.Contains("today or a future", Refused(() => app.Call("SaveValidityDefaults", Service.Input("enabled", "true", "expiryDate", "2001-01-01"))).Message);
        }
    }
}
