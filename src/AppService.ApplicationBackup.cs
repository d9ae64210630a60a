/*
 * Builds accounting totals from daily history files, and exports and restores the application's
 * data as one JSON snapshot. On export, the snapshot is prepared, validated and saved. It is then
 * wrapped either with Windows user-scoped protection or, when a password is given, with
 * password-based AES plus an HMAC. On import, the payload is unwrapped by its kind and validated.
 * A rollback snapshot is written to the Backup folder before ApplyApplication replaces files and
 * cameras under the parking and archive locks. If applying fails, the rollback is applied and the
 * error is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NetSDKCS;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.Cryptography;
partial class AppService:IDisposable {
    /// <summary>
    /// An empty price returns null before the currency is checked, so an entry may have no amount.
    /// IQD needs 1–12 whole digits and USD allows up to two decimals: "12.50" USD gives 12.50,
    /// while "12.5" IQD is rejected.
    /// </summary>
    decimal?PaymentAmount(Dictionary<string,object>b){string price=S(b,"price").Trim(),currency=S(b,"currency");if(price=="")return null;decimal value;if(!new[]{"IQD","USD"}.Contains(currency)||!Regex.IsMatch(price,currency=="IQD"?@"^\d{1,12}$":@"^\d{1,12}(\.\d{1,2})?$")||!decimal.TryParse(price,NumberStyles.AllowDecimalPoint,CultureInfo.InvariantCulture,out value)||value<0||value>999999999999m)throw new Exception("Enter a non-negative price: whole dinars (IQD) or up to 2 decimal places (USD).");return value;}
    /// <summary>
    /// Picks an inclusive day range, reads the history files whose names fall inside it, and totals
    /// completed "Add plate" entries per currency. It returns one page of those records.
    /// </summary>
    object ReadAccounting(Dictionary<string,object>b){string period=S(b,"period");DateTime start,end;
      // The month's last day is the first of the next month minus one day, so a leap-year February
      // ends on day 29. Year 9999 is refused because adding a month would overflow DateTime.
      if(period==""||period=="month"){if(!DateTime.TryParseExact(S(b,"month"),"yyyy-MM",CultureInfo.InvariantCulture,DateTimeStyles.None,out start)||start.Year>=9999)throw new Exception("Choose a valid accounting month.");end=start.AddMonths(1).AddDays(-1);}
      else if(period=="year"){int year;if(!int.TryParse(S(b,"year"),out year)||year<1900||year>9998)throw new Exception("Choose a valid year.");start=new DateTime(year,1,1);end=new DateTime(year,12,31);}
      else if(period=="custom"){if(!DateTime.TryParseExact(S(b,"startDate"),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out start)||!DateTime.TryParseExact(S(b,"endDate"),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out end)||end<start||end-start>TimeSpan.FromDays(3660))throw new Exception("Choose a valid date range of up to ten years.");}
      else throw new Exception("Choose Month, Year or Custom range.");
      // The offset must fall on a page boundary, e.g. 0, 1×PageSize,
      // 2×PageSize.
      int offset=I(b,"offset",0);if(offset<0||offset>10000000||offset%PageSize!=0)throw new Exception("Invalid report page.");
      // Any unreadable or id-less line aborts the whole report rather than giving partial totals.
      var entries=new List<HistoryEntry>();
      // Only files named yyyy-MM-dd with a day between start and end are read. Both are midnight
      // dates, so the bounds are inclusive.
      if(Directory.Exists(HistoryFolder))foreach(string file in Directory.GetFiles(HistoryFolder,"*.jsonl")){DateTime day;if(!DateTime.TryParseExact(Path.GetFileNameWithoutExtension(file),"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out day)||day<start||day>end)continue;foreach(string line in File.ReadLines(file)){if(string.IsNullOrWhiteSpace(line))continue;HistoryEntry e;try{e=Json().Deserialize<HistoryEntry>(ProtectedLocalFile.DecodeLine(line));}catch{throw new Exception("Accounting history contains an unreadable entry. Restore its backup before using totals.");}if(e==null||string.IsNullOrEmpty(e.id))throw new Exception("Accounting history contains an invalid entry.");entries.Add(e);}}
      // Entries sharing an id collapse to the last one read, so a later line overrides an earlier
      // one. Only "Add plate" entries remain, newest first.
      List<HistoryEntry> all=entries.GroupBy(e=>e.id).Select(g=>g.Last()).Where(e=>e.action=="Add plate").OrderByDescending(e=>e.time).ToList(),paid,page;
      // Completed entries count as paid, and only those with a price add to the totals. Review
      // count is every remaining non-completed entry.
      foreach(HistoryEntry e in all.Where(e=>e.price.HasValue))if(!new[]{"IQD","USD"}.Contains(e.currency)||e.price<0)throw new Exception("Accounting contains an invalid currency or amount.");paid=all.Where(e=>e.status=="Completed").ToList();var settled=paid.Where(e=>e.price.HasValue).ToList();
      // The page is cut from paid entries only, in newest-first order.
      page=paid.Skip(offset).Take(PageSize).ToList();
      // hasMore is true while entries remain past this page. With 45 paid entries and offset 40,
      // it is true only if PageSize is below 5.
      return new{startDate=start.ToString("yyyy-MM-dd"),endDate=end.ToString("yyyy-MM-dd"),IQD=settled.Where(e=>e.currency=="IQD").Sum(e=>e.price.Value),USD=settled.Where(e=>e.currency=="USD").Sum(e=>e.price.Value),registeredCount=paid.Count,completedCount=settled.Count,reviewCount=all.Count-paid.Count,total=paid.Count,offset=offset,hasMore=offset+PageSize<paid.Count,timeBasis="Windows host local calendar dates",records=page.Select(e=>new{e.id,e.time,e.actor,e.camera,location=e.registrationLocation,owner=e.ownerName,phone=e.phoneNumber,e.plate,e.list,e.price,e.currency,e.status})};
    }
    /// <summary>
    /// The 32 MB limit is on UTF-8 bytes. Protection uses the current Windows user plus
    /// LocalBackupPurpose, so only the same account on the same machine can open it.
    /// </summary>
    internal static string ProtectApplicationBackup(string text){if(text==null||Encoding.UTF8.GetByteCount(text)>32*1024*1024)throw new Exception("Backup exceeds 32 MB.");return Json().Serialize(new LocalBackupEnvelope{data=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text),LocalBackupPurpose,DataProtectionScope.CurrentUser))});}
    /// <summary>
    /// The 48 MB text limit allows for Base64 growth: 32 MB of data becomes about 42.7 MB of text,
    /// plus the envelope. The strict UTF-8 decoder throws on invalid bytes. Every failure,
    /// including a wrong account, ends in the same message.
    /// </summary>
    internal static string OpenApplicationBackup(string text){try{if(text==null||text.Length>48*1024*1024)throw new Exception();var e=Json().Deserialize<LocalBackupEnvelope>(text);if(e==null||e.product!="Parking Business"||e.kind!="windows-protected-application-backup"||e.format!=1||string.IsNullOrEmpty(e.data))throw new Exception();byte[]p=Convert.FromBase64String(e.data);byte[]plain=ProtectedData.Unprotect(p,LocalBackupPurpose,DataProtectionScope.CurrentUser);if(plain.Length>32*1024*1024)throw new Exception();return new UTF8Encoding(false,true).GetString(plain);}catch{throw new Exception("This backup belongs to another Windows account or is damaged.");}}
    /// <summary>
    /// A payload whose kind marks Windows protection ignores the password. Any other payload needs
    /// a password and goes through DecryptApplication.
    /// </summary>
    string DecodeApplicationBackup(string payload,string password){Dictionary<string,object>o;try{o=Json().Deserialize<Dictionary<string,object>>(payload);}catch{throw new Exception("Invalid application backup.");}if(o!=null&&S(o,"kind")== "windows-protected-application-backup")return OpenApplicationBackup(payload);if(string.IsNullOrEmpty(password))throw new Exception("This older backup requires its original password. Restore it with the version that created it.");return DecryptApplication(payload,password);}
    /// <summary>
    /// Archive entries must be exactly two levels under traffic-archive with restricted characters,
    /// so no name can contain ".." or a drive.
    /// </summary>
    static bool ArchiveBackupPath(string name){return Regex.IsMatch(name??"",@"^traffic-archive/[a-zA-Z0-9_-]{1,80}/[a-zA-Z0-9_-]{1,100}\.json$");}
    /// <summary>
    /// A name is accepted if it is an archive file, a 64-character uppercase hex photo, a listed
    /// fixed file, or a daily history file.
    /// </summary>
    static bool AppBackupPath(string name){return ArchiveBackupPath(name)||Regex.IsMatch(name??"",@"^parking-photos/[A-F0-9]{64}\.image$")||Array.IndexOf(AppBackupFiles,name)>=0||Regex.IsMatch(name??"",@"^history/\d{4}-\d{2}-\d{2}\.jsonl$");}
    /// <summary>
    /// Photos on disk may carry a ".braranix" suffix (9 characters), which is stripped. Names are
    /// then reduced to 64-hex stems and de-duplicated, so a plain and a suffixed copy list once.
    /// </summary>
    List<string>LocalBackupFiles(){var result=AppBackupFiles.Where(n=>ProtectedLocalFile.Exists(Path.Combine(dataDir,n))).ToList();if(Directory.Exists(HistoryFolder))result.AddRange(Directory.GetFiles(HistoryFolder,"*.jsonl").Select(f=>"history/"+Path.GetFileName(f)));if(Directory.Exists(Path.Combine(dataDir,"parking-photos")))result.AddRange(Directory.GetFiles(Path.Combine(dataDir,"parking-photos")).Select(f=>Path.GetFileName(f).EndsWith(".braranix")?Path.GetFileName(f).Substring(0,Path.GetFileName(f).Length-9):Path.GetFileName(f)).Where(f=>Regex.IsMatch(f,@"^[A-F0-9]{64}$")).Distinct().Select(f=>"parking-photos/"+f+".image"));
string archive=Path.Combine(dataDir,"traffic-archive");
// A reparse point on the archive folder or on any direct subfolder stops the listing, so no
// redirected folder is copied into a backup.
if(Directory.Exists(archive)){if((File.GetAttributes(archive)&FileAttributes.ReparsePoint)!=0||Directory.GetDirectories(archive).Any(folder=>(File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0))throw new IOException("Archive backup cannot include redirected data folders.");result.AddRange(CommittedArchiveBackupFiles(null));}return result.Distinct(StringComparer.Ordinal).ToList();}
    /// <summary>
    /// The ".image" suffix (6 characters) exists only in backup names and is removed to find the
    /// file on disk. History lines are decoded one by one and joined with "\n".
    /// </summary>
    string ReadBackupText(string name){string p=Path.Combine(dataDir,(name.EndsWith(".image")?name.Substring(0,name.Length-6):name).Replace('/',Path.DirectorySeparatorChar));if(!name.EndsWith(".jsonl"))return ProtectedLocalFile.Read(p);return string.Join("\n",ReadDecodedHistoryLines(p));}
    /// <summary>
    /// Writing mirrors ReadBackupText: history text is split on "\n", empty lines are dropped, and
    /// each line is encoded and written as UTF-8 without a BOM. CaptureApplication round-trips the
    /// serialized snapshot through JSON to get a separate object.
    /// </summary>
    void WriteBackupText(string name,string text){string p=Path.Combine(dataDir,(name.EndsWith(".image")?name.Substring(0,name.Length-6):name).Replace('/',Path.DirectorySeparatorChar));Directory.CreateDirectory(Path.GetDirectoryName(p));if(name.EndsWith(".jsonl"))File.WriteAllLines(p,text.Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries).Select(ProtectedLocalFile.EncodeLine),new UTF8Encoding(false));else ProtectedLocalFile.Write(p,text);}    ApplicationSnapshot CaptureApplication(bool includeImages=false){return Json().Deserialize<ApplicationSnapshot>(SerializeApplicationSnapshot(includeImages));}
    /// <summary>
    /// Safety copies made before an import are written here.
    /// </summary>
    string ApplicationBackupFolder=>Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"Backup");
    string SaveApplicationSnapshot(){return SavePreparedApplicationSnapshot(PrepareApplicationSnapshot());}
    /// <summary>
    /// Salt and IV come from a cryptographic generator, so two exports with the same password still
    /// differ.
    /// </summary>
    static byte[] BackupRandom(int length){byte[] result=new byte[length];using(RandomNumberGenerator r=RandomNumberGenerator.Create())r.GetBytes(result);return result;}
    /// <summary>
    /// PBKDF2 yields 64 bytes from one derivation: the first 32 are the AES key and the next 32 are
    /// the HMAC key. The HMAC covers "salt.iv.data" after encryption, so tampering with any field
    /// is detected before decrypting.
    /// </summary>
    internal static string EncryptApplication(string text,string password){if((password??"").Length<8||password.Length>128)throw new Exception("Choose a backup password of 8 to 128 characters.");BackupEnvelope e=new BackupEnvelope{salt=Convert.ToBase64String(BackupRandom(16)),iv=Convert.ToBase64String(BackupRandom(16))};using(Rfc2898DeriveBytes derived=new Rfc2898DeriveBytes(password,Convert.FromBase64String(e.salt),e.iterations)){byte[] key=derived.GetBytes(32),mac=derived.GetBytes(32);using(Aes aes=Aes.Create()){aes.Key=key;aes.IV=Convert.FromBase64String(e.iv);using(ICryptoTransform t=aes.CreateEncryptor()){byte[] plain=Encoding.UTF8.GetBytes(text);e.data=Convert.ToBase64String(t.TransformFinalBlock(plain,0,plain.Length));}}using(HMACSHA256 h=new HMACSHA256(mac))e.mac=Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(e.salt+"."+e.iv+"."+e.data)));}return Json().Serialize(e);}
    /// <summary>
    /// The envelope must declare exactly 100000 iterations and 16-byte salt and IV. The MAC
    /// comparison visits every byte without exiting early, and a length mismatch also makes the
    /// difference non-zero. Decryption runs only after the MAC matches. A null envelope or bad
    /// Base64 falls into the same single error.
    /// </summary>
    internal static string DecryptApplication(string text,string password){try{if(text==null||text.Length>48*1024*1024||(password??"").Length<8||password.Length>128)throw new Exception();BackupEnvelope e=Json().Deserialize<BackupEnvelope>(text);if(e.product!="BRARANIX Parking"||e.kind!="encrypted-application-backup"||e.format!=1||e.iterations!=100000||Convert.FromBase64String(e.salt).Length!=16||Convert.FromBase64String(e.iv).Length!=16)throw new Exception();using(Rfc2898DeriveBytes derived=new Rfc2898DeriveBytes(password,Convert.FromBase64String(e.salt),e.iterations)){byte[] key=derived.GetBytes(32),mac=derived.GetBytes(32),expected;using(HMACSHA256 h=new HMACSHA256(mac))expected=h.ComputeHash(Encoding.UTF8.GetBytes(e.salt+"."+e.iv+"."+e.data));byte[] actual=Convert.FromBase64String(e.mac);int difference=actual.Length^expected.Length;for(int i=0;i<Math.Min(actual.Length,expected.Length);i++)difference|=actual[i]^expected[i];if(difference!=0)throw new Exception();using(Aes aes=Aes.Create()){aes.Key=key;aes.IV=Convert.FromBase64String(e.iv);using(ICryptoTransform t=aes.CreateDecryptor()){byte[] cipher=Convert.FromBase64String(e.data);return Encoding.UTF8.GetString(t.TransformFinalBlock(cipher,0,cipher.Length));}}}}catch{throw new Exception("Wrong backup password, or the backup file is damaged.");}}
    /// <summary>
    /// The size check counts characters. Every restore needs cameras.json, camera data and at most
    /// 10000 files. Each file is then checked by its kind: history lines must parse, images must be
    /// Base64 after the prefix, and stores and other JSON are parsed.
    /// </summary>
    ApplicationSnapshot ValidateApplication(string text){if(text.Length>32*1024*1024)throw new Exception("Backup exceeds 32 MB. Export without images; vehicle photos remain on this computer.");var doc=Json().Deserialize<ApplicationSnapshot>(text);if(doc==null||doc.product!="BRARANIX Parking"||doc.kind!="application-backup"||doc.format!=1||doc.files==null||doc.cameraData==null||!doc.files.ContainsKey("cameras.json")||doc.files.Count>10000)throw new Exception("Invalid application backup.");
// The JpegDataPrefix of an image is skipped before the base64 check.
foreach(var kv in doc.files){if(!AppBackupPath(kv.Key)||kv.Value==null)throw new Exception("Unsupported backup file.");if(kv.Key.EndsWith(".jsonl")){foreach(string line in kv.Value.Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries))Json().Deserialize<Dictionary<string,object>>(line);}else if(kv.Key.EndsWith(".image")){if(!kv.Value.StartsWith(JpegDataPrefix))throw new Exception("Invalid parking image.");Convert.FromBase64String(kv.Value.Substring(JpegDataPrefix.Length));}else if(ArchiveBackupPath(kv.Key))ValidateArchiveBackupText(kv.Key,kv.Value);else if(kv.Key=="parking-blocked-plates.json")ValidateBlockedStore(Json().Deserialize<ParkingBlockedStore>(kv.Value));else if(kv.Key=="hourly-parking.json")ValidateParkingStore(Json().Deserialize<ParkingStore>(kv.Value));else Json().DeserializeObject(kv.Value);}
// Archive files are checked one by one above and then together here, for rules that span several
// files.
ValidateArchiveBackupSet(doc.files);
// At most 100 cameras, each with a unique id. Every camera needs a parseable IP, HTTP and SDK
// ports in 1–65535, a name of up to 80 characters and a password of up to 512.
var configs=Json().Deserialize<List<Dictionary<string,object>>>(doc.files["cameras.json"]);if(configs==null||configs.Count>100||configs.Any(c=>!Regex.IsMatch(S(c,"id"),"^[a-zA-Z0-9_-]{1,80}$"))||configs.Select(c=>S(c,"id")).Distinct().Count()!=configs.Count)throw new Exception("Invalid camera configuration in backup.");foreach(var config in configs){System.Net.IPAddress address;if(!System.Net.IPAddress.TryParse(S(config,"ip"),out address)||S(config,"name").Length>80||S(config,"password").Length>512||I(config,"httpPort",0)<1||I(config,"httpPort",0)>65535||I(config,"sdkPort",0)<1||I(config,"sdkPort",0)>65535)throw new Exception("Invalid camera configuration in backup.");}
// Every camera data record must parse and point to a configured camera id. Otherwise the restore
// could leave records without a camera.
foreach(var camera in doc.cameraData){ParseCameraBackup(Json().Serialize(camera));if(!configs.Any(c=>S(c,"id")==camera.sourceId))throw new Exception("Backup camera records do not match their configuration.");}return doc;}
    /// <summary>
    /// Export validates the snapshot before saving or wrapping it, so an invalid snapshot is never
    /// written. Import needs the literal "IMPORT". Its rollback adds any current photo the backup
    /// would overwrite, because CaptureApplication leaves images out by default. The rollback is
    /// written to disk before applying. On failure it is re-applied and the original error is
    /// rethrown. ApplyApplication reads blockedSyncing atomically and refuses while a delivery is
    /// running.
    /// </summary>
    object ExportApplication(Dictionary<string,object>b){var snapshot=PrepareApplicationSnapshot(S(b,"includeImages")=="true");string json=snapshot.text;ValidateApplication(json);SavePreparedApplicationSnapshot(snapshot);string password=S(b,"password");return new{fileName="Parking-Business-Backup-"+DateTime.Now.ToString("yyyyMMdd-HHmmss")+".adtbackup",payload=password==""?ProtectApplicationBackup(json):EncryptApplication(json,password)};}    object ImportApplication(Dictionary<string,object>b){if(S(b,"confirmed")!="IMPORT")throw new Exception("Confirm application restore first.");ApplicationSnapshot doc=ValidateApplication(DecodeApplicationBackup(S(b,"payload"),S(b,"password")));ApplicationSnapshot rollback=CaptureApplication();foreach(string image in doc.files.Keys.Where(n=>n.EndsWith(".image")))if(ProtectedLocalFile.Exists(Path.Combine(dataDir,image.Substring(0,image.Length-6).Replace('/',Path.DirectorySeparatorChar))))rollback.files[image]=ReadBackupText(image);string backup=Path.Combine(ApplicationBackupFolder,"before-import-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N")+".json");ProtectedLocalFile.Write(backup,Json().Serialize(rollback));try{ApplyApplication(doc);}catch{ApplyApplication(rollback);throw;}backupPlans.Clear();SaveApplicationSnapshot();return new{ok=true,cameras=Config(),safetyBackup=backup};}    void ApplyApplication(ApplicationSnapshot doc){if(Interlocked.CompareExchange(ref blockedSyncing,0,0)!=0)throw new Exception("Wait for blocked plate delivery before restoring or resetting data.");
lock(parkingGate){parkingGeneration++;parking=null;parkingError="";ClearBlockedCache();
// Plain camera passwords are saved only as "secret" and the "password" key is removed. Non-image
// files missing from the backup are deleted with their ".braranix" and ".bak" copies so stale data
// cannot come back. Photos not in the backup stay. The automatic flag of the backup state survives
// the restore.
ClearBusinessArchiveMemory();lock(ArchiveLocalStoreGate){var restoredCameras=Json().Deserialize<List<Dictionary<string,object>>>(doc.files["cameras.json"]);var restored=new List<Cam>();foreach(var c in restoredCameras){c["secret"]=Protect(S(c,"password"));c.Remove("password");restored.Add(Json().Deserialize<Cam>(Json().Serialize(c)));}foreach(string n in LocalBackupFiles().Where(n=>!n.EndsWith(".image")&&!doc.files.ContainsKey(n))){string p=Path.Combine(dataDir,(n.EndsWith(".image")?n.Substring(0,n.Length-6):n).Replace('/',Path.DirectorySeparatorChar));foreach(string f in new[]{"",".braranix",".bak",".braranix.bak"})if(File.Exists(p+f))File.Delete(p+f);}foreach(var kv in doc.files)if(kv.Key!="cameras.json")WriteBackupText(kv.Key,kv.Value);cameras.Clear();cameras.AddRange(restored);Persist();WriteBackupState(new CameraBackupTypes.State{automatic=ReadBackupState().automatic});foreach(CameraBackupTypes.Document camera in doc.cameraData)SaveCameraBackup(camera);}}}}
