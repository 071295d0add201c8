/*
 * Declares serializable chat enums for window state, sender, delivery status and message kind.
 * Each enum carries a JsEnum attribute whose name string equals its own type name.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Web;
using Util;
using Util.ResourceManagement;
using Util.Scripting;
using Util.Scripting.JavaScript;
using Console = Util.Console;
using ThreadState = System.Threading.ThreadState;

namespace TrayAgent.JsApi
{
    [Serializable]
    [JsEnum("ChatState")]
    public enum ChatState
    {
        /// <summary>
        /// Hidden is declared first, so it is value 0 and the default ChatState.
        /// </summary>
        Hidden,
        Visible,
        Disabled,
        Minimized
    }

    [Serializable]
    [JsEnum("MessageSenderType")]
    public enum MessageSenderType
    {
        Client,
        Support
    }

    [Serializable]
    [JsEnum("MessageStatus")]
    public enum MessageStatus
    {
        Sent,
        Seen,
        Failed
    }

    [Serializable]
    [JsEnum("MessageType")]
    public enum MessageType
    {
        /// <summary>
        /// Only Message has an explicit value. Command and Event follow as 1 and 2, so reordering
        /// them changes their numbers.
        /// </summary>
        Message=0,
        Command,
        Event
    }
}
