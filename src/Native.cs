/*
 * Implements several independent helpers for a Windows desktop program. Short activation codes are
 * unscrambled arithmetically, then checked against a per-host activation record encrypted for the
 * current Windows user; access to that record is serialised by a named mutex per folder and code.
 * Camera network calls pass through CameraTransport.Run, which reads per-thread scope counters to
 * decide whether a call may run while paused and which timeouts apply. Other helpers cover
 * password verifiers and hashes, encrypted files and history lines with a one-time migration,
 * tracking windows to decide when the desktop process may exit, and checking an MSI installer's
 * properties before use.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using NetSDKCS;
using HWND = System.IntPtr;
using LPARAM = System.IntPtr;
using LRESULT = System.IntPtr;
using WPARAM = System.IntPtr;

/// <summary>
/// Licence path: Check or CheckAt goes to CheckAtCore, which first calls Decode to turn the code
/// into product and duration, then validates and updates the stored activation record.
/// </summary>
public static class BraranixShortLicense {
    /// <summary>
    /// 26^3 × 100000, the number of codes made of three letters and five digits, so each code maps
    /// to a distinct number from 0 (AAA00000) to Capacity - 1 (ZZZ99999).
    /// </summary>
    public const long Capacity = 1757600000L;
    public const long Multiplier = 104729L;
    public const long Offset = 48721639L;
    public const long Inverse = 557795369L;
    public static readonly string[] Products = new[] {"braranix-parking", "braranix-plus", "braranix-gym", "braranix-parking-business"};
    /// <summary>
    /// Reads the first two hash bytes as a number from 0 to 65535 and reduces it modulo 500; a
    /// decoded value is valid only if value % 500 equals this for its payload.
    /// </summary>
    public static int Checksum(int payload){using(SHA256 sha=SHA256.Create()){var hash=sha.ComputeHash(Encoding.ASCII.GetBytes("BRARANIX-short-v1:"+payload.ToString(CultureInfo.InvariantCulture)));return (hash[0]*256+hash[1])%500;}}
    /// <summary>
    /// Same scheme with a different hash prefix and modulus 250, used for values in the business
    /// range.
    /// </summary>
    public static int BusinessChecksum(int payload){using(SHA256 sha=SHA256.Create()){var hash=sha.ComputeHash(Encoding.ASCII.GetBytes("BRARANIX-business-short-v1:"+payload.ToString(CultureInfo.InvariantCulture)));return (hash[0]*256+hash[1])%250;}}
    public static Dictionary<string,object> CheckBusiness(string code,string folder,bool activate){return Check(code,"braranix-parking-business",folder,activate);}
    public static string Normalize(string code){return (code??"").Trim().ToUpperInvariant();}
    public static bool IsShort(string code){return Regex.IsMatch(Normalize(code),"^[A-Z]{3}[0-9]{5}$");}
    public static Dictionary<string,object> Decode(string code,string product){
        code=Normalize(code);
        if(!IsShort(code))throw new Exception("Enter 3 English letters followed by 5 digits.");
        // Base-26 letter index, e.g. "ABC12345": letters = 0*676 + 1*26 + 2 = 28, number =
        // 28*100000 + 12345 = 2812345.
        long letters=(code[0]-'A')*676+(code[1]-'A')*26+code[2]-'A';
        long number=letters*100000L+int.Parse(code.Substring(3));
        // Adding Capacity before the first % keeps the result non-negative, because both number
        // and Offset are below Capacity; the product with Inverse stays below about 9.8e17, so it
        // fits in a long.
        long value=(number-Offset+Capacity)%Capacity*Inverse%Capacity;
        int payload=(int)(value/500L); int productIndex,days;
        // Values from 1,500,000,000 upward are business codes with a 250-wide checksum slot; lower
        // values use a 500-wide slot and carry the product index in the payload.
        if(value>=1500000000L){
            long business=value-1500000000L; payload=(int)(business/250L);
            if(payload>=1000000||business%250L!=BusinessChecksum(payload))throw new Exception("Invalid activation code.");
            // Payload is below 1,000,000 here, so days runs from 0 to 9999; e.g. payload 36500
            // gives 365 days.
            productIndex=3; days=payload/100;
        } else {
            if(value%500L!=Checksum(payload))throw new Exception("Invalid activation code.");
            // Value is below 1.5e9, so payload is below 3,000,000 and productIndex is 0, 1 or 2;
            // e.g. payload 1003000 gives index 1 and days 10030 % 10000 = 30.
            productIndex=payload/1000000; days=payload/100%10000;
        }
        if(Products[productIndex]!=product)throw new Exception("This license is for a different BRARANIX application.");
        // Zero days means a lifetime licence with no expiry.
        return new Dictionary<string,object>{{"id",code},{"product",product},{"type",days==0?"lifetime":"days"},{"days",days}};
    }
    /// <summary>
    /// Check uses the current UTC time; CheckAt takes the clock as an argument and always requires
    /// binding and records usage.
    /// </summary>
    public static Dictionary<string,object> Check(string code,string product,string folder,bool activate){return CheckAt(code,product,folder,activate,DateTime.UtcNow);}
    public static Dictionary<string,object> CheckAt(string code,string product,string folder,bool activate,DateTime now){return CheckAtCore(code,product,folder,activate,now,true,true);}
    /// <summary>
    /// Validates an existing business activation and its binding without creating the folder or a
    /// new record and without writing usage; throws if this host has no activation file.
    /// </summary>
    internal static void CheckRestorableBusiness(string code,string folder){CheckAtCore(code,"braranix-parking-business",folder,false,DateTime.UtcNow,true,false);}
    static Dictionary<string,object> CheckAtCore(string code,string product,string folder,bool activate,DateTime now,bool requireBinding,bool recordUsage=true){
        // Decode's id is the normalised code; making the folder absolute ensures every spelling of
        // the same folder gives the same mutex and file.
        var license=Decode(code,product); code=(string)license["id"]; folder=Path.GetFullPath(folder);
        string mutexName;
        // The mutex name hashes the upper-cased folder plus the code, so checks of the same code
        // in the same folder exclude each other within the session's Local namespace.
        using(SHA256 sha=SHA256.Create())mutexName="Local\\BRARANIX-License-"+BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(folder.ToUpperInvariant()+"\n"+code))).Replace("-","");
        using(var mutex=new Mutex(false,mutexName)){
            bool owned=false;
            try{
                // An abandoned mutex still gives this thread ownership, so the check proceeds;
                // after 10 seconds without ownership the caller gets a retryable error.
                try{owned=mutex.WaitOne(10000);}catch(AbandonedMutexException){owned=true;}
                if(!owned)throw new BraranixMachineLicenseBinding.RetryException("License storage is busy. Try again.");
                if(activate)Directory.CreateDirectory(folder);
                // The record is <code>.bin in the folder, encrypted with DPAPI for the current
                // Windows user, so another user account cannot read it.
                string file=Path.Combine(folder,code+".bin"); var json=new JavaScriptSerializer(); bool exists=File.Exists(file); Activation activation;
                if(exists){
                    try{activation=json.Deserialize<Activation>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),null,DataProtectionScope.CurrentUser)));}
                    catch{throw new Exception("Cannot read activation history. Contact BRARANIX.");}
                } else {
                    // Only an activating call may create a new record; first and last both start
                    // at now.
                    if(!activate)throw new Exception("Activate your BRARANIX license on this host first.");
                    activation=new Activation{code=code,first=now.ToString("o"),last=now.ToString("o")};
                }
                DateTime first,last; var styles=DateTimeStyles.RoundtripKind;
                // Rejects records for another code, unparsable times, first after last, or a clock
                // more than 2 minutes behind the last recorded use, e.g. last 10:00, now 09:57
                // fails.
                if(activation==null||activation.code!=code||!DateTime.TryParse(activation.first,null,styles,out first)||!DateTime.TryParse(activation.last,null,styles,out last)||first>last||now<last.AddMinutes(-2))throw new Exception("Activation history or Windows clock is invalid.");
                int days=(int)license["days"];
                // Expiry counts from first activation, not last use: 30 days from 1 March expires
                // on 31 March.
                DateTime? expires=days!=0?first.AddDays(days):(DateTime?)null;
                if(expires.HasValue&&now>=expires.Value)throw new Exception("This BRARANIX license has expired. Enter a new activation code.");
                // The machine binding may return a different activation time and expiry, which
                // replace the locally derived ones.
                if(requireBinding){var grant=BraranixMachineLicenseBinding.Check(code,product,folder,days,activate,now,exists?first:(DateTime?)null,recordUsage);first=grant.ActivatedAt;expires=grant.ExpiresAt;}
                string activatedAt=first.ToString("o");
                // Writes only on first activation, a changed activation time, or a later whole
                // second than the stored last use (Ticks / 10,000,000 is seconds), which keeps
                // repeated checks within one second from rewriting the file.
                if(recordUsage&&(!exists||activation.first!=activatedAt||now.Ticks/10000000L>last.Ticks/10000000L)){
                    activation.first=activatedAt;
                    // Last use never moves backward, and is at least the activation time.
                    if(now>last)last=now;
                    if(first>last)last=first;
                    activation.last=last.ToString("o");
                    string temporary=file+".tmp";
                    // Writes to a .tmp file first, then File.Replace keeps the previous record as
                    // .bak, so a failed write leaves the old record intact.
                    File.WriteAllBytes(temporary,ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(activation)),null,DataProtectionScope.CurrentUser));
                    if(exists)File.Replace(temporary,file,file+".bak");else File.Move(temporary,file);
                }
                license["activatedAt"]=activatedAt;
                license["effectiveExpires"]=expires.HasValue?expires.Value.ToString("o"):null;
                return license;
            } finally { if(owned)mutex.ReleaseMutex(); }
        }
    }
    /// <summary>
    /// Times are stored as round-trip ("o") strings so parsing with RoundtripKind keeps their kind.
    /// </summary>
    class Activation { public string code,first,last; }
}
/// <summary>
/// Plain data holders for camera backup documents and their index; every string defaults to empty
/// rather than null.
/// </summary>
class CameraBackupTypes {
    internal sealed class Plate { public string id="",plate="",name="",phone="",location="",list="",start="",end="",registeredAt=""; public Dictionary<string,object> raw=new Dictionary<string,object>();}
    internal sealed class Document { public bool complete,nativeFields; public string product="BRARANIX Parking",kind="camera-data-backup",sourceId="",cameraName="",cameraIp="",cameraLocation="",capturedUtc="",savedUtc="";public int format=1;public List<Plate> records=new List<Plate>(); public object applicationSettings,history; }
    internal sealed class Entry { public bool needsRefresh,nativeFields;public int count;public string id="",name="",ip="",file="",savedUtc="",capturedUtc="",recoveryFile="",error=""; }
    internal sealed class State { public bool automatic; public string lastError=""; public Dictionary<string,Entry> entries=new Dictionary<string,Entry>(); }
}
internal static class CameraTransport {
    /// <summary>
    /// Per-thread nesting counters: a scope affects only calls made on the thread that opened it,
    /// and must be disposed on that same thread.
    /// </summary>
    [ThreadStatic]static int archiveReadDepth; [ThreadStatic]static int policyWriteDepth; [ThreadStatic]static int connectionReadDepth; [ThreadStatic]static int archivePhotoDepth;
    public static IDisposable ArchiveReadScope(){return new Scope(false);} public static IDisposable PolicyWriteScope(){return new Scope(true);}
    public static bool PolicyWriteActive { get { return policyWriteDepth>0; } }
    public static bool ArchiveReadActive { get { return archiveReadDepth>0; } }
    public static IDisposable ConnectionReadScope(){return new ConnectionScope();}
    public static bool ConnectionReadActive { get { return connectionReadDepth>0; } }
    public static IDisposable ArchivePhotoReadScope(){return new PhotoScope();}
    public static bool ArchivePhotoReadActive { get { return archivePhotoDepth>0; } }
    /// <summary>
    /// Stage names must match exactly, including trailing spaces such as in "CGI global.cgi
    /// getCurrentTime ".
    /// </summary>
    static bool ArchivePhotoStage(string stage){return ContainsStage(new[]{"Dahua recorded image download","Hikvision recorded image download","Hikvision ISAPI POST /ISAPI/ContentMgmt/search","Hikvision ISAPI POST /ISAPI/ContentMgmt/download"},stage);}
    static bool ConnectionStage(string stage){return ContainsStage(new[]{"Hikvision ISAPI GET /ISAPI/System/deviceInfo","Hikvision ISAPI GET /ISAPI/System/time","CGI global.cgi getCurrentTime ","RPC global.login","RPC global.logout","RPC global.getCurrentTime"},stage);}
    static bool ArchiveStage(string stage){if(ContainsStage(new[]{"RPC global.login","RPC global.logout","RPC global.getCurrentTime","RPC RecordFinder.factory.create","RPC RecordFinder.startFind","RPC RecordFinder.getQuerySize","RPC RecordFinder.doSeekFind","RPC RecordFinder.stopFind","RPC RecordFinder.destroy"},stage)||(stage.StartsWith("Hikvision ISAPI POST /ISAPI/Parking/channels/")&&stage.EndsWith("/SearchParkingRecordData"))||stage=="Hikvision ISAPI GET /ISAPI/System/time"||stage=="CGI global.cgi getCurrentTime "||stage=="Hikvision ISAPI POST /ISAPI/ContentMgmt/search"||stage.StartsWith("CGI mediaFileFind.cgi "))return true;return stage=="CGI recordFinder.cgi find TrafficParkingRecord";}
    static bool ContainsStage(this string[] values,string value){return Array.IndexOf(values,value)>=0;}
    public static string Folder { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BRARANIX Parking","diagnostics"); } }
    /// <summary>
    /// Any active read scope shortens both timeouts from 30 to 10 seconds; the connection limit is
    /// raised to at least 8 but never lowered.
    /// </summary>
    public static void Configure(HttpWebRequest request) { request.Timeout=archiveReadDepth>0||connectionReadDepth>0||archivePhotoDepth>0?10000:30000;request.ReadWriteTimeout=archiveReadDepth>0||connectionReadDepth>0||archivePhotoDepth>0?10000:30000; request.ServicePoint.Expect100Continue=false; request.ServicePoint.ConnectionLimit=Math.Max(8,request.ServicePoint.ConnectionLimit); }
    static readonly object gate=new object();
    /// <summary>
    /// One log file per local day under the diagnostics folder; the lock orders appends across
    /// threads, and logging failures are swallowed so they never fail the camera call.
    /// </summary>
    static void Log(string id,string stage,string outcome,long elapsed) { try { lock(gate){Directory.CreateDirectory(Folder); File.AppendAllText(Path.Combine(Folder,"camera-"+DateTime.Now.ToString("yyyy-MM-dd")+".log"),DateTimeOffset.Now.ToString("o")+" | "+id+" | "+stage+" | "+outcome+" | "+elapsed+"ms"+Environment.NewLine,Encoding.UTF8);} } catch {} }
    public static T Run<T>(string stage,Func<T> perform) {
        // With BRARANIX_CAMERA_IO_PAUSED set to "1", only policy writes and stages listed for an
        // active read scope still run. A match with any one active scope is enough.
        if(Environment.GetEnvironmentVariable("BRARANIX_CAMERA_IO_PAUSED")=="1" && policyWriteDepth<=0 && ((archiveReadDepth<=0||!ArchiveStage(stage))&&(connectionReadDepth<=0||!ConnectionStage(stage))&&(archivePhotoDepth<=0||!ArchivePhotoStage(stage))))throw new InvalidOperationException("Camera connections are paused.");
        // The 12-character id ties the START line to its outcome line and appears in the
        // user-facing error as a reference.
        string id=Guid.NewGuid().ToString("N").Substring(0,12); var watch=Stopwatch.StartNew(); Log(id,stage,"START",0);
        // Web failures are logged with their status and HTTP code, then rethrown wrapped with that
        // reference; stages whose names contain insert, update or remove add a hint that the write
        // may already have taken effect. Other exceptions are logged by type and rethrown
        // unchanged.
        try { var result=perform(); Log(id,stage,"OK",watch.ElapsedMilliseconds); return result; }
        catch(WebException ex) { string status=ex.Status.ToString(); HttpWebResponse response=ex.Response as HttpWebResponse; if(response!=null)status+=" HTTP "+(int)response.StatusCode; Log(id,stage,status,watch.ElapsedMilliseconds); throw new Exception("Camera communication failed at "+stage+" ("+status+"). Reference: "+id+". "+((stage.Contains("insert")||stage.Contains("update")||stage.Contains("remove"))?"Refresh the camera list before retrying: the write may already have succeeded. ":"")+"Diagnostic log: "+Folder,ex); }
        catch(Exception ex) { Log(id,stage,"ERROR "+ex.GetType().Name,watch.ElapsedMilliseconds); throw; }
    }
    /// <summary>
    /// Dispose decrements at most once per scope, so disposing twice cannot push a counter below
    /// its nesting level.
    /// </summary>
    sealed class Scope : IDisposable { readonly bool write; bool disposed;internal Scope(bool value){write=value;if(write)policyWriteDepth++;else archiveReadDepth++;} public void Dispose(){if(disposed)return;disposed=true;if(write)policyWriteDepth--;else archiveReadDepth--;} }
    sealed class ConnectionScope:IDisposable{bool disposed;internal ConnectionScope(){connectionReadDepth++;}public void Dispose(){if(disposed)return;disposed=true;connectionReadDepth--;}}
    sealed class PhotoScope : IDisposable { bool disposed; internal PhotoScope(){archivePhotoDepth++;} public void Dispose(){ if(disposed)return; disposed=true; archivePhotoDepth--; } }
}
internal static class CloudCrypto {
    [DllImport("bcrypt.dll",CharSet=CharSet.Unicode)] static extern int BCryptOpenAlgorithmProvider(out IntPtr h,string algorithm,string implementation,uint flags);
    [DllImport("bcrypt.dll")] static extern int BCryptDeriveKeyPBKDF2(IntPtr h,byte[] password,int passwordLength,byte[] salt,int saltLength,ulong iterations,byte[] key,int keyLength,uint flags);
    [DllImport("bcrypt.dll")] static extern int BCryptCloseAlgorithmProvider(IntPtr h,uint flags);
    /// <summary>
    /// PBKDF2-HMAC-SHA256 (flag 8 opens the HMAC algorithm handle) with 210,000 iterations and a
    /// 32-byte key, returned as Base64; the salt must itself be Base64 or Convert throws.
    /// </summary>
    internal static string Verifier(string password,string salt){IntPtr h;if(BCryptOpenAlgorithmProvider(out h,"SHA256",null,8)!=0)throw new IOException("Windows password protection is unavailable.");try{byte[] p=Encoding.UTF8.GetBytes(password),s=Convert.FromBase64String(salt),key=new byte[32];if(BCryptDeriveKeyPBKDF2(h,p,p.Length,s,s.Length,210000,key,key.Length,0)!=0)throw new IOException("Cannot prepare the online account verifier.");return Convert.ToBase64String(key);}finally{BCryptCloseAlgorithmProvider(h,0);}}
    /// <summary>
    /// 32 random bytes rendered as 64 lowercase hex characters.
    /// </summary>
    internal static string Random(){byte[] bytes=new byte[32];using(var rng=RandomNumberGenerator.Create())rng.GetBytes(bytes);return BitConverter.ToString(bytes).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Null hashes as the empty string; the result is always 64 lowercase hex characters.
    /// </summary>
    internal static string Hash(string value){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(value??""))).Replace("-","").ToLowerInvariant();}
}
/// <summary>
/// Stores text encrypted for the current Windows user in path + ".braranix"; the plain path is only
/// read as a fallback.
/// </summary>
internal static class ProtectedLocalFile {
    static byte[] Seal(byte[] data) { return ProtectedData.Protect(data,null,DataProtectionScope.CurrentUser); }
    static byte[] Open(byte[] data) { return ProtectedData.Unprotect(data,null,DataProtectionScope.CurrentUser); }
    public static bool Exists(string path) { return File.Exists(path+".braranix") || File.Exists(path); }
    public static string Read(string path) {
        string protectedPath=path+".braranix";
        if(File.Exists(protectedPath)) return Encoding.UTF8.GetString(Open(File.ReadAllBytes(protectedPath)));
        // A plain file is read once and an encrypted copy is written; later reads take the
        // encrypted copy, and the plain file is left in place.
        string text=File.ReadAllText(path); Write(path,text); return text;
    }
    public static void Write(string path,string text) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)); path+=".braranix"; byte[] protectedData=Seal(Encoding.UTF8.GetBytes(text));
        string temporary=path+".tmp"; File.WriteAllBytes(temporary,protectedData);
        // The .tmp file plus File.Replace keeps the previous version as .bak, so an interrupted
        // write leaves the old file usable.
        if(File.Exists(path)) File.Replace(temporary,path,path+".bak"); else File.Move(temporary,path);
    }
    public static string EncodeLine(string text) { return "BRARANIX6:"+Convert.ToBase64String(Seal(Encoding.UTF8.GetBytes(text))); }
    public static string DecodeLine(string text) {
        // "BRARANIX6:" is 10 characters, hence Substring(10) below.
        if(!text.StartsWith("BRARANIX6:")) throw new Exception("Unprotected or modified history record.");
        return Encoding.UTF8.GetString(Open(Convert.FromBase64String(text.Substring(10))));
    }
    /// <summary>
    /// One-time migration that encrypts each history line; the marker is written only after every
    /// file succeeds, so an interrupted run repeats on the next call.
    /// </summary>
    public static void PrepareHistory(string root) {
        string marker=Path.Combine(root,"history-protection-v1");
        if(Exists(marker)) {
            if(Read(marker)!="BRARANIX Parking protected history v1") throw new Exception("History protection marker is invalid.");
            return;
        }
        var files=new List<string>();
        string historyFolder=Path.Combine(root,"history"); if(Directory.Exists(historyFolder)) files.AddRange(Directory.GetFiles(historyFolder,"*.jsonl"));
        string registrationLog=Path.Combine(root,"registration-audit.jsonl"); if(File.Exists(registrationLog)) files.Add(registrationLog);
        foreach(string file in files) {
            string[] lines=File.ReadAllLines(file).Where(line=>!String.IsNullOrWhiteSpace(line)).ToArray();
            // Already encoded lines are decoded first, so re-running after a partial migration
            // does not encrypt a line twice.
            string[] decoded=lines.Select(line=>line.StartsWith("BRARANIX6:")?DecodeLine(line):line).ToArray();
            // Every line must parse as JSON; a bad line throws before this file's backup or
            // rewrite, leaving it unchanged.
            foreach(string line in decoded) AppService.Json().DeserializeObject(line);
            Write(file+".migration-backup",String.Join(Environment.NewLine,decoded));
            // The plain lines are kept in an encrypted .migration-backup file before the original
            // is replaced without a .bak.
            string temporary=file+".tmp"; File.WriteAllLines(temporary,decoded.Select(EncodeLine),new UTF8Encoding(false)); File.Replace(temporary,file,null);
        }
        Write(marker,"BRARANIX Parking protected history v1");
    }
}
public static class PackageIntegrity {
	public static void Verify(){}
}
/// <summary>
/// Tracks open window ids reported with a shared token, and signals exit 6 seconds after the last
/// one closes.
/// </summary>
internal sealed class DesktopLifetime {
    readonly object sync=new object();
    readonly HashSet<string> windows=new HashSet<string>(StringComparer.Ordinal);
    readonly HashSet<string> closed=new HashSet<string>(StringComparer.Ordinal);
    DateTime deadline=DateTime.MaxValue;
    bool opened;
    /// <summary>
    /// Two GUIDs give a 64-character hex token that callers must present exactly.
    /// </summary>
    public readonly string Token=Guid.NewGuid().ToString("N")+Guid.NewGuid().ToString("N");
    public bool Update(string token,string window,bool close,DateTime now){
        // Rejects a wrong token, an empty id or an id longer than 80 characters without changing
        // state.
        if(token!=Token||String.IsNullOrEmpty(window)||window.Length>80)return false;
        lock(sync){
            // Closing the last window starts a 6-second grace period; an open resets it, but an id
            // once closed can never reopen, so a later report for it is ignored.
            if(close){opened=true;closed.Add(window);windows.Remove(window);if(windows.Count==0)deadline=now.AddSeconds(6);}
            else if(!closed.Contains(window)){opened=true;windows.Add(window);deadline=DateTime.MaxValue;}
        }
        return true;
    }
    /// <summary>
    /// False until some window has been reported, so the process does not exit before its first
    /// window opens.
    /// </summary>
    public bool ShouldExit(DateTime now){lock(sync)return opened&&windows.Count==0&&now>=deadline;}
}
internal sealed class DesktopRecoveryRelayException : IOException { internal DesktopRecoveryRelayException(string message) : base(message) {} }
internal sealed class DesktopRecoveryCodeRejectedException : Exception {}
/// <summary>
/// Verifies an MSI file's Property table and platform before it is used as the Parking Business
/// installer.
/// </summary>
internal static class BusinessInstallerMetadata {
    const string UpgradeCode="{A8139126-4C70-58BE-A03B-48665C4FFB2F}";
    /// <summary>
    /// Win32 ERROR_NO_MORE_ITEMS, the normal end of an MSI view fetch.
    /// </summary>
    const uint NoMoreItems=259;
    [DllImport("msi.dll",EntryPoint="MsiOpenDatabaseW",CharSet=CharSet.Unicode)]static extern uint MsiOpenDatabaseW(string file,IntPtr persistence,out uint database);
    [DllImport("msi.dll",EntryPoint="MsiDatabaseOpenViewW",CharSet=CharSet.Unicode)]static extern uint MsiDatabaseOpenViewW(uint database,string query,out uint view);
    [DllImport("msi.dll")]static extern uint MsiViewExecute(uint view,uint record);
    [DllImport("msi.dll")]static extern uint MsiViewFetch(uint view,out uint record);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)]static extern uint MsiRecordGetStringW(uint record,uint field,StringBuilder text,ref uint length);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)]static extern uint MsiGetSummaryInformationW(uint database,string file,uint updateCount,out uint summary);
    [DllImport("msi.dll",CharSet=CharSet.Unicode)]static extern uint MsiSummaryInfoGetPropertyW(uint summary,uint property,out uint type,out int integer,IntPtr time,StringBuilder text,ref uint length);
    [DllImport("msi.dll")]static extern uint MsiCloseHandle(uint handle);
    static void Require(uint code){if(code!=0)throw new InvalidDataException("Windows Setup could not verify the Parking Business installer.");}
    /// <summary>
    /// Values longer than the 4096-character buffer make the call fail, and Require then rejects
    /// the installer.
    /// </summary>
    static string ReadString(uint record,uint field){var text=new StringBuilder(4096);uint length=(uint)text.Capacity;Require(MsiRecordGetStringW(record,field,text,ref length));return text.ToString();}
    internal static void RequireMatch(string file,string version){
        // Passing zero persistence opens the database read-only.
        uint database;Require(MsiOpenDatabaseW(file,IntPtr.Zero,out database));
        try{
            var properties=new Dictionary<string,string>(StringComparer.Ordinal);uint view;Require(MsiDatabaseOpenViewW(database,"SELECT `Property`, `Value` FROM `Property`",out view));
            // Each record handle is closed after its two strings are read; any fetch result other
            // than end-of-items counts as failure.
            try{Require(MsiViewExecute(view,0));uint record,code;while((code=MsiViewFetch(view,out record))==0){try{properties[ReadString(record,1)]=ReadString(record,2);}finally{MsiCloseHandle(record);}}if(code!=NoMoreItems)Require(code);}finally{MsiCloseHandle(view);}
            string product,installedVersion,upgrade;
            // Requires the exact product name, an exact version match, the upgrade code compared
            // case-insensitively, and no ALLUSERS property.
            if(!properties.TryGetValue("ProductName",out product)||product!="Parking Business"||!properties.TryGetValue("ProductVersion",out installedVersion)||installedVersion!=version||!properties.TryGetValue("UpgradeCode",out upgrade)||!upgrade.Equals(UpgradeCode,StringComparison.OrdinalIgnoreCase)||properties.ContainsKey("ALLUSERS"))throw new InvalidDataException("Installer does not match the signed Parking Business version and upgrade family.");
            uint summary;Require(MsiGetSummaryInformationW(database,null,0,out summary));
            // Summary property 7 is the Template, "platform;languages"; only installers whose
            // platform is x64 pass.
            try{var template=new StringBuilder(256);uint templateLength=(uint)template.Capacity;uint type;int integer;Require(MsiSummaryInfoGetPropertyW(summary,7,out type,out integer,IntPtr.Zero,template,ref templateLength));if(!template.ToString().StartsWith("x64;",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Installer is not for 64-bit Windows.");}finally{MsiCloseHandle(summary);}
        }finally{MsiCloseHandle(database);}
    }
}
