using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// A row from Arena's official <c>RACE.TXT</c>; never a descriptive lore race.
    /// </summary>
    public sealed record ArenaRaceDefinitionV01(
        string StableId,
        int OriginalId,
        string OriginalName,
        IReadOnlyList<IReadOnlyDictionary<string, byte>> VariantBaselines);
}
