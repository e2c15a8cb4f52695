namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Frozen input of a combat scenario: the two actors, the weapon and armor fixtures, the
    /// eligibility limits and the RNG seed, with the references the values come from.
    /// </summary>
    public sealed class CombatScenarioDefinition
    {
        public string ScenarioId { get; set; }
        public string ScenarioVersion { get; set; }
        public string[] AuthorityReferences { get; set; }
        public CombatActorState Player { get; set; }
        public CombatActorState Enemy { get; set; }
        public CombatWeaponFixture Weapon { get; set; }
        public CombatArmorFixture Armor { get; set; }
        public double AttackRange { get; set; }
        public double MinimumFacingDot { get; set; }
        public string RngAlgorithm { get; set; }
        public string RngVersion { get; set; }
        public uint RngSeed { get; set; }
        public string[] ExpectedRngConsumptionOrder { get; set; }
        public string ResetState { get; set; }
        public string[] KnownLimitations { get; set; }
    }
}
