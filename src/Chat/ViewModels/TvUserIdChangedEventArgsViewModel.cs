/*
 * Data contract serialized as TvUserIdChangedEventArgs, with a single string member that appears
 * as Id in the serialized output.
 */
using System.Runtime.Serialization;
using Util.Scripting.JavaScript;

namespace Chat.ViewModels
{
	[JsDataClass("TvUserIdChangedEventArgs")]
	[DataContract(Name = "TvUserIdChangedEventArgs")]
	[JsGeneratorIgnore]
	public sealed class TvUserIdChangedEventArgsViewModel
	{
		#region 属性变量定义

		[DataMember(Name = "Id")] public string Id { get; set; }

		#endregion
	}
}
