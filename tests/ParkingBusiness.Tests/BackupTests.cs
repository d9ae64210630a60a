/*
 * These tests drive the backup routes through BackupAction as the admin role. They cover
 * password-protected export and import, automatic backup with reset, Excel export, preview and
 * import of vehicle records, and receiving one camera's records and sending them to another
 * through a reviewed plan. The Excel tests build a one-row workbook with the app's own
 * VehicleSpreadsheet.Write and pass it base64-encoded. Preview returns a token that import must
 * quote along with the typed confirmation. The camera tests start cameras with Camera.Start on
 * free ports, save them in the app with Save, add plates with Insert, and read back what each
 * camera holds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Cameras;
using Xunit;
using static CameraTests;

/// <summary>Job 25 (backup) and the imported-record details of job 28, behind the licence check.</summary>
public class BackupTests
{
    /// <summary>
    /// Every call goes to /api/backup/ plus the route, as the admin role, with pairs given as name,
    /// value, name, value.
    /// </summary>
    static Dictionary<string, object> Backup(Service app, string route, params object[] pairs)
    {
        return app.Call("BackupAction", "/api/backup/" + route, Service.Input(pairs), "admin");
    }

    /// <summary>
    /// A workbook holding this single row is written by the app's VehicleSpreadsheet.Write, reached
    /// by reflection.
    /// </summary>
    static byte[] Workbook(string[] row) { return (byte[])Service.Invoke(Service.App.GetType("VehicleSpreadsheet"), "Write", new List<string[]> { row }); }

    static string LocationName(Service app) { return (string)Service.Map(Service.Invoke(app.Instance, "ReadLocationParameters"))["name"]; }

    [Fact]
    public void ExportThenImportRestoresTheDataAndAWrongPasswordIsRefused()
    {
        using (var app = new Service())
        {
            app.Call("SaveLocationParameters", Service.Input("name", "North Park"));
            var payload = Backup(app, "export", "password", "Backup-pass-1")["payload"];
            app.Call("SaveLocationParameters", Service.Input("name", "Changed"));
            // A wrong password throws and changes nothing, so the name is still Changed
            // afterwards.
            var wrong = Assert.Throws<Exception>(() => Backup(app, "import", "confirmed", "IMPORT", "payload", payload, "password", "Other-pass-1"));
            Assert.Contains("Wrong backup password", wrong.Message);
            Assert.Equal("Changed", LocationName(app));
            // Import needs the exact confirmation word IMPORT as well as the export password.
            Backup(app, "import", "confirmed", "IMPORT", "payload", payload, "password", "Backup-pass-1");
            Assert.Equal("North Park", LocationName(app));
        }
    }

    [Fact]
    public void AutomaticBackupShowsInStatusAndResetClearsDataAndTurnsItOff()
    {
        using (var app = new Service())
        {
            app.Call("SaveLocationParameters", Service.Input("name", "North Park"));
            Assert.Equal(true, Backup(app, "automatic", "automatic", "true")["automatic"]);
            Assert.Equal(true, Backup(app, "status")["automatic"]);
            // Confirming with "yes" instead of RESET is refused, and the data stays as it was.
            Assert.Throws<Exception>(() => Backup(app, "reset", "confirmed", "yes", "hasBackup", "yes"));
            Assert.Equal("North Park", LocationName(app));
            Assert.Equal(true, Backup(app, "reset", "confirmed", "RESET", "hasBackup", "yes")["ok"]);
            // A confirmed reset empties the location name and also switches automatic backup off.
            Assert.Equal("", LocationName(app));
            Assert.Equal(false, Backup(app, "status")["automatic"]);
        }
    }

    [Fact]
    public void ExcelExportPreviewsAndImportsAsPendingRecordsWithTheirDetails()
    {
        using (var app = new Service(demo: true))
        {
            // The demo camera's records are received first, and the export then counts 2 records
            // for it.
            Backup(app, "receive", "id", "demo-entry");
            Assert.Equal(2, Backup(app, "excel/export", "cameraId", "demo-entry")["records"]);
            var row = new[] { "NEW123", "Sara Ali", "0711111111", "", "", "Level 2", "Allowlist", "2026-01-01 08:00:00", "2030-01-01 08:00:00" };
            var workbook = Convert.ToBase64String(Workbook(row));
            var preview = Backup(app, "excel/preview", "base64", workbook, "cameraId", "demo-entry");
            Assert.Equal(1, preview["records"]);
            // Import takes the preview token rather than the workbook itself.
            Backup(app, "excel/import", "token", preview["token"], "confirmed", "IMPORT");
            var entry = Service.Invoke(app.Instance, "Find", "demo-entry");
            var stored = (ArrayList)app.Call("ReadStoredCamera", entry)["records"];
            var imported = stored.Cast<Dictionary<string, object>>().Single(r => (string)r["plate"] == "NEW123");
            var info = app.Call("RecordInfo", entry, Service.Input("list", "Allowlist", "recordId", imported["id"], "plate", "NEW123"));
            var record = (Dictionary<string, object>)info["record"];
            // An imported record waits as Pending camera sync until it is sent, and its parking
            // fields are not editable meanwhile.
            Assert.Equal("Pending camera sync", record["status"]);
            Assert.Equal("Sara Ali", record["name"]);
            Assert.Equal(false, info["parkingEditable"]);
            // Asking for the same record id under Blocklist is refused, because the imported
            // record lies on the Allowlist.
            var other = Assert.Throws<Exception>(() => app.Call("RecordInfo", entry, Service.Input("list", "Blocklist", "recordId", imported["id"], "plate", "NEW123")));
            Assert.Contains("has been sent or changed", other.Message);
        }
    }

    [Fact]
    public void NumericExcelDatesAreImportedInTheFixedFormatUnderAnotherCalendar()
    {
        // These are Excel day serials: 45292 is 2024-01-01 and 47119 is 2029-01-01, 1827 days
        // later, and the .5 is noon. The assertion below expects exactly these values.
        var row = new[] { "NUM123", "Ali Omar", "0722222222", "", "", "Level 3", "Allowlist", "45292.5", "47119.5" };
        var bytes = Workbook(row);
        using (var ms = new MemoryStream())
        {
            ms.Write(bytes, 0, bytes.Length);
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Update, true))
            {
                var sheet = zip.GetEntry("xl/worksheets/sheet1.xml"); string xml;
                using (var reader = new StreamReader(sheet.Open())) xml = reader.ReadToEnd();
                sheet.Delete();
                // Each inline-string cell holding such a number becomes a plain value cell, with
                // the type attribute removed. The sheet then stores real numbers, as a workbook
                // saved by Excel would.
                using (var writer = new StreamWriter(zip.CreateEntry("xl/worksheets/sheet1.xml").Open())) writer.Write(Regex.Replace(xml, "t=\"inlineStr\"><is><t>(4\\d{4}\\.5)</t></is>", "><v>$1</v>"));
            }
            bytes = ms.ToArray();
        }
        using (var app = new Service(demo: true))
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // th-TH uses the Thai Buddhist calendar, where 2024 is year 2567. The import must
            // still produce Gregorian yyyy-MM-dd text.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("th-TH");
            try { Backup(app, "excel/import", "token", Backup(app, "excel/preview", "base64", Convert.ToBase64String(bytes), "cameraId", "demo-entry")["token"], "confirmed", "IMPORT"); }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            var stored = ((ArrayList)app.Call("ReadStoredCamera", Service.Invoke(app.Instance, "Find", "demo-entry"))["records"]).Cast<Dictionary<string, object>>().Single(r => (string)r["plate"] == "NUM123");
            Assert.Equal(new object[] { "2024-01-01 12:00:00", "2029-01-01 12:00:00" }, new[] { stored["start"], stored["end"] });
        }
    }

    [Fact]
    public void AnExcelSendKeepsTheImportedDatesWhileValidityDefaultsAreOn()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var id = (string)Service.Map(Save(app, camera))["id"];
            // Validity defaults are switched on with an expiry one year from today. The test
            // checks that a send does not put them in place of the imported dates.
            app.Call("SaveValidityDefaults", Service.Input("enabled", "true", "expiryDate", DateTime.Today.AddYears(1).ToString("yyyy-MM-dd")));
            var row = new[] { "NEW123", "Sara Ali", "0711111111", "", "", "Level 2", "Allowlist", "2026-01-01 08:00:00", "2030-01-01 08:00:00" };
            var workbook = Convert.ToBase64String(Workbook(row));
            Backup(app, "excel/import", "token", Backup(app, "excel/preview", "base64", workbook, "cameraId", id)["token"], "confirmed", "IMPORT");
            // plan-send returns a token, and send takes it with the word SEND and returns a job id
            // that is polled below.
            var job = Backup(app, "excel/send", "token", Backup(app, "excel/plan-send", "cameraId", id)["token"], "confirmed", "SEND")["id"];
            Dictionary<string, object> status;
            // The status is polled every 100 ms until the job's state leaves Running.
            do { Thread.Sleep(100); status = Backup(app, "excel/status", "id", job); } while ((string)status["state"] == "Running");
            Assert.Equal("Successful", status["state"]);
            var sent = camera.Records("Allowlist").Single();
            // The camera received the imported 2026 and 2030 dates, not the defaults.
            Assert.Equal(new object[] { "NEW123", "2026-01-01 08:00:00", "2030-01-01 08:00:00" }, new[] { sent["PlateNumber"], sent["BeginTime"], sent["CancelTime"] });
        }
    }

    [Fact]
    public void ACameraBackupIsReceivedAndSentToACameraThroughAPlanThatTheCameraMustNotHaveOutdated()
    {
        using (var first = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var second = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            object gate = Save(app, first), exit = Save(app, second, name: "Exit");
            string source = (string)Service.Map(gate)["id"], target = (string)Service.Map(exit)["id"];
            // The plate is inserted on the source camera's TrafficRedList, and receiving that
            // camera yields one record.
            Insert(app, gate, "TrafficRedList", "ALW1");
            Assert.Equal(1, ((ArrayList)((Dictionary<string, object>)Backup(app, "receive", "id", source)["document"])["records"]).Count);
            var plan = Backup(app, "plan-send", "id", target, "sourceId", source);
            // The plan counts one plate to add to the target.
            Assert.Equal(1, plan["add"]);
            Insert(app, exit, "TrafficRedList", "OTHER1");
            // A plate added to the target after planning makes that plan's token refused.
            Assert.Contains("Camera data changed", Assert.Throws<Exception>(() => Backup(app, "send", "token", plan["token"], "confirmed", "SEND")).Message);
            plan = Backup(app, "plan-send", "id", target, "sourceId", source);
            // The confirmation is case-sensitive: lower-case send is refused even with a fresh
            // plan.
            Assert.Contains("Review a current send plan", Assert.Throws<Exception>(() => Backup(app, "send", "token", plan["token"], "confirmed", "send")).Message);
            Assert.Equal(1, Backup(app, "send", "token", plan["token"], "confirmed", "SEND")["added"]);
            // The plate arrives on the second camera's Allowlist with MasterOfCar Owner, as the
            // test expects.
            Assert.Contains(second.Records("Allowlist"), r => (string)r["PlateNumber"] == "ALW1" && (string)r["MasterOfCar"] == "Owner");
            // The reply is serialized and read back so its entries can be searched as
            // dictionaries.
            var history = Service.Serializer.Serialize(Service.Invoke(app.Instance, "BackupAction", "/api/backup/history", Service.Input("id", target), "admin"));
            Assert.Contains(Service.Serializer.Deserialize<List<Dictionary<string, object>>>(history), e => (string)e["action"] == "Backup add plate" && (string)e["status"] == "Completed");
            var saved = ((ArrayList)Backup(app, "status")["saved"]).Cast<Dictionary<string, object>>().Single(e => (string)e["id"] == target);
            // The target now holds OTHER1, inserted directly, plus ALW1 from the send, which makes
            // a count of 2.
            Assert.Equal(2, saved["count"]);
        }
    }
}
