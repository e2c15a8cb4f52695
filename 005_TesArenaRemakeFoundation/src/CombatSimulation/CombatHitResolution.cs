namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Hit roll and the two chances it was compared with; Hit is RandomRangeValue below
    /// EffectiveThreshold.
    /// </summary>
    public sealed class CombatHitResolution
    {
        public ushort RandomRawValue { get; set; }
        public int RandomRangeValue { get; set; }
        public int ChanceOne { get; set; }
        public int ChanceTwo { get; set; }
        public int EffectiveThreshold { get; set; }
        public int ArmorApplications { get; set; }
        public bool Hit { get; set; }
    }
}
