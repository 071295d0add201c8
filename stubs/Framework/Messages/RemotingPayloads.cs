// Replacement for the maker's library (Util.Statistics): the settings and events the main product sends
// to the agent (remote settings, remoting messages). Plain data; on this machine they arrive from the
// console (`remote <Type> <json>`, `remoting <message> <json>`, see MainProductConsole) as JSON objects
// whose member names are the C# names below.
using System;

namespace Util.Statistics
{
    // Base of every remote-settings message (CommunicableApplication.HandleRemoteSettingsRecieved).
    [Serializable]
    public class RemoteRequestEventArgs : EventArgs
    {
        public override string ToString()
        {
            return GetType().Name + " " + Util.Remoting.PayloadJson.Serialize(this);
        }
    }

    // The QA statistics flag of the product was switched on: the agent reads its options again.
    [Serializable]
    public class IsStatsQA_EventArgs : RemoteRequestEventArgs
    {
        public bool IsStatsQA { get; set; }
    }

    // A notification configuration to fetch: Url is an http(s) URL or a file path.
    [Serializable]
    public class NotifXML_EventArgs : RemoteRequestEventArgs
    {
        public string Url { get; set; }
    }

    // A web notification: its id (only ever larger ids are shown) and the page to show.
    [Serializable]
    public class Remote_WebNotif_EventArgs : RemoteRequestEventArgs
    {
        public long Id { get; set; }

        public string ContentUrl { get; set; }
    }

    // Whether the chat is offered, and how many QA screenshots the chat window may take.
    [Serializable]
    public class ChatActive_EventArgs : RemoteRequestEventArgs
    {
        public util_AppConfig.eChatActive ChatActive { get; set; }

        public int qaScreenshots { get; set; }
    }

    // A TeamViewer command, stamped by the product (a command runs once: only newer stamps run).
    [Serializable]
    public class TeamViewerCommand_EventArgs : RemoteRequestEventArgs
    {
        public Util.Native.TeamViewerCommand Key { get; set; }

        public long Timestamp { get; set; }
    }

    // The product's purchase funnel reached a step; SerialNumber is the product's serial.
    [Serializable]
    public class PAFunnel_EventArgs : RemoteRequestEventArgs
    {
        public string SerialNumber { get; set; }
    }

    // The product was activated automatically with this serial number.
    [Serializable]
    public class AutoActivation_EventArgs : RemoteRequestEventArgs
    {
        public string SerialNumber { get; set; }
    }

    // A command of the main product for the agent's chat window.
    [Serializable]
    public class ChatAppCommand_EventArgs : RemoteRequestEventArgs
    {
        public string Command { get; set; }

        public string Argument { get; set; }
    }

    // The last mouse event the main product saw (UTC), if any.
    [Serializable]
    public class MainApp_MouseEvent_Args : RemoteRequestEventArgs
    {
        public DateTime? LastMouseEvent { get; set; }
    }
}
