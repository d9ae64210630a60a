// Members that later issues write. Each throws until its issue lands and deletes it here.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

internal partial class AppService
{
    // Issue 9
    object BackupAction(string path, Dictionary<string, object> input, string actor) { throw new NotImplementedException("Issue 9: BackupAction"); }
    CameraBackupTypes.Plate PendingRecord(Cam c, string list, string recordId, string plate) { throw new NotImplementedException("Issue 9: PendingRecord"); }
    object PendingRecordInfo(Cam c, CameraBackupTypes.Plate p) { throw new NotImplementedException("Issue 9: PendingRecordInfo"); }
    object ChangePendingRecord(Cam c, CameraBackupTypes.Plate p, Dictionary<string, object> b, string actor, bool remove) { throw new NotImplementedException("Issue 9: ChangePendingRecord"); }
    object MoveRegistration(Cam c, Dictionary<string, object> b, string actor, Dictionary<string, object> updated, bool block) { throw new NotImplementedException("Issue 9: MoveRegistration"); }
    object BlockRegistration(Cam c, Dictionary<string, object> b, string actor) { throw new NotImplementedException("Issue 9: BlockRegistration"); }
}
