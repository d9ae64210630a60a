/*
 * Runs one vehicle-image worker per camera. The worker reads plate readings and JPEG pictures from
 * either the Hik SDK, which falls back to the camera's HTTP alert stream, or a Dahua SDK picture
 * subscription. It keeps recent pictures in a small in-memory list and attaches the best match to
 * stored parking events that share the camera and plate and fall within three seconds. parkingGate
 * guards the image list, per-camera status text, worker versions and open HTTP requests.
 * archiveSearchGate guards archive search sessions and tokens. The same file also builds paged
 * archive plate searches and checks parking payment records against the visits and exit events
 * they settle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Net;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;
using NetSDKCS;

partial class AppService : IDisposable {
  /// <summary>
  /// Keeps reconnecting a camera until ParkingImageActive reports that this worker version is
  /// stopped or replaced. A failed attempt does not end the loop: its message becomes the camera's
  /// status, and the worker retries after a pause.
  /// </summary>
  void ParkingImageLoop(Cam c, string version) {
    try {
      while (ParkingImageActive(c, version)) {
        try {
          if (IsHik(c)) ParkingHikImages(c, version);
          else ParkingDahuaImages(c, version);
        } catch (Exception ex) {
          lock (parkingGate) parkingImageStatus[c.id] = "Vehicle image stream: " + ex.Message;
        }
        // Waits five one-second steps rather than one five-second sleep, so a stop request is
        // noticed within about a second.
        for (int s = 0; s < 5 && ParkingImageActive(c, version); s++) Thread.Sleep(1000);
      }
    } finally {
      // Removes the worker entry only if it still holds this version, so a newer worker registered
      // for the same camera keeps its entry.
      lock (parkingGate) {
        string active;
        if (parkingImageWorkers.TryGetValue(c.id, out active) && active == version)
          parkingImageWorkers.Remove(c.id);
      }
    }
  }

  /// <summary>
  /// Pulls the longest FFD8…FFD9 marker span out of a raw buffer. A new start marker before any end
  /// restarts the span, and an end marker with no open start is ignored. For example, a start at
  /// offset 10 and an end marker at 1000 give 1000 + 2 − 10 = 992 bytes.
  /// </summary>
  static byte[] ParkingJpeg(byte[] bytes) {
    int start = -1, selected = -1, length = 0;
    for (int i = 0; i < bytes.Length - 1; i++) {
      if (bytes[i] == 0xff && bytes[i + 1] == 0xd8) {
        start = i;
        i++;
      } else if (start >= 0 && bytes[i] == 0xff && bytes[i + 1] == 0xd9) {
        int current = i + 2 - start;
        if (current > length) {
          selected = start;
          length = current;
        }
        start = -1;
        i++;
      }
    }
    // Covers both "no start/end pair found" (length 0) and spans too short to be a real picture.
    if (length < 128) return null;
    var result = new byte[length];
    Buffer.BlockCopy(bytes, selected, result, 0, length);
    return result;
  }

  /// <summary>
  /// The plate reading is recorded even when the picture is later rejected. The license is checked
  /// again under the lock, and the earlier check only avoids extra work.
  /// </summary>
  void ParkingRememberImage(Cam c, string plate, DateTime time, byte[] bytes) {
    if (!HasActiveBusinessLicense()) return;
    ParkingRememberReading(c, plate, time);
    byte[] jpeg = ParkingJpeg(bytes);
    if (jpeg == null || jpeg.Length > 8 * 1024 * 1024 || ParkingPlate(plate) == "")
      return;
    var key = ParkingPlate(plate);
    lock (parkingGate) {
      if (!HasActiveBusinessLicense()) return;
      // Prunes old images before the duplicate search, so an image older than five minutes never
      // blocks a newer one. For the same camera and plate within one second, only the larger
      // picture is kept.
      parkingImages.RemoveAll(p => (DateTime.Now - p.time).TotalMinutes > 5);
      ParkingLiveImage candidate = parkingImages.Find(p =>
          p.camera == c.id && ParkingPlate(p.plate) == ParkingPlate(plate) &&
          Math.Abs((p.time - time).TotalSeconds) < 1);
      if (candidate != null) {
        if (candidate.bytes.Length >= jpeg.Length) return;
        parkingImages.Remove(candidate);
      }
      parkingImages.Add(new ParkingLiveImage { camera = c.id, plate = plate, time = time, bytes = jpeg });
      // Caps the list at 32 pictures or 32 MiB in total by evicting from the front, which is the
      // earliest inserted.
      while (parkingImages.Sum(p => p.bytes.Length) > 32 * 1024 * 1024 || parkingImages.Count > 32)
        parkingImages.RemoveAt(0);
      var data = ParkingData();
      // The tick arithmetic is clamped, so times within three seconds of DateTime.MinValue or
      // MaxValue do not throw. The resulting strings act as an ordinal range prefilter, which only
      // works because ParkingTime text must sort in time order. The exact ±3 s check on the parsed
      // date follows.
      string first = ParkingTime(new DateTime(Math.Max(0, time.Ticks - TimeSpan.TicksPerSecond * 3)));
      string last = ParkingTime(new DateTime(Math.Min(DateTime.MaxValue.Ticks, time.Ticks + TimeSpan.TicksPerSecond * 3)));
      bool changed = false;
      Func<ParkingEvent, bool> matches = e => e.cameraId == c.id &&
          string.CompareOrdinal(e.time, first) >= 0 &&
          string.CompareOrdinal(e.time, last) <= 0 &&
          ParkingPlate(e.plate) == key && Math.Abs((ParkingDate(e.time) - time).TotalSeconds) <= 3;
      foreach (ParkingEvent e in data.events.Where(matches)) {
        int before = e.photoVersion;
        ParkingAttachImage(e);
        ObserveParkingDebtPhoto(data, e);
        // photoVersion rises only when ParkingAttachImage actually wrote a photo, so the store is
        // written once, and only if at least one event changed.
        changed |= before != e.photoVersion;
      }
      ParkingAttachBlockedImage(c, plate, time);
      if (changed)
        ProtectedLocalFile.Write(ParkingPath, Json().Serialize(parking));
    }
  }

  /// <summary>
  /// Only ids of exactly 64 uppercase hex characters are accepted, because the id becomes the
  /// photo's file name inside parking-photos. Of all cached pictures within three seconds with the
  /// same camera and plate key, the largest is stored. It overwrites any earlier photo for the
  /// event, and the event's photoVersion is bumped.
  /// </summary>
  void ParkingAttachImage(ParkingEvent e) {
    if (!Regex.IsMatch(e.id ?? "", "^[A-F0-9]{64}$")) return;
    lock (parkingGate) {
      if (parkingImages.Count == 0 || !HasActiveBusinessLicense()) return;
      var key = ParkingPlate(e.plate);
      var time = ParkingDate(e.time);
      ParkingLiveImage photo = parkingImages.Where(p =>
          p.camera == e.cameraId && Math.Abs((p.time - time).TotalSeconds) <= 3 &&
          ParkingPlate(p.plate) == key).OrderByDescending(p => p.bytes.Length).FirstOrDefault();
      if (photo == null) return;
      e.photo = e.id;
      e.photoVersion++;
      e.photoNote = "Vehicle image received with this plate event";
      ProtectedLocalFile.Write(Path.Combine(
          dataDir, "parking-photos", e.photo), JpegDataPrefix +
          Convert.ToBase64String(photo.bytes));
    }
  }

  /// <summary>
  /// Reads text up to the first zero byte. Strict UTF-8 decoding (throwOnInvalid) is tried first,
  /// and invalid sequences fall back to the system ANSI code page. A null or empty buffer gives the
  /// fallback, or "" when that is null.
  /// </summary>
  static string ParkingPlateBytes(byte[] text, string fallback) {
    if (text != null) {
      byte[] used = text.TakeWhile(b => b != 0).ToArray();
      if (used.Length > 0) {
        try { return new UTF8Encoding(false, true).GetString(used).Trim(); }
        catch { return Encoding.Default.GetString(used).Trim(); }
      }
    }
    return fallback ?? "";
  }

  /// <summary>
  /// Handles three event kinds and returns false for any other. The time is built from the event's
  /// UTC field parts, so its Kind is Unspecified. Any failure, such as an impossible date from a
  /// zeroed structure, returns false. True also requires a non-empty plate key.
  /// </summary>
  static bool ParkingDahuaReading(uint kind, IntPtr alarm, out string plate, out DateTime time) {
    plate = "";
    time = DateTime.MinValue;
    try {
      NET_TIME_EX u;
      if (kind == (uint)EM_EVENT_IVS_TYPE.TRAFFICJUNCTION) {
        var r = (NET_DEV_EVENT_TRAFFICJUNCTION_INFO)Marshal.PtrToStructure(alarm, typeof(NET_DEV_EVENT_TRAFFICJUNCTION_INFO));
        u = r.UTC;
        plate = ParkingPlateBytes(r.stuObject.szText, r.stTrafficCar.szPlateNumber);
      } else if (kind == (uint)EM_EVENT_IVS_TYPE.TRAFFICGATE) {
        var r = (NET_DEV_EVENT_TRAFFICGATE_INFO)Marshal.PtrToStructure(alarm, typeof(NET_DEV_EVENT_TRAFFICGATE_INFO));
        u = r.UTC;
        plate = ParkingPlateBytes(r.stuObject.szText, "");
      } else if (kind == (uint)EM_EVENT_IVS_TYPE.TRAFFIC_MANUALSNAP) {
        var r = (NET_DEV_EVENT_TRAFFIC_MANUALSNAP_INFO)Marshal.PtrToStructure(alarm, typeof(NET_DEV_EVENT_TRAFFIC_MANUALSNAP_INFO));
        u = r.UTC;
        plate = ParkingPlateBytes(r.stuObject.szText, r.stTrafficCar.szPlateNumber);
      } else return false;
      time = new DateTime((int)u.dwYear, (int)u.dwMonth, (int)u.dwDay,
                          (int)u.dwHour, (int)u.dwMinute, (int)u.dwSecond);
      return ParkingPlate(plate) != "";
    } catch { return false; }
  }

  void ParkingDahuaImages(Cam c, string version) {
    // With manual camera access and blocked-plate policies, the SDK may be started here even
    // though general camera use has not started it.
    if (!sdkReady && manualCameraAccess && HasBlockedPlatePolicies()) EnsureReadOnlyDahuaSdk();
    if (!sdkReady) throw new Exception("Dahua SDK is unavailable.");
    var info = new NET_DEVICEINFO_Ex();
    IntPtr login = NETClient.LoginWithHighLevelSecurity(
        c.ip, (ushort)c.sdkPort, c.username, Password(c),
        EM_LOGIN_SPAC_CAP_TYPE.TCP, IntPtr.Zero, ref info);
    if (login == IntPtr.Zero) throw new Exception("Dahua image-stream login failed.");
    IntPtr subscription = IntPtr.Zero;
    // This runs on the SDK's thread. The picture is copied out of native memory before returning,
    // and the store work is queued to the thread pool so the SDK thread is not held. Errors are
    // swallowed so nothing propagates back into native code.
    fAnalyzerDataCallBack callback = (handle, kind, alarm,
        buffer, length, context, sequence,
        reserved) => {
      try {
        if (alarm == IntPtr.Zero || length > 8 * 1024 * 1024) return 0;
        string plate; DateTime time;
        if (!ParkingDahuaReading(kind, alarm, out plate, out time)) return 0;
        var image = new byte[(int)length];
        if (buffer != IntPtr.Zero && image.Length > 0) Marshal.Copy(buffer, image, 0, image.Length);
        ThreadPool.QueueUserWorkItem(_ => {
          try {
            ParkingRememberReading(c, plate, time);
            if (image.Length > 0) ParkingRememberImage(c, plate, time, image);
          } catch { }
        });
      } catch { }
      return 0;
    };
    try {
      subscription = NETClient.RealLoadPicture(login, c.channel - 1, 1, true, callback, IntPtr.Zero, IntPtr.Zero);
      if (subscription == IntPtr.Zero) throw new Exception("Dahua image subscription was not accepted.");
      lock (parkingGate) parkingImageStatus[c.id] = "Vehicle image stream connected";
      while (ParkingImageActive(c, version)) Thread.Sleep(1000);
    } finally {
      if (subscription != IntPtr.Zero) NETClient.StopLoadPic(subscription);
      NETClient.Logout(login);
      // Keeps the delegate reachable until StopLoadPic has run, because native code holds a
      // pointer to it.
      GC.KeepAlive(callback);
    }
  }

  /// <summary>
  /// Reads one byte at a time so no bytes past the line feed are consumed, which leaves a part body
  /// intact for the Content-Length read. Lines over 8192 bytes or end of stream throw, which ends
  /// the connection and lets ParkingImageLoop reconnect.
  /// </summary>
  static string ParkingStreamLine(Stream stream) {
    var b = new List<byte>();
    for (int i = 0; i < 8192; i++) {
      int x = stream.ReadByte();
      if (x < 0) throw new EndOfStreamException();
      if (x == 10) return Encoding.ASCII.GetString(b.ToArray()).TrimEnd('\r');
      b.Add((byte)x);
    }
    throw new Exception("Event stream header is too long.");
  }

  /// <summary>
  /// The SDK callback passes null bytes for a plate-only reading. Only an exception triggers the
  /// HTTP fallback, and only while the worker is still active. A normal return from Anpr ends this
  /// attempt.
  /// </summary>
  void ParkingHikImages(Cam c, string version) {
    try {
      HikSdk.Anpr(c.ip, (ushort)c.sdkPort, c.username, Password(c), c.channel,
          () => ParkingImageActive(c, version),
          (plate, time, bytes) => {
            if (bytes == null) ParkingRememberReading(c, plate, time);
            else ParkingRememberImage(c, plate, time, bytes);
          },
          () => {
            lock (parkingGate)
              parkingImageStatus[c.id] = "Vehicle image stream connected";
          });
      return;
    } catch {
      if (!ParkingImageActive(c, version)) return;
      ParkingHikHttpImages(c, version);
    }
  }

  /// <summary>
  /// Parses the multipart alert stream. Each part begins with a line starting with "--", followed
  /// by headers up to a blank line. The body length must come from Content-Length in the range 0 to
  /// 8 MiB. The request is listed in parkingImageRequests while open. ReadWriteTimeout makes a
  /// silent stream throw so the loop reconnects.
  /// </summary>
  void ParkingHikHttpImages(Cam c, string version) {
    var req = (HttpWebRequest)WebRequest.Create(
        "http://" + c.ip + ":" + c.httpPort + "/ISAPI/Event/notification/alertStream");
    req.Proxy = null; req.AllowAutoRedirect = false;
    req.Credentials = new NetworkCredential(c.username, Password(c));
    req.Timeout = 5000; req.ReadWriteTimeout = 12000;
    lock (parkingGate) parkingImageRequests.Add(req);
    try {
      using (var response = req.GetResponse())
      using (var stream = response.GetResponseStream()) {
        lock (parkingGate)
          parkingImageStatus[c.id] = "Vehicle image stream connected";
        string plate = ""; DateTime time = DateTime.MinValue;
        while (ParkingImageActive(c, version)) {
          string line = ParkingStreamLine(stream);
          if (!line.StartsWith("--")) continue;
          var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
          while ((line = ParkingStreamLine(stream)) != "") {
            int i = line.IndexOf(':');
            if (i > 0) h[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
          }
          int n;
          if (!h.ContainsKey("Content-Length") ||
              !int.TryParse(h["Content-Length"], out n) || n < 0 || n > 8 * 1024 * 1024)
            throw new Exception("Unsupported camera event-image framing.");
          var bytes = new byte[n];
          for (int read = 0; read < n; ) {
            int x = stream.Read(bytes, read, n - read);
            if (x == 0) throw new EndOfStreamException();
            read += x;
          }
          string type = h.ContainsKey("Content-Type") ? h["Content-Type"] : "";
          if (type.IndexOf("xml", StringComparison.OrdinalIgnoreCase) >= 0) {
            // Each XML part resets the current plate first, so a JPEG part is attached only to the
            // plate from the XML part right before it. XmlResolver = null stops external entities
            // and DTDs from being fetched.
            plate = ""; time = DateTime.MinValue;
            var xml = new XmlDocument { XmlResolver = null };
            xml.LoadXml(Encoding.UTF8.GetString(bytes));
            XmlNode p = xml.SelectSingleNode("//*[local-name()='licensePlate']");
            XmlNode t = xml.SelectSingleNode("//*[local-name()='dateTime']");
            // Only the first 19 characters, the yyyy-MM-ddTHH:mm:ss part, are parsed, which drops
            // any fraction or zone suffix. A failed parse leaves plate empty.
            if (p != null && t != null && t.InnerText.Length >= 19 &&
                DateTime.TryParse(t.InnerText.Substring(0, 19), out time))
              plate = p.InnerText;
            if (plate != "") ParkingRememberReading(c, plate, time);
          } else if (type.IndexOf("image/jpeg", StringComparison.OrdinalIgnoreCase) >= 0 &&
                     plate != "" && time != DateTime.MinValue) {
            ParkingRememberImage(c, plate, time, bytes);
          }
        }
      }
    } finally {
      lock (parkingGate) parkingImageRequests.Remove(req);
    }
  }

  /// <summary>
  /// Idempotent under gate. It refuses while connections are paused unless manual access is on. A
  /// failed Init leaves sdkReady false, and ParkingDahuaImages then throws.
  /// </summary>
  void EnsureReadOnlyDahuaSdk() {
    lock (gate) {
      if (sdkReady) return;
      if (cameraConnectionsPaused && !manualCameraAccess)
        throw new Exception("Camera connections are paused.");
      try { sdkReady = NETClient.Init(disconnectCallback, IntPtr.Zero, null); }
      catch { sdkReady = false; }
    }
  }

  /// <summary>
  /// The cheap range, pause and license checks come before any camera work. The archive is read
  /// from the camera returned by BusinessArchiveCamera, inside a transport scope that is disposed
  /// after the read.
  /// </summary>
  object ManualCameraArchive(Cam camera, Dictionary<string, object> query) {
    DateTime start, end;
    if (!DateTime.TryParse(S(query, "start"), out start) ||
        !DateTime.TryParse(S(query, "end"), out end) || end < start ||
        end - start > TimeSpan.FromDays(31))
      throw new Exception("Choose a valid range of up to 31 days, in camera local time.");
    if (cameraConnectionsPaused && !manualCameraAccess)
      throw new Exception("Camera archive reading is paused.");
    if (!HasActiveBusinessLicense())
      throw new Exception("Activate your license to read camera archives.");
    Cam owned = BusinessArchiveCamera(camera);
    using (CameraTransport.ArchiveReadScope())
      return ParkingReadArchive(owned, query);
  }

  void ClearArchiveSearches() {
    lock (archiveSearchGate) {
      archiveSearches.Clear();
      archiveTokens.Clear();
    }
  }

  /// <summary>
  /// A token is honoured only before its UTC expiry, for the same plate key, and while a camera
  /// with the stored id still has the same BlockedIdentity. A replaced or re-identified camera
  /// therefore invalidates older tokens.
  /// </summary>
  ArchiveCandidate VerifiedArchiveCandidate(string token, string key) {
    if (string.IsNullOrEmpty(token)) return null;
    Tuple<ArchiveCandidate, DateTime> item;
    lock (archiveSearchGate) {
      if (!archiveTokens.TryGetValue(token, out item) ||
          item.Item2 <= DateTime.UtcNow) return null;
      ArchiveCandidate row = item.Item1;
      return ParkingPlate(row.plate) == key &&
          cameras.Any(c => c.id == row.cameraId &&
              BlockedIdentity(c) == row.identity) ? row : null;
    }
  }

  object SearchCameraPlates(Dictionary<string, object> b) {
    string query = S(b, "query").Trim(), key = ParkingPlate(query);
    string cameraId = S(b, "cameraId");
    // The key must be 1 to 31 characters. The raw query is also checked, so wildcard or control
    // characters are rejected even when ParkingPlate would strip them.
    if (key.Length < 1 || key.Length > 31 || query.Any(c =>
        char.IsControl(c) || "*?[]".IndexOf(c) >= 0))
      throw new Exception("Enter a plate without wildcard characters.");
    DateTime start, end;
    string from = S(b, "start"), to = S(b, "end");
    if (from == "" && to == "") {
      // With no range given, the search covers seven calendar days: midnight six days ago through
      // 23:59:59 today.
      var d0 = DateTime.Today;
      start = d0.AddDays(-6);
      end = d0.AddDays(1).AddSeconds(-1);
    } else if (!DateTime.TryParse(from, out start) ||
        !DateTime.TryParse(to, out end) || end < start ||
        end - start > TimeSpan.FromDays(31))
      throw new Exception("Choose a valid range of up to 31 days, in camera local time.");
    int offset = I(b, "offset", 0);
    if (offset < 0 || offset > 50000) throw new Exception("Invalid search page.");
    // Cameras are deep-copied through a JSON round trip, so the session works on a snapshot
    // unaffected by later settings edits.
    var searchCameras = cameras.Where(c => string.IsNullOrEmpty(cameraId) ||
        c.id == cameraId).Select(c =>
        Json().Deserialize<Cam>(Json().Serialize(c))).ToList();
    if (searchCameras.Count == 0)
      throw new Exception("Add a camera in Settings before searching its archive.");
    ArchiveSearchSession session = null;
    string searchId = S(b, "searchId");
    lock (archiveSearchGate) {
      // Expire idle searches before matching the caller's session.
      foreach (string id in archiveSearches.Where(
          p => p.Value.expires <= DateTime.UtcNow).Select(p => p.Key).ToArray())
        archiveSearches.Remove(id);
      if (searchId != "") archiveSearches.TryGetValue(searchId, out session);
      // A session is reused only for the identical query, formatted range and camera filter. Any
      // difference starts a fresh search, which is allowed only for the first page (offset 0).
      if (session != null && (session.query != query ||
          session.start != ParkingTime(start) || session.end != ParkingTime(end) ||
          session.cameraId != cameraId)) session = null;
      if (session == null) {
        if (offset != 0)
          throw new Exception("The archive search expired. Search again.");
        // Keeps at most four sessions, evicting the one that expires soonest. A new session lives
        // 30 minutes from creation.
        while (archiveSearches.Count >= 4)
          archiveSearches.Remove(archiveSearches.OrderBy(
              p => p.Value.expires).First().Key);
        session = new ArchiveSearchSession {
          id = Guid.NewGuid().ToString("N"), query = query,
          start = ParkingTime(start), end = ParkingTime(end), cameraId = cameraId,
          expires = DateTime.UtcNow.AddMinutes(30),
          cameras = searchCameras.Select(c =>
              new ArchiveCursor { camera = c }).ToList()
        };
        archiveSearches[session.id] = session;
      }
    }
    ArchiveSearchSession active = session;
    // The page is built outside the camera gate so a long archive read does not block other camera
    // work.
    return WithoutCameraGate(delegate {
      return SearchCameraPlatesPage(b, key, cameraId, start, end, offset, active);
    });
  }

  // ArchivePlateSearchPage carries the search's arguments; Build reads the unfinished cameras and builds the page.
  object SearchCameraPlatesPage(Dictionary<string, object> b, string key, string cameraId, DateTime start, DateTime end, int offset, ArchiveSearchSession selected) {
    return new ArchivePlateSearchPage { key = key, cameraId = cameraId, start = start, end = end, offset = offset, selected = selected, service = this, result = b }.Build();
  }

  static bool CanRecordParkingPayment(UserSession user) {
    // Recording a payment needs both the register permission and the accounting permission.
    return Accounts.CanRegister(user) && Accounts.Can(user, "accounting");
  }

  static bool ParkingPaymentId(string id) {
    // One to 80 letters, digits, underscores or hyphens. \z is used instead of $ so that a
    // trailing newline is not accepted.
    return Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,80}\\z");
  }

  // A payment is valid only for the exact displayed calculated event.  This
  // rejects stale or forged requests for entries or another plate.
  static bool ParkingPayableVisit(ParkingVisit visit, ParkingEvent exitEvent) {
    // The exit time must equal the visit's exit exactly, so a recalculation that moves the exit
    // makes an older payment request fail. Amounts must be positive and identical on both records.
    return visit != null && exitEvent != null && exitEvent.direction == "exit" &&
        exitEvent.status == "Calculated" && visit.id == exitEvent.sessionId &&
        visit.status == "Calculated" && visit.exit == exitEvent.time &&
        ParkingPlate(visit.plate) == ParkingPlate(exitEvent.plate) &&
        !visit.feeExempt && !exitEvent.feeExempt &&
        visit.amount > 0 && exitEvent.amount == visit.amount;
  }

  static bool HasOtherPayableExit(
      ParkingStore data, ParkingVisit visit, ParkingEvent exitEvent) {
    // Reports whether some other calculated exit event, with a different id, also qualifies as the
    // payable exit for the same visit.
    return data.ReadIndex().calculatedExits[visit.id].Any(
        e => e.id != exitEvent.id && ParkingPayableVisit(visit, e));
  }

  /// <summary>
  /// A null payment table is an error, and an empty one is valid. ToDictionary throws if visit or
  /// event ids repeat.
  /// </summary>
  static void ValidateParkingPayments(ParkingStore data) {
    if (data.payments == null) throw new Exception(
        "Parking payment records are incomplete.");
    if (data.payments.Count == 0) return;
    var visits = data.visits.ToDictionary(v => v.id);
    var events = data.events.ToDictionary(e => e.id);
    var visited = new HashSet<string>();
    foreach (KeyValuePair<string, ParkingPayment> item in data.payments) {
      ParkingPayment p = item.Value;
      ParkingVisit visit;
      ParkingEvent exitEvent;
      // Each payment must be keyed by its exit event id, use a distinct visit id (one payment per
      // visit), and still match a payable visit and event. It must also repeat that visit's plate
      // key, exit time and amount, and name an actor of 1 to 32 characters.
      if (p == null || item.Key != p.exitEventId ||
          !ParkingPaymentId(p.visitId) || !visited.Add(p.visitId) ||
          !visits.TryGetValue(p.visitId, out visit) ||
          !events.TryGetValue(item.Key, out exitEvent) ||
          !ParkingPayableVisit(visit, exitEvent) ||
          p.plateKey != ParkingPlate(visit.plate) ||
          p.exitTime != visit.exit || p.amount != visit.amount ||
          string.IsNullOrWhiteSpace(p.actor) || p.actor.Length > 32)
        throw new Exception("Invalid parking payment record.");
      ParkingDate(p.paidAt);
    }
  }

  /// <summary>
  /// paidThrough is built once while null: for each plate key it holds the latest paid exit time by
  /// ordinal comparison. For example, paid exits A &lt; B give B, and any time ≤ B counts as
  /// settled. It is not refreshed here, and with no payments the result is false without building
  /// it.
  /// </summary>
  static bool ParkingSettledTime(
      ParkingStore data, string plateKey, string time) {
    if (data.payments.Count == 0) return false;
    if (data.paidThrough == null) {
      data.paidThrough = new Dictionary<string, string>(StringComparer.Ordinal);
      string current;
      foreach (ParkingPayment p in data.payments.Values) {
        if (!data.paidThrough.TryGetValue(p.plateKey, out current) ||
            string.CompareOrdinal(p.exitTime, current) > 0)
          data.paidThrough[p.plateKey] = p.exitTime;
      }
    }
    string through;
    return data.paidThrough.TryGetValue(plateKey, out through) &&
           string.CompareOrdinal(time, through) <= 0;
  }

}
