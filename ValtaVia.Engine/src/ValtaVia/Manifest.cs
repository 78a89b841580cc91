namespace ValtaVia;

using System.Collections.Generic;

/// <summary>
/// The versions manifest: the full, enumerable contents of the catalog.
/// </summary>
public sealed record Manifest(
    int SchemaVersion,
    string GeneratedAt,
    IReadOnlyList<ManifestCollection> Collections,
    IReadOnlyList<ManifestVersion> Versions,
    IReadOnlyList<ManifestFile> Files);
