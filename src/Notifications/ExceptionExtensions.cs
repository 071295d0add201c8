/*
 * Turns an exception into an event message by putting its message and an optional comment into an
 * AppExceptionEventArgs payload, which is sent with the LoadPhase.Idle subtype.
 */
using System;
using Chat.ViewModels;
using TrayAgent.JsApi;

namespace Notifications
{
	/// <summary>
	/// ExceptionExtensions
	/// </summary>
	internal static class ExceptionExtensions
	{
		/// <summary>
		/// 转换
		/// </summary>
		public static MessageInfo ToMessageInfo(this Exception exception, string comment = null)
		{
			// A null exception throws here when Message is read. Because the exception text is
			// empty, only the message and the comment reach the serialized body.
			var args = new AppExceptionEventArgsViewModel
			{
				Message = exception.Message,
				Comment = comment,
				Exception = string.Empty
			};
			return EventMessageFactory.CreateEventMessage(args, LoadPhase.Idle);
		}
	}
}
