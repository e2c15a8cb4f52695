namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// One row of the original magic item effect table: its index, name and, for rows that cast a
    /// spell directly, that spell's original id.
    /// </summary>
    public sealed record ArenaMagicEffectRowDefinitionV01(
        int RowIndex,
        string OriginalName,
        int? DirectOriginalSpellId);
}
