using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// One spell: its name, original id, target, element, cost, behaviour flags and effect slots.
/// </summary>
public sealed class ArenaSpellDefinitionV01
{
    public int BehaviorFlagsHigh { get; set; }
    public int BehaviorFlagsLow { get; set; }
    public List<ArenaSpellEffectSlotV01> Effects { get; set; } = new();
    public ArenaSpellElementV01 Element { get; set; }
    public byte OriginalId { get; set; }
    public string OriginalName { get; set; } = "";
    public int StoredPointCost { get; set; }
    public ArenaSpellTargetV01 Target { get; set; }
}
