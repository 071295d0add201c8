/*
 * Data contract for an application exception, serialized as AppExceptionEventArgs, with a comment,
 * a message and exception text as strings.
 */
using System.Runtime.Serialization;
using Util.Scripting.JavaScript;

namespace Chat.ViewModels
{
	[JsDataClass("AppExceptionEventArgs")]
	[DataContract(Name = "AppExceptionEventArgs")]
	[JsGeneratorIgnore]
	public sealed class AppExceptionEventArgsViewModel
	{
		#region 属性变量定义

		[DataMember(Name = "Comment")] public string Comment { get; set; }

		[DataMember(Name = "Message")] public string Message { get; set; }

		/// <summary>
		/// ExceptionExtensions.ToMessageInfo sets this to an empty string.
		/// </summary>
		[DataMember(Name = "Exception")] public string Exception { get; set; }

		#endregion
	}
}
