/*
 * Builds a tree from manifest file paths, one node per path segment, with each file attached to
 * its final node under its version; selection then gathers the files of chosen nodes and versions
 * and returns them in manifest order.
 */
namespace ValtaVia;

using System;
using System.Linq;
using System.Collections.Generic;

public sealed class CatalogNode
{
    private readonly CatalogNode? _parent;
    private readonly List<CatalogNode> _children = new();
    private readonly Dictionary<string, ManifestFile> _byVersion = new(StringComparer.Ordinal);

    internal CatalogNode(string name, string key, CatalogNode? parent) { Name = name; Key = key; _parent = parent; }

    public string Name { get; }
    public string Key { get; }
    public IReadOnlyList<CatalogNode> Children => _children;
    public bool IsRecording => _byVersion.Count > 0;
    public IReadOnlyDictionary<string, ManifestFile> Files => _byVersion;

    public IEnumerable<CatalogNode> Recordings()
    {
        if (IsRecording) yield return this;
        // Pre-order walk, so a node is yielded before its descendants.
        foreach (var c in _children) foreach (var r in c.Recordings()) yield return r;
    }

    internal CatalogNode Child(string name)
    {
        var key = Key.Length == 0 ? name : Key + "/" + name;
        // Names match case-insensitively, so the first spelling seen fixes the node's Name and
        // Key.
        var existing = _children.Find(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null) return existing;
        var n = new CatalogNode(name, key, this);
        _children.Add(n);
        return n;
    }
    /// <summary>
    /// A later file with the same version on this node replaces the earlier one.
    /// </summary>
    internal void Add(ManifestFile f) => _byVersion[f.Version] = f;
}

public static class CatalogTree
{
    public static CatalogNode Build(Manifest m)
    {
        var root = new CatalogNode("", "", null);
        foreach (var f in m.Files)
        {
            var seg = f.Path.Split('/');
            var n = root;
            // Segment 0 is skipped: "a/b/c" yields nodes b and c, and a path without '/' lands on
            // the root.
            for (var i = 1; i < seg.Length; i++) n = n.Child(seg[i]);
            n.Add(f);
        }
        return root;
    }

    public static IReadOnlyList<ManifestFile> Files(Manifest m,
        IEnumerable<CatalogNode> recordings, IReadOnlyCollection<string> versions)
    {
        var set = new HashSet<ManifestFile>(ReferenceEqualityComparer.Instance);
        foreach (var n in recordings)
            foreach (var v in versions)
                if (n.Files.TryGetValue(v, out var f)) set.Add(f);
        // Filtering m.Files by reference keeps manifest order and yields each file once even when
        // selections overlap.
        return m.Files.Where(set.Contains).ToList();
    }
}
