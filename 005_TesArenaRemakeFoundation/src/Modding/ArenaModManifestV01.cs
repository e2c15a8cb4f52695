using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// A mod's manifest: id, name and version, the mods it needs (with version bounds), the mods it
/// cannot run with, ordering hints, and the entry type of its script assembly if it has one.
/// </summary>
public sealed class ArenaModManifestV01
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public List<ArenaModDependencyV01> Dependencies { get; set; } = new();
    public List<string> Conflicts { get; set; } = new();
    public List<string> LoadAfter { get; set; } = new();
    public List<string> LoadBefore { get; set; } = new();
    public string EntryType { get; set; }
}
