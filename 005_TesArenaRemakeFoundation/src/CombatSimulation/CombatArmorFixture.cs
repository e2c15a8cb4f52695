namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Armor of the scenario's target; it acts only through EffectiveArmorClass in the hit
    /// threshold.
    /// </summary>
    public sealed class CombatArmorFixture
    {
        public string FixtureId { get; set; }
        public string DisplayName { get; set; }
        public int EffectiveArmorClass { get; set; }
        public bool IsBoundedEffectiveFixture { get; set; }
        public string AuthorityReference { get; set; }

        /// <summary>
        /// Copies the fixture so a run can never change the definition it started from.
        /// </summary>
        public CombatArmorFixture Clone()
        {
            return (CombatArmorFixture)MemberwiseClone();
        }
    }
}
