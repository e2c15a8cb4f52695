namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// One row of the original magic item effect table: its index, name and, for rows that cast a
    /// spell directly, that spell's original id.
    /// </summary>
    public sealed record ArenaMagicEffectRowDefinitionV01(
        int RowIndex,
        string OriginalName,
        int? DirectOriginalSpellId)
    {
        /// <summary>
        /// The item family the row belongs to, as the registry names it.
        /// </summary>
        public string Family { get; init; } = string.Empty;

        public int Index => RowIndex;
    }
}
