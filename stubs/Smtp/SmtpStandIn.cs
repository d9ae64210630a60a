// Stand-in for the SMTP server that recovery mail (RecoverySmtp) is sent to, which can't be had here.
// It speaks the part of SMTP that RecoverySmtp uses: EHLO, STARTTLS (or TLS 1.2 from the first byte on
// port 465), AUTH LOGIN, MAIL, RCPT, DATA, QUIT. It listens on 127.0.0.1 only and writes each message
// to its own .eml file in the mail folder, where a person can read the code.
// Usage: mono Smtp.exe [--port 2525] [--cert smtp.pfx] [--mail DIR] [--user NAME --password SECRET]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

public sealed class SmtpStandIn : IDisposable
{
    /// <summary>Where stubs/Smtp/make-cert puts the certificate it makes and has Mono trust.</summary>
    public static readonly string DefaultCertificate = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "parking-business-smtp", "smtp.pfx");
    readonly TcpListener listener;
    readonly X509Certificate2 certificate;
    readonly string user, password;
    public readonly int Port;
    public readonly string MailFolder;

    public SmtpStandIn(int port, string certificateFile, string mailFolder, string user = "", string password = "")
    {
        certificate = new X509Certificate2(certificateFile, "");
        MailFolder = Directory.CreateDirectory(mailFolder).FullName;
        this.user = user ?? ""; this.password = password ?? "";
        Port = port;
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Task.Run(Accept);
    }

    async Task Accept()
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); } catch (ObjectDisposedException) { return; } catch (SocketException) { return; }
            var _ = Task.Run(() => { using (client) try { Session(client.GetStream()); } catch (IOException) { } catch (AuthenticationException) { } });
        }
    }

    void Session(Stream stream)
    {
        bool tls = Port == 465, authenticated = user == "";
        if (tls) stream = Secure(stream);
        var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
        var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\r\n", AutoFlush = true };
        writer.WriteLine("220 localhost ESMTP Parking Business SMTP stand-in");
        string from = null; var to = new List<string>();
        for (string line; (line = reader.ReadLine()) != null;)
        {
            string verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb == "EHLO" || verb == "HELO")
            {
                from = null; to.Clear();
                writer.WriteLine("250-localhost");
                // HELO gets the same multi-line extension reply as EHLO. RFC 5321 answers HELO
                // with a single 250 line and no extension list.
                writer.WriteLine(tls ? "250-AUTH LOGIN" : "250-STARTTLS");
                writer.WriteLine("250 8BITMIME");
            }
            else if (verb == "STARTTLS" && !tls)
            {
                writer.WriteLine("220 Ready to start TLS");
                reader.Dispose(); writer.Dispose();
                stream = Secure(stream); tls = true; from = null; to.Clear();
                reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
                writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { NewLine = "\r\n", AutoFlush = true };
            }
            else if (verb == "AUTH" && line.ToUpperInvariant() == "AUTH LOGIN")
            {
                writer.WriteLine("334 VXNlcm5hbWU6");
                string name = Decode(reader.ReadLine());
                writer.WriteLine("334 UGFzc3dvcmQ6");
                string secret = Decode(reader.ReadLine());
                authenticated = name == user && secret == password;
                writer.WriteLine(authenticated ? "235 2.7.0 Authentication successful" : "535 5.7.8 Authentication credentials invalid");
            }
            else if ((verb == "AUTH" || verb == "MAIL") && !tls) writer.WriteLine("530 5.7.0 Must issue a STARTTLS command first");
            else if (verb == "MAIL" && !authenticated) writer.WriteLine("530 5.7.0 Authentication required");
            else if (verb == "MAIL" && line.StartsWith("MAIL FROM:", StringComparison.OrdinalIgnoreCase)) { from = Address(line); to.Clear(); writer.WriteLine("250 2.1.0 OK"); }
            else if (verb == "RCPT" && from != null && line.StartsWith("RCPT TO:", StringComparison.OrdinalIgnoreCase)) { to.Add(Address(line)); writer.WriteLine("250 2.1.5 OK"); }
            else if (verb == "DATA" && to.Count > 0)
            {
                writer.WriteLine("354 End data with <CR><LF>.<CR><LF>");
                var message = new StringBuilder();
                for (string data; (data = reader.ReadLine()) != ".";)
                {
                    if (data == null) return;
                    message.Append(data.StartsWith(".") ? data.Substring(1) : data).Append("\r\n");
                }
                string id = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                File.WriteAllText(Path.Combine(MailFolder, id + ".eml"), "X-Envelope-From: " + from + "\r\nX-Envelope-To: " + string.Join(", ", to) + "\r\n" + message);
                from = null; to.Clear();
                writer.WriteLine("250 2.0.0 OK queued as " + id);
            }
            else if (verb == "RSET") { from = null; to.Clear(); writer.WriteLine("250 2.0.0 OK"); }
            else if (verb == "NOOP") writer.WriteLine("250 2.0.0 OK");
            else if (verb == "QUIT") { writer.WriteLine("221 2.0.0 Bye"); return; }
            else if (verb == "MAIL" || verb == "RCPT" || verb == "DATA") writer.WriteLine("503 5.5.1 Bad sequence of commands");
            else writer.WriteLine("502 5.5.2 Command not recognized");
        }
    }

    Stream Secure(Stream stream)
    {
        var tls = new SslStream(stream, false) { ReadTimeout = 10000, WriteTimeout = 10000 };
        tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
        return tls;
    }

    static string Decode(string line)
    {
        try { return Encoding.UTF8.GetString(Convert.FromBase64String(line ?? "")); } catch (FormatException) { return null; }
    }

    static string Address(string line)
    {
        string rest = line.Substring(line.IndexOf(':') + 1).Trim();
        return rest.StartsWith("<") && rest.IndexOf('>') > 0 ? rest.Substring(1, rest.IndexOf('>') - 1) : rest;
    }

    public void Dispose() { listener.Stop(); certificate.Dispose(); }

    static void Main(string[] args)
    {
        var options = new Dictionary<string, string> { ["--port"] = "2525", ["--cert"] = DefaultCertificate, ["--mail"] = "mail", ["--user"] = "", ["--password"] = "" };
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (!options.ContainsKey(args[i])) { Console.Error.WriteLine("Usage: Smtp.exe [--port 2525] [--cert smtp.pfx] [--mail DIR] [--user NAME --password SECRET]"); Environment.Exit(2); }
            options[args[i]] = args[i + 1];
        }
        using (var server = new SmtpStandIn(int.Parse(options["--port"]), options["--cert"], options["--mail"], options["--user"], options["--password"]))
        {
            Console.WriteLine("SMTP stand-in on 127.0.0.1:" + server.Port + (server.Port == 465 ? " (TLS)" : " (STARTTLS)") + ", mail in " + server.MailFolder + ". Ctrl+C stops it.");
            var stop = new System.Threading.ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
        }
    }
}
