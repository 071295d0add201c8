// Replacement for the maker's library (Util.Cyan): messages FROM the main product. The maker's remoting
// and GS services are not here; the console of the MonoMac stand-in delivers them instead, on the main
// loop, to the application's handlers:
//   remote <EventArgsType> [json]      -> HandleRemoteSettingsRecieved(main product, args)
//       e.g. remote ChatActive_EventArgs {"ChatActive":"Always","qaScreenshots":3}
//   remoting <eRemoting_Message> [json] -> HandleMessage_Remoting(message, payload)
//       e.g. remoting CommandEvent {"Key":"ConnectionStatus","Timestamp":1700000000}
//       (payload class by message: CommandEvent TeamViewerCommand_EventArgs, ActivationEvent
//       ChatActive_EventArgs, ChatAppCommandEvent ChatAppCommand_EventArgs, Remote_WebNotifEvent
//       Remote_WebNotif_EventArgs, SmcMouseOverCounter MainApp_MouseEvent_Args, PAFunnelEvent
//       PAFunnel_EventArgs, AutoActivationEvent AutoActivation_EventArgs, SmcBuyNowTimestamp none;
//       "$type" in the JSON picks a derived class)
//   gs <typeName> <json>               -> HandleRemoteMessage_GS(RemoteMessage with that serialized object)
//   gs - <text>                        -> the same with plain text (no type)
//       e.g. (a plugin of the main product finished cleaning 12 items, 1 MB):
//       gs AppEvent {"timeUtc":"2026-12-13T16:00:00Z","app":{"Name":"MainProduct","Id":1},"actor":{"$type":"PluginActorInfo","actor":"Plugin","name":"Cleaner"},"action":{"$type":"PluginActionInfo","type":"Clean","operation":"Clean","prevState":"Running","state":"Finished"},"result":{"$type":"PluginResultInfo","size":1048576,"count":12}}
// JSON: PayloadJson. Each command prints one line: `<verb>: delivered ...` or `<verb>: error: ...`.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GSClient;
using MonoMac.Host;
using Util.IO;
using Util.Remoting;
using Util.Statistics;

namespace Util.Cyan
{
    public static class MainProductConsole
    {
        static readonly Dictionary<eRemoting_Message, Type> payloadTypes = new Dictionary<eRemoting_Message, Type>
        {
            { eRemoting_Message.CommandEvent, typeof(TeamViewerCommand_EventArgs) },
            { eRemoting_Message.ActivationEvent, typeof(ChatActive_EventArgs) },
            { eRemoting_Message.ChatAppCommandEvent, typeof(ChatAppCommand_EventArgs) },
            { eRemoting_Message.Remote_WebNotifEvent, typeof(Remote_WebNotif_EventArgs) },
            { eRemoting_Message.SmcMouseOverCounter, typeof(MainApp_MouseEvent_Args) },
            { eRemoting_Message.PAFunnelEvent, typeof(PAFunnel_EventArgs) },
            { eRemoting_Message.AutoActivationEvent, typeof(AutoActivation_EventArgs) },
        };

        static CommunicableApplication application;

        public static void Register(CommunicableApplication app)
        {
            application = Check.ArgumentNotNull(app, nameof(app));
            HostConsole.Register("remote", "remote <EventArgsType> [json] a remote-settings message of the main product; e.g. remote ChatActive_EventArgs {\"ChatActive\":\"Always\",\"qaScreenshots\":3}", Remote);
            HostConsole.Register("remoting", "remoting <message> [json]  a remoting message of the main product; e.g. remoting CommandEvent {\"Key\":\"ConnectionStatus\",\"Timestamp\":1700000000}", Remoting);
            HostConsole.Register("gs", "gs <typeName|-> <json|text> a GS message of the main product; e.g. gs AppEvent {...} (README)", Gs);
        }

