namespace Downloads.Engine
{
    using global::System.Collections.Generic;
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(Dictionary<string, string>))]
    internal sealed partial class StateJson : JsonSerializerContext
    {
    }
}
