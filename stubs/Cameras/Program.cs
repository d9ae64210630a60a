// Runs the camera stand-in (Camera.cs) from the command line:
//   mono Cameras.exe dahua:18001 hikvision:18002 [--user admin --password secret]
// Each vendor:port argument starts one camera on 127.0.0.1; it runs until Ctrl+C.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Cameras
{
    static class Program
    {
        static int Main(string[] args)
        {
            string user = "admin", password = "admin";
            var started = new List<Camera>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--user" && i + 1 < args.Length) { user = args[++i]; continue; }
                if (args[i] == "--password" && i + 1 < args.Length) { password = args[++i]; continue; }
            }
            foreach (var arg in args)
            {
                var parts = arg.Split(':'); int port;
                if (parts.Length != 2 || !int.TryParse(parts[1], out port)) continue;
                started.Add(Camera.Start(parts[0], port, user, password));
                Console.WriteLine(parts[0] + " camera on http://127.0.0.1:" + port + " (user " + user + "); add a plate read: POST /control/read?plate=ABC123");
            }
            if (started.Count == 0) { Console.Error.WriteLine("Usage: mono Cameras.exe dahua:18001 hikvision:18002 [--user admin --password secret]"); return 2; }
            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            stop.WaitOne();
            foreach (var camera in started) camera.Dispose();
            return 0;
        }
    }
}
