/*
 * Drives the cloud agent and Online Access through the CloudAction and OnlineSearchStatus
 * handlers, and uses reflection on private AppService fields where an assertion needs the
 * instance's own state. Two facts write a settings file into a fresh data folder before the
 * Service is built, so the service starts from those settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

/// <summary>The cloud agent (job 29) and Online Access in hosted mode (job 24), behind the licence check.</summary>
public class CloudTests
{
    /// <summary>
    /// Forwards to CloudAction with the route path, its input and a licence code, which stays empty
    /// unless a fact passes one.
    /// </summary>
    static Dictionary<string, object> Cloud(Service app, string path, Dictionary<string, object> input, string license = "")
    {
        return app.Call("CloudAction", path, input, license);
    }

    static FieldInfo Field(string name)
    {
        // Reads private instance fields of AppService, here the held cloud options and the worker
        // task.
        return Service.App.GetType("AppService").GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    [Fact]
    public void CloudStatusSavesItsSettingsAndUsers()
    {
        using (var app = new Service())
        {
            app.Setup();
            // Before anything is saved, status already reports a fixed default endpoint.
            Assert.Equal("https://braranix.example/braranix-parking-connect-test/api.php", Cloud(app, "/api/cloud/status", Service.Input())["endpoint"]);
            var users = Cloud(app, "/api/cloud/users", Service.Input("users", new[] { "admin" }));
            Assert.Equal(true, ((Dictionary<string, object>)((ArrayList)users["users"])[0])["onlineEnabled"]);
            // Only existing accounts can be chosen for online use, so an unknown name is refused.
            Assert.Contains("existing accounts", Assert.ThrowsAny<Exception>(() => Cloud(app, "/api/cloud/users", Service.Input("users", new[] { "nobody" }))).Message);
            // "yes" is refused outright, while "true" and "false" go on to the licence check or
            // the save.
            Assert.Equal("Choose ON or OFF.", Assert.ThrowsAny<Exception>(() => Cloud(app, "/api/cloud/save", Service.Input("enabled", "yes"))).Message);
            // Switching ON checks the licence first, and no licence passes here.
            Assert.Contains("activation code", Assert.ThrowsAny<Exception>(() => Cloud(app, "/api/cloud/save", Service.Input("enabled", "true"), "not-a-licence")).Message);
            Cloud(app, "/api/cloud/save", Service.Input("enabled", "false"));
            // Nulling the private cloudOptions field means the following status read cannot use
            // the options the instance held in memory.
            Field("cloudOptions").SetValue(app.Instance, null);
            var status = Cloud(app, "/api/cloud/status", Service.Input());
            Assert.Equal(false, status["enabled"]);
            Assert.Equal("Disabled", status["onlineState"]);
        }
    }

    [Fact]
    public void AgentPushesOneRowPerRecordAndTheLastHistoryLine()
    {
        // The first constructor argument is the demo flag, which JobTests passes by name.
        using (var app = new Service(true))
        {
            app.Setup();
            Func<List<Dictionary<string, object>>> rows = () => ((IEnumerable)Service.Invoke(app.Instance, "CloudRows")).Cast<object>().Select(Service.Map).ToList();
            var first = rows();
            Assert.Equal(3, first.Select(r => r["id"]).Distinct().Count());
            var alex = first.Single(r => (string)r["plate"] == "SNA1234Z");
            Assert.Equal(new object[] { "Alex Wong", "0712345678", "Allowlist", "1" }, new[] { alex["owner"], alex["phone"], alex["list"], alex["recordId"] });
            // A second call gives the same versions in the same order, so versions stay stable
            // between calls while nothing changes.
            Assert.Equal(first.Select(r => r["version"]), rows().Select(r => r["version"]));
            var history = ((IDictionary)Service.Invoke(app.Instance, "CloudHistory")).Values.Cast<object>().Select(Service.Map);
            // History is a keyed collection; its values are mapped, and the Create Admin entry
            // written by Setup must be Completed.
            Assert.Equal("Completed", history.Single(h => (string)h["action"] == "Create Admin")["status"]);
        }
    }

    [Fact]
    public void WorkerRecordsTheLicenceRefusalAndKeepsRunning()
    {
        var data = Service.Temp();
        // Written before the Service is built, so the worker starts enabled with a code that fails
        // the licence check.
        File.WriteAllText(Path.Combine(data, "cloud-online.json"), "{\"enabled\":true,\"license\":\"not-a-licence\"}");
        using (var app = new Service(false, data))
        {
            var status = Cloud(app, "/api/cloud/status", Service.Input());
            // Polls status up to 100 times at 100 ms, about ten seconds, until the worker's error
            // appears.
            for (int i = 0; i < 100 && (string)status["error"] == ""; i++) { Thread.Sleep(100); status = Cloud(app, "/api/cloud/status", Service.Input()); }
            Assert.Contains("activation code", (string)status["error"]);
            Assert.Equal("Not connected", status["onlineState"]);
            // A completed task would mean the refusal had ended the worker.
            Assert.False(((Task)Field("cloudWorker").GetValue(app.Instance)).IsCompleted);
        }
    }

    [Fact]
    public void OnlineAccessStatusInHostedMode()
    {
        var data = Service.Temp();
        File.WriteAllText(Path.Combine(data, "online-search.json"), "{\"mode\":\"hosted\",\"enabled\":false,\"port\":8798}");
        using (var app = new Service(false, data))
        {
            var status = app.Call("OnlineSearchStatus");
            Assert.Equal("hosted", status["mode"]);
            // Hosted mode reports no local service address, and nothing is connected while the
            // file keeps it disabled.
            Assert.Equal("", status["localService"]);
            Assert.Equal(false, status["connected"]);
            Assert.Equal("admin", ((Dictionary<string, object>)((ArrayList)status["users"])[0])["username"]);
        }
    }
}
