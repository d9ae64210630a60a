/*
 * Runs the Online Access agent cycle and a few unrelated service helpers. CloudCycle loads cloud
 * options, enrolls when needed and finishes any journaled command left from an earlier run. It
 * then pushes changed records, receipts, history, settings and users in hash-diffed batches, and
 * claims at most one remote command. A claimed command is written to a protected journal before
 * CloudExecute runs it and CloudAcknowledge reports it, so a crash leaves a record that the next
 * cycle marks for review. The remaining members serve web assets, read Dahua lists through
 * fallbacks, and handle admin recovery-email and password-reset requests under the shared gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

partial class AppService : IDisposable
{
 /// <summary>
 /// One authenticated Online Access poll/heartbeat.
 /// </summary>
 void CloudCycle()
 {
  // Options are loaded once and then reused; cloudStateGate serializes this with the state updates
  // made after each push batch.
  lock(cloudStateGate) if(cloudOptions == null) cloudOptions = ReadCloudOptions();
  if(!cloudOptions.enabled) return;
  License(cloudOptions.license, false);
  // Enrollment runs when no device key exists yet or the metadata refresh time has passed, and the
  // refreshed state is persisted at once.
  if(cloudOptions.deviceKey == "" || DateTime.UtcNow >= cloudMetadataNext) { RequireCloudEnrollment(cloudOptions.license); SaveCloudState(); }
  // A journal whose phase is not Done means the previous run stopped mid-command. It is closed as
  // Needs review, its Completed history entry is downgraded to Unconfirmed, and it is rewritten,
  // so the command is reported but never retried.
  if(cloudJournal == null && ProtectedLocalFile.Exists(CloudJournalFile)) { cloudJournal = Json().Deserialize<CloudJournal>(ProtectedLocalFile.Read(CloudJournalFile)); if(cloudJournal != null && cloudJournal.phase != "Done") { cloudJournal.state = "Needs review"; cloudJournal.message = "The application stopped before a durable completion receipt. Verify the camera; no automatic retry."; cloudJournal.phase = "Done"; lock(gate) { Dictionary<string,HistoryEntry> cloudEntries = CloudHistory(); HistoryEntry interruptedEntry; if(cloudEntries.TryGetValue(cloudJournal.id, out interruptedEntry) && interruptedEntry.status == "Completed") HistoryEnd(interruptedEntry, "Unconfirmed", interruptedEntry.after, cloudJournal.message); } ProtectedLocalFile.Write(CloudJournalFile, Json().Serialize(cloudJournal)); } }
  // A pending journal is acknowledged first and the cycle ends, so no new push or claim happens
  // until the earlier result has been delivered.
  if(cloudJournal != null) { CloudAcknowledge(); return; }
  List<object> rows; object[] usersSnapshot; Dictionary<string,HistoryEntry> historySnapshot; RegistrationDefaults defaults; LocationParameters locationSnapshot; object settings;
  // All inputs are snapshotted under gate, so the slower diffing and posting below run without
  // holding the lock.
  lock(gate) { rows = CloudRows(); usersSnapshot = accounts.CloudVerifiers(); historySnapshot = CloudHistory(); defaults = ReadValidityDefaults(); locationSnapshot = ReadLocationParameters(); settings = new { cameras = cameras.Select(c => new { id=c.id, name=c.name, location=c.location }).ToArray(), validityDefaults = new { enabled=defaults.enabled, expiryDate=defaults.expiryDate, version=defaults.version }, locationParameters=locationSnapshot, source = demo ? "DEMO fixture — no physical camera changed" : "Installed BRARANIX Parking", updated=DateTime.UtcNow.ToString("o") }; }
  // Each row is round-tripped through JSON into a dictionary keyed by its id; a repeated id makes
  // ToDictionary throw and stops the cycle.
  var current = rows.Select(x => MapCloud(Json().DeserializeObject(Json().Serialize(x)))).ToDictionary(x=>S(x,"id"));
  // A row is uploaded when its id was never sent or its stored hash no longer matches the hash of
  // its current serialized form.
  List<Dictionary<string,object>> upserts = current.Where(p => !cloudOptions.records.ContainsKey(p.Key) || cloudOptions.records[p.Key] != CloudCrypto.Hash(Json().Serialize(p.Value))).Select(p=>p.Value).ToList();
  // Ids recorded as sent earlier but absent from the current rows become deletes.
  List<string> deletes = cloudOptions.records.Keys.Except(current.Keys).ToList();
  var receiptRows = historySnapshot.Values.Where(h => h.action == "Add plate" && h.status == "Completed").Select(h => new { id=h.id, time=h.time, actor=h.actor, camera=h.camera, owner=h.ownerName, phone=h.phoneNumber, location=h.registrationLocation, plate=h.plate, price=h.price, currency=h.currency, status=h.status }).ToList();
  List<Dictionary<string,object>> receipts = receiptRows.Select(x => MapCloud(Json().DeserializeObject(Json().Serialize(x)))).Where(x => !cloudOptions.receipts.ContainsKey(S(x,"id")) || cloudOptions.receipts[S(x,"id")] != CloudCrypto.Hash(Json().Serialize(x))).ToList();
  var history = historySnapshot.Values.Select(h => new { id=h.id, time=h.time, actor=h.actor, action=h.action, camera=h.camera, plate=h.plate, list=h.list, status=h.status, note=string.Empty }).ToList();
  List<Dictionary<string,object>> changedHistory = history.Select(x => MapCloud(Json().DeserializeObject(Json().Serialize(x)))).Where(x => !cloudOptions.history.ContainsKey(S(x,"id")) || cloudOptions.history[S(x,"id")] != CloudCrypto.Hash(Json().Serialize(x))).ToList();
  string usersHash = CloudCrypto.Hash(Json().Serialize(usersSnapshot));
  // Each list is sent 250 per batch, and the batch count is the largest need, with at least one.
  // Example: 600 upserts give (600+249)/250 = 3, no deletes give 0, so 3 batches. With nothing
  // changed one batch still runs, carrying settings.
  int secondaryBatches = Math.Max(1, Math.Max((upserts.Count + 249) / 250, Math.Max((deletes.Count + 249) / 250, Math.Max((receipts.Count + 249) / 250, (changedHistory.Count + 249) / 250))));
  for(int batch=0; batch<secondaryBatches; batch++)
  {
   var upsert = upserts.Skip(batch*250).Take(250).ToArray();
   var delete = deletes.Skip(batch*250).Take(250).ToArray();
   var receipt = receipts.Skip(batch*250).Take(250).ToArray();
   var body = new Dictionary<string,object> { {"action","agent/push"}, {"upserts",upsert}, {"deletes",delete}, {"receipts",receipt}, {"history",changedHistory.Skip(batch*250).Take(250).ToArray()} };
   // Settings go with the first batch only, and users only when their hash differs from the last
   // one sent.
   if(batch == 0) { body["settings"] = settings; if(usersHash != cloudOptions.usersHash) body["users"] = usersSnapshot; }
   CloudPost(body, true);
   // Sent hashes are recorded and saved only after this batch's post returns, so batches already
   // recorded are not treated as changed again next cycle.
   lock(cloudStateGate) { foreach(var row in upsert) cloudOptions.records[S(row,"id")] = CloudCrypto.Hash(Json().Serialize(row)); foreach(var id in delete) cloudOptions.records.Remove(id); foreach(var row in changedHistory.Skip(batch*250).Take(250)) cloudOptions.history[S(row,"id")] = CloudCrypto.Hash(Json().Serialize(row)); foreach(var row in receipt) cloudOptions.receipts[S(row,"id")] = CloudCrypto.Hash(Json().Serialize(row)); if(batch == 0) cloudOptions.usersHash = usersHash; cloudOptions.lastContact=DateTime.UtcNow.ToString("o"); cloudOptions.lastError=string.Empty; SaveCloudState(); }
  }
  // A stop or disable during pushing prevents claiming new work.
  if(stopped || !cloudOptions.enabled) return;
  var claimed = CloudPost(new Dictionary<string,object>{{"action","agent/claim"}}, true);
  if(claimed.ContainsKey("command") && claimed["command"] != null)
  {
   var cmd = MapCloud(claimed["command"]);
   // The journal starts in Claimed and is written before execution, so an interruption from here
   // on is caught by the recovery step at the start of the next cycle.
   cloudJournal = new CloudJournal { id=S(cmd,"id"), lease=S(cmd,"lease"), phase="Claimed", command=cmd };
   ProtectedLocalFile.Write(CloudJournalFile, Json().Serialize(cloudJournal)); CloudExecute(); CloudAcknowledge();
  }
 }
 void CloudAcknowledge()
 {
  // Reports the journal's final state and message for its id and lease.
  var acknowledged = CloudPost(new Dictionary<string,object>{{"action","agent/result"},{"id",cloudJournal.id},{"lease",cloudJournal.lease},{"state",cloudJournal.state},{"result",cloudJournal.message}}, true);
  if(acknowledged.ContainsKey("warning"))
  {
   cloudOptions.lastError = S(acknowledged,"warning");
   SaveCloudState();
  }
  // Writing "null" clears the stored journal, so it reads back as no pending command.
  cloudJournal = null; ProtectedLocalFile.Write(CloudJournalFile, "null");
 }
 /// <summary>
 /// Runs the journaled command and always leaves the journal in phase Done with Successful, Failed
 /// or Needs review.
 /// </summary>
 void CloudExecute()
 {
  // Becomes true only once the write phase is journaled; after that a failure may follow a real
  // camera change, so it is reported as Needs review instead of Failed.
  bool executed=false;
  try
  {
   lock(gate)
   {
    Func<object> action; string endpoint;
    // The remote command runs as the named local user and is refused when that user lacks
    // registration rights.
    var cmd = cloudJournal.command; var user = accounts.CloudUser(S(cmd,"username")); if(!Accounts.CanRegister(user)) throw new UnauthorizedAccessException("Add vehicle permission was removed.");
    var body = MapCloud(cmd["body"]); var input = MapCloud(body["record"]); var camera = Find(S(input,"cameraId"));
    var operation = S(cmd,"action");
    if(new[]{"add","edit","delete"}.Contains(operation)) throw new Exception("Vehicle registration is unavailable in BRARANIX Hourly Parking.");
    if(operation == "delete" && !Accounts.CanDelete(user)) throw new UnauthorizedAccessException("Add vehicle permission was removed.");
    var form = new Dictionary<string,object> { {"id",camera.id}, {"plate",S(input,"plate")}, {"name",S(input,"owner")}, {"phone",S(input,"phone")}, {"vehicleLocation",S(input,"location")}, {"list",S(input,"list")}, {"start",S(input,"start").Replace('T',' ')}, {"end",S(input,"end").Replace('T',' ')}, {"price",S(input,"price")}, {"currency",S(input,"currency")}, {"confirmed","yes"}, {"validityDefaultsVersion",S(input,"validityDefaultsVersion")} };
    // A non-empty submitted defaults version must match the current one, with an empty current
    // version compared as "unset", so a command prepared against older expiry settings is refused.
    RegistrationDefaults currentDefaults = ReadValidityDefaults(); if(S(input,"validityDefaultsVersion") != "") { string submittedVersion=S(input,"validityDefaultsVersion"); string currentVersion=currentDefaults.version == "" ? "unset" : currentDefaults.version; if(submittedVersion != currentVersion) throw new Exception("Registration expiry settings changed. Review and submit again."); }
    if(operation == "add")
    {
     ValidateRegistrationLocation(form);
     PaymentAmount(form);
     var duplicate = MapCloud(Json().DeserializeObject(Json().Serialize(CheckRegistration(form, false))));
     object[] matches = ((duplicate["matches"] as System.Collections.IEnumerable) ?? new object[0]).Cast<object>().ToArray();
     if(matches.Length > 0)
     {
      string[] currentFingerprint = matches.Select(x => MapCloud(x)).Select(x => S(x,"cameraId") + "|" + S(x,"list") + "|" + S(x,"id") + "|" + S(x,"plate")).OrderBy(x => x, StringComparer.Ordinal).ToArray();
      if(!Equals(body.ContainsKey("sharedLocationConfirmed") ? body["sharedLocationConfirmed"] : false, true) || S(body,"locationFingerprint") != CloudCrypto.Hash(string.Join("\n", currentFingerprint))) throw new Exception("Location matches changed. Review and confirm again.");
      form["sharedLocationConfirmed"] = "yes";
      form["sharedLocationToken"] = S(duplicate,"token");
     }
     endpoint = "/api/add";
     action = () => Add(camera, form);
    }
    else
    {
     var originalList = S(input,"originalList"); if(originalList == "") originalList = S(input,"list");
     var oldPlate = S(input,"oldPlate"); if(oldPlate == "") oldPlate = S(input,"plate");
     var recordId = S(input,"recordId");
     var currentRecord = CurrentRecord(camera,originalList,recordId,oldPlate);
     // Loads the live camera record under its original list and plate, so the version and location
     // checks below compare against the camera as it is now.
     var current = Normalize(Strings(currentRecord),originalList);
     string currentName = current.name; ApplyRegistrationLocations(camera,new List<ResultRow>{current});
     if(operation != "delete")
     {
      // Non-Hik cameras allow a 63-byte owner name only when the record's extended owner field is
      // present and equals the current name, otherwise 15 bytes; a 16-byte name is rejected under
      // the 15-byte limit.
      int ownerLimit = S(currentRecord,"MasterOfCarEx") != "" && currentName == S(currentRecord,"MasterOfCarEx") ? 63 : 15; if(!IsHik(camera) && Encoding.UTF8.GetByteCount(S(input,"owner")) > ownerLimit) throw new Exception("This camera record supports an owner name of at most "+ownerLimit+" UTF-8 bytes. Shorten the name before saving.");
      DateTime startedAt, endedAt; if(!DateTime.TryParse(S(input,"start"),out startedAt) || !DateTime.TryParse(S(input,"end"),out endedAt) || endedAt <= startedAt) throw new Exception("Choose valid start and end dates.");
     }
     var currentRow = MapCloud(Json().DeserializeObject(Json().Serialize(CloudRow(camera,current))));
     // The version the remote user edited must still match the camera record, so concurrent
     // changes are not overwritten.
     if(S(currentRow,"version") != S(input,"version")) throw new Exception("The camera record changed. Refresh before editing.");
     if(S(input,"location") != current.registrationLocation) throw new Exception("Location changes must be made in the local program.");
     form["list"]=originalList; form["targetList"]=S(input,"list"); form["recordId"]=recordId; form["oldPlate"]=oldPlate; form["version"]=RecordVersion(currentRecord); form["parkingSpace"]=S(currentRecord,"CustomParkNo");
     endpoint = operation == "delete" ? "/api/delete" : "/api/edit";
     action = () => ChangeRecord(camera, form, user.username, operation == "delete");
    }
    // Checked once more right before the write because the claim may have waited while options
    // changed.
    if(stopped || !cloudOptions.enabled) throw new Exception("Online Access was switched OFF before execution.");
    // The server must approve this id and lease immediately before writing; any reply without
    // authorized equal to true aborts.
    var authorization = CloudPost(new Dictionary<string,object>{{"action","agent/authorize-write"},{"id",cloudJournal.id},{"lease",cloudJournal.lease}}, true);
    if(!Equals(authorization.ContainsKey("authorized") ? authorization["authorized"] : false,true)) throw new UnauthorizedAccessException("Online access is not authorized for this write.");
    cloudJournal.phase="Writing"; ProtectedLocalFile.Write(CloudJournalFile,Json().Serialize(cloudJournal)); executed=true;
    // The request id is exposed only while the audited action runs and is cleared even when it
    // throws.
    object result; cloudCurrentRequestId = cloudJournal.id; try { result = Audited(endpoint, form, user, action); } finally { cloudCurrentRequestId=""; }
    var payload = MapCloud(Json().DeserializeObject(Json().Serialize(result))); if(!payload.ContainsKey("verified") || !Equals(payload["verified"],true)) throw new Exception("Camera confirmation is incomplete.");
    // Reads back the local camera copy: after delete the plate must be gone from the list;
    // otherwise a record with the submitted plate, list, owner, phone and location must exist.
    var backup = LoadCameraBackup(camera.id); bool ok = backup.records.Any(p => p.plate==S(input,"plate") && p.list==S(input,"list") && (operation=="delete" || (p.name==S(input,"owner") && p.phone==S(input,"phone") && p.location==S(input,"location"))));
    if(operation == "delete" ? ok : !ok) throw new Exception("Camera changed but the application copy was not confirmed.");
    cloudJournal.state="Successful"; cloudJournal.message=demo?"DEMO only: verified against a simulated camera. No physical camera changed.":"Confirmed by the installed program and camera read-back."; cloudJournal.phase="Done"; ProtectedLocalFile.Write(CloudJournalFile,Json().Serialize(cloudJournal));
   }
  }
  catch(Exception error)
  {
   // After a write attempt, the matching Completed history entry is downgraded to Unconfirmed with
   // the error text.
   if(executed) lock(gate) { Dictionary<string,HistoryEntry> cloudEntries = CloudHistory(); HistoryEntry warningEntry; if(cloudEntries.TryGetValue(cloudJournal.id, out warningEntry) && warningEntry.status == "Completed") HistoryEnd(warningEntry, "Unconfirmed", warningEntry.after, error.Message); }
   cloudJournal.state=executed?"Needs review":"Failed"; cloudJournal.message=error.Message; cloudJournal.phase="Done"; ProtectedLocalFile.Write(CloudJournalFile,Json().Serialize(cloudJournal));
  }
 }
 byte[] ReadWebAsset(string relative)
 {
  // Forward slashes are converted and the path fully resolved before checking, so segments such as
  // ".." are evaluated first.
  string full=Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)));
  // A resolved path outside the root directory is reported as not found.
  if(!full.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)) throw new FileNotFoundException();
  return File.ReadAllBytes(full);
 }
 List<ResultRow> DahuaRpcRead(Cam camera,string list)
 {
  using(var rpc=new CameraRpc(camera,Password(camera)))return DahuaNativeRows(rpc.AllRecords(ListName(list)),list);
 }
 /// <summary>Normalizes native Dahua records, rejecting incomplete or ambiguous identities.</summary>
 static List<ResultRow> DahuaNativeRows(IEnumerable<Dictionary<string,object>> records,string list)
 {
  var identities=new HashSet<string>(StringComparer.Ordinal);var rows=new List<ResultRow>();
  foreach(var record in records)
  {
   string recordNumber=S(record,"RecNo"),plate=S(record,"PlateNumber");long parsedRecord;
   if(string.IsNullOrWhiteSpace(recordNumber)||!long.TryParse(recordNumber,out parsedRecord)||parsedRecord<0||string.IsNullOrWhiteSpace(plate)||!identities.Add(recordNumber))throw new Exception("The native camera list returned an empty or repeated record identity. Incomplete results were discarded.");
   var row=Normalize(Strings(record),list);row.raw=record;rows.Add(row);
  }return rows;
 }
 List<ResultRow> DahuaReadList(Cam camera,string list,out string method)
 {
  // Tries the HTTP API, then the native RPC, then the SDK; method names the reader that succeeded,
  // and if all three fail their messages are combined into one error.
  try{var rows=CgiRead(camera,list,"");method="HTTP API";return rows;}
  catch(Exception httpApiError){try{var rows=DahuaRpcRead(camera,list);method="Native HTTP API fallback";return rows;}
   catch(Exception rpcError){try{var rows=SdkRead(camera,list,"");method="NetSDK fallback";return rows;}catch(Exception netSdkError){throw new Exception("HTTP: "+httpApiError.Message+"; native HTTP: "+rpcError.Message+"; SDK: "+netSdkError.Message);}}}
 }
 internal DesktopLifetime EnableDesktopLifetime()
 {
  return desktopLifetime = new DesktopLifetime();
 }
 /// <summary>
 /// The recovery helper is created on first use and then reused.
 /// </summary>
 EmailRecovery Recovery { get { return recoveryMail ?? (recoveryMail = new EmailRecovery(dataDir, null)); } }
 object RecoveryAction(string path,Dictionary<string,object> body,string cookie,bool local)
 {
  lock(gate)
  {
   UserSession session=accounts.Current(cookie,local);
   bool admin=session!=null && session.role=="admin";
   bool setup=accounts.NeedsSetup();
   // Falls back to the pending address when no verified recovery email exists.
   string configured=accounts.AdminRecoveryEmail(); if(configured=="") configured=accounts.AdminPendingRecoveryEmail();
   if(path=="/api/recovery/status") return new {ready=Recovery.Ready,available=configured!="",local=local};
   if(path=="/api/recovery/settings")
   {
    // Settings are reachable only from the local computer, and only during first setup or by an
    // admin.
    if(!local || (!setup && !admin)) throw new Exception("Configure recovery mail on the Windows computer as Admin.");
    if(S(body,"save")=="yes")
    {
     string action="Change recovery email delivery",user=admin?session.username:"setup";
     SystemAudited(action,user,()=>{ Recovery.Save(body); return null; });
    }
    return new {mail=Recovery.PublicSettings(),email=admin?configured:"",pending=admin && accounts.AdminRecoveryPending(),verified=admin && accounts.AdminRecoveryEmail()!="",recoveryDeferred=admin && accounts.AdminRecoveryDeferred()};
   }
   string email=EmailRecovery.Email(S(body,"email")); string purpose=S(body,"purpose");
   string binding=accounts.AdminRecoveryBinding();
   if(path=="/api/recovery/send")
   {
    if(purpose=="setup") throw new Exception("Create the administrator account first, then verify its email in Settings.");
    if(purpose=="enroll" && !admin) throw new Exception("Sign in as Admin to change the recovery email.");
    if(purpose!="reset" && purpose!="enroll") throw new Exception("Invalid verification purpose.");
    // Marks whether the address is an expected recipient: always for enrollment, and for reset
    // only after setup and when it equals the configured address.
    bool candidate=purpose=="enroll" || (!setup && email==configured);
    string id=Recovery.Send(email,purpose,binding,candidate,DateTime.UtcNow,local);
    // The reset reply is worded the same whether or not the address matched.
    return new {challengeId=id,message=purpose=="reset"?"If the account and email match, a recovery code has been sent.":"Verification code sent. Check your email."};
   }
   if(path=="/api/recovery/enroll")
   {
    if(!admin) throw new Exception("Sign in as Admin to change the recovery email.");
    string verified=Recovery.Consume(S(body,"challengeId"),email,"enroll",binding,S(body,"code"),DateTime.UtcNow);
    SystemAudited("Verify recovery email",session.username,()=>{ accounts.SetRecoveryEmail(verified); return null; });
    Recovery.Clear(); return new {ok=true,email=verified};
   }
   if(path=="/api/recovery/verify-reset" || path=="/api/recovery/reset")
   {
    // A mismatched address or unfinished setup gets the same message as a bad code.
    if(setup || email!=configured) throw new Exception("Invalid or expired verification code.");
    if(path=="/api/recovery/verify-reset") return new {resetToken=Recovery.VerifyReset(S(body,"challengeId"),email,binding,S(body,"code"),DateTime.UtcNow)};
    string password=S(body,"password"),confirmation=S(body,"confirmation");
    // Password must be 8 to 128 characters and equal its confirmation.
    if(password.Length<8 || password.Length>128 || password!=confirmation) throw new Exception("Passwords must match and contain 8 to 128 characters.");
    // A reset token from verify-reset is accepted in place of a challenge code; either path
    // consumes the proof before the password changes.
    if(body.ContainsKey("resetToken")) Recovery.ConsumeReset(S(body,"resetToken"),email,binding,DateTime.UtcNow);
    else Recovery.Consume(S(body,"challengeId"),email,"reset",binding,S(body,"code"),DateTime.UtcNow);
    SystemAudited("Reset Admin password","admin",()=>{ accounts.ResetAdminPassword(password,confirmation,email); return null; }); Recovery.Clear();
    return new{ok=true,message="Password reset. Sign in with your new password."};
   }
   throw new Exception("Unknown recovery action.");
  }
 }
}
