/*
 * Data contract that carries only an error message and is serialized under the contract name
 * AppErrorEventArgs.
 */
using System.Runtime.Serialization;
using Util.Scripting.JavaScript;

namespace Chat.ViewModels
{
	[JsDataClass("AppErrorEventArgs")]
	[DataContract(Name = "AppErrorEventArgs")]
	[JsGeneratorIgnore]
	public sealed class AppErrorEventArgsViewModel
	{
		#region 属性变量定义

		[DataMember(Name = "Message")] public string Message { get; set; }

		#endregion
	}
}
