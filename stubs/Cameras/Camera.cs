// Stand-in for the Dahua and Hikvision plate cameras that Parking Business reads, which can't be had
// here. Each Camera listens on 127.0.0.1 and answers only the requests the program sends, in the
// shapes the program checks: Dahua CGI under /cgi-bin/, JSON-RPC on /RPC2_Login and /RPC2, recorded
// images on /RPC_Loadfile; Hikvision ISAPI (clock, device info, plate lists, parking records,
// recorded-picture search and download, live picture, alert stream). HTTP digest auth guards the CGI,
// /RPC_Loadfile and ISAPI; RPC has its own login. A camera keeps its Allowlist, Blocklist and plate
// reads in memory. A plate read is added with AddRead, or by a person with
// POST /control/read?plate=ABC123 on the camera's port.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Xml;

namespace Cameras
{
    /// <summary>
    /// Simulates one plate camera over HTTP on the loopback address: Start opens the listener and
    /// an accept thread, and each connection gets its own thread, where Serve reads exactly one
    /// request. Serve checks digest auth on every path except /RPC2_Login and /RPC2, then hands the
    /// request to the Dahua or Hik router according to the vendor. All handlers share the plate
    /// lists, the reads, the RPC finders and sessions, and one counter, next, that numbers reads,
    /// list records and finder objects alike, and all of these are touched under the gate lock. The
    /// open alert streams are held under a lock of their own, so AddRead can push an ANPR event to
    /// every Hikvision listener at once. Dispose stops the listener and closes those streams, which
    /// ends their heartbeat loops.
    /// </summary>
    public sealed class Camera : IDisposable
    {
        const string Realm = "Camera stand-in", Schema = " version=\"2.0\" xmlns=\"http://www.isapi.org/ver20/XMLSchema\"";
        const string Refused = "{\"statusCode\":6,\"statusString\":\"Invalid Content\",\"subStatusCode\":\"badParameters\"}";
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        readonly string vendor, username, password, nonce = Guid.NewGuid().ToString("N");
        readonly TcpListener listener;
        readonly object gate = new object();
        readonly Dictionary<string, List<Dictionary<string, object>>> lists = new Dictionary<string, List<Dictionary<string, object>>> { { "Allowlist", new List<Dictionary<string, object>>() }, { "Blocklist", new List<Dictionary<string, object>>() } };
        readonly List<Read> reads = new List<Read>();
        // RPC finders and updaters and CGI media finders, by object id.
        readonly Dictionary<string, Finder> objects = new Dictionary<string, Finder>();
        // RPC sessions: the login challenge while pending, "" once logged in.
        readonly Dictionary<string, string> sessions = new Dictionary<string, string>();
        readonly List<Stream> alerts = new List<Stream>();
        int next = 1;
        volatile bool stopped;

        sealed class Read { public int id; public string plate, file; public DateTime time; public byte[] jpeg; }
        sealed class Finder { public string name; public List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>(); public int position; }

        Camera(string vendor, int port, string username, string password)
        {
            this.vendor = vendor; this.username = username; this.password = password; Port = port;
            listener = new TcpListener(IPAddress.Loopback, port); listener.Start();
        }

        public static Camera Start(string vendor, int port, string username, string password)
        {
            if (vendor != "dahua" && vendor != "hikvision") throw new ArgumentException("A camera is dahua or hikvision.");
            var camera = new Camera(vendor, port, username, password);
            new Thread(camera.Accept) { IsBackground = true }.Start();
            return camera;
        }

        public int Port { get; }

