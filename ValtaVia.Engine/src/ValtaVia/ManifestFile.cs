namespace ValtaVia;

using System;
using Downloads.Engine;

/// <summary>One downloadable file: the engine's <see cref="DownloadItem"/> plus its catalog identity.</summary>
public sealed record ManifestFile(
    string Url,
    long? Size,
    string Md5,
    string Collection,
    string Version,
    string Path)
    : DownloadItem(Url, Size, Md5, Path);
