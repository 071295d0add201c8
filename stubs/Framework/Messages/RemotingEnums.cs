// Replacement for the maker's library (Util.Remoting, util_AppConfig): the remoting message kinds the
// maker's applications exchange, and the chat-active setting of the main product.
namespace Util.Remoting
{
    public enum eRemoting_Message
    {
        None = 0,
        PAFunnelEvent,
        AutoActivationEvent,
        CommandEvent,
        ActivationEvent,
        ChatAppCommandEvent,
        Remote_WebNotifEvent,
        SmcMouseOverCounter,
        SmcBuyNowTimestamp,
    }
}

namespace util_AppConfig
{
    public enum eChatActive
    {
        NotSet = 0,
        WhenActivated,
        Never,
        Hidden,
        Blocked,
        Always,
    }
}
