using System.Collections.Generic;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// One container of the starting dungeon: its contents and whether it was opened or emptied.
/// </summary>
public sealed class ArenaContainerStateV01
{
    public List<ArenaInventoryStackV01> Contents { get; set; } = new();
    public bool Looted { get; set; }
    public bool Opened { get; set; }
    public string StableInstanceId { get; set; } = "";
}
