// Replacement for the maker's library (Util.Cyan): an application that talks with the other programs of
// the maker. Outgoing messages (SendRemoteMessageAsync, SendToApp_Remoting, SendABSettings) go to the main
// product stand-in (MainProductChannel: one console line each). Incoming ones arrive from the console
// (MainProductConsole: `remote`, `remoting`, `gs`) and are handed to the overridable handlers
// HandleRemoteSettingsRecieved, HandleMessage_Remoting and HandleRemoteMessage_GS.
using System;
using System.Threading.Tasks;
using GSClient;
using Util.IO;
using Util.Remoting;
using Util.Statistics;

namespace Util.Cyan
{
    public abstract class CommunicableApplication : CyanApplication
    {
        protected CommunicableApplication(string[] args)
            : base(args)
        {
        }

        internal override void OnBeforeMainLoop()
        {
            base.OnBeforeMainLoop();
            MainProductConsole.Register(this);
        }

        // Sends serialized data to a receiver ("where") of the main product. Nothing answers here: the
        // task completes once the line is printed.
        public Task SendRemoteMessageAsync(MainProductInfo product, string where, SerializedData data, TimeSpan timeout, bool i_FireAndForget)
        {
            Check.ArgumentNotNull(product, nameof(product));
            MainProductChannel.Send("SendRemoteMessage " + PayloadQuote(where) + " " + PayloadQuote(data == null ? null : data.RawData)
                + (i_FireAndForget ? " fire-and-forget" : string.Empty));
            return Task.FromResult<object>(null);
        }

        public void SendToApp_Remoting(ProductType target, eRemoting_Message message, object payload, bool waitForReply, int retries)
        {
            MainProductChannel.Send("SendToApp_Remoting " + target + " " + message + " " + PayloadJson.Serialize(payload));
        }

        // Tells the main product the agent's A/B-test settings.
        public void SendABSettings()
        {
            MainProductChannel.Send("SendABSettings " + PayloadQuote(CyanProductInfo.ABSettings.AppConfigNumberStr));
        }

        protected virtual void HandleRemoteSettingsRecieved(object sender, RemoteRequestEventArgs args)
        {
            Log.Debug("remote settings received: {0}", args);
        }

        // Returns the answer to the sender (null: none).
        protected virtual object HandleMessage_Remoting(eRemoting_Message message, object data)
        {
            Log.Info("remoting message {0} not handled", message);
            return null;
        }

        protected virtual void HandleRemoteMessage_GS(RemoteMessage message)
        {
            Log.Debug("GS message received: {0}", message);
        }

        internal void DeliverRemoteSettings(object sender, RemoteRequestEventArgs args)
        {
            HandleRemoteSettingsRecieved(sender, args);
        }

        internal object DeliverRemoting(eRemoting_Message message, object data)
        {
            return HandleMessage_Remoting(message, data);
        }

        internal void DeliverGs(RemoteMessage message)
        {
            HandleRemoteMessage_GS(message);
        }
    }
}
