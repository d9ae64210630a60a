using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

internal partial class AppService
{
    static bool IsHik(Cam c) { return c != null && string.Equals(c.vendor, "hikvision", StringComparison.OrdinalIgnoreCase); }

    /// <summary>
    /// ISAPI through the Hikvision SDK when the reader is "sdk", otherwise over HTTP with digest
    /// credentials. The HTTP stage text is the SDK's, so the transport allow-lists treat both alike.
    /// json tells the body's format.
    /// </summary>
    string HikRequest(Cam c, string method, string path, string body, bool json)
    {
        if (c.reader == "sdk") return HikSdk.Request(c.ip, (ushort)c.sdkPort, c.username, Password(c), method, path, body);
        return Encoding.UTF8.GetString(HikHttp(c, method, path, body, json ? "application/json; charset=UTF-8" : "application/xml; charset=UTF-8")).Trim('\uFEFF', '\0');
    }
    byte[] HikHttp(Cam c, string method, string path, string body, string type)
    {
        return CameraTransport.Run("Hikvision ISAPI " + method + " " + path.Split('?')[0], delegate
        {
            var req = (HttpWebRequest)WebRequest.Create("http://" + c.ip + ":" + c.httpPort + path); req.Proxy = null; req.AllowAutoRedirect = false; req.Method = method;
            req.Credentials = new NetworkCredential(c.username, Password(c)); CameraTransport.Configure(req); req.PreAuthenticate = false;
            if (!string.IsNullOrEmpty(body))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body); req.ContentType = type; req.ContentLength = bytes.Length;
                using (var stream = req.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            using (var res = (HttpWebResponse)req.GetResponse())
            {
                if (res.StatusCode != HttpStatusCode.OK) throw new Exception("Camera returned HTTP " + (int)res.StatusCode);
                using (var stream = res.GetResponseStream()) using (var mem = new MemoryStream())
                {
                    // Capped at 8 MiB, the size of the SDK's reply buffer.
                    var tmp = new byte[8192]; int n;
                    while ((n = stream.Read(tmp, 0, tmp.Length)) > 0) { if (mem.Length + n > 8 << 20) throw new Exception("Camera response too large."); mem.Write(tmp, 0, n); }
                    return mem.ToArray();
                }
            }
        });
    }
    /// <summary>
    /// Accepts a JSON or XML ResponseStatus whose statusCode is 1. Anything else, an unreadable
    /// reply included, throws.
    /// </summary>
    static void HikConfirm(string response)
    {
        string code = "", status = "", detail = "";
        try
        {
            if ((response ?? "").TrimStart().StartsWith("<")) { var root = HikXml(response).DocumentElement; code = HikValue(root, "statusCode"); status = HikValue(root, "statusString"); detail = HikValue(root, "subStatusCode"); }
            else { var reply = Json().Deserialize<Dictionary<string, object>>(response); code = S(reply, "statusCode"); status = S(reply, "statusString"); detail = S(reply, "subStatusCode"); }
        }
        catch { }
        if (code != "1") throw new Exception("Hikvision did not confirm the change (" + status + "/" + detail + "). Refresh before retrying: the write may already have succeeded.");
    }
    static XmlDocument HikXml(string text)
    {
        // DTDs are prohibited and no resolver is set, so no external entity or document is fetched.
        var document = new XmlDocument { XmlResolver = null };
        try { using (var reader = XmlReader.Create(new StringReader(text ?? ""), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 8 << 20 })) document.Load(reader); }
        catch (XmlException) { throw new IOException("The camera returned an unreadable ISAPI response."); }
        return document;
    }
    /// <summary>
    /// The trimmed text of the first element with this local name, the node itself included, in
    /// any namespace; "" when there is none.
    /// </summary>
    static string HikValue(XmlNode node, string localName)
    {
        XmlNode found = node == null || node.LocalName == localName ? node : node.SelectSingleNode(".//*[local-name()='" + localName + "']");
        return found == null ? "" : found.InnerText.Trim();
    }
    /// <summary>
    /// Only the first 19 characters (yyyy-MM-ddTHH:mm:ss) are read, which drops any fraction or zone
    /// suffix and keeps camera wall-clock time. A date alone reads as midnight; anything else gives "".
    /// </summary>
    static string HikDate(string isapiTime)
    {
        string text = (isapiTime ?? "").Trim().Replace('T', ' '); DateTime parsed;
        if (text.Length > 19) text = text.Substring(0, 19);
        return DateTime.TryParseExact(text, new[] { "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed) ? ParkingTime(parsed) : "";
    }
    /// <summary>
    /// A recorded-picture search of the channel's metadata track. "Z" marks device local time here.
    /// Postion and Properity are the device's own spellings.
    /// </summary>
    static string HikArchiveSearch(int channel, DateTime start, DateTime end, string plate, int position, string searchId)
    {
        return "<CMSearchDescription version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\"><searchID>" + SecurityElement.Escape(searchId) + "</searchID>" +
            "<trackIDList><trackID>" + (channel * 100 + 3) + "</trackID></trackIDList><timeSpanList><timeSpan><startTime>" + start.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "Z</startTime><endTime>" + end.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "Z</endTime></timeSpan></timeSpanList>" +
            "<contentTypeList><contentType>metadata</contentType></contentTypeList><maxResults>50</maxResults><searchResultPostion>" + position + "</searchResultPostion>" +
            "<metadataList><metadataDescriptor>//recordType.meta.std-cgi.com/vehicleDetection</metadataDescriptor><SearchProperity><plateSearchMask>" + SecurityElement.Escape(plate) + "</plateSearchMask></SearchProperity></metadataList></CMSearchDescription>";
    }
    DateTime HikNow(Cam c)
    {
        DateTime parsed;
        if (!DateTime.TryParseExact(HikDate(HikValue(HikXml(HikRequest(c, "GET", "/ISAPI/System/time", "", false)).DocumentElement, "localTime")), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) throw new Exception("Cannot read the camera clock. Automatic validity was not applied and no record was added.");
        return parsed;
    }
    /// <summary>
    /// Reads both lists in pages of 100 under one searchID. A plate keeps only its exact matches.
    /// The raw record carries the Dahua-style keys Normalize reads, RecNo being the plate, plus the
    /// list in HikList; it holds nothing that changes between reads, since its version is the edit
    /// token.
    /// </summary>
    List<ResultRow> HikRead(Cam c, string plate)
    {
        var rows = new List<ResultRow>(); var seen = new HashSet<string>(); string searchId = Guid.NewGuid().ToString("N"); int position = 0, total = -1;
        plate = (plate ?? "").Trim();
        while (true)
        {
            var root = HikXml(HikRequest(c, "POST", "/ISAPI/Traffic/channels/1/searchLPListAudit", "<LPListAuditSearchDescription version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\"><searchID>" + searchId +
                "</searchID><searchResultPosition>" + position + "</searchResultPosition><maxResults>100</maxResults>" + (plate == "" ? "" : "<LicensePlate>" + SecurityElement.Escape(plate) + "</LicensePlate>") + "</LPListAuditSearchDescription>", false)).DocumentElement;
            var items = root.SelectNodes(".//*[local-name()='LicensePlateInfo']"); int matches;
            // A changed total means the pages no longer line up, and an empty page before the total
            // would never advance. Either way nothing read so far is returned.
            if (!int.TryParse(HikValue(root, "totalMatches"), out matches) || total >= 0 && matches != total || items.Count == 0 && position < matches) throw new Exception("Hikvision list changed or ended early during reading. Read again.");
            total = matches;
            foreach (XmlNode item in items)
            {
                string number = HikValue(item, "LicensePlate"), type = HikValue(item, "type");
                string list = type == "whiteList" || type == "allowList" ? "Allowlist" : type == "blackList" || type == "blockList" ? "Blocklist" : "";
                if (list == "") throw new Exception("Hikvision returned an unknown list type.");
                if (!seen.Add(HikValue(item, "id") + "|" + number)) throw new Exception("Camera repeated a page; incomplete results discarded.");
                if (plate != "" && !string.Equals(number, plate, StringComparison.OrdinalIgnoreCase)) continue;
                var raw = new Dictionary<string, object> { { "RecNo", number }, { "PlateNumber", number }, { "MasterOfCar", HikValue(item, "name") }, { "BeginTime", HikDate(HikValue(item, "effectiveStartDate")) }, { "CancelTime", HikDate(HikValue(item, "effectiveTime")) }, { "HikList", list } };
                var row = Normalize(Strings(raw), list); row.raw = raw; rows.Add(row);
            }
            position += items.Count;
            if (HikValue(root, "responseStatusStrg") != "MORE" || position >= total) return rows;
        }
    }
    Dictionary<string, object> HikCurrent(Cam c, string list, string id, string plate)
    {
        ListName(list);
        var row = HikRead(c, plate).FirstOrDefault(r => r.list == list && (id == "" || r.id == id));
        if (row == null) throw new Exception("Record not found. Refresh first.");
        return (Dictionary<string, object>)row.raw;
    }
    /// <summary>
    /// The read-back must be on the intended list with the same plate and owner. The start date is
    /// kept by the camera as a date alone, so validity is compared by calendar date.
    /// </summary>
    static bool HikMatches(Dictionary<string, object> expected, Dictionary<string, object> actual, bool blocklist)
    {
        Func<Dictionary<string, object>, string, string> day = (d, k) => S(d, k).Length > 10 ? S(d, k).Substring(0, 10) : S(d, k);
        return actual != null && S(actual, "HikList") == (blocklist ? "Blocklist" : "Allowlist") && string.Equals(S(expected, "PlateNumber").Trim(), S(actual, "PlateNumber"), StringComparison.OrdinalIgnoreCase) &&
            S(expected, "MasterOfCar") == S(actual, "MasterOfCar") && day(expected, "BeginTime") == day(actual, "BeginTime") && day(expected, "CancelTime") == day(actual, "CancelTime");
    }
    /// <summary>
    /// Writes one record to a list (mode "add" or "modify") and requires the camera's confirmation.
    /// The plate is the record id. Callers read the record back themselves.
    /// </summary>
    void HikWrite(Cam c, Dictionary<string, object> record, string list, string mode)
    {
        ListName(list);
        DateTime begin = ParkingDate(S(record, "BeginTime")), end = ParkingDate(S(record, "CancelTime")); string plate = S(record, "PlateNumber");
        HikConfirm(HikRequest(c, "PUT", "/ISAPI/Traffic/channels/1/licensePlateAuditData/record?format=json", Json().Serialize(new { LicensePlateInfoList = new[] { new {
            id = plate, LicensePlate = plate, listType = list == "Allowlist" ? "allowList" : "blockList", name = S(record, "MasterOfCar"), createTime = begin.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            effectiveStartDate = begin.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), effectiveTime = end.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), operationType = mode } } }), true));
    }
    /// <summary>
    /// A plate is unique across both lists, and the owner name holds 48 UTF-8 bytes. The camera has
    /// no phone field, so the phone stays in this installation.
    /// </summary>
    object HikAdd(Cam c, string plate, string name, string list, DateTime start, DateTime end)
    {
        if (Encoding.UTF8.GetByteCount(name) > 48) throw new Exception("Check plate, owner, phone and validity dates.");
        if (HikRead(c, plate).Any()) throw new Exception("Plate already exists in the selected camera list. No record was changed.");
        var record = new Dictionary<string, object> { { "RecNo", plate }, { "PlateNumber", plate }, { "MasterOfCar", name }, { "BeginTime", ParkingTime(start) }, { "CancelTime", ParkingTime(end) } };
        HikWrite(c, record, list, "add");
        var warnings = new List<string> { "Phone is stored in this BRARANIX Parking installation, not in the camera." };
        // A read-back failure only warns, because the add has already been confirmed.
        Dictionary<string, object> back = null; bool ok = false;
        try { back = HikCurrent(c, list, "", plate); ok = HikMatches(record, back, list == "Blocklist"); if (!ok) warnings.Add("Camera accepted a record but returned different or missing fields. Inspect its list before retrying."); }
        catch { warnings.Add("Camera accepted the record; read-back verification failed. Refresh before retrying."); }
        return new { message = "Camera accepted the registration.", verified = ok, warnings, after = back };
    }
    /// <summary>
    /// ChangeRecord for Hikvision. An edit, a list move included, is a modify; a new plate is added
    /// and verified before the old one is deleted, so a failed rename never loses the record.
    /// </summary>
    object HikChange(Cam c, Dictionary<string, object> b, string actor, bool remove)
    {
        string list = S(b, "list"), target = S(b, "targetList") == "" ? list : S(b, "targetList"), id = S(b, "recordId"), oldPlate = S(b, "oldPlate");
        if (S(b, "confirmed") != "yes") throw new Exception("Confirm the selected record first.");
        var original = HikCurrent(c, list, id, oldPlate); ListName(target);
        if (S(b, "version") != RecordVersion(original)) throw new Exception("This record changed. Reopen it before saving.");
        var updated = new Dictionary<string, object>(original);
        string plate = S(b, "plate").Trim(), name = S(b, "name"), phone = S(b, "phone");
        if (!remove)
        {
            if (plate == "" || Encoding.UTF8.GetByteCount(plate) > 32 || Encoding.UTF8.GetByteCount(name) > 48 || Encoding.UTF8.GetByteCount(phone) > 31 || !DateTime.TryParse(S(b, "start"), out var start) || !DateTime.TryParse(S(b, "end"), out var end) || end <= start) throw new Exception("Check plate, owner length, phone and validity dates.");
            if (string.IsNullOrWhiteSpace(phone)) throw new Exception("Enter a phone number.");
            if (plate != oldPlate && HikRead(c, plate).Any()) throw new Exception("That plate already exists in the selected list.");
            updated["RecNo"] = plate; updated["PlateNumber"] = plate; updated["MasterOfCar"] = name; updated["BeginTime"] = ParkingTime(start); updated["CancelTime"] = ParkingTime(end);
        }
        var e = HistoryStart(actor, remove ? "Delete plate" : "Edit plate", c, oldPlate, list, original, remove ? null : updated); SetEditedLocation(e, b, !remove);
        e.localPhone = !remove; if (e.localPhone) e.phoneNumber = phone;
        try
        {
            if (RecordVersion(HikCurrent(c, list, id, oldPlate)) != S(b, "version")) throw new Exception("Record changed while editing. Reopen it.");
            Dictionary<string, object> back = null;
            if (!remove) { HikWrite(c, updated, target, plate == oldPlate ? "modify" : "add"); back = HikCurrent(c, target, "", plate); }
            bool ok = remove || HikMatches(updated, back, target == "Blocklist");
            if (ok && (remove || plate != oldPlate))
            {
                HikConfirm(HikRequest(c, "PUT", "/ISAPI/Traffic/channels/1/DelLicensePlateAuditData?format=json", Json().Serialize(new { deleteAllEnabled = false, licensePlate = new[] { oldPlate } }), true));
                ok = !HikRead(c, oldPlate).Any();
            }
            HistoryEnd(e, ok ? "Completed" : "Unconfirmed", back, ok ? "" : "Camera returned different fields after the write. Inspect before retrying.");
            return new { verified = ok, message = ok ? (remove ? "Record deleted and verified." : "Record updated and verified.") : "Write accepted; verification differs. Refresh and inspect.", warnings = ok ? new string[0] : new[] { "Read-back differs; inspect camera before another write." } };
        } catch (Exception ex) { HistoryEnd(e, "Unconfirmed / verify camera", null, ex.Message); throw new Exception("The operation was not verified. Refresh the camera before retrying. " + ex.Message); }
    }
    /// <summary>
    /// Both archive sources come from the Parking Record. One row more than a page is read, so its
    /// arrival sets hasMore.
    /// </summary>
    object HikArchive(Cam c, Dictionary<string, object> b)
    {
        string source = S(b, "source"), plate = S(b, "plate").Trim(); DateTime start, end; int offset = I(b, "offset", 0);
        if (source != "" && source != "snapshots" && source != "parking") throw new Exception("Choose a supported archive source.");
        if (!DateTime.TryParse(S(b, "start"), out start) || !DateTime.TryParse(S(b, "end"), out end) || end < start) throw new Exception("Choose a valid archive start and end date, in camera local time.");
        if (Encoding.UTF8.GetByteCount(plate) > 32 || plate.IndexOfAny(new[] { '*', '?', '[', ']' }) >= 0) throw new Exception("Enter a plate without wildcard characters.");
        if (offset < 0 || offset > 50000) throw new Exception("Narrow the archive date range.");
        return HikArchiveWindow(c, start, end, plate, offset, PageSize + 1);
    }
    /// <summary>
    /// The live picture over HTTP, trying the channel that worked last, then the main stream and the
    /// plain channel, and the SDK after that. A camera served by the SDK skips HTTP for five
    /// minutes. Routes are kept per camera configuration.
    /// </summary>
    byte[] HikSnapshot(Cam c)
    {
        if (c.reader == "sdk") return HikSdk.Snapshot(c.ip, (ushort)c.sdkPort, c.username, Password(c), c.channel);
        string key = ArchiveSnapshotIdentity(c), http = ""; HikPreviewRoute route;
        lock (hikPreviewGate) if (!hikPreviewRoutes.TryGetValue(key, out route)) hikPreviewRoutes[key] = route = new HikPreviewRoute();
        if (!route.sdk || DateTime.UtcNow >= route.probeAfter)
            foreach (int channel in new[] { route.httpChannel, c.channel * 100 + 1, c.channel }.Where(x => x > 0).Distinct())
                try { byte[] image = HikHttp(c, "GET", "/ISAPI/Streaming/channels/" + channel + "/picture", "", ""); lock (hikPreviewGate) { route.sdk = false; route.failures = 0; route.httpChannel = channel; } return image; }
                catch (Exception ex) { http = ex.Message; }
        try { byte[] image = HikSdk.Snapshot(c.ip, (ushort)c.sdkPort, c.username, Password(c), c.channel); lock (hikPreviewGate) { route.sdk = true; route.probeAfter = DateTime.UtcNow.AddMinutes(5); } return image; }
        catch (Exception ex) { lock (hikPreviewGate) route.failures++; throw new Exception("Live image unavailable. HTTP: " + http + " SDK: " + ex.Message); }
    }
    /// <summary>
    /// A Dahua read-back matches when every sent field but RecNo and CreateTime reads back with the
    /// same value, compared as TransferValue JSON, so 1 and "1" agree.
    /// </summary>
    static bool TransferMatches(Dictionary<string, object> expected, Dictionary<string, object> actual, string list)
    {
        ListName(list);
        return actual != null && expected.All(pair => pair.Key == "RecNo" || pair.Key == "CreateTime" || Json().Serialize(TransferValue(pair.Value)) == Json().Serialize(TransferValue(actual.ContainsKey(pair.Key) ? actual[pair.Key] : null)));
    }
    /// <summary>
    /// A deterministic, serializable copy: dictionaries sorted by ordinal key, other sequences as
    /// lists in order, scalars as invariant strings.
    /// </summary>
    static object TransferValue(object v)
    {
        if (v == null || v is string) return v;
        var map = v as IDictionary;
        if (map != null) { var sorted = new SortedDictionary<string, object>(StringComparer.Ordinal); foreach (DictionaryEntry pair in map) sorted[Convert.ToString(pair.Key, CultureInfo.InvariantCulture)] = TransferValue(pair.Value); return sorted; }
        var items = v as IEnumerable;
        if (items != null) return items.Cast<object>().Select(TransferValue).ToList();
        return Convert.ToString(v, CultureInfo.InvariantCulture);
    }
}
