/*
 * Reads incoming messages as AppEvent objects and passes each one on to subscribers as an
 * AppEventReceived event carrying an AppEventArgs. HandleMessage asks the MessageCommunicator
 * base, through TryReceiveMessage, to read the message as the AppEvent type. It logs the event's
 * actor and action types, then raises the event on this receiver.
 */
using System;

using GSClient;
using BellaRio.AppEvents;

using Util;
using Util.Cyan;
using Util.IO;
using Util.ApplicationManagement;

namespace Notifications
{
    #region EventArgs

    public sealed class AppEventArgs : EventArgs
    {
        readonly AppEvent _appEvent;

        /// <summary>
        /// Throws through Check.ArgumentNotNull when appEvent is null, so AppEvent is never null on
        /// a constructed instance.
        /// </summary>
        public AppEventArgs(AppEvent appEvent)
        {
            Check.ArgumentNotNull(appEvent, nameof(appEvent));
            _appEvent = appEvent;
        }

        public AppEvent AppEvent { get { return _appEvent; } }
    }

    #endregion

    #region AppEventReceiver

    public sealed class AppEventReceiver : MessageCommunicator<AppEvent>
    {
        /// <summary>
        /// Private, so it is used only to build the shared Instance, which sends through
        /// MessageSender.Dummy.
        /// </summary>
        AppEventReceiver () : base (MessageSender.Dummy)
        {
        }

        public AppEventReceiver (CommunicableApplication app, CyanProductInfo productInfo) :
            base (app, productInfo)
        {
        }

        /// <summary>
        /// Name of the AppEvent type, passed to TryReceiveMessage to pick out AppEvent messages.
        /// </summary>
        static readonly string MessageType = typeof (AppEvent).Name;

        public static readonly AppEventReceiver Instance = new AppEventReceiver ();

        public event EventHandler<AppEventArgs> AppEventReceived;

        /// <summary>
        /// Returns true only when the message was read as an AppEvent and the handlers were raised;
        /// any exception, including one thrown by a handler, is logged and returns false.
        /// </summary>
        public bool HandleMessage (object message)
        {
            try
            {
                AppEvent appEvent = null;
                if (!TryReceiveMessage (message, MessageType, out appEvent))
                    return false;

                Log.Debug (nameof (HandleMessage), appEvent.Actor.Type, appEvent.Action.Type);

                OnAppEventReceived (appEvent);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error ($"{nameof (AppEventReceiver)}::{nameof (HandleMessage)}", ex);
                return false;
            }
        }

        void OnAppEventReceived (AppEvent appEvent)
        {
            var appEventArgs = new AppEventArgs (appEvent);
            appEventArgs.Raise (this, ref AppEventReceived);
        }
    }

    #endregion
}
