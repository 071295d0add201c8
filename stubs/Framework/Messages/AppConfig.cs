// Replacement for the maker's library (util_AppConfig): the keys of the app events the agent reports to
// the web pages it opens, and the client/server definitions they use (time stamps, parameter encoding).
using System;
using System.Text;

namespace util_AppConfig
{
    public enum AppEvent_KeyId
    {
        None = 0,
        Learning_Platform_Info,
        Notification_Disk_Info,
        Notification_Memory_Info,
        Notification_Mounted_Volume_Info,
        Notification_Network_Adapter_Info,
    }

    public static class ServerClient_Definitions
    {
        static readonly DateTime Epoch2016 = new DateTime(2016, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Whole seconds since 2016-01-01 00:00 UTC.
        public static int GetTimeStamp_Seconds_2016b()
        {
            return (int)(DateTime.UtcNow - Epoch2016).TotalSeconds;
        }

        // A JSON text as a query parameter value: its UTF-8 bytes in base64 (the caller URL-encodes it).
        public static string EncodeJsonParam(string json)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json ?? string.Empty));
        }

        // The query parameter an app event's JSON goes in ("ae_<key>="; the caller adds the "&"), or null for a key without one.
        public static string Get_ValuePrefix_AppEvent_Json(AppEvent_KeyId keyId)
        {
            if (keyId == AppEvent_KeyId.None || !Enum.IsDefined(typeof(AppEvent_KeyId), keyId))
                return null;
            return "ae_" + keyId + "=";
        }
    }
}
