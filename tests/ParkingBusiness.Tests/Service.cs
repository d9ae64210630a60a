/*
 * Hosts the application's service inside the test process and gives tests two ways into it. Routes
 * answered before the licence check are reached with real HTTP requests to its loopback port, and
 * the handlers behind that check through reflective calls on the service instance. The constructor
 * must finish the GET of /api/open before anything else, because Send attaches the host key
 * obtained there to every later request. Results of reflective calls pass through Map, so tests
 * compare plain dictionaries, lists and numbers rather than the application's own types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// The real AppService, started in this process as --console starts it: a free loopback port and a
/// temporary data folder. Routes before the licence check are called over HTTP; the handlers behind
/// it are called as Serve calls them, by reflection.
/// </summary>
sealed class Service : IDisposable
{
    public static readonly Assembly App = Assembly.Load("ParkingBusiness");
    public static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    public readonly object Instance;
    public readonly string Data, Web;
    public readonly int Port;
    public readonly string Key;

    public Service(bool demo = false, string data = null, string web = null)
    {
        // Without a given Web folder, the one next to the application assembly is used. If that
        // folder is missing, a temporary folder holding only a minimal index.html is used instead,
        // so the service can still start.
        Data = data ?? Temp();
        Web = web ?? Path.Combine(Path.GetDirectoryName(new Uri(App.CodeBase).LocalPath), "Web");
        if (!Directory.Exists(Web)) { Web = Temp(); File.WriteAllText(Path.Combine(Web, "index.html"), "<!doctype html>"); }
        Port = FreePort();
        Instance = Activator.CreateInstance(App.GetType("AppService"), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { Web, Data, Port, true, demo }, null);
        // Key is still null here, so this first request goes out without X-Host-Key. The
        // redirect's Location header carries the key after #key=, and indexing [1] throws if that
        // marker is absent.
        var open = Send("GET", "/api/open", null);
        Key = open.Headers["Location"].Split(new[] { "#key=" }, StringSplitOptions.None)[1];
    }

    public static string Temp()
    {
        var dir = Path.Combine(Path.GetTempPath(), "pb-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        // Binding to port 0 lets the system pick an unused port. The listener is stopped at once,
        // so the port is free for the caller to bind.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port;
    }

    public sealed class Reply
    {
        public int Status; public string Body; public WebHeaderCollection Headers;
        public Dictionary<string, object> Json => Serializer.Deserialize<Dictionary<string, object>>(Body);
        public string Cookie(string name)
        {
            var set = Headers["Set-Cookie"] ?? "";
            var at = set.IndexOf(name + "=", StringComparison.Ordinal);
            // Takes the text after name= up to the next semicolon, so for a header such as a=1;
            // Path=/ the value of a is 1. Returns null when the name never appears.
            return at < 0 ? null : set.Substring(at + name.Length + 1).Split(';')[0];
        }
    }

    public Reply Send(string method, string path, object body, string cookie = null, Dictionary<string, string> headers = null)
    {
        var request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
        // Redirects are not followed, so the Location header of a redirect reply stays readable.
        request.Method = method; request.AllowAutoRedirect = false; request.Timeout = 60000;
        if (Key != null) request.Headers["X-Host-Key"] = Key;
        if (cookie != null) request.Headers["Cookie"] = cookie;
        if (headers != null) foreach (var h in headers) request.Headers[h.Key] = h.Value;
        if (body != null)
        {
            // A string body is sent as given; any other object is serialized to JSON first.
            var bytes = Encoding.UTF8.GetBytes(body as string ?? Serializer.Serialize(body));
            request.ContentType = "application/json"; request.ContentLength = bytes.Length;
            using (var s = request.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        }
        HttpWebResponse response;
        // Error statuses raise WebException. When that exception carries a response, the response
        // is read like any other, so callers see 4xx and 5xx replies as a Status rather than an
        // exception; failures with no response still throw.
        try { response = (HttpWebResponse)request.GetResponse(); }
        catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
        using (response)
        using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            return new Reply { Status = (int)response.StatusCode, Body = reader.ReadToEnd(), Headers = response.Headers };
    }

    /// <summary>
    /// A null body becomes an empty JSON object, so every POST carries a body.
    /// </summary>
    public Reply Post(string path, object body, string cookie = null) { return Send("POST", path, body ?? new Dictionary<string, object>(), cookie); }

    /// <summary>Creates the first Admin and returns its session cookie.</summary>
    public string Setup(string password = "Admin-pass-1")
    {
        var reply = Post("/api/setup", new { password, confirmation = password, recoveryDeferred = "true" });
        if (reply.Status != 200) throw new Exception(reply.Body);
        // Prefixed with the cookie name, so the result can be passed straight to Send as a Cookie
        // header.
        return "braranix_session=" + reply.Cookie("braranix_session");
    }

    public object Accounts { get { return Instance.GetType().GetField("accounts", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Instance); } }

    /// <summary>Creates the first Admin and returns its session as Serve resolves it.</summary>
    public object Admin() { return Invoke(Accounts, "Current", Setup(), true); }

    /// <summary>
    /// Every element must be a dictionary, as Map yields for JSON objects; any other element throws
    /// during enumeration.
    /// </summary>
    public static IEnumerable<Dictionary<string, object>> Rows(object list) { return ((System.Collections.IEnumerable)list).Cast<Dictionary<string, object>>(); }

    /// <summary>Calls a member of AppService as Serve would, and returns its result as plain JSON data.</summary>
    public Dictionary<string, object> Call(string name, params object[] args)
    {
        return Map(Invoke(Instance, name, args));
    }

    public static object Invoke(object target, string name, params object[] args)
    {
        var type = target as Type ?? target.GetType();
        // Picks the one method with this name and argument count among public, non-public,
        // instance and static members. Single throws when none or more than one match, and a Type
        // target calls a static method with no instance.
        var method = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
            .Single(m => m.Name == name && m.GetParameters().Length == args.Length);
        // The reflection wrapper is removed, so a test sees the exception the handler itself
        // threw.
        try { return method.Invoke(target is Type ? null : target, args); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }

    public static Dictionary<string, object> Map(object value)
    {
        // The round trip through the serializer turns the application's own result types into
        // dictionaries, arrays and plain numbers. That is why tests read results through Rows and
        // Convert.
        return value == null ? null : Serializer.Deserialize<Dictionary<string, object>>(Serializer.Serialize(value));
    }

    public static Dictionary<string, object> Input(params object[] pairs)
    {
        var d = new Dictionary<string, object>();
        // Even positions are keys and the values follow them, so Input("a", 1, "b", 2) gives a→1
        // and b→2. An odd count throws when the last key has no value.
        for (int i = 0; i < pairs.Length; i += 2) d[(string)pairs[i]] = pairs[i + 1];
        return d;
    }

    public void Dispose()
    {
        ((IDisposable)Instance).Dispose();
        // Removing the data folder is best effort; if it fails, the folder stays in the temp
        // folder and the test does not fail.
        try { Directory.Delete(Data, true); } catch { }
    }
}
