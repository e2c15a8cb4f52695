using System;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.PlayableRuntime
{
    /// <summary>
    /// Rest recovery. Each recovery tick (one per rested hour) restores a tenth of each maximum,
    /// at least one point, to health, magicka and stored fatigue, and raises every drained
    /// attribute one point back toward its recovery ceiling. Values never pass their maximum or
    /// ceiling. The registry is taken for the rest call's shape; the rule reads only the state.
    /// </summary>
    public static class ArenaRecoveryRuntimeV01
    {
        public const int RecoveryDivisor = 10;

        public static void Advance(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 rpg, ushort ticks)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (rpg == null) throw new ArgumentNullException(nameof(rpg));
            if (rpg.Derived == null) throw new InvalidOperationException("RPG_DERIVED_STATS_REQUIRED");
            for (int tick = 0; tick < ticks; tick++)
            {
                // A dead character does not recover.
                if (rpg.Health <= 0) return;
                rpg.Health = Restore(rpg.Health, rpg.Derived.MaximumHealth);
                rpg.Magicka = Restore(rpg.Magicka, rpg.Derived.MaximumMagicka);
                rpg.FatigueStored = Restore(rpg.FatigueStored, rpg.Derived.MaximumFatigueStored);
                foreach (string attribute in rpg.AttributeRecoveryCeilingsEncoded.Keys.ToArray())
                {
                    byte ceiling = rpg.AttributeRecoveryCeilingsEncoded[attribute];
                    if (rpg.AttributesEncoded.TryGetValue(attribute, out byte value) && value < ceiling)
                        rpg.AttributesEncoded[attribute] = (byte)(value + 1);
                }
            }
        }

        /// <summary>True when health, magicka and fatigue are full and no attribute is below its ceiling.</summary>
        public static bool IsRestComplete(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 rpg)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (rpg == null) throw new ArgumentNullException(nameof(rpg));
            if (rpg.Derived == null) throw new InvalidOperationException("RPG_DERIVED_STATS_REQUIRED");
            return rpg.Health >= rpg.Derived.MaximumHealth
                && rpg.Magicka >= rpg.Derived.MaximumMagicka
                && rpg.FatigueStored >= rpg.Derived.MaximumFatigueStored
                && rpg.AttributeRecoveryCeilingsEncoded.All(pair =>
                    !rpg.AttributesEncoded.TryGetValue(pair.Key, out byte value) || value >= pair.Value);
        }

        private static int Restore(int current, int maximum)
        {
            if (current >= maximum) return current;
            int step = Math.Max(1, maximum / RecoveryDivisor);
            return (int)Math.Min((long)current + step, maximum);
        }
    }
}
