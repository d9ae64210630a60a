// Members that later issues write. Each throws until its issue lands and deletes it here.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading.Tasks;

internal partial class AppService
{
    // Issue 3
    void ServeLocalAccount(string path, Dictionary<string, object> input, string sessionCookie, bool hostRequest, NetworkStream s) { throw new NotImplementedException("Issue 3: ServeLocalAccount"); }
    object ReplaceLocalAccount(string path, Dictionary<string, object> input, bool hostRequest) { throw new NotImplementedException("Issue 3: ReplaceLocalAccount"); }
    // Issue 8
    bool disposed { get { throw new NotImplementedException("Issue 8: StartParkingWorker"); } }
    Task RunParkingCycle() { throw new NotImplementedException("Issue 8: RunParkingCycle"); }
    void LogServiceFailure(string what, Exception ex, bool background) { throw new NotImplementedException("Issue 8: LogServiceFailure"); }
    void ParkingScan() { throw new NotImplementedException("Issue 8: ParkingScan"); }
    void ParkingCapture(Cam camera, Dictionary<string, object> row, ParkingEvent e) { throw new NotImplementedException("Issue 8: ParkingCapture"); }
    void StartParkingImages() { Task.Run(() => { throw new NotImplementedException("Issue 8: StartParkingImages"); }); }
    void StartBlockedPlateWorker() { Task.Run(() => { throw new NotImplementedException("Issue 8: StartBlockedPlateWorker"); }); }
    object SearchCameraPlatesPage(Dictionary<string, object> b, string key, string cameraId, DateTime start, DateTime end, int offset, ArchiveSearchSession selected) { throw new NotImplementedException("Issue 8: SearchCameraPlatesPage"); }
    // Issue 10
    static Dictionary<string, object> MapCloud(object value) { throw new NotImplementedException("Issue 10: MapCloud"); }
    string CloudJournalFile { get { throw new NotImplementedException("Issue 10: CloudJournalFile"); } }
    CloudOptions ReadCloudOptions() { throw new NotImplementedException("Issue 10: ReadCloudOptions"); }
    void SaveCloudState() { throw new NotImplementedException("Issue 10: SaveCloudState"); }
    Dictionary<string, object> CloudPost(Dictionary<string, object> body, bool signed) { throw new NotImplementedException("Issue 10: CloudPost"); }
    void RequireCloudEnrollment(string license) { throw new NotImplementedException("Issue 10: RequireCloudEnrollment"); }
    Dictionary<string, HistoryEntry> CloudHistory() { throw new NotImplementedException("Issue 10: CloudHistory"); }
    List<object> CloudRows() { throw new NotImplementedException("Issue 10: CloudRows"); }
    object CloudRow(Cam camera, ResultRow row) { throw new NotImplementedException("Issue 10: CloudRow"); }
    void StartCloudWorker() { Task.Run(() => { throw new NotImplementedException("Issue 10: StartCloudWorker"); }); }
    object CloudAction(string path, Dictionary<string, object> input, string license) { throw new NotImplementedException("Issue 10: CloudAction"); }
}
