// Members that later issues write. Each throws until its issue lands and deletes it here.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;

internal partial class AppService
{
    // Issue 7
    string HikRequest(Cam c, string method, string path, string body, bool json) { throw new NotImplementedException("Issue 7: HikRequest"); }
    static void HikConfirm(string response) { throw new NotImplementedException("Issue 7: HikConfirm"); }
    static XmlDocument HikXml(string text) { throw new NotImplementedException("Issue 7: HikXml"); }
    static string HikValue(XmlNode node, string localName) { throw new NotImplementedException("Issue 7: HikValue"); }
    static string HikDate(string isapiTime) { throw new NotImplementedException("Issue 7: HikDate"); }
    static string HikArchiveSearch(int channel, DateTime start, DateTime end, string plate, int position, string searchId) { throw new NotImplementedException("Issue 7: HikArchiveSearch"); }
    DateTime HikNow(Cam c) { throw new NotImplementedException("Issue 7: HikNow"); }
    List<ResultRow> HikRead(Cam c, string plate) { throw new NotImplementedException("Issue 7: HikRead"); }
    Dictionary<string, object> HikCurrent(Cam c, string list, string id, string plate) { throw new NotImplementedException("Issue 7: HikCurrent"); }
    static bool HikMatches(Dictionary<string, object> expected, Dictionary<string, object> actual, bool blocklist) { throw new NotImplementedException("Issue 7: HikMatches"); }
    void HikWrite(Cam c, Dictionary<string, object> record, string list, string mode) { throw new NotImplementedException("Issue 7: HikWrite"); }
    object HikAdd(Cam c, string plate, string name, string list, DateTime start, DateTime end) { throw new NotImplementedException("Issue 7: HikAdd"); }
    object HikChange(Cam c, Dictionary<string, object> b, string actor, bool remove) { throw new NotImplementedException("Issue 7: HikChange"); }
    object HikArchive(Cam c, Dictionary<string, object> b) { throw new NotImplementedException("Issue 7: HikArchive"); }
    byte[] HikSnapshot(Cam c) { throw new NotImplementedException("Issue 7: HikSnapshot"); }
    static bool TransferMatches(Dictionary<string, object> expected, Dictionary<string, object> actual, string list) { throw new NotImplementedException("Issue 7: TransferMatches"); }
    static object TransferValue(object v) { throw new NotImplementedException("Issue 7: TransferValue"); }
    // Issue 9
    object BackupAction(string path, Dictionary<string, object> input, string actor) { throw new NotImplementedException("Issue 9: BackupAction"); }
    CameraBackupTypes.Plate PendingRecord(Cam c, string list, string recordId, string plate) { throw new NotImplementedException("Issue 9: PendingRecord"); }
    object PendingRecordInfo(Cam c, CameraBackupTypes.Plate p) { throw new NotImplementedException("Issue 9: PendingRecordInfo"); }
    object ChangePendingRecord(Cam c, CameraBackupTypes.Plate p, Dictionary<string, object> b, string actor, bool remove) { throw new NotImplementedException("Issue 9: ChangePendingRecord"); }
    object MoveRegistration(Cam c, Dictionary<string, object> b, string actor, Dictionary<string, object> updated, bool block) { throw new NotImplementedException("Issue 9: MoveRegistration"); }
    object BlockRegistration(Cam c, Dictionary<string, object> b, string actor) { throw new NotImplementedException("Issue 9: BlockRegistration"); }
}
