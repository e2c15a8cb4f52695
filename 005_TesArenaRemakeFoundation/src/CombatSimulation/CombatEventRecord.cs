namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// One line of the combat trace: which event, who acted on whom, the RNG draw it used, the
    /// formula with its inputs and output, and the health and death/removal state it left.
    /// </summary>
    public sealed class CombatEventRecord
    {
        public string ScenarioId { get; set; }
        public string RunId { get; set; }
        public int EventSequence { get; set; }
        public int SimulationTick { get; set; }
        public string EventType { get; set; }
        public string ActorId { get; set; }
        public string TargetId { get; set; }
        public string Command { get; set; }
        public uint? RngStateBefore { get; set; }
        public int? RngValueConsumed { get; set; }
        public uint? RngStateAfter { get; set; }
        public string FormulaIdentifier { get; set; }
        public string FormulaInputs { get; set; }
        public string FormulaOutput { get; set; }
        public int? HealthBefore { get; set; }
        public int? HealthAfter { get; set; }
        public bool DeathState { get; set; }
        public bool RemovalState { get; set; }
        public string AuthorityReference { get; set; }
    }
}
