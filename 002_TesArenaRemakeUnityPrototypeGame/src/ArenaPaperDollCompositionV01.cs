using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// What the paper doll shows: the body and head of this race, sex and portrait, then the layers
/// (clothing, armour, weapons) in drawing order.
/// </summary>
public sealed record ArenaPaperDollCompositionV01(
    int RaceId,
    int PortraitIndex,
    bool Female,
    IReadOnlyList<ArenaPaperDollLayerV01> Layers);
