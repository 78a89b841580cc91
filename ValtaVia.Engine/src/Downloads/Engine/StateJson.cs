using System.Text.Json.Serialization;

namespace Downloads.Engine;

[JsonSerializable(typeof(Dictionary<string, string>))]
internal sealed partial class StateJson : JsonSerializerContext
{
}
