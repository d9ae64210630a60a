/*
 * Drives the parking features of a running service end to end: camera archive sync and plate
 * search without a licence, a demo visit charged and then paid, and a tariff save that may trigger
 * a backup. Each test starts its own Service, creates the first Admin and passes that session as
 * the user into the handlers, which it reaches by reflection through Parking. The backup checks
 * first delete the latest application snapshot with FreshSnapshot, then look for it again after
 * the change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

/// <summary>Parking capture, its workers and the backup after each change (issue 8), behind the licence check.</summary>
public class ParkingTests
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Reaches the parking handler the way Serve dispatches it, passing the route path, the
    /// alternating key/value input turned into a dictionary, and the session. The result comes back
    /// mapped to plain JSON data.
    /// </summary>
    static Dictionary<string, object> Parking(Service app, string path, object user, params object[] input) { return app.Call("ParkingAction", path, Service.Input(input), user); }

    /// <summary>The automatic application snapshot, removed so that the next one can be seen.</summary>
    static string FreshSnapshot(Service app)
    {
        // Reads the service's non-public backup folder property. Deleting the file here means a
        // later File.Exists is true only if a new snapshot was written after this call, and
        // File.Delete does not fail when the file is already absent.
        var path = Path.Combine((string)app.Instance.GetType().GetProperty("ApplicationBackupFolder", Private).GetValue(app.Instance), "application_latest.json.braranix");
        File.Delete(path);
        return path;
    }

    [Fact]
    public void ArchiveSyncAndPlateSearchReportEachCameraThatCannotBeRead()
    {
        using (var app = new Service())
        {
            var admin = app.Admin();
            var roles = new Dictionary<string, object>();
            // Each camera gets its own free loopback port and is mapped by its saved id to the
            // entry or exit role, so the sync below has two checkpoints to visit.
            foreach (var camera in new[] { "Entrance", "Exit" })
                roles[(string)app.Call("Save", Service.Input("name", camera, "ip", "127.0.0.1", "username", "admin", "password", "camera-pass", "httpPort", Service.FreePort(), "vendor", "dahua", "phoneField", "auto"))["id"]] = camera == "Entrance" ? "entry" : "exit";
            Parking(app, "/api/parking/settings", admin, "section", "cameras", "roles", roles, "enabled", "true");
            var parking = app.Instance.GetType().GetField("parking", Private);
            // Captured before the sync so the assertion after it can show that a failed read
            // leaves the checkpoints exactly as they were.
            var checkpoints = Service.Map(parking.GetValue(app.Instance))["checkpoints"];
            // Without a licence no camera archive can be read: each camera keeps its checkpoint and
            // names its error in status.
            Service.Invoke(app.Instance, "ParkingSync");
            var status = Parking(app, "/api/parking/scan", admin);
            Assert.Contains("Entrance: Activate your license to read camera archives.", (string)status["error"]);
            Assert.Contains("Exit: Activate your license to read camera archives.", (string)status["error"]);
            // No archive was read, so no sync time is recorded.
            Assert.Equal("", status["lastSync"]);
            Assert.Equal(checkpoints, Service.Map(parking.GetValue(app.Instance))["checkpoints"]);
            var search = Service.Map(CameraTests.Gated(app, "ParkingBlockedAction", "/api/parking/blocked/search", Service.Input("query", "AB123"), admin));
            // The search reports one error per camera, sorted by name so the order in which the
            // cameras were tried does not matter. With no camera read, it finds nothing and marks
            // itself incomplete.
            Assert.Equal(new[] { "Entrance", "Exit" }, Service.Rows(search["errors"]).Select(e => (string)e["camera"]).OrderBy(c => c));
            Assert.Equal(0, search["total"]);
            Assert.Equal(false, search["complete"]);
        }
    }

    [Fact]
    public void AVisitIsChargedByTheTariffReportedAndPaidWithABackup()
    {
        using (var app = new Service(demo: true))
        {
            var admin = app.Admin();
            // Switched on before any change, so the payment below produces the snapshot checked at
            // the end.
            app.Call("SetAutomaticBackup", Service.Input("automatic", "true"));
            // The synthetic entry is 90 minutes old: 15 free minutes leave two started hours of 1000.
            var entry = (Dictionary<string, object>)Parking(app, "/api/parking/demo", admin, "direction", "entry")["record"];
            var exit = (Dictionary<string, object>)Parking(app, "/api/parking/demo", admin, "direction", "exit")["record"];
            var status = Parking(app, "/api/parking/status", admin);
            // The exit's charge of 2000 is checked in every view that shows it: the day total, the
            // latest row, the event found by the exit id, and the report's amount due.
            Assert.Equal(2000, Convert.ToInt32(status["todayTotal"]));
            Assert.Equal(2000, Convert.ToInt32(Service.Rows(status["latest"]).Single()["amountDue"]));
            var today = DateTime.Now.ToString("yyyy-MM-dd");
            Assert.Equal(2000, Convert.ToInt32(Service.Rows(Parking(app, "/api/parking/events", admin, "start", today, "end", today)["records"]).Single(e => (string)e["id"] == (string)exit["id"])["amount"]));
            Assert.Equal(2000, Convert.ToInt32(Parking(app, "/api/parking/report", admin, "start", today, "end", today)["dueIQD"]));
            Assert.Equal(1, app.Call("ParkingOutstandingDebts", Service.Input(), admin)["total"]);
            var snapshot = FreshSnapshot(app);
            // Paying the full 2000 against the entry visit and the exit event clears the one
            // outstanding debt and brings the report's amount due to 0.
            Parking(app, "/api/parking/pay", admin, "visitId", entry["id"], "exitEventId", exit["id"], "amount", "2000");
            Assert.Equal(0, app.Call("ParkingOutstandingDebts", Service.Input(), admin)["total"]);
            Assert.Equal(0, Convert.ToInt32(Parking(app, "/api/parking/report", admin, "start", today, "end", today)["dueIQD"]));
            Assert.True(File.Exists(snapshot));
        }
    }

    [Fact]
    public void AHistoryChangeIsBackedUpOnlyWhenAutomaticBackupIsOn()
    {
        using (var app = new Service())
        {
            var admin = app.Admin();
            var snapshot = FreshSnapshot(app);
            // Automatic backup is off in a fresh service, so this tariff save must leave the
            // deleted snapshot absent.
            Parking(app, "/api/parking/settings", admin, "section", "tariff", "freeMinutes", "10", "mode", "hourly", "amount", "500");
            Assert.False(File.Exists(snapshot));
            app.Call("SetAutomaticBackup", Service.Input("automatic", "true"));
            // The snapshot is deleted again after backup is switched on, so the file found below
            // can only come from the second tariff save.
            snapshot = FreshSnapshot(app);
            Parking(app, "/api/parking/settings", admin, "section", "tariff", "freeMinutes", "10", "mode", "hourly", "amount", "750");
            Assert.True(File.Exists(snapshot));
        }
    }
}
