using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// A spell made in the spellmaker: its name, target kind, element, stored point cost, the two
/// behaviour flag bytes and up to three effect slots. It is stored as one 85-byte record.
/// </summary>
public sealed class ArenaCustomSpellSpecificationV01
{
    public string Name { get; set; } = "";
    public ArenaSpellTargetV01 Target { get; set; }
    public ArenaSpellElementV01 Element { get; set; }
    public int StoredPointCost { get; set; }
    public byte BehaviorFlagsLow { get; set; }
    public byte BehaviorFlagsHigh { get; set; }
    public List<ArenaSpellEffectSlotV01> Effects { get; set; } = new();
}
