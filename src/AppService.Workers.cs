/*
 * Runs the service's background workers: a parking-scan polling loop, a blocked-plate sync loop,
 * and a supervisor that starts one parking-image worker per enabled camera, plus helper classes
 * whose fields callers fill before calling their methods. Each loop runs until the shared stopped
 * flag is set and sleeps between passes. The parking and blocked-plate loops store failures in a
 * status field under their own lock instead of ending. The supervisor copies the camera list under
 * gate, then uses parkingGate to track workers by camera id and serialized configuration.
 * DahuaStoredImageDownload logs into a camera through the Dahua SDK, copies a stored file out of
 * unmanaged memory and returns it only if it checks out as a JPEG.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal partial class AppService : IDisposable
{
    private sealed partial class DahuaStoredImageDownload
    {
        public AppService service;
        public Cam camera;
        public string locator;
        public byte[] DownloadStoredImage()
        {
            // The SDK is set up lazily, and readiness is checked again because setup may leave it
            // unavailable.
            if (!service.sdkReady) service.EnsureReadOnlyDahuaSdk();
            if (!service.sdkReady) throw new Exception("Dahua recorded-image module is unavailable.");
            NetSDKCS.NET_DEVICEINFO_Ex device = new NetSDKCS.NET_DEVICEINFO_Ex();
            IntPtr login = NetSDKCS.NETClient.LoginWithHighLevelSecurity(camera.ip, (ushort)camera.sdkPort, camera.username, service.Password(camera), NetSDKCS.EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref device);
            if (login == IntPtr.Zero) throw new Exception("Dahua recorded-image login failed. " + NetSDKCS.NETClient.GetLastError());
            IntPtr name = IntPtr.Zero, output = IntPtr.Zero;
            // The finally block frees both unmanaged buffers and logs out even when a check below
            // throws, so the session and memory do not leak.
            try
            {
                // The locator is passed to native code as a NUL-terminated UTF-8 string, and the
                // output buffer is a fixed 8 MiB (8,388,608 bytes).
                var nameBytes = Encoding.UTF8.GetBytes(locator + "\0"); name = Marshal.AllocHGlobal(nameBytes.Length); Marshal.Copy(nameBytes, 0, name, nameBytes.Length); output = Marshal.AllocHGlobal(8 * 1024 * 1024);
                var input = new NetSDKCS.NET_IN_DOWNLOAD_REMOTE_FILE { dwSize = (uint)Marshal.SizeOf(typeof(NetSDKCS.NET_IN_DOWNLOAD_REMOTE_FILE)), pszFileName = name, pszFileDst = IntPtr.Zero };
                var downloadResult = new NetSDKCS.NET_OUT_DOWNLOAD_REMOTE_FILE { dwSize = (uint)Marshal.SizeOf(typeof(NetSDKCS.NET_OUT_DOWNLOAD_REMOTE_FILE)), dwMaxFileBufLen = 8 * 1024 * 1024, pstFileBuf = output, byReserved = new byte[4] };
                if (!NetSDKCS.NETClient.DownloadRemoteFile(login, ref input, ref downloadResult, 10000)) throw new Exception("The stored Dahua image could not be downloaded. " + NetSDKCS.NETClient.GetLastError());
                // Accepted sizes run from 128 bytes up to the 8 MiB buffer length.
                if (downloadResult.dwRetFileBufLen < 128 || downloadResult.dwRetFileBufLen > 8 * 1024 * 1024) throw new Exception("The stored Dahua image is empty or exceeds the image size limit.");
                var image = new byte[(int)downloadResult.dwRetFileBufLen]; Marshal.Copy(output, image, 0, image.Length);
                // A JPEG starts with the FF D8 start-of-image marker and ends with FF D9
                // end-of-image, so anything else is rejected.
                if (image[0] != 0xff || image[1] != 0xd8 || image[image.Length - 2] != 0xff || image[image.Length - 1] != 0xd9) throw new Exception("The camera did not return a stored JPEG image.");
                // Decoding with validation enabled confirms the bytes form an image, and the long
                // multiply avoids int overflow. For example, 10000 by 8000 is exactly 80,000,000
                // pixels and passes, while 10001 by 8000 fails.
                using (var stream = new MemoryStream(image, false)) using (var load = Image.FromStream(stream, false, true)) if (load.Width < 1 || load.Height < 1 || (long)load.Width * load.Height > 80000000L) throw new Exception("The stored image dimensions are invalid.");
                return image;
            }
            finally { if (name != IntPtr.Zero) Marshal.FreeHGlobal(name); if (output != IntPtr.Zero) Marshal.FreeHGlobal(output); NetSDKCS.NETClient.Logout(login); }
        }
    }

    private async Task ParkingScanLoop()
    {
        while (!stopped)
        {
            try {
                // Waiting before each scan means the first scan comes three seconds after start.
                await Task.Delay(3000);
                if (!stopped) ParkingScan();
            } catch (Exception e) { lock (parkingGate) parkingError = e.Message; }
        }
    }

    private sealed class ParkingSettlementFilter
    {
        public ParkingStore store;
        public bool IsSettled(ParkingVisit v) { return ParkingSettledTime(store, ParkingPlate(v.plate), v.exit); }
        /// <summary>
        /// An exit counts as unsettled only if its exit value is non-empty and no settlement time
        /// is found for its plate.
        /// </summary>
        public bool IsUnsettledExit(ParkingVisit v) { return v.exit != "" && !ParkingSettledTime(store, ParkingPlate(v.plate), v.exit); }
    }

    private async Task BlockedPlateLoop()
    {
        while (!stopped)
        {
            try
            {
                await Task.Delay(2000);
                if (!stopped && HasActiveBusinessLicense()) { SyncBlockedPlates(null); ScanBlockedCameraAlerts(); }
            }
            catch (Exception) { lock (blockedGate) blockedError = "Blocked plate delivery is unavailable. Contact Admin."; }
        }
    }

    private sealed class CameraSnapshot
    {
        public List<Cam> copy;
        public bool IsRemoved(string id)
        {
            // Used as a filter over worker keys, so it returns true when no camera in the copy has
            // that id.
            return !copy.Any(delegate(Cam c) { return c.id == id; });
        }
    }

    private sealed class ParkingImageWorker
    {
        public CameraSnapshot snapshot;
        public Cam camera;
        public string identity;
        public AppService service;
        public void Run()
        {
            service.ParkingImageLoop(camera, identity);
        }
    }

    private async Task ParkingImageSupervisorLoop()
    {
        while (!stopped)
        {
            try
            {
                CameraSnapshot snapshot = new CameraSnapshot();
                // With no active license, the loop retries after one second and skips the usual
                // three-second wait.
                if (!HasActiveBusinessLicense())
                {
                    await Task.Delay(1000);
                    continue;
                }
                // A JSON round trip makes each camera an independent copy, so workers do not share
                // objects that gate protects.
                lock (gate) { snapshot.copy = cameras.Select(delegate(Cam c) { return Json().Deserialize<Cam>(Json().Serialize(c)); }).ToList(); }
                lock (parkingGate)
                {
                    // ToArray takes the matching keys first, because removing from the dictionary
                    // while still iterating over its Keys would throw.
                    foreach (string key in parkingImageWorkers.Keys.Where(snapshot.IsRemoved).ToArray()) { parkingImageWorkers.Remove(key); parkingImageStatus.Remove(key); }
                }
                foreach (Cam camera in snapshot.copy)
                {
                    bool enabled;
                    // Any blocked-plate policy enables every camera, whatever its role, while
                    // connections are not paused or camera access is manual.
                    lock (parkingGate) { var store = ParkingData(); string role; enabled = !cameraConnectionsPaused && store.settings.enabled && store.settings.roles.TryGetValue(camera.id, out role) && role != "off" || (!cameraConnectionsPaused || manualCameraAccess) && HasBlockedPlatePolicies(); }
                    if (!enabled) continue;
                    string identity = Json().Serialize(camera);
                    bool start;
                    // A worker is started when none is recorded for the camera or the camera's
                    // serialized settings changed. The new identity is recorded right away so the
                    // next pass does not start it again.
                    lock (parkingGate) { string active; start = !parkingImageWorkers.TryGetValue(camera.id, out active) || active != identity; if (start) parkingImageWorkers[camera.id] = identity; }
                    if (!start) continue;
                    ParkingImageWorker worker = new ParkingImageWorker { snapshot = snapshot, service = this, camera = camera, identity = identity };
                    lock (parkingGate) {
                        // Completed tasks are pruned on each start so the list only keeps running
                        // workers.
                        parkingImageTasks.RemoveAll(delegate(Task t) { return t.IsCompleted; });
                        parkingImageTasks.Add(Task.Run(new Action(worker.Run))); }
                }
            }
            catch { }
            await Task.Delay(3000);
        }
    }


    private sealed partial class ArchivePlateSearchPage
    {
        public string key;
        public string cameraId;
        public DateTime start;
        public DateTime end;
        public int offset;
        public ArchiveSearchSession selected;
        public AppService service;
        public Dictionary<string, object> result;
        public bool MatchesCamera(Cam c)
        {
            // An empty camera id matches every camera.
            return cameraId == "" || c.id == cameraId;
        }
    }
}