        public void AddRead(string plate)
        {
            Read read;
            lock (gate)
            {
                var now = DateTime.Now; int id = next++;
                // The stored picture is a grey image drawn with the plate text and the time, not a
                // photograph as a real camera would take, and the read time is cut to whole
                // seconds, so 12:00:07.8 becomes 12:00:07.
                read = new Read { id = id, plate = plate, time = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)), jpeg = Jpeg(plate, now) };
                read.file = "/mnt/sd/snapshot/" + read.time.ToString("yyyy-MM-dd") + "/" + id + ".jpg";
                reads.Add(read);
            }
            if (vendor == "hikvision") Alert(Event(read.time, "ANPR", "<ANPR><licensePlate>" + SecurityElement.Escape(plate) + "</licensePlate></ANPR>"), read.jpeg);
        }

        public List<Dictionary<string, object>> Records(string list)
        {
            lock (gate) return lists[list].Select(r => new Dictionary<string, object>(r)).ToList();
        }

        public void Dispose()
        {
            stopped = true; listener.Stop();
            lock (alerts) { foreach (var s in alerts) s.Close(); alerts.Clear(); }
        }

        void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch { continue; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    var input = new BufferedStream(stream);
                    var first = Line(input).Split(' ');
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (string line; (line = Line(input)) != "";) { int i = line.IndexOf(':'); if (i > 0) headers[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim(); }
                    var body = new byte[headers.ContainsKey("Content-Length") ? int.Parse(headers["Content-Length"]) : 0];
                    for (int done = 0, n; done < body.Length; done += n) if ((n = input.Read(body, done, body.Length - done)) == 0) throw new EndOfStreamException();
                    string method = first[0], target = first[1], path = Uri.UnescapeDataString(target.Split('?')[0]), text = Encoding.UTF8.GetString(body);
                    var query = new Dictionary<string, string>();
                    if (target.Contains("?")) foreach (var pair in target.Substring(target.IndexOf('?') + 1).Split('&')) { var kv = pair.Split(new[] { '=' }, 2); query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : ""; }
                    if (method == "POST" && path == "/control/read" && Get(query, "plate") != "") { AddRead(query["plate"]); Reply(stream, 200, "text/plain", Encoding.UTF8.GetBytes("Read " + query["plate"] + "\r\n")); return; }
                    if (path != "/RPC2_Login" && path != "/RPC2" && !Authorized(method, headers))
                    {
                        Reply(stream, 401, "text/plain", Encoding.UTF8.GetBytes("Unauthorized"), "WWW-Authenticate: Digest realm=\"" + Realm + "\", qop=\"auth\", nonce=\"" + nonce + "\", algorithm=\"MD5\"\r\n");
                        return;
                    }
                    if (vendor == "hikvision" && path == "/ISAPI/Event/notification/alertStream") { AlertStream(stream); return; }
                    var reply = vendor == "dahua" ? Dahua(path, query, text) : Hik(path, text, ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString());
                    // Any unknown path gets a plain-text 404 from either vendor, whereas a
                    // Hikvision device answers an unsupported ISAPI path with an XML
                    // ResponseStatus document.
                    if (reply == null) Reply(stream, 404, "text/plain", Encoding.UTF8.GetBytes("Not found"));
                    else Reply(stream, 200, reply.Item1, reply.Item2);
                }
                catch (Exception e) { try { Reply(stream, 400, e.Message.StartsWith("{") ? "application/json" : "text/plain", Encoding.UTF8.GetBytes(e.Message)); } catch { } }
            }
        }

        static string Line(Stream s)
        {
            var bytes = new List<byte>(); int x;
            while ((x = s.ReadByte()) >= 0 && x != '\n') bytes.Add((byte)x);
            if (x < 0) throw new EndOfStreamException();
            return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
        }

        static void Reply(Stream s, int code, string type, byte[] body, string extra = "")
        {
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + (code == 200 ? "OK" : code == 401 ? "Unauthorized" : code == 404 ? "Not Found" : "Bad Request") + "\r\n" + extra + "Content-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            s.Write(head, 0, head.Length); s.Write(body, 0, body.Length);
        }

        // RFC 2617 digest with MD5, with or without qop, against the nonce this camera hands out.
        bool Authorized(string method, Dictionary<string, string> headers)
        {
            string header;
            if (!headers.TryGetValue("Authorization", out header) || !header.StartsWith("Digest ")) return false;
            var p = Regex.Matches(header.Substring(7), @"(\w+)=(?:""([^""]*)""|([^,\s]*))").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value);
            if (Get(p, "username") != username || Get(p, "nonce") != nonce) return false;
            string ha1 = Md5(username + ":" + Realm + ":" + password).ToLowerInvariant(), ha2 = Md5(method + ":" + Get(p, "uri")).ToLowerInvariant();
            string expected = Get(p, "qop") != "" ? ha1 + ":" + nonce + ":" + Get(p, "nc") + ":" + Get(p, "cnonce") + ":" + Get(p, "qop") + ":" + ha2 : ha1 + ":" + nonce + ":" + ha2;
            return string.Equals(Md5(expected), Get(p, "response"), StringComparison.OrdinalIgnoreCase);
        }

        static string Md5(string s)
        {
            using (var m = MD5.Create()) return BitConverter.ToString(m.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
        }

        static string Get<T>(Dictionary<string, T> d, string key) { T v; return d != null && d.TryGetValue(key, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : ""; }
        static int Int(string s, int fallback) { int v; return int.TryParse(s, out v) ? v : fallback; }
        static Tuple<string, byte[]> Text(string type, string text) { return Tuple.Create(type, Encoding.UTF8.GetBytes(text)); }
        static Tuple<string, byte[]> Image(byte[] jpeg) { return jpeg == null ? null : Tuple.Create("image/jpeg", jpeg); }
        static string Time(DateTime t) { return t.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
        static string Iso(DateTime t) { return t.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture); }
        // Dahua times in seconds since 1970, and Hikvision times read by their first 19 characters:
        // both are camera wall-clock time with no zone conversion.
        static long Epoch(DateTime t) { return (long)(t - new DateTime(1970, 1, 1)).TotalSeconds; }
        static DateTime Wall(string s) { return DateTime.ParseExact(s.Substring(0, 19), "yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture); }
        static string Plate(Dictionary<string, object> r) { return Get(r, r.ContainsKey("PlateNumber") ? "PlateNumber" : "LicensePlate"); }
        // A filter with '*' matches a part of the plate, any case; one without must equal it.
        static bool Like(string plate, string filter) { return filter.Contains("*") ? plate.IndexOf(filter.Trim('*'), StringComparison.OrdinalIgnoreCase) >= 0 : filter == "" || plate == filter; }
        static string List(string table) { return table == "TrafficRedList" ? "Allowlist" : table == "TrafficBlackList" ? "Blocklist" : null; }
        bool Listed(string list, string plate) { return lists[list].Any(r => string.Equals(Plate(r), plate, StringComparison.OrdinalIgnoreCase)); }
        byte[] Picture(Func<Read, bool> match) { lock (gate) { var r = reads.FirstOrDefault(match); return r == null ? null : r.jpeg; } }

        static byte[] Jpeg(string text, DateTime time)
        {
            using (var bitmap = new Bitmap(320, 120)) using (var g = Graphics.FromImage(bitmap)) using (var font = new Font(FontFamily.GenericSansSerif, 18)) using (var ms = new MemoryStream())
            {
                g.Clear(Color.DimGray); g.DrawString(text + "\n" + Time(time), font, Brushes.White, 10, 10);
                bitmap.Save(ms, ImageFormat.Jpeg); return ms.ToArray();
            }
        }

        // Rows of a Dahua table: a plate list, or the plate reads (TrafficSnapEventInfo by RPC,
        // TrafficParkingRecord by CGI). Null for a table the camera lacks.
        List<Dictionary<string, object>> Table(string name, string plate, long from, long to)
        {
            lock (gate)
            {
                if (List(name) != null) return lists[List(name)].Where(r => Like(Plate(r), plate)).Select(r => new Dictionary<string, object>(r)).ToList();
                if (name != "TrafficSnapEventInfo" && name != "TrafficParkingRecord") return null;
                return reads.Where(r => Epoch(r.time) >= from && Epoch(r.time) <= to && Like(r.plate, plate)).Select(r => new Dictionary<string, object> {
                    { "RecNo", r.id }, { "PlateNumber", r.plate }, { "Time", Epoch(r.time) }, { "Event", 34 }, { "FilePath", r.file },
                    { "RedAttribute", Listed("Allowlist", r.plate) ? 1 : 0 }, { "BlackAttribute", Listed("Blocklist", r.plate) ? 1 : 0 } }).ToList();
            }
        }

        int Insert(string list, Dictionary<string, object> record)
        {
            var row = new Dictionary<string, object>(record); int recno = next++;
            row["RecNo"] = recno; row["CreateTime"] = Epoch(DateTime.Now); lists[list].Add(row);
            return recno;
        }

        static List<Dictionary<string, object>> Page(Finder f, int count)
        {
            var page = f.rows.Skip(f.position).Take(count).ToList(); f.position += page.Count; return page;
        }

        static string Lines(string prefix, List<Dictionary<string, object>> rows)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < rows.Count; i++) foreach (var kv in rows[i]) sb.Append(prefix + "[" + i + "]." + kv.Key + "=" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture) + "\r\n");
            return sb.ToString();
        }

        Tuple<string, byte[]> Dahua(string path, Dictionary<string, string> q, string body)
        {
            if (path == "/RPC2_Login" || path == "/RPC2") return Text("application/json", Json.Serialize(Rpc(path, Json.Deserialize<Dictionary<string, object>>(body))));
            if (path.StartsWith("/RPC_Loadfile/")) return Image(Picture(r => r.file == path.Substring("/RPC_Loadfile".Length)));
            string action = Get(q, "action"), name = Get(q, "name");
            // Any channel parameter is ignored, and the snapshot is a freshly drawn image reading
            // LIVE and the current time, not a frame from a sensor as on a Dahua camera.
            if (path == "/cgi-bin/snapshot.cgi") return Image(Jpeg("LIVE", DateTime.Now));
            if (path == "/cgi-bin/global.cgi" && action == "getCurrentTime") return Text("text/plain", "result=" + Time(DateTime.Now) + "\r\n");
            if (path == "/cgi-bin/recordFinder.cgi" && action == "find")
            {
                long from, to;
                var rows = Table(name, Get(q, "condition.PlateNumber"), long.TryParse(Get(q, "condition.Time[1]"), out from) ? from : long.MinValue, long.TryParse(Get(q, "condition.Time[2]"), out to) ? to : long.MaxValue);
                if (rows == null) return null;
                var page = rows.Skip(Int(Get(q, "condition.QueryResultBegin"), 0)).Take(Int(Get(q, "condition.QueryCount"), 100)).ToList();
                return Text("text/plain", "totalCount=" + rows.Count + "\r\nfound=" + page.Count + "\r\n" + Lines("records", page));
            }
            if (path == "/cgi-bin/recordUpdater.cgi" && action == "insert" && List(name) != null)
                lock (gate) return Text("text/plain", "RecNo=" + Insert(List(name), q.Where(p => p.Key != "action" && p.Key != "name").ToDictionary(p => p.Key, p => (object)p.Value)) + "\r\n");
            if (path == "/cgi-bin/mediaFileFind.cgi")
                lock (gate)
                {
                    Finder f;
                    if (action == "factory.create") { objects[next.ToString()] = new Finder(); return Text("text/plain", "result=" + next++ + "\r\n"); }
                    if (!objects.TryGetValue(Get(q, "object"), out f)) throw new Exception("Error\r\nInvalid object");
                    if (action == "findFile")
                    {
                        // Only StartTime and EndTime are read here: condition.Channel,
                        // condition.Types and any other condition are ignored, so every read in
                        // the span matches, whereas Dahua cameras narrow the search by them.
                        DateTime from = DateTime.Parse(Get(q, "condition.StartTime"), CultureInfo.InvariantCulture), to = DateTime.Parse(Get(q, "condition.EndTime"), CultureInfo.InvariantCulture);
                        f.rows = reads.Where(r => r.time >= from && r.time <= to).Select(r => new Dictionary<string, object> { { "Channel", 0 }, { "StartTime", Time(r.time) }, { "EndTime", Time(r.time) }, { "Type", "jpg" }, { "FilePath", r.file }, { "Summary.TrafficCar.PlateNumber", r.plate } }).ToList();
                        f.position = 0; return Text("text/plain", "OK\r\n");
                    }
                    if (action == "findNextFile") { var page = Page(f, Int(Get(q, "count"), 100)); return Text("text/plain", "found=" + page.Count + "\r\n" + Lines("items", page)); }
                    if (action == "destroy") objects.Remove(Get(q, "object"));
                    if (action == "close" || action == "destroy") return Text("text/plain", "OK\r\n");
                }
            return null;
        }

        Dictionary<string, object> Rpc(string path, Dictionary<string, object> call)
        {
            var p = (call.ContainsKey("params") ? call["params"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
            string method = Get(call, "method"), session = Get(call, "session"), random;
            var reply = new Dictionary<string, object> { { "id", call.ContainsKey("id") ? call["id"] : null }, { "session", session }, { "result", false } };
            lock (gate)
            {
                if (path == "/RPC2_Login")
                {
                    // Without a pending challenge the login only hands out one; the second login must
                    // send MD5(user:random:MD5(user:realm:password)) in uppercase hex.
                    if (!sessions.TryGetValue(session, out random) || random == "")
                    {
                        reply["session"] = session = Guid.NewGuid().ToString("N"); sessions[session] = random = Guid.NewGuid().ToString("N");
                        reply["params"] = new Dictionary<string, object> { { "realm", Realm }, { "random", random }, { "encryption", "Default" } };
                    }
                    else if (Get(p, "userName") == username && Get(p, "password") == Md5(username + ":" + random + ":" + Md5(username + ":" + Realm + ":" + password))) { sessions[session] = ""; reply["result"] = true; }
                    else sessions.Remove(session);
                    return reply;
                }
                if (!sessions.TryGetValue(session, out random) || random != "") { reply["error"] = new { code = 287637505, message = "Invalid session in request data!" }; return reply; }
                string id = Get(call, "object"); Finder f; objects.TryGetValue(id, out f);
                object result = null, output = null; Dictionary<string, object> row = null;
                var record = p.ContainsKey("record") ? p["record"] as Dictionary<string, object> : null;
                if (f != null && List(f.name) != null && p.ContainsKey("recno")) row = lists[List(f.name)].FirstOrDefault(r => Get(r, "RecNo") == Get(p, "recno"));
                switch (method)
                {
                    case "global.logout": sessions.Remove(session); result = true; break;
                    case "global.getCurrentTime": result = true; output = new { time = Time(DateTime.Now) }; break;
                    case "RecordFinder.factory.create":
                    case "RecordUpdater.factory.instance":
                        if (Table(Get(p, "name"), "", 0, 0) == null || (method.StartsWith("RecordUpdater") && List(Get(p, "name")) == null)) break;
                        objects[next.ToString()] = new Finder { name = Get(p, "name") }; result = next++; break;
                    case "RecordFinder.startFind":
                        if (f == null) break;
                        var condition = (p.ContainsKey("condition") ? p["condition"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
                        var time = condition.ContainsKey("Time") ? condition["Time"] as ArrayList : null;
                        f.rows = Table(f.name, Get(condition, "PlateNumber"), time != null ? Convert.ToInt64(time[1]) : long.MinValue, time != null ? Convert.ToInt64(time[2]) : long.MaxValue); f.position = 0; result = true; break;
                    case "RecordFinder.getQuerySize": if (f != null) { result = true; output = new { count = f.rows.Count }; } break;
                    case "RecordFinder.doSeekFind":
                    case "RecordFinder.doFind":
                        if (f == null) break;
                        if (method == "RecordFinder.doSeekFind") f.position = Int(Get(p, "offset"), 0);
                        var page = Page(f, Int(Get(p, "count"), 100)); result = true; output = new { found = page.Count, records = page }; break;
                    case "RecordFinder.stopFind": result = f != null; break;
                    case "RecordFinder.destroy":
                    case "RecordUpdater.destroy": result = objects.Remove(id); break;
                    case "RecordUpdater.insert": if (f != null && record != null) { result = true; output = new { recno = Insert(List(f.name), record) }; } break;
                    case "RecordUpdater.update":
                        if (row == null || record == null) break;
                        // An update replaces the record's fields; its number and creation time stay.
                        var keep = new[] { "RecNo", "CreateTime" }.Where(row.ContainsKey).ToDictionary(k => k, k => row[k]);
                        row.Clear(); foreach (var kv in record.Concat(keep)) row[kv.Key] = kv.Value; result = true; break;
                    case "RecordUpdater.remove": if (row != null) result = lists[List(f.name)].Remove(row); break;
                }
                reply["result"] = result ?? false; if (output != null) reply["params"] = output;
                return reply;
            }
        }

        Tuple<string, byte[]> Hik(string path, string body, string host)
        {
            // The reply has only timeMode and localTime, with the offset carried in the zzz part
            // of localTime; a Hikvision device also sends a timeZone element.
            if (path == "/ISAPI/System/time") return Text("application/xml", "<Time" + Schema + "><timeMode>manual</timeMode><localTime>" + Iso(DateTime.Now) + "</localTime></Time>");
            if (path == "/ISAPI/System/deviceInfo") return Text("application/xml", "<DeviceInfo" + Schema + "><deviceName>Camera stand-in</deviceName><model>stand-in</model><serialNumber>" + Port + "</serialNumber></DeviceInfo>");
            // The channel number in the path is accepted but not used: every channel returns the
            // same drawn LIVE image.
            if (Regex.IsMatch(path, @"^/ISAPI/Streaming/channels/\d+/picture$")) return Image(Jpeg("LIVE", DateTime.Now));
            if (path == "/ISAPI/ContentMgmt/search") return Text("application/xml", Search(Load(body), host));
            if (path == "/ISAPI/ContentMgmt/download")
            {
                var name = Regex.Match(Value(Load(body), "playbackURI"), @"[?&]name=(\d+)");
                return Image(Picture(r => name.Success && r.id.ToString() == name.Groups[1].Value));
            }
            var op = Regex.Match(path, @"^/ISAPI/(Traffic|Parking)/channels/\d+/(\w+)(/record)?$").Groups[2].Value;
            if (op == "searchLPListAudit") return Text("application/xml", ListSearch(Load(body)));
            if (op == "SearchParkingRecordData") return Text("application/json", Parking(Json.Deserialize<Dictionary<string, object>>(body)));
            if (op == "licensePlateAuditData") return Text("application/json", ListWrite(Json.Deserialize<Dictionary<string, object>>(body)));
            if (op == "DelLicensePlateAuditData")
            {
                var call = Json.Deserialize<Dictionary<string, object>>(body);
                var keys = new HashSet<string>(((call.ContainsKey("licensePlate") ? call["licensePlate"] : call.ContainsKey("id") ? call["id"] : null) as ArrayList ?? new ArrayList()).Cast<object>().Select(Convert.ToString), StringComparer.OrdinalIgnoreCase);
                lock (gate) foreach (var list in lists.Values) list.RemoveAll(r => keys.Contains(Plate(r)) || keys.Contains(Get(r, "id")));
                return Text("application/json", "{\"statusCode\":1,\"statusString\":\"OK\",\"subStatusCode\":\"ok\"}");
            }
            return null;
        }

        static XmlDocument Load(string text)
        {
            var d = new XmlDocument { XmlResolver = null }; d.LoadXml(text); return d;
        }

        static string Value(XmlDocument d, string name)
        {
            var node = d.SelectSingleNode("//*[local-name()='" + name + "']"); return node == null ? "" : node.InnerText.Trim();
        }

        // Records are kept as the program wrote them, less listType and operationType; a plate is on
        // one list at most. "add" refuses a plate the camera holds and "modify" one it lacks.
        string ListWrite(Dictionary<string, object> call)
        {
            lock (gate)
                foreach (var item in ((call.ContainsKey("LicensePlateInfoList") ? call["LicensePlateInfoList"] as ArrayList : null) ?? new ArrayList()).Cast<Dictionary<string, object>>())
                {
                    string type = Get(item, "listType"), mode = Get(item, "operationType"), plate = Get(item, "LicensePlate");
                    string list = type == "allowList" || type == "whiteList" ? "Allowlist" : type == "blockList" || type == "blackList" ? "Blocklist" : null;
                    var existing = lists.Values.SelectMany(l => l).FirstOrDefault(r => string.Equals(Plate(r), plate, StringComparison.OrdinalIgnoreCase));
                    if (list == null || plate == "" || (mode != "add" && mode != "modify") || (mode == "add") == (existing != null)) throw new Exception(Refused);
                    foreach (var l in lists.Values) l.Remove(existing);
                    lists[list].Add(item.Where(kv => kv.Key != "listType" && kv.Key != "operationType").ToDictionary(kv => kv.Key, kv => kv.Value));
                }
            return "{\"statusCode\":1,\"statusString\":\"OK\",\"subStatusCode\":\"ok\"}";
        }

        string ListSearch(XmlDocument d)
        {
            int position = Int(Value(d, "searchResultPosition"), 0), max = Int(Value(d, "maxResults"), 100);
            lock (gate)
            {
                var all = lists.SelectMany(l => l.Value.Where(r => Like(Plate(r), "*" + Value(d, "LicensePlate") + "*")).Select(r => Tuple.Create(l.Key, r))).ToList();
                var page = all.Skip(position).Take(max).ToList();
                var sb = new StringBuilder("<LPListAuditSearchResult" + Schema + "><searchID>" + SecurityElement.Escape(Value(d, "searchID")) + "</searchID><responseStatusStrg>" + (all.Count == 0 ? "NO MATCHES" : position + page.Count < all.Count ? "MORE" : "OK") + "</responseStatusStrg><numOfMatches>" + page.Count + "</numOfMatches><totalMatches>" + all.Count + "</totalMatches><LicensePlateInfoList>");
                foreach (var item in page)
                {
                    sb.Append("<LicensePlateInfo>");
                    foreach (var kv in item.Item2) sb.Append("<" + XmlConvert.EncodeLocalName(kv.Key) + ">" + SecurityElement.Escape(Convert.ToString(kv.Value, CultureInfo.InvariantCulture)) + "</" + XmlConvert.EncodeLocalName(kv.Key) + ">");
                    sb.Append("<type>" + (item.Item1 == "Allowlist" ? "whiteList" : "blackList") + "</type></LicensePlateInfo>");
                }
                return sb + "</LicensePlateInfoList></LPListAuditSearchResult>";
            }
        }

        // The search position is 1-based here.
        string Parking(Dictionary<string, object> q)
        {
            DateTime from = Wall(Get(q, "startTime")), to = Wall(Get(q, "endTime")); int position = Math.Max(1, Int(Get(q, "searchResultPosition"), 1)) - 1;
            lock (gate)
            {
                var all = reads.Where(r => r.time >= from && r.time <= to && Like(r.plate, "*" + Get(q, "plateNo") + "*")).ToList();
                var page = all.Skip(position).Take(Int(Get(q, "maxResults"), 50)).Select(r => new Dictionary<string, object> { { "captureTime", Iso(r.time) }, { "plateNo", r.plate }, { "indexID", r.id.ToString() }, { "allowList", Listed("Allowlist", r.plate) ? "true" : "false" }, { "blockList", Listed("Blocklist", r.plate) ? "true" : "false" } }).ToList();
                return Json.Serialize(new { searchID = Get(q, "searchID"), responseStatus = all.Count == 0 ? "NO MATCHES" : position + page.Count < all.Count ? "MORE" : "OK", totalMatches = all.Count, numOfMatches = page.Count, matchResults = page });
            }
        }

        // Recorded pictures from the start second up to, not including, the end second. Each match
        // names its read in the playback URI that /ISAPI/ContentMgmt/download takes back.
        string Search(XmlDocument d, string host)
        {
            DateTime from = Wall(Value(d, "startTime")), to = Wall(Value(d, "endTime")); string track = Value(d, "trackID") == "" ? "103" : Value(d, "trackID");
            int position = Int(Value(d, "searchResultPostion"), 0);
            lock (gate)
            {
                var all = reads.Where(r => r.time >= from && r.time < to && Like(r.plate, "*" + Value(d, "plateSearchMask") + "*")).ToList();
                var page = all.Skip(position).Take(Int(Value(d, "maxResults"), 50)).ToList();
                var sb = new StringBuilder("<CMSearchResult" + Schema + "><searchID>" + SecurityElement.Escape(Value(d, "searchID")) + "</searchID><responseStatus>true</responseStatus><responseStatusStrg>" + (all.Count == 0 ? "NO MATCHES" : position + page.Count < all.Count ? "MORE" : "OK") + "</responseStatusStrg><numOfMatches>" + page.Count + "</numOfMatches><matchList>");
                foreach (var r in page)
                {
                    string t = r.time.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), uri = "rtsp://" + host + "/Streaming/tracks/" + track + "?starttime=" + r.time.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture) + "&name=" + r.id + "&size=" + r.jpeg.Length;
                    sb.Append("<searchMatchItem><trackID>" + SecurityElement.Escape(track) + "</trackID><timeSpan><startTime>" + t + "</startTime><endTime>" + t + "</endTime></timeSpan><mediaSegmentDescriptor><contentType>metadata</contentType><playbackURI>" + SecurityElement.Escape(uri) + "</playbackURI></mediaSegmentDescriptor><plateNo>" + SecurityElement.Escape(r.plate) + "</plateNo><indexID>" + r.id + "</indexID></searchMatchItem>");
                }
                return sb + "</matchList></CMSearchResult>";
            }
        }

        string Event(DateTime time, string type, string detail)
        {
            return "<EventNotificationAlert" + Schema + "><ipAddress>127.0.0.1</ipAddress><portNo>" + Port + "</portNo><channelID>1</channelID><dateTime>" + Iso(time) + "</dateTime><eventType>" + type + "</eventType><eventState>" + (type == "ANPR" ? "active" : "inactive") + "</eventState>" + detail + "</EventNotificationAlert>";
        }

        // The alert stream stays open: a multipart part per event, with a heartbeat every 5 seconds.
        void AlertStream(Stream stream)
        {
            var head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: multipart/mixed; boundary=boundary\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            lock (alerts) alerts.Add(stream);
            try { while (!stopped) { Thread.Sleep(5000); Part(stream, "application/xml; charset=\"UTF-8\"", Encoding.UTF8.GetBytes(Event(DateTime.Now, "videoloss", ""))); } }
            catch { }
            finally { lock (alerts) alerts.Remove(stream); }
        }

        void Alert(string xml, byte[] jpeg)
        {
            lock (alerts)
                foreach (var s in alerts.ToArray())
                    try { Part(s, "application/xml; charset=\"UTF-8\"", Encoding.UTF8.GetBytes(xml)); Part(s, "image/jpeg", jpeg); } catch { alerts.Remove(s); }
        }

        static void Part(Stream s, string type, byte[] body)
        {
            lock (s)
            {
                var head = Encoding.ASCII.GetBytes("--boundary\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\n\r\n");
                s.Write(head, 0, head.Length); s.Write(body, 0, body.Length); s.Write(new byte[] { 13, 10 }, 0, 2);
            }
        }
    }
}
