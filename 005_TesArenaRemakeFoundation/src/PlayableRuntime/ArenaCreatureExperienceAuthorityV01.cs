/*
 * Computes a spawned creature's experience from two parallel 24-entry tables indexed by its actor
 * type: a flat base plus a per-health multiplier times its maximum health.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime
{
    public static class ArenaCreatureExperienceAuthorityV01
    {
        public static uint ForSpawn(byte originalDynamicActorType, int maximumHealth)
        {
            if (originalDynamicActorType >= BaseExperience.Length)
                throw new System.ArgumentOutOfRangeException(nameof(originalDynamicActorType));
            // The uint cast also rejects negative health, so accepted values run from 0 to 65535.
            if ((uint)maximumHealth > ushort.MaxValue)
                throw new System.ArgumentOutOfRangeException(nameof(maximumHealth));
            // Only the low 16 bits of the product are kept; for example, type 0 with health 20
            // gives 5*20=100, for a total of 135.
            ushort healthPortion = (ushort)(PerMaximumHealth[originalDynamicActorType] * maximumHealth);
            return BaseExperience[originalDynamicActorType] + healthPortion;
        }

        private static readonly uint[] BaseExperience =
        {
            35, 60, 75, 100, 150, 200, 250, 300, 500, 1000, 1250, 1500,
            2000, 2500, 5000, 7500, 10000, 12500, 15000, 20000, 25000,
            30000, 50000, 75000
        };

        private static readonly byte[] PerMaximumHealth =
        {
            5, 5, 10, 10, 10, 15, 15, 20, 20, 20, 25, 25, 35, 35, 45,
            45, 55, 55, 65, 65, 75, 75, 100, 0
        };
    }
}
