namespace ValtaVia
{
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase, ReadCommentHandling = global::System.Text.Json.JsonCommentHandling.Skip)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::ValtaVia.Manifest))]
    internal sealed partial class ManifestJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
