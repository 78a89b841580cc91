namespace ValtaVia;

/// <summary>One recorded collection in the versions manifest.</summary>
public sealed record ManifestCollection(string Id, string Name, string Language);
