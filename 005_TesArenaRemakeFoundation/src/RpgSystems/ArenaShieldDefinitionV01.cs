namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// One original shield type and its name.
    /// </summary>
    public sealed record ArenaShieldDefinitionV01(
        byte OriginalType,
        string OriginalName)
    {
        /// <summary>
        /// The armour the shield adds to the regions it covers.
        /// </summary>
        public int DefenseContribution { get; init; }
    }
}
