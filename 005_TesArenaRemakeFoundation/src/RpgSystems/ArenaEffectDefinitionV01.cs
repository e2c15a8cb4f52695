using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// One spell effect of the original effect table with the subtypes the spellmaker offers for
    /// it; an effect without subtypes cannot be chosen in the spellmaker.
    /// </summary>
    public sealed record ArenaEffectDefinitionV01(
        string StableId,
        byte OriginalId,
        string OriginalName,
        IReadOnlyList<ArenaSpellmakerSubtypeDefinitionV01> Subtypes)
    {
        /// <summary>Whether the spellmaker asks for the spell's element when this effect is chosen.</summary>
        public bool ElementSelectorRequired { get; init; }
    }
}
