/*
 * Loads a bundled native camera SDK and wraps three uses of it. The first is a blocking
 * plate-recognition (ANPR) listener that filters alarm messages and hands plate events to a
 * consumer on the thread pool. The second is a table of cached preview sessions that return JPEG
 * snapshots, either by device capture or by decoding the live stream. The third is one-shot ISAPI
 * requests sent through the SDK's XML configuration call. Prepare extracts and hash-checks the
 * DLLs, Ensure loads and initialises the SDK once, and Api and PlayerApi resolve exports by name
 * into delegates. The gate lock serialises SDK setup, logins and the preview table, while
 * alarmGate guards the sink registry and counters that the native callback reads on SDK threads.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Linq;
using System.Text;
using System.Threading;

internal static class HikSdk
{
    // ---- ANPR push ----
    // Every malformed, oversized, cross-channel, stale or consumer-rejected
    // event is discarded.
    private const int HIK_ITS_PLATE_RESULT_INFO = 0x3050;
    /// <summary>
    /// The two command codes ReceiveAnpr parses, one for the ITS result layout and one for the
    /// older plate result layout. Every other command is counted under its hex code and
    /// acknowledged without further work.
    /// </summary>
    private const int HIK_OLD_PLATE_RESULT_INFO = 0x2800;
    /// <summary>
    /// Guards alarmSinks and alarmCounts, which are touched from the native callback thread, from
    /// thread-pool deliveries and from Anpr, Cleanup and AnprDiagnostics.
    /// </summary>
    private static readonly object alarmGate = new object();
    /// <summary>
    /// Keyed by the login handle Anpr gets from NET_DVR_Login_V30. ReceiveAnpr finds the sink by
    /// reading the int at byte offset 8 of the alarmer block, so a message whose value there
    /// matches no live login is only counted.
    /// </summary>
    private static readonly Dictionary<int, AlarmSink> alarmSinks = new Dictionary<int, AlarmSink>();
    /// <summary>
    /// Counters keyed by short reason strings. They only ever grow; nothing in this class resets
    /// them.
    /// </summary>
    private static readonly Dictionary<string, long> alarmCounts = new Dictionary<string, long>();
    /// <summary>
    /// Held in a static readonly field so the function pointer given to the SDK stays reachable for
    /// the life of the process. A delegate created inline could be garbage-collected while native
    /// code still calls it.
    /// </summary>
    private static readonly AlarmCallback alarmCallback = ReceiveAnpr;

    /// <summary>
    /// Per-listener state shared by the Anpr thread, the native callback and queued deliveries.
    /// </summary>
    private sealed class AlarmSink
    {
        /// <summary>
        /// The channel Anpr was asked for. Events that report a different positive channel are
        /// dropped, and a reported channel of 0 is accepted as unspecified.
        /// </summary>
        public int channel;
        public Func<bool> active;
        public Action<string, DateTime, byte[]> received;
        /// <summary>
        /// Volatile so that clearing it in Anpr's finally block is seen by the callback and by
        /// queued deliveries on other threads without taking a lock.
        /// </summary>
        public volatile bool enabled = true;
        /// <summary>
        /// Local time when the listener was created. Captures stamped more than 5 seconds before it
        /// are rejected, so any backlog the device sends on subscribe is not delivered.
        /// </summary>
        public DateTime started = DateTime.Now;
    }

    /// <summary>
    /// For an unknown key TryGetValue leaves value at 0, so the first call stores 1.
    /// </summary>
    private static void AlarmCount(string key)
    {
        lock (alarmGate)
        {
            long value;
            alarmCounts.TryGetValue(key, out value);
            alarmCounts[key] = value + 1;
        }
    }

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the callback keeps
    /// counting.
    /// </summary>
    internal static Dictionary<string, long> AnprDiagnostics()
    {
        lock (alarmGate) return new Dictionary<string, long>(alarmCounts);
    }

    /// <summary>
    /// Cuts the text at the first NUL and decodes it with strict UTF-8, which throws on invalid
    /// bytes. On such bytes it falls back to the system default code page. A null array gives "",
    /// which ReceiveAnpr rejects as an empty plate.
    /// </summary>
    private static string AlarmPlate(byte[] bytes)
    {
        if (bytes == null) return "";
        byte[] value = bytes.TakeWhile(b => b != 0).ToArray();
        try { return new UTF8Encoding(false, true).GetString(value).Trim(); }
        catch { return Encoding.Default.GetString(value).Trim(); }
    }

    /// <summary>
    /// Reads only the first 14 ASCII characters, as four-digit year, month, day, hour, minute and
    /// second, and ignores anything after them. Text that is shorter or does not parse returns
    /// fallback unchanged.
    /// </summary>
    private static DateTime AlarmStamp(byte[] bytes, DateTime fallback)
    {
        string text = Encoding.ASCII.GetString(bytes ?? new byte[0]).TrimEnd('\0');
        DateTime value;
        return text.Length >= 14 && DateTime.TryParseExact(text.Substring(0, 14),
            "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
            DateTimeStyles.None, out value) ? value : fallback;
    }

    // Bounded copy of the JPEG the device sent with the detection.
    private static byte[] AlarmJpeg(IntPtr buffer, uint length)
    {
        // Rejects a null pointer and lengths outside 128 bytes to 8 MiB (8388608 = 8 × 1024 ×
        // 1024). The 128-byte minimum also keeps the end-marker indexes below inside the array.
        if (buffer == IntPtr.Zero || length < 128 || length > 8388608) return null;
        byte[] value = new byte[(int)length];
        Marshal.Copy(buffer, value, 0, value.Length);
        // Requires the JPEG start marker FF D8 at the front and the end marker FF D9 at the back.
        // A truncated or non-JPEG buffer yields null, so the event is still delivered, just
        // without a scene.
        return value[0] == 0xff && value[1] == 0xd8 && value[value.Length - 2] == 0xff && value[value.Length - 1] == 0xd9 ? value : null;
    }

    /// <summary>
    /// Runs on the SDK's callback thread and returns true on every path, including after any
    /// exception, which is counted as payload-error. It validates the message, finds the sink,
    /// parses one of two layouts, filters the plate and its time, and then queues delivery so the
    /// consumer never runs on the SDK thread.
    /// </summary>
    private static bool ReceiveAnpr(int command, IntPtr alarmer, IntPtr payload, uint length, IntPtr user)
    {
        try
        {
            AlarmCount("command-" + command.ToString("X"));
            // A null alarmer or payload, or an alarmer whose first byte is 0, cannot be tied to a
            // login, so the message is counted and ignored.
            if (alarmer == IntPtr.Zero || payload == IntPtr.Zero || Marshal.ReadByte(alarmer, 0) == 0)
            { AlarmCount("missing-native-user"); return true; }
            AlarmSink sink;
            // The lock is held only for the lookup. The sink reference is then used without it,
            // which is why its enabled flag is volatile.
            lock (alarmGate) if (!alarmSinks.TryGetValue(Marshal.ReadInt32(alarmer, 8), out sink)) { AlarmCount("unregistered-native-user"); return true; }
            // Checked here and again inside the queued work item, because the listener can stop
            // between the two points.
            if (!sink.enabled || !sink.active()) { AlarmCount("inactive-consumer"); return true; }

            string number = "";
            DateTime captured = DateTime.MinValue;
            byte[] scene = null;
            if (command == HIK_ITS_PLATE_RESULT_INFO)
            {
                // A payload shorter than the managed layout throws before PtrToStructure can read
                // past it, and ends up in the payload-error counter.
                if (length < Marshal.SizeOf(typeof(ItsAlarmResult))) throw new InvalidOperationException("Short ITS alarm payload.");
                ItsAlarmResult result = (ItsAlarmResult)Marshal.PtrToStructure(payload, typeof(ItsAlarmResult));
                // Type 0 only. A 1/3/5/6 type is a historical upload, possibly
                // with the previous car's capture, and is never a live path.
                if (result.dataType != 0) { AlarmCount("historical-native-data"); return true; }
                // The channel is split across two bytes: the low byte plus the high byte × 256.
                // For example, channel 3 with channelHigh 1 gives 259, which must equal
                // sink.channel unless it is 0.
                int channel = result.channel + 256 * result.channelHigh;
                if (channel > 0 && channel != sink.channel) { AlarmCount("its-channel-mismatch-" + channel); return true; }
                number = AlarmPlate(result.plate.license);
                // The DateTime constructor throws on out-of-range fields such as month 0, and that
                // drops the event with its own counter.
                try { captured = new DateTime(result.firstPictureTime.year, result.firstPictureTime.month,
                    result.firstPictureTime.day, result.firstPictureTime.hour, result.firstPictureTime.minute,
                    result.firstPictureTime.second); } catch { AlarmCount("invalid-native-time"); return true; }
                // Chooses one picture from at most 6 entries, because pictureCount is clamped to
                // the fixed array size of 6.
                AlarmPicture? best = null;
                int bestRank = 0;
                foreach (AlarmPicture item in result.pictures.Take((int)Math.Min(result.pictureCount, 6)))
                {
                    // Type 1 ranks 2, type 2 ranks 1, and every other type ranks 0 and is skipped.
                    // Rank wins first and length breaks ties. For example, a type-2 picture of
                    // 60000 bytes loses to a type-1 picture of 40000, but two type-1 pictures of
                    // 40000 and 50000 pick the 50000-byte one.
                    int rank = item.type == 1 ? 2 : item.type == 2 ? 1 : 0;
                    // Applies the same 128-byte to 8 MiB bounds as AlarmJpeg and skips entries
                    // whose own dataType is nonzero or whose buffer is null.
                    if (rank == 0 || item.dataType != 0 || item.length < 128 || item.length > 8388608 || item.buffer == IntPtr.Zero) continue;
                    if (rank > bestRank || (rank == bestRank && (best == null || item.length > best.Value.length))) { best = item; bestRank = rank; }
                }
                // The chosen picture's absoluteTime replaces the first-picture time when it
                // parses. AlarmJpeg can still return null, which leaves scene null while the time
                // stays updated.
                if (best != null) { scene = AlarmJpeg(best.Value.buffer, best.Value.length); captured = AlarmStamp(best.Value.absoluteTime, captured); }
            }
            else if (command == HIK_OLD_PLATE_RESULT_INFO)
            {
                if (length < Marshal.SizeOf(typeof(LegacyAlarmResult))) throw new InvalidOperationException("Short plate alarm payload.");
                LegacyAlarmResult result = (LegacyAlarmResult)Marshal.PtrToStructure(payload, typeof(LegacyAlarmResult));
                // In this layout a mismatched channel is dropped without a counter entry.
                if (result.channel > 0 && result.channel != sink.channel) return true;
                number = AlarmPlate(result.plate.license);
                // The fallback is MinValue, so an unparseable stamp is rejected below with the
                // missing-native-time counter.
                captured = AlarmStamp(result.absoluteTime, DateTime.MinValue);
                scene = AlarmJpeg(result.picture, result.pictureLength);
            }
            else return true;

            // The filters run in order: empty plate, the literal "unknown", no time, too old, then
            // too far in the future. Each one records its own counter before dropping the event.
            if (number == "") { AlarmCount("empty-native-plate"); return true; }
            if (string.Equals(number, "unknown", StringComparison.OrdinalIgnoreCase))
            {
                AlarmCount("unrecognized-native-plate"); return true;
            }
            if (captured == DateTime.MinValue) { AlarmCount("missing-native-time"); return true; }
            // Device time is compared directly with local DateTime.Now values without any zone
            // conversion, so clock skew between the device and the host shifts both the 5-second
            // and the 2-minute windows.
            if (captured < sink.started.AddSeconds(-5)) { AlarmCount("old-native-capture"); return true; }
            if (captured > DateTime.Now.AddMinutes(2)) { AlarmCount("future-native-capture"); return true; }
            // Counts accepted events by whether a valid JPEG came with them.
            AlarmCount(scene == null ? "plate-without-scene" : "plate-with-scene");
            // Copies to fresh locals so the closure captures this event's values only.
            string plate = number;
            DateTime arrival = captured;
            byte[] image = scene;
            // The thread pool keeps a slow consumer off the SDK thread. The work item rechecks
            // enabled and active at run time, and any exception from received is counted as
            // consumer-error instead of escaping.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try { if (sink.enabled && sink.active()) sink.received(plate, arrival, image); }
                catch { AlarmCount("consumer-error"); }
            });
        }
        catch { AlarmCount("payload-error"); }
        return true;
    }

    // Blocks until active() returns false, then closes the listener.
    internal static void Anpr(string ip, ushort port, string user, string password, int channel,
        Func<bool> active, Action<string, DateTime, byte[]> received, Action connected)
    {
        // Null delegates are rejected before any native work. After that the order matters:
        // register the callback, log in, record the sink under the login handle, then subscribe,
        // so the first messages after subscription already find their sink.
        if (active == null || received == null) throw new ArgumentNullException();
        int login = -1, listener = -1;
        AlarmSink sink = new AlarmSink { channel = channel, active = active, received = received };
        IntPtr device = IntPtr.Zero;
        try
        {
            // All native setup runs under gate, the same lock used by Ensure, Snapshot, Request
            // and Cleanup. The polling loop after it runs outside the lock, so a long-lived
            // listener does not block those calls.
            lock (gate)
            {
                Ensure();
                // Every listener registers the same static callback. Listeners are told apart only
                // by the login key that ReceiveAnpr reads.
                if (!Api<SetAlarmCallback>("NET_DVR_SetDVRMessageCallBack_V31")(alarmCallback, IntPtr.Zero))
                    throw new Exception("Hikvision ANPR callback registration failed (code " + Api<LastError>("NET_DVR_GetLastError")() + ").");
                // A zeroed 512-byte output buffer for the login's device information. It is freed
                // in finally, only after logout.
                device = Marshal.AllocHGlobal(512);
                Marshal.Copy(new byte[512], 0, device, 512);
                login = Api<Login>("NET_DVR_Login_V30")(ip, port, user, password, device);
                if (login < 0) throw new Exception("Hikvision ANPR login failed (code " + Api<LastError>("NET_DVR_GetLastError")() + ").");
                // Registered before the alarm channel is set up, so messages arriving right after
                // subscription are not counted as unregistered.
                lock (alarmGate) alarmSinks[login] = sink;
                // The level, infoType and deploy values are fixed as given. reserved gets a 2-byte
                // array to match its SizeConst, and size is taken from the packed layout.
                SetupAlarm setup = new SetupAlarm { size = (uint)Marshal.SizeOf(typeof(SetupAlarm)), level = 1, infoType = 1, deploy = 0, reserved = new byte[2] };
                listener = Api<SetupAlarmChannel>("NET_DVR_SetupAlarmChan_V41")(login, ref setup);
                if (listener < 0) throw new Exception("Hikvision ANPR subscription failed (code " + Api<LastError>("NET_DVR_GetLastError")() + ").");
            }
            // Invoked only after subscription succeeds, and outside gate, so the callback can call
            // back into this class.
            if (connected != null) connected();
            while (active()) Thread.Sleep(100);
        }
        finally
        {
            // Disabling the sink first stops the callback and any queued deliveries from handing
            // out events while the native handles are being closed.
            sink.enabled = false;
            // After removal, any late message for this login is counted as unregistered.
            if (login >= 0) lock (alarmGate) alarmSinks.Remove(login);
            // The alarm channel is closed before logout, both under gate, and each step runs only
            // if its handle was obtained.
            lock (gate)
            {
                if (listener >= 0) Api<CloseAlarmChannel>("NET_DVR_CloseAlarmChan_V30")(listener);
                if (login >= 0) Api<Logout>("NET_DVR_Logout")(login);
            }
            if (device != IntPtr.Zero) Marshal.FreeHGlobal(device);
            GC.KeepAlive(alarmCallback);
        }
    }

    /// <summary>
    /// Names the per-version runtime folder under local application data, so each build extracts
    /// into its own directory.
    /// </summary>
    private const string Version = "6.1.11.40";
    /// <summary>
    /// Option codes given to NET_DVR_SetSDKInitCfg in Ensure, each paired with a path buffer: the
    /// SDK folder and the two TLS libraries.
    /// </summary>
    private const uint NET_SDK_INIT_CFG_SDK_PATH = 2;
    private const uint NET_SDK_INIT_CFG_LIBEAY_PATH = 3;
    private const uint NET_SDK_INIT_CFG_SSLEAY_PATH = 4;
    /// <summary>
    /// These flags are combined so the loader searches the loaded DLL's own folder and the default
    /// directories, which lets HCNetSDK.dll and PlayCtrl.dll resolve sibling DLLs in the extraction
    /// directory.
    /// </summary>
    private const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x100;
    private const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x1000;
    /// <summary>
    /// Handle of HCNetSDK.dll, set by Ensure. Api resolves exports from it, so Ensure must run
    /// before any Api call.
    /// </summary>
    private static IntPtr module;
    /// <summary>
    /// Set after NET_DVR_Init succeeds and cleared by Cleanup. It makes repeated Ensure calls
    /// return at once.
    /// </summary>
    private static bool ready;
    /// <summary>
    /// The main lock. It also guards previewSessions, previewExpiry, ready and playerModule.
    /// </summary>
    private static readonly object gate = new object();

    [DllImport("kernel32", EntryPoint = "LoadLibraryEx", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryEx(string path, IntPtr file, uint flags);
    [DllImport("kernel32", EntryPoint = "GetProcAddress", CharSet = CharSet.Ansi)]
    private static extern IntPtr GetProcAddress(IntPtr handle, string name);

    /// <summary>
    /// Delegate types describing native exports, bound by name at each call through Api or
    /// PlayerApi. In Login the strings are marshalled as ANSI.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Ansi)]
    private delegate int Login(string ip, ushort port, string user, string password, IntPtr deviceInfo);
    /// <summary>
    /// This int-to-bool shape is also reused for NET_DVR_StopRealPlay and for PlayM4_Stop,
    /// PlayM4_CloseStream and PlayM4_FreePort.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate bool Logout(int user);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate uint LastError();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate bool InitCfg(uint type, IntPtr value);
    /// <summary>
    /// Also reused for NET_DVR_Cleanup, which has the same parameterless bool shape.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] private delegate bool Init();
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool XmlConfig(int user, ref Input input, ref Output output);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool SetAlarmCallback(AlarmCallback callback, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetupAlarmChannel(int login, ref SetupAlarm setup);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool CloseAlarmChannel(int handle);
    /// <summary>
    /// Shape of the preview stream callback, implemented by PreviewDecoder.Receive.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void StreamData(int handle, uint type, IntPtr buffer, uint length, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int RealPlay(int login, IntPtr preview, StreamData callback, IntPtr user);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool PlayerFeed(int port, IntPtr buffer, uint length);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool PlayerGetPort(ref int port);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool PlayerJpeg(int port, IntPtr buffer, uint capacity, out uint returned);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool PlayerMode(int port, uint mode);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool PlayerOpen(int port, IntPtr buffer, uint length, uint capacity);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool PlayerPlay(int port, IntPtr window);

    // Return true to keep the SDK callback for later messages.
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool AlarmCallback(int command, IntPtr alarmer, IntPtr payload, uint size, IntPtr user);

    /// <summary>
    /// Passed by ref to NET_DVR_STDXMLConfig, with size set from Marshal.SizeOf. Field order and
    /// the 16-byte tail define the native layout, so any change here changes what the SDK reads.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Input
    {
        public uint size;
        public IntPtr url;
        public uint urlSize;
        public IntPtr body;
        public uint bodySize, receiveTimeout;
        public byte forceEncrypt, multipart, mime, reserved;
        public uint sendTimeout;
        public IntPtr password;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] tail;
    }

    /// <summary>
    /// Filled by NET_DVR_STDXMLConfig. Request reads only returned, which is the byte count written
    /// into buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Output
    {
        public uint size;
        public IntPtr buffer;
        public uint bufferSize, returned;
        public IntPtr status;
        public uint statusSize;
        public IntPtr data;
        public byte multipart;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 23)] public byte[] tail;
    }

    /// <summary>
    /// Pack = 1 places the fields back to back. Marshal.SizeOf of this layout is the value Anpr
    /// writes into size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SetupAlarm
    {
        public uint size;
        public byte level, infoType, retAlarm40, retDeviceInfo, retVqd, face, support, brokenHttp;
        public ushort task;
        public byte deploy, subscription;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] public byte[] reserved;
        public byte alarmUrl, custom;
    }

    /// <summary>
    /// ReceiveAnpr reads only dataType, channel, channelHigh, plate.license, firstPictureTime,
    /// pictureCount and pictures. The other fields fix their offsets, and the whole struct's size
    /// is the minimum payload length accepted.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct ItsAlarmResult
    {
        public uint size, matchNumber;
        public byte groupCount, pictureNumber, secondCamera, featurePicture, lane, vehicleType, scene, attribute;
        public ushort illegal;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] illegalSubtypes;
        public byte postPicture, channel;
        public ushort speedLimit;
        public byte channelHigh, positionControl;
        public AlarmPlateInfo plate;
        public AlarmVehicleInfo vehicle;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] monitoringSite;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 48)] public byte[] device;
        public byte direction, detectType, laneDirection, carDirection;
        public uint customIllegal;
        public IntPtr illegalInfo;
        public byte format, pendant;
        // 0 live, 1/3/5/6 uploaded, 2/4 cloud-downloaded.
        public byte analysis, yellow, dangerous, pilotBelt, copilotBelt;
        public byte pilotVisor, copilotVisor, pilotCall, barrier, dataType;
        public AlarmTime firstPictureTime;
        public uint illegalTime, pictureCount;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public AlarmPicture[] pictures;
    }

    /// <summary>
    /// ReceiveAnpr reads only channel, absoluteTime, plate.license, picture and pictureLength. The
    /// other fields fix their offsets.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct LegacyAlarmResult
    {
        public uint size;
        public byte resultType, channel;
        public ushort recordId;
        public uint relativeTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] absoluteTime;
        public uint pictureLength, plateLength, videoLength;
        public byte light, pictureNumber, lane, vehicleType;
        public uint binLength, carLength, farLength;
        public IntPtr bin, car, far;
        public byte laneDirection, carDirection;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)] public byte[] reserved;
        public AlarmPlateInfo plate;
        public AlarmVehicleInfo vehicle;
        public IntPtr picture, platePicture;
    }

    /// <summary>
    /// Nested in both result layouts. Only license is read, as NUL-terminated text passed to
    /// AlarmPlate.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct AlarmPlateInfo
    {
        public byte type, color, bright, licenseLength, confidence, region, country;
        public byte area, plateSize, addInfo;
        public ushort countryIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] reserved;
        public IntPtr additional;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)] public byte[] category;
        public uint xmlLength;
        public IntPtr xml;
        public AlarmRect rectangle;
        /// <summary>
        /// The attribute applies to both fields declared on the next line, so license and
        /// confidenceLetters are each 16 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] license, confidenceLetters;
    }

    /// <summary>
    /// Kept for layout only. No field of it is read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AlarmVehicleInfo
    {
        public uint index;
        public byte type, colorDepth, color, radar;
        public ushort speed, length;
        public byte illegal, logo, sublogo, model;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] custom;
        public ushort logoIndex;
        public byte parking, reserved;
        public uint parkingTime;
        public byte confidence, workers, load, doors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] tail;
    }

    [StructLayout(LayoutKind.Sequential)] private struct AlarmRect { public float x, y, width, height; }
    /// <summary>
    /// One picture slot in the ITS result. ReceiveAnpr reads length, type, dataType, buffer and
    /// absoluteTime.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AlarmPicture
    {
        public uint length;
        public byte type, dataType, closeup, recognition;
        public uint redLightTime;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)] public byte[] absoluteTime;
        public AlarmRect plate, recognitionRect;
        public IntPtr buffer;
        public uint utc;
        public byte compatibility, timeDiff;
        public sbyte differenceHours, differenceMinutes;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)] public byte[] reserved;
    }

    /// <summary>
    /// Layout of firstPictureTime. Only the date and whole-second fields are used to build the
    /// capture time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AlarmTime
    {
        public ushort year;
        public byte month, day, hour, minute, second, iso;
        public ushort millisecond;
        public sbyte differenceHours, differenceMinutes;
    }

    /// <summary>
    /// Looks the export up in module on every call, with no caching, and throws with the export's
    /// name when it is absent.
    /// </summary>
    private static T Api<T>(string name) where T : class
    {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero) throw new Exception("Hikvision SDK export is unavailable: " + name);
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate bool CaptureJpeg(int login, int channel, ref JpegParameters parameters, IntPtr buffer, uint capacity, out uint returned);
    /// <summary>
    /// Keyed by PreviewKey and guarded by gate. Snapshot keeps at most 8 entries.
    /// </summary>
    private static readonly Dictionary<string, PreviewSession> previewSessions = new Dictionary<string, PreviewSession>();
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct JpegParameters { public ushort size, quality; }

    /// <summary>
    /// One device login per key. used is updated on each successful snapshot. retired marks a
    /// session that must be closed before reuse; it stays marked when closing its decoder failed,
    /// so a later sweep or request retries.
    /// </summary>
    private sealed class PreviewSession
    {
        public int login;
        public DateTime used;
        /// <summary>
        /// Stays null until device capture has failed and a stream decoder has produced a frame.
        /// After that, Snapshot uses the decoder only.
        /// </summary>
        public PreviewDecoder decoder;
        public bool retired;
    }

    /// <summary>
    /// Opens a live preview stream, feeds it into a player decoder port and pulls JPEG frames on
    /// demand. sync guards port, opened, closing and received between the SDK's stream thread and
    /// the Image and Close calls.
    /// </summary>
    private sealed class PreviewDecoder
    {
        // The callback runs on the SDK thread, so feed delivery is serialised.
        private readonly object sync = new object();
        private bool opened, closing;
        /// <summary>
        /// UTC time of the last data block the player accepted. Image refuses to read frames when
        /// this is 5 seconds old or more.
        /// </summary>
        private DateTime received;
        /// <summary>
        /// Kept in a field so the delegate passed to NET_DVR_RealPlay_V40 stays reachable while the
        /// stream runs. Close ends with a KeepAlive on it.
        /// </summary>
        private StreamData callback;

        /// <summary>
        /// Exceptions are swallowed so none propagate into native code, and closing makes every
        /// later block a no-op.
        /// </summary>
        private void Receive(int handle, uint type, IntPtr data, uint length, IntPtr user)
        {
            try
            {
                lock (sync)
                {
                    if (closing) return;
                    // Only the first header opens a port, because port is no longer negative
                    // afterwards. If any step fails, opened stays false and data blocks are
                    // ignored. The stream buffer passed to PlayM4_OpenStream is 2 << 20, which is
                    // 2 MiB.
                    if (type == 1/*NET_DVR_SYSHEAD*/ && port < 0)
                    {
                        // PlayM4_SetStreamOpenMode must precede PlayM4_OpenStream (HCPlayBase.h).
                        if (!PlayerApi<PlayerGetPort>("PlayM4_GetPort")(ref port) ||
                            !PlayerApi<PlayerMode>("PlayM4_SetStreamOpenMode")(port, 0/*real-time*/) ||
                            !PlayerApi<PlayerOpen>("PlayM4_OpenStream")(port, data, length, 2 << 20) ||
                            !PlayerApi<PlayerPlay>("PlayM4_Play")(port, IntPtr.Zero)) return;
                        // Set only after all four player calls succeed. Only then are data blocks
                        // fed and Image allowed to read frames.
                        opened = true;
                    }
                    else if (type == 2/*NET_DVR_STREAMDATA*/ && opened && feed(port, data, length))
                        received = DateTime.UtcNow;
                }
            }
            catch { }
        }

        /// <summary>
        /// Fills a zeroed 288-byte block with the channel at offset 0, the stream number at offset
        /// 4, and the fixed value 1 at offsets 24 and 68. callback is stored before the call so it
        /// is alive when the first Receive arrives. The block is freed as soon as the call returns.
        /// </summary>
        internal void Start(int login, int channel, uint stream)
        {
            IntPtr preview = Marshal.AllocHGlobal(288);                                   // NET_DVR_PREVIEWINFO_V40, zeroed
            try
            {
                Marshal.Copy(new byte[288], 0, preview, 288);
                Marshal.WriteInt32(preview, 0, channel);
                Marshal.WriteInt32(preview, 4, (int)stream);
                Marshal.WriteInt32(preview, 24, 1);
                Marshal.WriteInt32(preview, 68, 1);
                callback = Receive;
                // A negative handle means the stream did not start. The exception then lets
                // Snapshot close this decoder and try the next stream number.
                handle = Api<RealPlay>("NET_DVR_RealPlay_V40")(login, preview, callback, IntPtr.Zero);
                if (handle < 0) throw new Exception("Hikvision preview stream could not start (code " + Api<LastError>("NET_DVR_GetLastError")() + ").");
            }
            finally { Marshal.FreeHGlobal(preview); }
        }

        /// <summary>
        /// Polls every 100 ms until wait milliseconds have passed. A frame is accepted only if the
        /// port is open, data arrived less than 5 s ago, the length is 128 to capacity bytes, and
        /// the data starts with FF D8. With wait 1000 that is about ten attempts before the
        /// exception.
        /// </summary>
        internal byte[] Image(IntPtr buffer, uint capacity, int wait)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();
            for (; ; )
            {
                // PlayM4_GetJPEG runs under sync, so Close cannot free the port in the middle of
                // the call.
                lock (sync)
                {
                    uint length;
                    if (opened && DateTime.UtcNow - received < TimeSpan.FromSeconds(5) && PlayerApi<PlayerJpeg>("PlayM4_GetJPEG")(port, buffer, capacity, out length) &&
                        length >= 128 && length <= capacity)
                    {
                        byte[] value = new byte[length];
                        Marshal.Copy(buffer, value, 0, value.Length);
                        if (value[0] == 0xff && value[1] == 0xd8) return value;
                    }
                }
                // Checked after an attempt, so even wait 0 tries once.
                if (stopwatch.ElapsedMilliseconds >= wait) break;
                Thread.Sleep(100);
            }
            throw new Exception("Hikvision preview stream has no decoded frame yet. Retry shortly.");
        }

        /// <summary>
        /// -1 whenever no preview stream is running, before Start and after a successful Close.
        /// </summary>
        internal int handle = -1;
        /// <summary>
        /// -1 until a stream header opens a player port, and again after Close frees it.
        /// </summary>
        private int port = -1;

        /// <summary>
        /// Sets closing first so Receive ignores later blocks, then stops the stream and frees the
        /// port. A failed stop or free-port returns false and leaves that handle in place so a
        /// later Close can retry. Failures of PlayM4_Stop and PlayM4_CloseStream are ignored.
        /// </summary>
        internal bool Close()
        {
            lock (sync) closing = true;
            if (handle >= 0)
            {
                try { if (!Api<Logout>("NET_DVR_StopRealPlay")(handle)) return false; }
                catch { return false; }
                handle = -1;
            }
            lock (sync) if (port >= 0)
            {
                try { PlayerApi<Logout>("PlayM4_Stop")(port); } catch { }
                try { PlayerApi<Logout>("PlayM4_CloseStream")(port); } catch { }
                try { if (!PlayerApi<Logout>("PlayM4_FreePort")(port)) return false; } catch { return false; }
                port = -1;
                opened = false;
            }
            GC.KeepAlive(callback);
            return true;
        }
        /// <summary>
        /// Resolved when the decoder is constructed, which Snapshot does only after loading
        /// PlayCtrl.dll.
        /// </summary>
        private readonly PlayerFeed feed = PlayerApi<PlayerFeed>("PlayM4_InputData");
    }

    /// <summary>
    /// Handle of PlayCtrl.dll, loaded by Snapshot the first time it needs a stream decoder.
    /// </summary>
    private static IntPtr playerModule;
    private static T PlayerApi<T>(string name) where T : class
    {
        IntPtr address = GetProcAddress(playerModule, name);
        if (address == IntPtr.Zero) throw new Exception("Hikvision decoder export is unavailable: " + name);
        return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
    }

    /// <summary>
    /// Base64 of a SHA-256 hash over the NUL-joined address, port, user, password and channel. A
    /// change in any of them, including the password, gives a separate session.
    /// </summary>
    private static string PreviewKey(string ip, ushort port, string user, string password, int channel)
    {
        using (SHA256 hash = SHA256.Create()) return Convert.ToBase64String(hash.ComputeHash(Encoding.UTF8.GetBytes(
            ip + "\0" + port + "\0" + user + "\0" + password + "\0" + channel)));
    }

    // Every caller holds gate, which also guards previewSessions.
    private static bool ClosePreview(string key)
    {
        // Returns true when the key is absent. The session is marked retired before its decoder is
        // closed. If that close fails, the entry stays in the table and is retried later. Only
        // after a successful close is the entry removed and the login ended, and errors from
        // logout are ignored.
        PreviewSession session;
        if (!previewSessions.TryGetValue(key, out session)) return true;
        session.retired = true;
        if (session.decoder != null && !session.decoder.Close()) return false;
        previewSessions.Remove(key);
        try { Api<Logout>("NET_DVR_Logout")(session.login); } catch { }
        return true;
    }

    // Timer-driven, so a session idle past its 30s lifetime is released right
    // away rather than lingering until the next screenshot request. TryEnter
    // keeps the timer out of the way of an in-flight Snapshot.
    private static Timer previewExpiry;
    /// <summary>
    /// Closes sessions that are retired or unused for more than 30 s. Keys are copied to an array
    /// first because ClosePreview removes entries. Monitor is re-entrant, so when Snapshot calls
    /// this while already holding gate, TryEnter succeeds.
    /// </summary>
    private static void ExpirePreviews()
    {
        if (!Monitor.TryEnter(gate)) return;
        try
        {
            try { foreach (string key in previewSessions.Where(p => p.Value.retired || DateTime.UtcNow - p.Value.used > TimeSpan.FromSeconds(30)).Select(p => p.Key).ToArray()) ClosePreview(key); }
            catch { }
        }
        finally { Monitor.Exit(gate); }
    }

    /// <summary>
    /// Fails at once if gate is busy instead of waiting. It reuses or opens a session, then reads a
    /// frame from the session's decoder, or else tries device capture, or else starts a stream
    /// decoder. Any exception closes the whole session and is rethrown.
    /// </summary>
    internal static byte[] Snapshot(string ip, ushort port, string user, string password, int channel)
    {
        if (!Monitor.TryEnter(gate)) throw new InvalidOperationException("Hikvision preview is busy. Retry shortly.");
        string key = PreviewKey(ip, port, user, password, channel);
        IntPtr image = IntPtr.Zero;
        try
        {
            Ensure();
            ExpirePreviews();
            PreviewSession session;
            // A session left retired by an earlier failed close is closed again first. If that
            // still fails, the caller is told to retry.
            if (previewSessions.TryGetValue(key, out session) && session.retired && !ClosePreview(key))
                throw new InvalidOperationException("Hikvision preview is closing. Retry shortly.");
            if (!previewSessions.TryGetValue(key, out session))
            {
                // Keeps at most 8 sessions. With 8 open, the least recently used one is closed
                // before the new login, and the request stops if that close fails.
                while (previewSessions.Count >= 8)
                    if (!ClosePreview(previewSessions.OrderBy(p => p.Value.used).First().Key))
                        throw new InvalidOperationException("Hikvision preview is closing. Retry shortly.");
                // The device-info buffer is needed only by the login call. The session keeps just
                // the handle.
                IntPtr device = Marshal.AllocHGlobal(512);
                int login = -1;
                try
                {
                    Marshal.Copy(new byte[512], 0, device, 512);
                    login = Api<Login>("NET_DVR_Login_V30")(ip, port, user, password, device);
                    if (login < 0) throw new Exception("Hikvision SDK login failed (code " + Api<LastError>("NET_DVR_GetLastError")() + ").");
                }
                finally { Marshal.FreeHGlobal(device); }
                session = new PreviewSession { login = login, used = DateTime.UtcNow };
                previewSessions.Add(key, session);
                // Created once, with the first session. It runs ExpirePreviews every 5 s on a
                // timer thread, and Cleanup disposes it.
                if (previewExpiry == null) previewExpiry = new Timer(delegate { ExpirePreviews(); }, null, 5000, 5000);
            }
            // One 16 MiB unmanaged buffer shared by the capture and decoder calls, freed in
            // finally.
            image = Marshal.AllocHGlobal(16 << 20);
            // Once a decoder exists, device capture is no longer tried for this session, and a
            // stale decoder gets 1 s to yield a frame.
            if (session.decoder != null)
            {
                byte[] live = session.decoder.Image(image, 16 << 20, 1000);
                session.used = DateTime.UtcNow;
                return live;
            }
            JpegParameters parameters = new JpegParameters { size = 255 /*NET_DVR_JPEGPARA*/, quality = 2 /*NET_DVR_JPEGPARA_QUALITY_GENERAL*/ };
            Stopwatch stopwatch = Stopwatch.StartNew();
            uint length = 0;
            // Retries with sleeps of 100 ms and then 200 ms. It stops after the third attempt or
            // once 1000 ms have passed. A false return from the capture call ends the loop at once
            // and falls through to stream decoding.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                if (!Api<CaptureJpeg>("NET_DVR_CaptureJPEGPicture_NEW")(session.login, channel, ref parameters, image, 16u << 20, out length)) break;
                if (length >= 128 && length <= 16u << 20)
                {
                    byte[] value = new byte[length];
                    Marshal.Copy(image, value, 0, value.Length);
                    if (value[0] == 0xff && value[1] == 0xd8)
                    {
                        session.used = DateTime.UtcNow;
                        return value;
                    }
                }
                if (attempt == 2 || stopwatch.ElapsedMilliseconds >= 1000) break;
                Thread.Sleep(100 * (attempt + 1));
            }
            if (playerModule == IntPtr.Zero)
            {
                // Loaded from the same extraction folder as HCNetSDK.dll. Prepare runs here again,
                // which re-checks every bundled file against its hash.
                playerModule = LoadLibraryEx(Path.Combine(Prepare(), "PlayCtrl.dll"), IntPtr.Zero, LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
                if (playerModule == IntPtr.Zero) throw new Exception("Hikvision preview decoder could not load (Windows " + Marshal.GetLastWin32Error() + ").");
            }
            Exception failure = null;
            // Tries stream 1 first, then 0, with up to 3.5 s each. The first decoder that yields a
            // frame is kept on the session for later snapshots.
            foreach (uint stream in new uint[] { 1, 0 })
            {
                PreviewDecoder feed = new PreviewDecoder();
                try
                {
                    feed.Start(session.login, channel, stream);
                    byte[] live = feed.Image(image, 16 << 20, 3500);
                    session.decoder = feed;
                    session.used = DateTime.UtcNow;
                    return live;
                }
                catch (Exception error)
                {
                    failure = error;
                    // A decoder that cannot be closed is attached to the session before throwing.
                    // The outer catch then retires the session and retries that close through
                    // ClosePreview.
                    if (!feed.Close())
                    {
                        session.decoder = feed;
                        throw new InvalidOperationException("Hikvision preview is closing. Retry shortly.");
                    }
                }
            }
            // Rethrows the error from the last stream tried.
            throw failure;
        }
        catch { ClosePreview(key); throw; }
        finally { if (image != IntPtr.Zero) Marshal.FreeHGlobal(image); Monitor.Exit(gate); }
    }

    /// <summary>
    /// Does nothing while any ANPR listener is registered. Otherwise it stops the expiry timer and
    /// closes every preview session. NET_DVR_Cleanup runs only if all of them closed and the SDK
    /// was initialised, and clearing ready makes the next Ensure initialise again.
    /// </summary>
    internal static void Cleanup()
    {
        lock (gate)
        {
            lock (alarmGate) if (alarmSinks.Count > 0) return;
            if (previewExpiry != null)
            {
                previewExpiry.Dispose();
                previewExpiry = null;
            }
            foreach (string key in previewSessions.Keys.ToArray()) ClosePreview(key);
            if (previewSessions.Count == 0 && ready)
            {
                Api<Init>("NET_DVR_Cleanup")();
                ready = false;
            }
        }
    }

    /// <summary>
    /// The bundle is gzip data holding an Int32 count (1 to 100). Each entry then has an Int32 path
    /// length (1 to 256), the UTF-8 relative path, an Int32 size (1 byte to 80 MiB), a 32-byte
    /// SHA-256 hash, and the content. The bundle comes from an embedded resource, or else from a
    /// file named by an environment variable, and another variable can override the target folder.
    /// </summary>
    internal static string Prepare()
    {
        lock (gate)
        {
            string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Parking Business", "runtime", "hikvision-" + Version);
            if (Environment.GetEnvironmentVariable("BRARANIX_HIK_RUNTIME_DIR") != null) directory = Environment.GetEnvironmentVariable("BRARANIX_HIK_RUNTIME_DIR");
            Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BRARANIX.HikSdk");
            if (stream == null)
            {
                string disk = Environment.GetEnvironmentVariable("BRARANIX_HIK_SDK_BUNDLE");
                if (disk == null) throw new Exception("Hikvision SDK bundle is unavailable. Reinstall this version.");
                stream = File.OpenRead(disk);
            }
            using (stream)
            using (GZipStream compressed = new GZipStream(stream, CompressionMode.Decompress))
            using (BinaryReader reader = new BinaryReader(compressed))
            {
                int count = reader.ReadInt32();
                if (count < 1 || count > 100) throw new Exception("Invalid SDK bundle.");
                Directory.CreateDirectory(directory);
                for (int index = 0; index < count; index++)
                {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 256) throw new Exception("Invalid SDK path.");
                    string relative = Encoding.UTF8.GetString(reader.ReadBytes(length));
                    string destination = Path.GetFullPath(Path.Combine(directory, relative.Replace('/', Path.DirectorySeparatorChar)));
                    // The resolved path must lie inside the target folder and end in .dll. Adding
                    // the separator to the prefix stops a sibling folder whose name merely starts
                    // with the folder's name from matching.
                    if (!destination.StartsWith(Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || !destination.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) throw new Exception("Invalid SDK filename.");
                    int size = reader.ReadInt32();
                    if (size < 1 || size > 80 << 20) throw new Exception("Invalid SDK library size.");
                    byte[] hash = reader.ReadBytes(32);
                    byte[] content = reader.ReadBytes(size);
                    using (SHA256 sha = SHA256.Create())
                    {
                        // ReadBytes returns fewer bytes at the end of the stream, so the length
                        // check catches a truncated entry before the hash is compared.
                        if (content.Length != size || !sha.ComputeHash(content).SequenceEqual(hash)) throw new Exception("SDK bundle verification failed.");
                        bool valid = false;
                        // An existing file whose hash already matches is left untouched, so later
                        // runs rewrite only changed or absent files.
                        if (File.Exists(destination))
                            using (FileStream existing = File.OpenRead(destination))
                                valid = sha.ComputeHash(existing).SequenceEqual(hash);
                        if (!valid)
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(destination));
                            // The content goes to a .new file first and is then swapped in with
                            // Replace or Move, rather than being written over the destination in
                            // place.
                            string staged = destination + ".new";
                            File.WriteAllBytes(staged, content);
                            if (File.Exists(destination)) File.Replace(staged, destination, null);
                            else File.Move(staged, destination);
                        }
                    }
                }
            }
            // The folder is returned even when nothing was written.
            return directory;
        }
    }

    /// <summary>
    /// The pause check runs outside gate. After it, initialisation happens once: Prepare, load
    /// HCNetSDK.dll, set the three paths, then NET_DVR_Init. Setting the paths comes before Init.
    /// </summary>
    internal static void Ensure()
    {
        // When this variable is exactly "1", every SDK use is refused unless one of the two
        // CameraTransport flags is set.
        if (Environment.GetEnvironmentVariable("BRARANIX_CAMERA_IO_PAUSED") == "1" && !CameraTransport.PolicyWriteActive && !CameraTransport.ConnectionReadActive) throw new InvalidOperationException("Camera connections are paused.");
        lock (gate)
        {
            if (ready) return;
            string directory = Prepare();
            module = LoadLibraryEx(Path.Combine(directory, "HCNetSDK.dll"), IntPtr.Zero, LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR | LOAD_LIBRARY_SEARCH_DEFAULT_DIRS);
            if (module == IntPtr.Zero) throw new Exception("Hikvision SDK could not load (Windows " + Marshal.GetLastWin32Error() + ").");
            InitCfg configure = Api<InitCfg>("NET_DVR_SetSDKInitCfg");
            foreach (Tuple<uint, string> path in new[] { Tuple.Create(NET_SDK_INIT_CFG_SDK_PATH, directory), Tuple.Create(NET_SDK_INIT_CFG_LIBEAY_PATH, Path.Combine(directory, "libcrypto-3-x64.dll")), Tuple.Create(NET_SDK_INIT_CFG_SSLEAY_PATH, Path.Combine(directory, "libssl-3-x64.dll")) })
            {
                // Each path is copied into a zeroed 384-byte buffer as NUL-terminated UTF-8 and
                // must fit in 256 bytes including the NUL. For example, a 255-character ASCII path
                // plus its terminator uses exactly 256 bytes.
                IntPtr buffer = Marshal.AllocHGlobal(384);
                try
                {
                    Marshal.Copy(new byte[384], 0, buffer, 384);
                    byte[] text = Encoding.UTF8.GetBytes(path.Item2 + "\0");
                    if (text.Length > 256) throw new Exception("Hikvision SDK path is too long.");
                    Marshal.Copy(text, 0, buffer, text.Length);
                    if (!configure(path.Item1, buffer)) throw new Exception("Hikvision SDK path configuration failed.");
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            if (!Api<Init>("NET_DVR_Init")()) throw new Exception("Hikvision SDK initialization failed.");
            ready = true;
        }
    }

    /// <summary>
    /// Each call logs in, sends one request and logs out, all under gate and inside
    /// CameraTransport.Run. The URL buffer holds "METHOD path" followed by a NUL. The body buffer
    /// is at least 1 byte even when the body is empty, with bodySize 0. Timeouts are 30 s to
    /// receive and 10 s to send.
    /// </summary>
    internal static string Request(string ip, ushort port, string user, string password, string method, string path, string body)
    {
        // The label drops the query string, so a path "a?b" is reported as "a".
        return CameraTransport.Run("Hikvision ISAPI " + method + " " + path.Split('?')[0], delegate
            {
                lock (gate)
                {
                    Ensure();
                    IntPtr device = Marshal.AllocHGlobal(512);
                    int login = -1;
                    IntPtr pathPointer = IntPtr.Zero, bodyPointer = IntPtr.Zero, output = IntPtr.Zero, status = IntPtr.Zero;
                    try
                    {
                        Marshal.Copy(new byte[512], 0, device, 512);
                        login = Api<Login>("NET_DVR_Login_V30")(ip, port, user, password, device);
                        if (login < 0) throw new Exception("Hikvision SDK login failed (code " + Api<LastError>("NET_DVR_GetLastError")() + "). Check PORT, credentials and device SDK service.");
                        byte[] pathBytes = Encoding.UTF8.GetBytes(method + " " + path), bodyBytes = Encoding.UTF8.GetBytes(body ?? "");
                        pathPointer = Marshal.AllocHGlobal(pathBytes.Length + 1);
                        Marshal.Copy(pathBytes, 0, pathPointer, pathBytes.Length);
                        Marshal.WriteByte(pathPointer, pathBytes.Length, 0);
                        bodyPointer = Marshal.AllocHGlobal(Math.Max(1, bodyBytes.Length));
                        if (bodyBytes.Length > 0) Marshal.Copy(bodyBytes, 0, bodyPointer, bodyBytes.Length);
                        output = Marshal.AllocHGlobal(8 << 20);
                        status = Marshal.AllocHGlobal(8192);
                        Marshal.Copy(new byte[8192], 0, status, 8192);
                        Input input = new Input { size = (uint)Marshal.SizeOf(typeof(Input)), url = pathPointer, urlSize = (uint)pathBytes.Length, body = bodyPointer, bodySize = (uint)bodyBytes.Length, receiveTimeout = 30000, sendTimeout = 10000, tail = new byte[16] };
                        Output result = new Output { size = (uint)Marshal.SizeOf(typeof(Output)), buffer = output, bufferSize = 8 << 20, status = status, statusSize = 8192, tail = new byte[23] };
                        if (!Api<XmlConfig>("NET_DVR_STDXMLConfig")(login, ref input, ref result)) throw new Exception("Hikvision SDK request failed (code " + Api<LastError>("NET_DVR_GetLastError")() + "). Inspect the plate before retrying a write.");
                        // A reported length above the 8 MiB output buffer is refused before any
                        // copy.
                        if (result.returned > 8 << 20) throw new Exception("Hikvision SDK response is too large.");
                        // With no body returned, the status buffer is read instead. It was zeroed
                        // beforehand, so trimming trailing NULs leaves only what the SDK wrote.
                        if (result.returned == 0)
                        {
                            byte[] statusText = new byte[8192];
                            Marshal.Copy(status, statusText, 0, statusText.Length);
                            return Encoding.UTF8.GetString(statusText).TrimEnd('\0');
                        }
                        byte[] value = new byte[result.returned];
                        Marshal.Copy(output, value, 0, value.Length);
                        return Encoding.UTF8.GetString(value).TrimEnd('\0');
                    }
                    finally
                    {
                        // Logout and all five frees run even when login or the request failed.
                        // Each step is skipped if its handle or pointer was never obtained.
                        if (login >= 0) Api<Logout>("NET_DVR_Logout")(login);
                        foreach (IntPtr item in new[] { device, pathPointer, bodyPointer, output, status }) if (item != IntPtr.Zero) Marshal.FreeHGlobal(item);
                    }
                }
            });
    }
}
