/*
 * Maps a dynamic actor type byte to a fixed list of creature spell ids and rolls whether one of
 * them is cast. Types without a list get an empty span, which makes them ineligible. Select first
 * draws a 1-in-22 chance and, only on a hit, draws a second value to index the list; it returns -1
 * otherwise.
 */
using System;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Rebuilt preserved <c>FormulaHelper.GetLocationBasedCreatureSpell</c> authority.
/// It is distinct from the ordinary ExeLevel1-17 dynamic-encounter spell table.
/// </summary>
public static class ArenaOriginalCreatureSpellAuthorityV01
{
    private static readonly byte[] SnowWolf = [12];
    private static readonly byte[] HellHound = [16];
    private static readonly byte[] Ghost = [63];
    private static readonly byte[] Wraith = [16];
    private static readonly byte[] Homonculus = [28];
    private static readonly byte[] StoneGolem = [28];
    private static readonly byte[] FireDaemon = [35];
    private static readonly byte[] Medusa = [42];
    private static readonly byte[] Vampire = [16];
    private static readonly byte[] Lich = [28];
    /// <summary>
    /// The only multi-entry list. With six ids, the second draw modulo 6 picks among them with
    /// equal weight except for the bias of 65536 not dividing evenly by 6.
    /// </summary>
    private static readonly byte[] JagarTharn = [6, 12, 20, 28, 32, 63];

    public static ReadOnlySpan<byte> SpellIdsFor(byte originalDynamicActorType) =>
        originalDynamicActorType switch
        {
            4 => SnowWolf,
            10 => HellHound,
            11 => Ghost,
            14 => Wraith,
            15 => Homonculus,
            17 => StoneGolem,
            19 => FireDaemon,
            20 => Medusa,
            21 => Vampire,
            22 => Lich,
            23 => JagarTharn,
            _ => [],
        };

    public static bool ProductionEligible(byte originalDynamicActorType) =>
        !SpellIdsFor(originalDynamicActorType).IsEmpty;

    public static int Select(byte originalDynamicActorType, ArenaRuntimeRng rng)
    {
        if (rng is null)
        {
            throw new ArgumentNullException(nameof(rng));
        }

        // Ineligible types return before any draw, so they leave the generator's sequence
        // untouched.
        if (!ProductionEligible(originalDynamicActorType))
        {
            return -1;
        }

        var ids = SpellIdsFor(originalDynamicActorType);
        // The second draw happens only when the first hits. For example, a first draw of 44 gives
        // 44 % 22 == 0; a second draw of 7 gives 7 % 6 = 1, so Jagar Tharn gets id 12. A miss
        // consumes exactly one draw.
        return rng.NextUInt16() % 22 == 0
            ? ids[rng.NextUInt16() % ids.Length]
            : -1;
    }
}
