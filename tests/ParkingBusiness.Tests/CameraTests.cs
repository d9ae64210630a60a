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
    internal static object SaveDahua(Service app, Camera camera)
    {
        var saved = app.Call("Save", Service.Input("name", "Gate", "ip", "127.0.0.1", "username", "admin", "password", "secret", "httpPort", camera.Port, "vendor", "dahua", "reader", "auto", "phoneField", "auto"));
        return Service.Invoke(app.Instance, "Find", saved["id"]);
    }

    // Serve holds the camera gate around handlers that release it while they reach the camera.
    internal static object Gated(Service app, string name, params object[] args)
    {
        lock (app.Instance.GetType().GetField("gate", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(app.Instance)) return Service.Invoke(app.Instance, name, args);
    }

    static IDisposable Scope(string name) { return (IDisposable)Service.App.GetType("CameraTransport").GetMethod(name).Invoke(null, null); }

    static bool Jpeg(byte[] bytes) { return bytes.Length > 128 && bytes[0] == 0xFF && bytes[1] == 0xD8; }

    [Fact]
    public void ConnectionTestReachesASavedDahuaCameraAndRefusesAWrongPassword()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var form = Service.Input("id", Service.Map(SaveDahua(app, camera))["id"], "name", "Gate", "ip", "127.0.0.1", "username", "admin", "password", "", "httpPort", camera.Port, "vendor", "dahua", "phoneField", "auto");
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
            Assert.True(Jpeg((byte[])Service.Invoke(app.Instance, "GetCamera", SaveDahua(app, camera), "snapshot.cgi", new Dictionary<string, string> { ["channel"] = "1" })));
    }

    [Fact]
    public void ReadReturnsTheDahuaCameraListsWithTheirStatus()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var cam = SaveDahua(app, camera);
            Service.Invoke(app.Instance, "GetCamera", cam, "recordUpdater.cgi", new Dictionary<string, string> { ["action"] = "insert", ["name"] = "TrafficBlackList", ["PlateNumber"] = "BLK42", ["MasterOfCar"] = "Owner", ["BeginTime"] = "2020-01-01 00:00:00", ["CancelTime"] = "2099-01-01 00:00:00" });
            var read = Service.Map(Service.Invoke(app.Instance, "Read", cam));
            Assert.Equal(true, read["complete"]);
            Assert.Equal("HTTP API", read["method"]);
            var row = ((ArrayList)read["records"]).Cast<Dictionary<string, object>>().Single();
            Assert.Equal(new object[] { "BLK42", "Blocklist", "Owner", "Active" }, new[] { row["plate"], row["list"], row["name"], row["status"] });
        }
    }

    [Fact]
    public void ArchiveSearchFindsAPlateReadAndItsRecordedPicture()
    {
        using (var camera = Camera.Start("dahua", Service.FreePort(), "admin", "secret"))
        using (var app = new Service())
        {
            var cam = SaveDahua(app, camera);
            camera.AddRead("ARC777"); camera.AddRead("OTHER1");
            var query = Service.Input("start", DateTime.Now.AddHours(-1).ToString("yyyy-MM-dd HH:mm:ss"), "end", DateTime.Now.AddHours(1).ToString("yyyy-MM-dd HH:mm:ss"), "plate", "ARC", "source", "snapshots");
            Dictionary<string, object> found;
            using (Scope("ArchiveReadScope")) found = Service.Map(Service.Invoke(app.Instance, "ParkingReadArchive", cam, query));
            var row = ((ArrayList)found["records"]).Cast<Dictionary<string, object>>().Single();
            Assert.Equal("ARC777", row["PlateNumber"]);
            using (Scope("ArchivePhotoReadScope"))
                Assert.True(Jpeg((byte[])Service.Invoke(app.Instance, "ReadDahuaArchivePhoto", cam, row.ToDictionary(p => p.Key, p => Convert.ToString(p.Value)))));
        }
    }
}
