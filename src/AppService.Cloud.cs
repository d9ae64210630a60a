using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

internal partial class AppService
{
    static Dictionary<string, object> MapCloud(object value)
    {
        return value as Dictionary<string, object> ?? new Dictionary<string, object>();
    }
    string CloudJournalFile { get { return Path.Combine(dataDir, "cloud-journal.json"); } }
    CloudOptions ReadCloudOptions()
    {
        string path = Path.Combine(dataDir, "cloud-online.json");
        // A file that deserializes to null raises IOException rather than giving empty settings.
        CloudOptions options = ProtectedLocalFile.Exists(path) ? Json().Deserialize<CloudOptions>(ProtectedLocalFile.Read(path)) : new CloudOptions();
        if (options == null) throw new IOException("Online settings could not be read. Restore the settings backup.");
        if (options.endpoint == "") options.endpoint = DefaultCloudEndpoint;
        return options;
    }
    void SaveCloudState() { lock (cloudStateGate) ProtectedLocalFile.Write(Path.Combine(dataDir, "cloud-online.json"), Json().Serialize(cloudOptions)); }
    Dictionary<string, object> CloudPost(Dictionary<string, object> body, bool signed)
    {
        // Signed calls name the enrolled tenant, as hosted pushes name their project.
        if (signed) body["tenantId"] = cloudOptions.tenantId;
        string payload = Json().Serialize(body);
        Dictionary<string, object> data = HostedSend(cloudOptions.endpoint, payload, HostedHeaders(payload, cloudOptions.deviceKey, signed), "BRARANIX Online Access");
        if (data == null) throw new IOException("The online service returned an invalid reply.");
        if (data.ContainsKey("error")) throw new IOException(HostedValue(data, "error"));
        return data;
    }
    void RequireCloudEnrollment(string license)
    {
        Dictionary<string, object> saved = MapCloud(License(license, false));
        // Enrolment runs at most once a minute even when it fails. The device key is made here and
        // travels in the unsigned enrolment body.
        lock (cloudStateGate)
        {
            if (cloudOptions.deviceId == "") cloudOptions.deviceId = CloudCrypto.Random().Substring(0, 32);
            if (cloudOptions.deviceKey == "") cloudOptions.deviceKey = CloudCrypto.Random();
            cloudMetadataNext = DateTime.UtcNow.AddMinutes(1);
        }
        Dictionary<string, object> body = new Dictionary<string, object> { { "action", "enroll" }, { "product", BusinessHostedProduct }, { "license", license }, { "deviceId", cloudOptions.deviceId }, { "deviceKey", cloudOptions.deviceKey }, { "softwareActivatedAt", saved.ContainsKey("activatedAt") ? saved["activatedAt"] : null }, { "softwareExpires", saved.ContainsKey("effectiveExpires") ? saved["effectiveExpires"] : null } };
        Dictionary<string, object> data = CloudPost(body, false);
        if (HostedValue(data, "product") != BusinessHostedProduct || !Regex.IsMatch(HostedValue(data, "tenantId"), "\\A[a-f0-9]{32}\\z")) throw new IOException("This online assignment does not belong to Parking Business.");
        lock (cloudStateGate)
        {
            cloudOptions.tenantId = HostedValue(data, "tenantId"); cloudOptions.slug = HostedValue(data, "slug"); cloudOptions.publicUrl = HostedValue(data, "publicUrl");
            cloudOptions.onlineExpires = HostedValue(data, "onlineExpires"); cloudOptions.onlineState = "Authorized";
            // Another enrolment waits at least 10 minutes.
            cloudMetadataNext = DateTime.UtcNow.AddMinutes(10);
        }
    }
    /// <summary>All History entries by id; a later line with the same id replaces an earlier one.</summary>
    Dictionary<string, HistoryEntry> CloudHistory()
    {
        Dictionary<string, HistoryEntry> entries = new Dictionary<string, HistoryEntry>();
        if (Directory.Exists(HistoryFolder)) foreach (string file in Directory.GetFiles(HistoryFolder, "*.jsonl").OrderBy(x => x, StringComparer.Ordinal))
            foreach (HistoryEntry entry in ReadCachedHistoryEntries(file)) entries[entry.id] = entry;
        return entries;
    }
    List<object> CloudRows()
    {
        return cameras.SelectMany(c => LocalRegistrationRows(c).Select(r => CloudRow(c, r))).ToList();
    }
    object CloudRow(Cam camera, ResultRow row)
    {
        // The version covers the record's own fields, so a stored row and the same row read live
        // give the same version.
        var record = new { cameraId = camera.id, recordId = row.id, list = row.list, plate = row.plate, owner = row.name, phone = row.phone, location = row.registrationLocation, start = row.start, end = row.end };
        return new { id = camera.id + "|" + row.list + "|" + row.id, record.cameraId, record.recordId, record.list, record.plate, record.owner, record.phone, record.location, record.start, record.end, version = CloudCrypto.Hash(Json().Serialize(record)) };
    }
    void StartCloudWorker()
    {
        if (cloudWorker != null) return;
        cloudStop = new CancellationTokenSource();
        cloudWorker = Task.Run(() =>
        {
            // Poll every 10 seconds. A failed cycle, such as a licence refusal, is recorded and the
            // loop goes on.
            while (!stopped && !cloudStop.IsCancellationRequested)
            {
                try { CloudCycle(); }
                catch (Exception e) { lock (cloudStateGate) if (cloudOptions != null) { cloudOptions.lastError = e.Message; cloudOptions.onlineState = "Not connected"; try { SaveCloudState(); } catch { } } }
                if (cloudStop.Token.WaitHandle.WaitOne(10000)) break;
            }
        });
    }
    object CloudAction(string path, Dictionary<string, object> input, string license)
    {
        lock (cloudStateGate) if (cloudOptions == null) cloudOptions = ReadCloudOptions();
        if (path == "/api/cloud/save")
        {
            if (S(input, "enabled") != "true" && S(input, "enabled") != "false") throw new Exception("Choose ON or OFF.");
            bool enabled = S(input, "enabled") == "true";
            // Switching ON enrols first, which checks the licence, and keeps the licence the worker
            // checks on each cycle.
            if (enabled) RequireCloudEnrollment(license);
            lock (cloudStateGate) { cloudOptions.enabled = enabled; if (enabled) cloudOptions.license = license; else cloudOptions.onlineState = "Disabled"; cloudOptions.lastError = ""; SaveCloudState(); }
        }
        else if (path == "/api/cloud/users")
        {
            object value;
            if (!input.TryGetValue("users", out value)) throw new Exception("Choose the accounts for Online Access.");
            accounts.SetCloudUsers(Json().Deserialize<string[]>(Json().Serialize(value)));
        }
        else if (path != "/api/cloud/status") throw new Exception("Unknown online action.");
        lock (cloudStateGate)
        {
            DateTime contact;
            // Live means enabled with no error and a last contact within the last 45 seconds.
            bool live = cloudOptions.enabled && cloudOptions.lastError == "" && DateTime.TryParse(cloudOptions.lastContact, null, DateTimeStyles.RoundtripKind, out contact) && contact.ToUniversalTime() > DateTime.UtcNow.AddSeconds(-45);
            return new { enabled = cloudOptions.enabled, running = live, connected = live, publicUrl = cloudOptions.publicUrl, slug = cloudOptions.slug, endpoint = cloudOptions.endpoint, onlineState = cloudOptions.onlineState, onlineExpires = cloudOptions.onlineExpires, lastContact = cloudOptions.lastContact, error = cloudOptions.lastError, users = accounts.CloudChoices() };
        }
    }
}
