namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// Removed is true only once, on the attack that killed the target.
    /// </summary>
    public sealed class CombatActorRemovalEvent
    {
        public bool Removed { get; set; }
        public bool AlreadyRemoved { get; set; }
    }
}
