using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// A mod's manifest: id, name, version and author, the content domains it touches, the mods it needs (with version bounds), the mods it
/// cannot run with, ordering hints, the script assembly and entry type if it has one, and the
/// capabilities its script may use.
/// </summary>
public sealed class ArenaModManifestV01
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Version { get; set; } = "";
    public string Author { get; set; } = "";
    public List<ArenaModDomainV01> Domains { get; set; } = new();
    public List<ArenaModDependencyV01> Dependencies { get; set; } = new();
    public List<string> Conflicts { get; set; } = new();
    public List<string> LoadAfter { get; set; } = new();
    public List<string> LoadBefore { get; set; } = new();
    public string EntryAssembly { get; set; }
    public string EntryType { get; set; }
    public List<ArenaModCapabilityV01> Capabilities { get; set; } = new();
}
