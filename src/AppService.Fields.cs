/*
 * Declares the shared state of the partial AppService class: size limits, service endpoints and
 * product identifiers, plus the fields for snapshot writing, archive storage, business licensing,
 * cloud sync, parking and blocked-vehicle stores, and a native camera SDK. The class implements
 * IDisposable and holds a TCP listener, background tasks and cancellation sources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO.Compression;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal partial class AppService : IDisposable
{
    /// <summary>
    /// 1 &lt;&lt; 24 is 16,777,216 characters; the same value appears in the other character
    /// limits.
    /// </summary>
    private const int SnapshotCameraCharacterLimit = 1 << 24;
    private const int SnapshotArchiveCharacterLimit = 1 << 24;
    private const string BusinessLicenseOrigin = "https://license.braranix.example";
    /// <summary>
    /// Built by joining two constants, so it is itself a compile-time constant and changes whenever
    /// the origin changes.
    /// </summary>
    private const string BusinessHostedEndpoint = BusinessLicenseOrigin + "/online-api.php";
    private const string BusinessHostedProduct = "braranix-parking-business";
    private const string DesktopLicenseAliasPrefix = "PBD1.";
    private const string DefaultCloudEndpoint = "https://braranix.example/braranix-parking-connect-test/api.php";
    private const string NewAccountPurpose = "fresh-account";
    private const int DecodedHistoryCharacterLimit = 1 << 24;
    private const int PageSize = 50;
    /// <summary>
    /// The standard data-URI header that precedes base64-encoded JPEG bytes.
    /// </summary>
    private const string JpegDataPrefix = "data:image/jpeg;base64,";
    private const string ParkingLatePaymentReview = "Captured before a recorded payment - review";
    private object applicationSnapshotWriteGate = new object();
    private long applicationSnapshotRevision;
    private long applicationSnapshotWrittenRevision;
    /// <summary>
    /// Ordinal comparison makes these keys case-sensitive, unlike the decoded history map.
    /// </summary>
    private Dictionary<string, SnapshotCameraJson> snapshotCameraJson = new Dictionary<string,SnapshotCameraJson>(StringComparer.Ordinal);
    private Dictionary<string, SnapshotArchiveJson> snapshotArchiveJson = new Dictionary<string,SnapshotArchiveJson>(StringComparer.Ordinal);
    private int archiveAvailabilityActive;
    private object archiveLocalStoreGate = new object();
    private long archiveLocalEpoch;
    private int archiveSnapshotActive;
    private BusinessHostedState businessHosted;
    private CancellationTokenSource businessHostedStop;
    private Task businessHostedWorker;
    private int businessHostedBusy;
    /// <summary>
    /// MinValue is earlier than any real clock time, so any comparison against the current time
    /// treats it as already passed.
    /// </summary>
    private DateTime businessHostedNextEnroll = DateTime.MinValue;
    /// <summary>
    /// Static, so one value is shared by every AppService instance in the process.
    /// </summary>
    internal static Func<string, string, Dictionary<string, string>, Dictionary<string, object>> BusinessHostedTransportOverride;
    private string businessDesktopAlias = "";
    private string businessDesktopCode = "";
    private long businessLicenseGeneration;
    private bool backupWriting;
    /// <summary>
    /// These readonly fields can only be assigned in a constructor and keep their values for the
    /// instance's lifetime.
    /// </summary>
    private readonly string root;
    private readonly string dataDir;
    private readonly string key;
    private readonly bool demo;
    private readonly Accounts accounts;
    private readonly TcpListener listener;
    /// <summary>
    /// Volatile makes a write on one thread visible to reads on other threads without a lock.
    /// </summary>
    private volatile bool stopped;
    private CloudOptions cloudOptions;
    private CloudJournal cloudJournal;
    private CancellationTokenSource cloudStop;
    private Task cloudWorker;
    private DesktopLifetime desktopLifetime;
    private EmailRecovery recoveryMail;
    private volatile bool accountReplacementPending;
    private object decodedHistoryGate = new object();
    /// <summary>
    /// OrdinalIgnoreCase makes keys that differ only in letter case refer to the same entry.
    /// </summary>
    private Dictionary<string, DecodedHistoryFile> decodedHistoryFiles = new Dictionary<string, DecodedHistoryFile>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Volatile, so threads reading the reference see the most recent store assigned.
    /// </summary>
    private volatile ParkingStore parking;
    private int parkingScanning;
    private int parkingGeneration;
    private bool parkingBackupPending;
    private OnlineSearchOptions onlineOptions;
    private TcpListener onlineListener;
    private int blockedArchiveScanning;
    private ParkingBlockedStore blockedStore;
    private int blockedSyncing;
    private bool parkingDebtPhotoWorker;
    private int parkingDebtCleanupRunning;
    /// <summary>
    /// The C# name differs from the native export, which is bound through EntryPoint using the
    /// stdcall convention.
    /// </summary>
    [DllImport("dhnetsdk.dll", CallingConvention = CallingConvention.StdCall, EntryPoint = "CLIENT_GetLastError")]
    private static extern uint SnapshotSdkLastError();
    private bool sdkReady;
    /// <summary>
    /// Keeping these delegates in fields holds them reachable for as long as the service object
    /// lives.
    /// </summary>
    private NetSDKCS.fDisConnectCallBack disconnectCallback;
    private NetSDKCS.fHaveReConnectCallBack reconnectCallback;
    internal Action ShutdownRequested;

    private DesktopUpdater desktopUpdater;
}