        static string Sender
        {
            get
            {
                string name = MainProductInfo.MainProductName;
                return string.IsNullOrEmpty(name) ? "main product" : name;
            }
        }

        static void Split(string line, out string first, out string rest)
        {
            line = (line ?? string.Empty).Trim();
            int space = line.IndexOfAny(new[] { ' ', '\t' });
            first = space < 0 ? line : line.Substring(0, space);
            rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
        }

        static void Remote(string line)
        {
            try
            {
                string typeName, json;
                Split(line, out typeName, out json);
                Type type = FindPayloadType(typeName);
                if (type == null)
                {
                    HostConsole.WriteLine("remote: error: unknown message type \"" + typeName + "\" (one of: " + string.Join(", ", PayloadTypes().Select(t => t.Name)) + ")");
                    return;
                }
                var args = (RemoteRequestEventArgs)PayloadJson.Deserialize(json, type);
                Log.Info("main product -> remote settings {0}", args);
                RequireApplication().DeliverRemoteSettings(Sender, args);
                HostConsole.WriteLine("remote: delivered " + type.Name + " " + PayloadJson.Serialize(args));
            }
            catch (Exception e)
            {
                Log.Warn("remote command failed", e);
                HostConsole.WriteLine("remote: error: " + e.Message);
            }
        }

        static void Remoting(string line)
        {
            try
            {
                string name, json;
                Split(line, out name, out json);
                eRemoting_Message message;
                if (!Enum.TryParse(name, true, out message) || !Enum.IsDefined(typeof(eRemoting_Message), message))
                {
                    HostConsole.WriteLine("remoting: error: unknown message \"" + name + "\" (one of: " + string.Join(", ", Enum.GetNames(typeof(eRemoting_Message))) + ")");
                    return;
                }
                Type type;
                object payload = null;
                if (payloadTypes.TryGetValue(message, out type))
                    payload = PayloadJson.Deserialize(json, type);
                else if (json.Length > 0)
                    payload = PayloadJson.Deserialize(json, typeof(RemoteRequestEventArgs));
                Log.Info("main product -> remoting {0} {1}", message, PayloadJson.Serialize(payload));
                object answer = RequireApplication().DeliverRemoting(message, payload);
                HostConsole.WriteLine("remoting: delivered " + message + " " + PayloadJson.Serialize(payload) + (answer == null ? string.Empty : " answer " + PayloadJson.Serialize(answer)));
            }
            catch (Exception e)
            {
                Log.Warn("remoting command failed", e);
                HostConsole.WriteLine("remoting: error: " + e.Message);
            }
        }

        static void Gs(string line)
        {
            try
            {
                string typeName, body;
                Split(line, out typeName, out body);
                if (typeName.Length == 0)
                {
                    HostConsole.WriteLine("gs: error: usage: gs <typeName|-> <json|text>");
                    return;
                }
                SerializedData data = typeName == "-" ? SerializedData.Create(body) : SerializedData.Create(typeName, body);
                var message = new RemoteMessage(Sender, data);
                Log.Info("main product -> GS {0}", message);
                RequireApplication().DeliverGs(message);
                HostConsole.WriteLine("gs: delivered " + (data.TypeName ?? "text") + " (" + body.Length + " chars)");
            }
            catch (Exception e)
            {
                Log.Warn("gs command failed", e);
                HostConsole.WriteLine("gs: error: " + e.Message);
            }
        }

        static CommunicableApplication RequireApplication()
        {
            if (application == null)
                throw new InvalidOperationException("no application is running");
            return application;
        }

        static IEnumerable<Type> PayloadTypes()
        {
            return typeof(RemoteRequestEventArgs).Assembly.GetTypes()
                .Where(t => typeof(RemoteRequestEventArgs).IsAssignableFrom(t) && !t.IsAbstract && t != typeof(RemoteRequestEventArgs))
                .OrderBy(t => t.Name);
        }

        static Type FindPayloadType(string name)
        {
            return PayloadTypes().FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
