/*
 * Data contract serialized as TvStateChangedEventArgs that carries a user id with the previous and
 * new state, all as plain strings under data member names matching the properties.
 */
using System.Runtime.Serialization;
using Util.Scripting.JavaScript;

namespace Chat.ViewModels
{
	[JsDataClass("TvStateChangedEventArgs")]
	[DataContract(Name = "TvStateChangedEventArgs")]
	[JsGeneratorIgnore]
	public sealed class TvStateChangedEventArgsViewModel
	{
		#region 属性变量定义

		[DataMember(Name = "UserId")] public string UserId { get; set; }

		[DataMember(Name = "OldState")] public string OldState { get; set; }

		[DataMember(Name = "NewState")] public string NewState { get; set; }

		#endregion
	}
}
