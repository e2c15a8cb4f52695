namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Damage roll of a hit; on a miss Occurred stays false and no roll is consumed.
    /// </summary>
    public sealed class CombatDamageResolution
    {
        public bool Occurred { get; set; }
        public ushort RandomRawValue { get; set; }
        public int Damage { get; set; }
    }
}
