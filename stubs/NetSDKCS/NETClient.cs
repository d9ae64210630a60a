// Stand-in for NetSDKCS, the .NET library of the Dahua device SDK, which can't be had here.
// It holds only the types and NETClient members that Parking Business uses. There is no device SDK
// behind it: Init returns false and every other call fails the way the SDK does without one.
using System;
using System.Collections.Generic;

namespace NetSDKCS
{
    public delegate void fDisConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);
    public delegate void fHaveReConnectCallBack(IntPtr lLoginID, IntPtr pchDVRIP, int nDVRPort, IntPtr dwUser);
    public delegate int fAnalyzerDataCallBack(IntPtr lAnalyzerHandle, uint dwEventType, IntPtr pEventInfo, IntPtr pBuffer, uint dwBufSize, IntPtr dwUser, int nSequence, IntPtr reserved);

    public enum EM_LOGIN_SPAC_CAP_TYPE { TCP = 0 }
    public enum EM_NET_RECORD_TYPE { TRAFFICREDLIST = 1, TRAFFICBLACKLIST = 2 }
    public enum EM_FILE_QUERY_TYPE { TRAFFICCAR = 1 }
    public enum EM_EVENT_IVS_TYPE : uint { TRAFFICJUNCTION = 0x17, TRAFFICGATE = 0x18, TRAFFIC_MANUALSNAP = 0x118 }
    public enum NET_AUTHORITY_TYPE { }

    public struct NET_TIME
    {
        public uint dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond;
        public override string ToString() { return string.Format("{0:D4}-{1:D2}-{2:D2} {3:D2}:{4:D2}:{5:D2}", dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond); }
    }
    public struct NET_TIME_EX { public uint dwYear, dwMonth, dwDay, dwHour, dwMinute, dwSecond, dwMillisecond, dwUTC; }
    public struct NET_DEVICEINFO_Ex { public int nChanNum; }
    public struct NET_MSG_OBJECT { public byte[] szText; }
    public struct DEV_EVENT_TRAFFIC_TRAFFICCAR_INFO { public string szPlateNumber; }
    public struct NET_DEV_EVENT_TRAFFICJUNCTION_INFO { public NET_TIME_EX UTC; public NET_MSG_OBJECT stuObject; public DEV_EVENT_TRAFFIC_TRAFFICCAR_INFO stTrafficCar; }
    public struct NET_DEV_EVENT_TRAFFICGATE_INFO { public NET_TIME_EX UTC; public NET_MSG_OBJECT stuObject; }
    public struct NET_DEV_EVENT_TRAFFIC_MANUALSNAP_INFO { public NET_TIME_EX UTC; public NET_MSG_OBJECT stuObject; public DEV_EVENT_TRAFFIC_TRAFFICCAR_INFO stTrafficCar; }
    public struct NET_FIND_RECORD_TRAFFICREDLIST_CONDITION { public uint dwSize; public string szPlateNumber; }
    public struct NET_TRAFFIC_LIST_RECORD
    {
        public uint dwSize; public int nRecordNo; public string szPlateNumber, szMasterofCar, szMasterOfCarEx;
        public NET_TIME stBeginTime, stCancelTime; public int emPlateType, emPlateColor, emVehicleType, emVehicleColor;
        public NET_AUTHORITY_TYPE[] stAuthrityTypes;
    }
    public struct MEDIA_QUERY_TRAFFICCAR_PARAM
    {
        public int nChannelID; public NET_TIME StartTime, EndTime; public int nMediaType; public string szPlateNumber;
        public int nGroupID, byLane, nDirection; public int[] bReserved;
    }
    public struct MEDIAFILE_TRAFFICCAR_INFO
    {
        public string szPlateNumber, szFilePath, szPlateType, szPlateColor, szVehicleColor, szVehicleSize;
        public NET_TIME starttime; public int nDirection, nEventsNum; public int[] nEvents; public byte[] bReserved, bReserved1;
    }
    public struct NET_IN_DOWNLOAD_REMOTE_FILE { public uint dwSize; public IntPtr pszFileName, pszFileDst; }
    public struct NET_OUT_DOWNLOAD_REMOTE_FILE { public uint dwSize; public uint dwMaxFileBufLen; public IntPtr pstFileBuf; public uint dwRetFileBufLen; public byte[] byReserved; }

    public static class NETClient
    {
        const string Missing = "The Dahua device SDK is not installed on this computer.";
        static string lastError = "";

        static T Fail<T>(T value) { lastError = Missing; return value; }

        /// <summary>
        /// Init ignores the disconnect callback, the user value and the network parameters, so
        /// nothing is ever registered. The Dahua SDK keeps this callback to report dropped device
        /// connections.
        /// </summary>
        public static bool Init(fDisConnectCallBack cbDisConnect, IntPtr dwUser, object stuNetParam) { return Fail(false); }
        /// <summary>
        /// The reconnect callback is dropped and only the missing-SDK message is recorded. The SDK
        /// keeps this callback to report restored connections.
        /// </summary>
        public static void SetAutoReconnect(fHaveReConnectCallBack cbAutoConnect, IntPtr dwUser) { Fail(0); }
        /// <summary>
        /// Cleanup does nothing here and leaves lastError as it was. The SDK releases its resources
        /// in Cleanup.
        /// </summary>
        public static void Cleanup() { }
        public static string GetLastError() { return lastError; }
        public static IntPtr LoginWithHighLevelSecurity(string ip, ushort port, string user, string password, EM_LOGIN_SPAC_CAP_TYPE type, IntPtr param, ref NET_DEVICEINFO_Ex info) { return Fail(IntPtr.Zero); }
        public static bool Logout(IntPtr loginId) { return Fail(false); }
        public static bool QueryDeviceTime(IntPtr loginId, ref NET_TIME time, int waitTime) { return Fail(false); }
        public static bool FindRecord(IntPtr loginId, EM_NET_RECORD_TYPE type, object condition, Type conditionType, ref IntPtr finder, int waitTime) { return Fail(false); }
        public static int FindNextRecord(IntPtr finder, int maxCount, ref int returned, ref List<object> records, Type recordType, int waitTime) { return Fail(-1); }
        public static bool FindRecordClose(IntPtr finder) { return Fail(false); }
        public static IntPtr FindFile(IntPtr loginId, EM_FILE_QUERY_TYPE type, object query, Type queryType, int waitTime) { return Fail(IntPtr.Zero); }
        public static int FindNextFile(IntPtr finder, int maxCount, List<object> files, Type fileType, int waitTime) { return Fail(-1); }
        public static bool FindClose(IntPtr finder) { return Fail(false); }
        public static bool DownloadRemoteFile(IntPtr loginId, ref NET_IN_DOWNLOAD_REMOTE_FILE input, ref NET_OUT_DOWNLOAD_REMOTE_FILE output, int waitTime) { return Fail(false); }
        /// <summary>
        /// The callback is never stored or called, so no traffic event ever reaches the analyzer
        /// callback in this stub.
        /// </summary>
        public static IntPtr RealLoadPicture(IntPtr loginId, int channel, uint eventType, bool needPicture, fAnalyzerDataCallBack callback, IntPtr user, IntPtr reserved) { return Fail(IntPtr.Zero); }
        public static bool StopLoadPic(IntPtr analyzerHandle) { return Fail(false); }
    }
}
