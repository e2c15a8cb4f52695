namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// One of the original game's eighteen classes: its registry id, original number and name,
    /// the full class code byte the original stores, and whether the class may cast spells.
    /// </summary>
    public sealed record ArenaClassDefinitionV01(
        string StableId,
        int OriginalId,
        string OriginalName,
        byte FullClassCode,
        bool SpellCapable)
    {
        /// <summary>
        /// The class's experience base from which the level thresholds are derived.
        /// </summary>
        public long ExperienceThresholdSeed { get; init; }
    }
}
