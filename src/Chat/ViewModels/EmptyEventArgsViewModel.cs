/*
 * Data contract with no members, serialized as EmptyEventArgs, so it produces an object with no
 * fields.
 */
using System.Runtime.Serialization;
using Util.Scripting.JavaScript;

namespace Chat.ViewModels
{
	[JsDataClass("EmptyEventArgs")]
	[DataContract(Name = "EmptyEventArgs")]
	[JsGeneratorIgnore]
	public sealed class EmptyEventArgsViewModel
	{
	}
}
