namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Weapon of the scenario; damage is rolled inclusively between DamageMinimum and
    /// DamageMaximum.
    /// </summary>
    public sealed class CombatWeaponFixture
    {
        public string FixtureId { get; set; }
        public string DisplayName { get; set; }
        public int DamageMinimum { get; set; }
        public int DamageMaximum { get; set; }
        public string AuthorityReference { get; set; }

        /// <summary>
        /// Copies the fixture so a run can never change the definition it started from.
        /// </summary>
        public CombatWeaponFixture Clone()
        {
            return (CombatWeaponFixture)MemberwiseClone();
        }
    }
}
