/*
 * Builds event messages. The data object is serialized to JSON as the body, and the load phase is
 * mapped through a fixed table to the string used as the subtype.
 */
using System;
using System.Collections.Generic;
using TrayAgent.JsApi;
using ChatC = Chat.ViewModels;

namespace Notifications
{
	/// <summary>
	/// Js转换器
	/// </summary>
	internal static class EventMessageFactory
	{
		#region 变量声明

		/// <summary>
		/// The table has one entry for each of the six phases listed, and its names are read from
		/// the string pool once, when the class is first used.
		/// </summary>
		private static readonly Dictionary<LoadPhase, string> eventNames = new Dictionary<LoadPhase, string>
		{
			{LoadPhase.Idle, StringPool.ReadPooledString(44549)},
			{LoadPhase.Done, StringPool.ReadPooledString(44576)},
			{LoadPhase.Loading, StringPool.ReadPooledString(44605)},
			{LoadPhase.Ready, StringPool.ReadPooledString(44620)},
			{LoadPhase.Failed, StringPool.ReadPooledString(44653)},
			{LoadPhase.Retrying, StringPool.ReadPooledString(44704)}
		};

		#endregion

		#region 转换

		/// <summary>
		/// 转换
		/// </summary>
		public static MessageInfo CreateEventMessage(object data, LoadPhase eventType)
		{
			// Null data is rejected before any serialization takes place.
			Util.Check.ArgumentNotNull(data, StringPool.ReadPooledString(44544));
			return new MessageInfo
			{
				Type = MessageType.Event,
				SubType = GetEventName(eventType),
				Body = Util.Net.JsonHelper.Serialize(data)
			};
		}

		#endregion

		#region 获取事件名称

		/// <summary>
		/// 获取事件名称
		/// </summary>
		private static string GetEventName(LoadPhase eventType)
		{
			// For a phase that has no entry in the table, the dictionary indexer throws
			// KeyNotFoundException instead of returning null.
			return EventMessageFactory.eventNames[eventType];
		}

		#endregion
	}
}
