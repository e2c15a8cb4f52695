/*
 * Rolls a creature's spawn health within inclusive bounds from one 16-bit draw of the supplied
 * runtime RNG.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime
{
    // Rolls inclusive Min + RandomUint16 % (Max - Min + 1).
    public static class ArenaCreatureSpawnHealthAuthorityV01
    {
        public static int Roll(int minimum, int maximum, ArenaRuntimeRng rng)
        {
            if (rng is null) throw new System.ArgumentNullException(nameof(rng));
            if (minimum <= 0 || maximum < minimum || maximum > ushort.MaxValue)
                throw new System.ArgumentOutOfRangeException(nameof(maximum));
            // For bounds 10..20 the span is 11, so a draw of 30 gives 10 + 30 % 11 = 18.
            return minimum + rng.NextUInt16() % (maximum - minimum + 1);
        }
    }
}
