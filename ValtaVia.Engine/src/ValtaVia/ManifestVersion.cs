namespace ValtaVia;


/// <summary>One known version label in the versions manifest.</summary>
public sealed record ManifestVersion(string Id, string Name, string Description);
