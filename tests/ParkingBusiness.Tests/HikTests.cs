/*
 * Repeats the camera jobs for the "hikvision" vendor against a Camera server on a free port,
 * reusing Save, Gated, ArchiveFinds and Jpeg from CameraTests. Vehicle and Selected build the add
 * and edit forms the handlers take, and Selected pulls the version of the camera's current copy so
 * an edit carries it back. The last fact drives CameraRpc and AppService.TransferMatches directly
 * to check when a written list entry counts as confirmed by reading it back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cameras;
using Xunit;
using static CameraTests;

/// <summary>Hikvision camera jobs and the Dahua read-back rule, against the camera stand-in.</summary>
public class HikTests
{
    /// <summary>
    /// Valid from a day ago to a year ahead, with the owner named after the plate so each read-back
    /// row can be told apart.
    /// </summary>
    static Dictionary<string, object> Vehicle(string plate, string list) { return Service.Input("plate", plate, "name", "Owner " + plate, "phone", "0712345678", "list", list, "start", DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss"), "end", DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss"), "confirmed", "yes"); }

    // A record as the edit form sends it back, with the version of the camera's copy.
    static Dictionary<string, object> Selected(Service app, object cam, string list, string plate)
    {
        // recordId and oldPlate both name the existing plate, so a later change to plate renames
        // that record.
        var b = Vehicle(plate, list); b["recordId"] = b["oldPlate"] = plate;
        // CurrentRecord reads the camera's copy by list and plate, and the static RecordVersion
        // turns it into the version the edit sends back.
        b["version"] = Service.Invoke(Service.App.GetType("AppService"), "RecordVersion", Service.Invoke(app.Instance, "CurrentRecord", cam, list, plate, plate));
        return b;
    }

    [Fact]
    public void ConnectionTestReadsTheHikvisionClockAlsoWhileCameraConnectionsArePaused()
    {
        using (var camera = Camera.Start("hikvision", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var form = Service.Input("id", Service.Map(Save(app, camera, "hikvision"))["id"], "name", "Gate", "ip", "127.0.0.1", "username", "admin", "password", "", "httpPort", camera.Port, "vendor", "hikvision", "phoneField", "auto");
            // While this variable pauses camera I/O, the connection test must still read the
            // clock; the finally clears it so a failed assertion cannot leave later calls paused.
            Environment.SetEnvironmentVariable("BRARANIX_CAMERA_IO_PAUSED", "1");
            try
            {
                var reply = Service.Map(Gated(app, "TestCameraConnection", form));
                Assert.Equal("Hikvision ISAPI", reply["method"]);
                Assert.InRange(DateTime.Parse((string)reply["cameraTime"]), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
            finally { Environment.SetEnvironmentVariable("BRARANIX_CAMERA_IO_PAUSED", null); }
            form["password"] = "wrong";
            // Once the pause is lifted, a wrong password brings the camera's HTTP 401 into the
            // error.
            Assert.Contains("HTTP 401", Assert.ThrowsAny<Exception>(() => Gated(app, "TestCameraConnection", form)).Message);
        }
    }

    [Fact]
    public void PlatesAddedToBothListsAreReadBackWithTheirStatus()
    {
        using (var camera = Camera.Start("hikvision", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var cam = Save(app, camera, "hikvision");
            var added = Service.Map(Service.Invoke(app.Instance, "Add", cam, Vehicle("EXM100", "Allowlist"), false));
            Assert.Equal(true, added["verified"]);
            Service.Invoke(app.Instance, "Add", cam, Vehicle("BLK200", "Blocklist"), false);
            // The same plate in lower case is refused even for the other list, so plates are
            // matched across both lists regardless of case.
            Assert.Contains("already exists", Assert.ThrowsAny<Exception>(() => Service.Invoke(app.Instance, "Add", cam, Vehicle("exm100", "Blocklist"), false)).Message);
            var read = Service.Map(Service.Invoke(app.Instance, "Read", cam));
            Assert.Equal(new object[] { true, "Hikvision ISAPI" }, new[] { read["complete"], read["method"] });
            var rows = ((ArrayList)read["records"]).Cast<Dictionary<string, object>>().Select(r => r["plate"] + " " + r["list"] + " " + r["name"] + " " + r["status"]);
            // Rows come back in the order they were added, each with the owner built by Vehicle
            // and an Active status.
            Assert.Equal(new[] { "EXM100 Allowlist Owner EXM100 Active", "BLK200 Blocklist Owner BLK200 Active" }, rows);
        }
    }

    [Fact]
    public void AnEditThatRenamesThePlateReplacesItAndADeleteRemovesIt()
    {
        using (var camera = Camera.Start("hikvision", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var cam = Save(app, camera, "hikvision");
            Service.Invoke(app.Instance, "Add", cam, Vehicle("EXM100", "Allowlist"), false);
            // A single ChangeRecord call both renames the plate and moves the record to Blocklist.
            var edit = Selected(app, cam, "Allowlist", "EXM100"); edit["plate"] = "EXM101"; edit["targetList"] = "Blocklist";
            // The fourth argument is false for this edit and true for the delete below, which is
            // what separates the two calls.
            Assert.Equal(true, Service.Map(Service.Invoke(app.Instance, "ChangeRecord", cam, edit, "admin", false, true))["verified"]);
            Assert.Empty(camera.Records("Allowlist"));
            // The camera keeps the plate under LicensePlate, and the Allowlist entry is gone
            // rather than copied.
            Assert.Equal("EXM101", camera.Records("Blocklist").Single()["LicensePlate"]);
            Assert.Equal(true, Service.Map(Service.Invoke(app.Instance, "ChangeRecord", cam, Selected(app, cam, "Blocklist", "EXM101"), "admin", true, true))["verified"]);
            Assert.Empty(camera.Records("Blocklist"));
        }
    }

    [Fact]
    public void ArchiveSearchFindsAPlateReadAndItsRecordedPicture()
    {
        // Only two reads exist and one matches, so the search reports no further page.
        using (var camera = Camera.Start("hikvision", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
            Assert.Equal(false, ArchiveFinds(app, camera, Save(app, camera, "hikvision"), "HIK555", "ReadHikArchivePhoto")["hasMore"]);
    }

    [Fact]
    public void LivePictureIsTheCameraPicture()
    {
        using (var camera = Camera.Start("hikvision", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
            Assert.True(Jpeg((byte[])Service.Invoke(app.Instance, "HikSnapshot", Save(app, camera, "hikvision"))));
    }

    // The steps of the Allowlist delivery to a Dahua camera after its licence check: insert over RPC,
    // find the record again, and count the write only when TransferMatches confirms it.
    [Fact]
    public void ADahuaPolicyWriteIsConfirmedOnlyByAMatchingReadBack()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var rpcType = Service.App.GetType("CameraRpc"); var service = Service.App.GetType("AppService");
            // CameraRpc is built through its non-public constructor from the stored camera and the
            // password, and the using below disposes it.
            var rpc = (IDisposable)Activator.CreateInstance(rpcType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { Save(app, camera), "secret" }, null);
            using (rpc)
            {
                var d = Service.Input("PlateNumber", "EXM300", "MasterOfCar", "PB Exempt", "BeginTime", "2000-01-01 00:00:00", "CancelTime", DateTime.Now.AddYears(1).ToString("yyyy-MM-dd HH:mm:ss"));
                // Instance fetches a handle for RecordUpdater on TrafficRedList, and Call inserts
                // the record through that handle.
                Service.Invoke(rpc, "Call", "RecordUpdater.insert", new { record = d }, Service.Invoke(rpc, "Instance", "RecordUpdater", "TrafficRedList"));
                // Find looks the plate up again in the same list, with an empty second argument.
                var confirmed = (Dictionary<string, object>)Service.Invoke(rpc, "Find", "TrafficRedList", "", "EXM300");
                Assert.True((bool)Service.Invoke(service, "TransferMatches", d, confirmed, "Allowlist"));
                d["MasterOfCar"] = "Someone else";
                // Changing only the owner is enough for the same read-back not to match.
                Assert.False((bool)Service.Invoke(service, "TransferMatches", d, confirmed, "Allowlist"));
                // A null read-back, as when nothing was found, does not count as confirmed.
                Assert.False((bool)Service.Invoke(service, "TransferMatches", d, null, "Allowlist"));
            }
        }
    }
}
