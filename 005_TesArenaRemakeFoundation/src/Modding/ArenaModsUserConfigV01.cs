using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// The player's mod choices: which mods are enabled and the preferred load order, by mod id.
/// </summary>
public sealed class ArenaModsUserConfigV01
{
    public List<string> EnabledModIds { get; set; } = new();
    public List<string> LoadOrderIds { get; set; } = new();
}
