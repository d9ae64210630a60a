/*
 * Exercises the application's camera handlers against a Camera server started on a free local
 * port, and reaches private members through Service's reflection helpers. Save stores a camera and
 * reloads it with Find, and every later handler call takes that stored object. Insert writes list
 * rows over the camera's HTTP API. Gated runs a handler while holding the application's private
 * gate object. ArchiveFinds runs its search and picture read inside CameraTransport scopes, and
 * HikTests reuses it so both vendors go through one archive path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cameras;
using Xunit;

/// <summary>Camera jobs against the camera stand-in, through the handlers Serve calls after the licence check.</summary>
public class CameraTests
{
    /// <summary>
    /// Returns the stored camera object that Find yields, not the Save reply, because the handlers
    /// below take that object; the form points at loopback and the port the Camera server listens
    /// on.
    /// </summary>
    internal static object Save(Service app, Camera camera, string vendor = "dahua", string name = "Gate")
    {
        var saved = app.Call("Save", Service.Input("name", name, "ip", "127.0.0.1", "username", "admin", "password", "secret", "httpPort", camera.Port, "vendor", vendor, "reader", "auto", "phoneField", "auto"));
        return Service.Invoke(app.Instance, "Find", saved["id"]);
    }

    // Adds a plate to a Dahua camera list (TrafficRedList or TrafficBlackList) over the camera's HTTP API.
    internal static void Insert(Service app, object cam, string list, string plate)
    {
        // Goes through the application's own GetCamera call to recordUpdater.cgi, so the plate
        // reaches the camera without touching the stored records; the owner "Owner" is what later
        // reads report as the row's name.
        Service.Invoke(app.Instance, "GetCamera", cam, "recordUpdater.cgi", new Dictionary<string, string> { ["action"] = "insert", ["name"] = list, ["PlateNumber"] = plate, ["MasterOfCar"] = "Owner", ["BeginTime"] = "2020-01-01 00:00:00", ["CancelTime"] = "2099-01-01 00:00:00" });
    }

    // Serve holds the camera gate around handlers that release it while they reach the camera.
    internal static object Gated(Service app, string name, params object[] args)
    {
        // Looks up the private instance field gate and locks the same object Serve locks, so a
        // handler that releases and retakes it finds it held as under a real request.
        lock (app.Instance.GetType().GetField("gate", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app.Instance)) return Service.Invoke(app.Instance, name, args);
    }

    /// <summary>
    /// Calls a public static, parameterless method with this name on CameraTransport and casts its
    /// result to IDisposable, so callers end the scope with using.
    /// </summary>
    internal static IDisposable Scope(string name) { return (IDisposable)Service.App.GetType("CameraTransport").GetMethod(name).Invoke(null, null); }

    /// <summary>
    /// Requires the JPEG start-of-image marker in the first two bytes and more than 128 bytes, so
    /// an empty or tiny reply fails.
    /// </summary>
    internal static bool Jpeg(byte[] bytes) { return bytes.Length > 128 && bytes[0] == 0xFF && bytes[1] == 0xD8; }

    // Two reads go into the camera's archive: the search finds the one plate, and its picture is read back with the vendor's reader.
    internal static Dictionary<string, object> ArchiveFinds(Service app, Camera camera, object cam, string plate, string photoReader)
    {
        camera.AddRead(plate); camera.AddRead("OTHER1");
        // The window runs from an hour before to an hour after now, and the plate filter is the
        // first three characters; for "ARC777" that is "ARC", which "OTHER1" lacks, so Single
        // below proves the filter left one row.
        var query = Service.Input("start", DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"), "end", DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"), "plate", plate.Substring(0, 3), "source", "snapshots");
        Dictionary<string, object> found;
        using (Scope("ArchiveReadScope")) found = Service.Map(Service.Invoke(app.Instance, "ParkingReadArchive", cam, query));
        var row = ((ArrayList)found["records"]).Cast<Dictionary<string, object>>().Single();
        Assert.Equal(plate, row["PlateNumber"]);
        // The photo reader takes a string-to-string map, so every value of the found row is
        // converted with Convert.ToString first.
        using (Scope("ArchivePhotoReadScope"))
            Assert.True(Jpeg((byte[])Service.Invoke(app.Instance, photoReader, cam, row.ToDictionary(p => p.Key, p => Convert.ToString(p.Value)))));
        return found;
    }

    [Fact]
    public void ConnectionTestReachesASavedDahuaCameraAndRefusesAWrongPassword()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            // The form sends the saved id with an empty password, and the camera only accepts the
            // saved one, so the first test passing shows the empty field falls back to the stored
            // password while "wrong" below is used and refused.
            var form = Service.Input("id", Service.Map(Save(app, camera))["id"], "name", "Gate", "ip", "127.0.0.1", "username", "admin", "password", "", "httpPort", camera.Port, "vendor", "dahua", "phoneField", "auto");
            var reply = Service.Map(Gated(app, "TestCameraConnection", form));
            Assert.Equal("HTTP clock / RPC login", reply["method"]);
            Assert.InRange(DateTime.Parse((string)reply["cameraTime"]), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            form["password"] = "wrong";
            var refused = Assert.ThrowsAny<Exception>(() => Gated(app, "TestCameraConnection", form));
            Assert.Contains("HTTP 401", refused.Message);
            Assert.Contains("Camera RPC login failed.", refused.Message);
        }
    }

    [Fact]
    public void LivePictureIsTheCameraSnapshot()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
            Assert.True(Jpeg((byte[])Service.Invoke(app.Instance, "GetCamera", Save(app, camera), "snapshot.cgi", new Dictionary<string, string> { ["channel"] = "1" })));
    }

    [Fact]
    public void ReadReturnsTheDahuaCameraListsWithTheirStatus()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var cam = Save(app, camera);
            Insert(app, cam, "TrafficBlackList", "BLK42");
            var read = Service.Map(Service.Invoke(app.Instance, "Read", cam));
            Assert.Equal(true, read["complete"]);
            Assert.Equal("HTTP API", read["method"]);
            var row = ((ArrayList)read["records"]).Cast<Dictionary<string, object>>().Single();
            // The camera's TrafficBlackList comes back as Blocklist, and MasterOfCar comes back as
            // the row's name.
            Assert.Equal(new object[] { "BLK42", "Blocklist", "Owner", "Active" }, new[] { row["plate"], row["list"], row["name"], row["status"] });
        }
    }

    [Fact]
    public void ArchiveSearchFindsAPlateReadAndItsRecordedPicture()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
            ArchiveFinds(app, camera, Save(app, camera), "ARC777", "ReadDahuaArchivePhoto");
    }
}
