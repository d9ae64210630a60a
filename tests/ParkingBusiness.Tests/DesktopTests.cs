/*
 * Runs the desktop host on its own thread with a temporary data folder and waits until its
 * WebView2 dashboard has navigated. It then checks that page against the redirect target of
 * /api/open, closes the form and checks that the thread ends and the port stops listening.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class DesktopTests
{
    [Fact]
    public void HostStartsTheServiceShowsItsAddressAndStopsItOnClose()
    {
        int port = Service.FreePort();
        string data = Service.Temp();
        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Web"));
        // Points the host at the temporary folder; the finally block clears it so later facts are
        // unaffected.
        Environment.SetEnvironmentVariable("BRARANIX_DATA_DIR", data);
        Exception failure = null;
        // An exception from RunDesktop is kept in failure and asserted on the test thread, because
        // the host thread cannot fail the fact itself.
        var desktop = new Thread(() => { try { Service.Invoke(Service.App.GetType("Host"), "RunDesktop", port, true); } catch (Exception e) { failure = e; } });
        desktop.Start();
        try
        {
            Form host = null;
            string source = null;
            // Polls for up to 600 × 100 ms, one minute, and stops early once the dashboard has a
            // source or the host thread has died.
            for (int i = 0; i < 600 && source == null && desktop.IsAlive; i++)
            {
                Thread.Sleep(100);
                host = host ?? Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "Host");
                var view = host?.GetType().GetField("dashboard", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host) as Microsoft.Web.WebView2.WinForms.WebView2;
                source = view?.CoreWebView2?.Source;
            }
            Assert.Null(failure);
            var open = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + port + "/api/open");
            open.AllowAutoRedirect = false;
            using (var reply = open.GetResponse())
                Assert.Equal("http://127.0.0.1:" + port + reply.Headers["Location"], source);
            // The form has to be closed on its own UI thread, hence Invoke.
            host.Invoke(new Action(host.Close));
            Assert.True(desktop.Join(30000));
            Assert.Null(failure);
            // A refused connection shows the service stopped listening when the form closed.
            Assert.Throws<SocketException>(() => new TcpClient().Connect(IPAddress.Loopback, port));
        }
        finally
        {
            Environment.SetEnvironmentVariable("BRARANIX_DATA_DIR", null);
            try { Directory.Delete(data, true); } catch { }
        }
    }
}
