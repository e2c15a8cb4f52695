namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// Effect ids of the original effect table that the rules refer to by name; the value is the
/// effect's byte id in ArenaActiveSpellEffectV01.EffectId. ElementResistance is effect 10 (the lava
/// hazard reads its fire subtype as fire protection). ApplyDisease is the condition effect whose
/// ElementId is the condition subtype (0 disease, 1 poison, 2 paralysis, 3 curse).
/// </summary>
public enum ArenaSpellEffectKindV01 : byte
{
    ApplyDisease = 0,
    ElementResistance = 10,
}
