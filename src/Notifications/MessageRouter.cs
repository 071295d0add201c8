/*
 * Routes each message from the page by its Type: plain messages are saved to the repository for
 * history, commands are offered to the registered handlers in registration order until one claims
 * them, and events are only logged. Handlers send outgoing messages through their own
 * MessageReceived event, which the router raises again as its own, so one subscriber receives both
 * handler output and error reports built from handler exceptions.
 */
namespace Notifications {
    using System;
    using System.Collections.Generic;
    using TrayAgent.JsApi;
    using Util;
    using Util.IO;

    /// <summary>
    /// 在前端与前端消息处理器之间转发消息
    /// </summary>
    public class MessageRouter {
        /// <summary>
        /// 当需要Agent发送消息到前端时，抛出此事件
        /// </summary>
        public event EventHandler<MessageEventArgs> MessageReceived;

        private readonly MessageRepository repository;
        /// <summary>
        /// Registration order is the order in which Dispatch offers each command.
        /// </summary>
        private readonly List<CommandHandler> handlers = new List<CommandHandler>();

        public MessageRouter(MessageRepository repository) {
            Check.ArgumentNotNull(
                repository, StringPool.ReadPooledString(42604));
            this.repository = repository;
        }

        private void RaiseMessageReceived(MessageInfo message) {
            Check.ArgumentNotNull(message,
                StringPool.ReadPooledString(24488));
            var args = new MessageEventArgs(message);
            args.Raise(this, ref this.MessageReceived);
        }

        /// <summary>
        /// 增加一个前端消息处理器
        /// </summary>
        public void RegisterCommandHandler(CommandHandler handler) {
            Check.ArgumentNotNull(handler, StringPool.ReadPooledString(42352));
            // 订阅前端消息处理器对“向前端发消息请求”的事件
            handler.MessageReceived += this.OnHandlerMessageReceived;
            // A handler registered twice is subscribed twice and is offered each command twice.
            this.handlers.Add(handler);
        }

        /// <summary>
        /// 响应前端发送过来的消息，如果是命令，则交给前端消息处理器处理，
        /// 如果是消息，则保存；如果是事件，则记录警告
        /// </summary>
        public void Dispatch(MessageInfo message) {
            var type = message.Type;
            switch (type) {
                case MessageType.Message:
                    this.repository.SaveMessage(message);
                    break;
                case MessageType.Command:
                    var command = message.SubType;
                    foreach (var handler in this.handlers) {
                        try {
                            // A true result stops the loop; if every handler returns false, the
                            // command is dropped with no log entry and no reply.
                            if (handler.HandleCommand(command))
                                break;
                        }
                        catch (Exception e) {
                            // 处理过程中的异常属于前端消息处理器自身的问题，不能中断消息分发
                            var warning = String.Format(
                                StringPool.ReadPooledString(42369),
                                command);
                            Log.Warn(warning, e);
                            var error = ExceptionExtensions.ToMessageInfo(e, warning);
                            // After the error is sent, the loop goes on to the next handler, so
                            // one failing handler does not keep the others from seeing the
                            // command.
                            this.RaiseMessageReceived(error);
                        }
                    }
                    break;
                case MessageType.Event:
                    Log.Warn(StringPool.ReadPooledString(42428));
                    break;
                default:
                    // Reached only by a Type value outside the three handled members, for example
                    // an integer cast to the enum.
                    throw new InvalidOperationException(
                        String.Format(StringPool.ReadPooledString(42487), type));
            }
        }

        /// <summary>
        /// 当前端消息处理器希望向前端发送消息时处理的回调函数。
        /// </summary>
        private void OnHandlerMessageReceived(object sender, MessageEventArgs e) {
            this.RaiseMessageReceived(e.Message);
        }
    }
}
