/*
 * Declares contracts and enum key sets; none of it holds behavior. The Notifications namespace has
 * an internal path-reporting interface, a load-phase enum and IChatBridge, the chat contract. The
 * TrayAgent namespace has enums tagged with resource attributes for colors, floats, icons, sizes,
 * sounds, strings and menu titles, plus panel type, screen position and display effect.
 */
using System;

using Util;
using Util.ResourceManagement;

namespace Notifications
{
    internal interface IPathRegistry
    {
        void ReportUrlOpened(string url);
        void ReportClosedByUser(string url);
        void Dismiss(string message);
    }

    /// <summary>
    /// Idle is declared first, so it has value 0 and is the default of an unassigned LoadPhase.
    /// </summary>
    internal enum LoadPhase
    {
        Idle,
        Loading,
        Ready,
        Failed,
        Retrying,
        Done
    }

    /// <summary>
    /// Groups window commands, user and chat-state queries, message fetching and sending, change
    /// events, four log levels, a stored phone value and app version and config strings into one
    /// contract.
    /// </summary>
    public interface IChatBridge
    {
        void Close();
        void Maximize();
        void Handshake();
        void NavigateTo(string target);

        TrayAgent.JsApi.UserInfo CurrentUser { get; }
        TrayAgent.JsApi.ChatState CurrentChatState { get; }

        TrayAgent.JsApi.MessageInfo[] GetUnreadMessages();
        /// <summary>
        /// The call takes both a count and a message id, so callers must supply both values.
        /// </summary>
        TrayAgent.JsApi.MessageInfo[] GetMessagesAfter(int count, long fromMessageId);
        void SendMessage(TrayAgent.JsApi.MessageInfo message);

        event System.EventHandler<ChatMessageEventArgs> MessageReceived;
        event System.EventHandler<ChatStateChangedEventArgs> StateChanged;
        /// <summary>
        /// This event carries plain EventArgs and no count, so a handler has to ask the bridge for
        /// the new unread state.
        /// </summary>
        event System.EventHandler<System.EventArgs> UnreadMessageCountChanged;

        void CustomerMessageHistoryDone(object messages);
        void LogInfo(string value);
        void LogWarn(string value);
        void LogDebug(string value);
        void LogError(string value);

        bool VerboseLogging { get; }

        /// <summary>
        /// SavePhone and GetPhone are the setter and getter pair for one stored phone string.
        /// </summary>
        void SavePhone(string phone);
   
        string GetPhone();
        string AppVersion { get; }
        string AppConfig { get; }
    }
}

namespace TrayAgent
{
    /// <summary>
    /// Each enum below carries an attribute naming its resource kind; its members act only as keys,
    /// identified by name and by declaration order.
    /// </summary>
    [ResourceColors]
    internal enum Colors
    {
        Background,
        NotificationBorder,
        ButtonTextOver,
        ButtonTextOut,
        MessageText,
        MessageTitle,
    }

    [ResourceFloats]
    internal enum   Floats
    {
        NotificationWindowYAdjustment,
        NotificationWindowXAdjustment,
        CornerRadius,
        AppearAnimationDuration,
        WaitingBeforeClose,
        LongShowNotificationPeriod,
        FadeAnimationDuration,
        MessageMargin,
        MessageVerticalMarginWithImage,
        MessageHorizontalMarginWithImage,
        BorderWidthMouseInside,
        BorderWidthMouseOut
    }

    [ResourceImages]
    public enum Icons
    {
        AppMacshinyImage,
        WarningIcon,
        AlertImage,
        TrayIcon,
        AlternativeTrayIcon,
        TrashImage,
        QuitButtonOver,
        QuitButtonOut,
        WhiteButtonOver,
        WhiteButtonOut,
    }

    [ResourceSizes]
    internal enum Sizes
    {
        DefaultMessageSize,
        SmallMessageSize,
        MiddleMessageSize,
        LargeMessageSize,
        DefaultTitleSize,
        LargeTitleSize,
        DefaultPanelSize
    }

    [ResourceStrings]
    internal enum Sounds
    {
        Arpeggio
    }

    [ResourceStrings]
    internal enum Strings
    {
        /// <summary>
        /// Keys come in Title and Message pairs, one pair per notification, followed by the button
        /// caption keys on the last line.
        /// </summary>
        TrashTitle, TrashMessage,
        SeveralAppsMovedToTrashTitle, SeveralAppsMovedToTrashMessage,
        RunProgramTitle, RunProgramMessage,
        ToolExpiredTitle, ToolExpiredMessage,
        BigTrashSizeTitle, BigTrashSizeMessage,
        DaysLeftToActivateTitle, DaysLeftToActivateMessage,
        BuyLicenseTitle, BuyLicenseMessage,
        LowDiskSpaceTitle, LowDiskSpaceMessage,
        CriticallyLowDiskSpaceTitle, CriticallyLowDiskSpaceMessage,
        ActivateSuggestionTitle, ActivateSuggestionMessage,
        UpdateAvailableTitle, UpdateAvailableMessage,
        SubmitButtonTitleLaunch, SubmitButtonTitleActivate, SubmitButtonTitleBuy, CancelButtonTitleCancel
    }


    [ResourceStyledStrings]
    internal enum StyledStrings
    {
        /// <summary>
        /// Button keys come in Over and Out pairs; Title and Message close the list without such a
        /// pair.
        /// </summary>
        LaunchOver, LaunchOut, 
        ActivateOver, ActivateOut, 
        BuyOver, BuyOut,
        CancelOver, CancelOut, 
        DonotShowAgainOver, DonotShowAgainOut,
        CloseOver, CloseOut, 
        Title, Message
        
    }

    [ResourceStrings]
    internal enum MenuTitles
    {
        Open, Feedback, Chat, DebugNotifications, Uninstall
    }

    [Serializable]
    internal enum NotificationPanelType
    {
        /// <summary>
        /// Both values are set explicitly, so adding or reordering members does not change what 0
        /// and 1 mean.
        /// </summary>
        Default = 0,
        MultiButtonOld = 1
    }

    [Serializable]
    public enum DisplayPosition
    {
        /// <summary>
        /// Center is declared first and gets value 0, the default for an unassigned
        /// DisplayPosition.
        /// </summary>
        Center,
        TopRight,
        TopLeft,
        BottomRight,
        BottomLeft,
        Right
    }

    [Serializable]
    public enum DisplayEffect
    {
        None = 0,
        FadeIn = 1,
        FadeOut = 2,
        /// <summary>
        /// The values 1, 2 and 4 each use a separate bit, so FadeIn | Splash yields 5, which no
        /// single member equals.
        /// </summary>
        Splash = 1 << 2,
    };
}
