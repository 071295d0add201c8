/*
 * Idle condition for web notifications. The constructor requires a non-null application but does
 * not keep it, and passes only the name and conditions to the base class. The placeholder, reset
 * and active-state overrides each call straight through to the base, while ClassName returns the
 * type name.
 */
using System.Collections.Generic;
using Notifications;

namespace TrayAgent.Notifications.Triggers
{
	/// <summary>
	/// Web通知
	/// </summary>
	internal sealed class WebNotificationTrigger : IdleCondition
	{
		#region 构造方法

		/// <summary>
		/// 初始化WebNotificationTrigger类的新实例
		/// </summary>
		public WebNotificationTrigger(
			MainApplication app,
			string name,
			IEnumerable<Condition> conditions) :
			base(name, conditions)
		{
			Util.Check.ArgumentNotNull(app, nameof(app));
		}

		#endregion

		#region 类名

		/// <summary>
		/// 类名
		/// </summary>
		public override string ClassName()
		{
			// nameof produces the literal text "WebNotificationTrigger", so renaming the class
			// changes this value.
			return nameof(WebNotificationTrigger);
		}

		#endregion

		#region 获取占位符文本

		/// <summary>
		/// 获取占位符文本
		/// </summary>
		public override string GetPlaceholderText(string placeholder)
		{
			return base.GetPlaceholderText(placeholder);
		}

		#endregion

		#region 重置

		/// <summary>
		/// 重置
		/// </summary>
		public override void Reset()
		{
			base.Reset();
		}

		#endregion

		#region 是否激活状态

		/// <summary>
		/// 是否激活状态
		/// </summary>
		public override bool IsActive()
		{
			return base.IsActive();
		}

		#endregion
	}
}
