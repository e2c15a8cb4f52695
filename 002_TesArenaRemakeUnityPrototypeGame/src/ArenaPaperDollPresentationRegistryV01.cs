using System;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The paper doll of the character sheet: the body and head of the race, sex and portrait. The
/// item catalog carries no garment images, so equipped items add no layers and the doll shows
/// the body in its base clothing.
/// </summary>
public static class ArenaPaperDollPresentationRegistryV01
{
    public static ArenaPaperDollCompositionV01 Resolve(bool female, int raceId, int portraitIndex,
        ArenaItemRuntimeStateV01 items, ArenaItemCatalogV01 catalog)
    {
        if (raceId < 0) throw new ArgumentOutOfRangeException(nameof(raceId));
        return new ArenaPaperDollCompositionV01(raceId, Math.Clamp(portraitIndex, 0, 9), female,
            Array.Empty<ArenaPaperDollLayerV01>());
    }
}
