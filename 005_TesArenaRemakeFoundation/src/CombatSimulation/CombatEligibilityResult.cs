namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Whether an attack may be resolved, with the reason code and the measured distance and
    /// facing.
    /// </summary>
    public sealed class CombatEligibilityResult
    {
        public bool Eligible { get; set; }
        public string Reason { get; set; }
        public double Distance { get; set; }
        public double FacingDot { get; set; }
    }
}
