using System.Globalization;

namespace TesArenaRemake.Foundation.CombatSimulation
{
    /// <summary>
    /// One attack request: who attacks whom with which weapon fixture. ToString is the command
    /// text written into every trace event of the attack.
    /// </summary>
    public sealed class CombatAttackCommand
    {
        public CombatAttackCommand(string actorId, string targetId, string weaponFixtureId)
        {
            ActorId = actorId;
            TargetId = targetId;
            WeaponFixtureId = weaponFixtureId;
        }

        public string ActorId { get; }
        public string TargetId { get; }
        public string WeaponFixtureId { get; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "ATTACK:{0}->{1}:{2}", ActorId, TargetId, WeaponFixtureId);
        }
    }
}
