/*
 * Data contract serialized as TvCommandStatusChangedEventArgs that pairs a command with its
 * status, both as strings under data member names matching the properties.
 */
using System.Runtime.Serialization;
using Util.Scripting.JavaScript;

namespace Chat.ViewModels
{
	[JsDataClass("TvCommandStatusChangedEventArgs")]
	[DataContract(Name = "TvCommandStatusChangedEventArgs")]
	[JsGeneratorIgnore]
	public sealed class TvCommandStatusChangedEventArgsViewModel
	{
		#region 属性变量定义

		[DataMember(Name = "Status")] public string Status { get; set; }

		[DataMember(Name = "Command")] public string Command { get; set; }

		#endregion
	}
}
