/*
 * Holds an id and a state as two strings, serialized by data contract under the name
 * TvInfoEventArgs.
 */
using System.Runtime.Serialization;
using Util.Scripting.JavaScript;

namespace Chat.ViewModels
{
  [JsGeneratorIgnore]
  [DataContract( Name = "TvInfoEventArgs" )]
  [JsDataClass( "TvInfoEventArgs" )]
  public sealed class TvInfoEventArgsViewModel
  {
    [DataMember( Name = "Id" )]
    public string Id { get; set; }

    [DataMember( Name = "State" )]
    public string State { get; set; }
  }
}
