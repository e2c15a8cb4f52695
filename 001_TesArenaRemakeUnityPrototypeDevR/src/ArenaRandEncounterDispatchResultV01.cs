/*
 * Records one encounter callback. Roll checks, in order, the settlement exemption, free actor
 * slots, the one-in-a-hundred trigger and the table pick, and returns a coded result at the first
 * step that stops. Draws come only from the passed encounter RNG: the first two exits consume no
 * draw, a missed trigger consumes one and a triggered roll consumes two.
 */
using System;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// One encounter callback and its roll: whether creatures come, and from which of the 14
    /// encounter tables. Settlements never roll, and nothing comes while every dynamic actor slot
    /// is taken; otherwise one draw in a hundred triggers and a second draw picks the table.
    /// </summary>
    public sealed class ArenaRandEncounterDispatchResultV01
    {
        public const int TriggerOneIn = 100;

        public ArenaRandEncounterCallbackKindV01 CallbackKind { get; }
        public long WorldMinutes { get; }
        public bool RestInterruption { get; }
        public bool Triggered { get; }
        public int EncounterTableIndex { get; }
        /// <summary>
        /// True only on a triggered roll, and then equal to RestInterruption.
        /// </summary>
        public bool SpecialLevelFloorEnabled { get; }
        public string Code { get; }

        public ArenaRandEncounterDispatchResultV01(
            ArenaRandEncounterCallbackKindV01 callbackKind,
            long worldMinutes,
            bool restInterruption,
            bool triggered,
            int encounterTableIndex,
            bool specialLevelFloorEnabled,
            string code)
        {
            CallbackKind = callbackKind;
            WorldMinutes = worldMinutes;
            RestInterruption = restInterruption;
            Triggered = triggered;
            EncounterTableIndex = encounterTableIndex;
            SpecialLevelFloorEnabled = specialLevelFloorEnabled;
            Code = code ?? "";
        }

        public static ArenaRandEncounterDispatchResultV01 Roll(
            ArenaRandEncounterCallbackKindV01 callbackKind,
            long worldMinutes,
            bool restInterruption,
            string mapFamily,
            int freeDynamicActorSlots,
            ArenaRandEncounterRngV01 rng)
        {
            if (rng == null) throw new ArgumentNullException(nameof(rng));
            if ((mapFamily ?? "").StartsWith("SETTLEMENT_", StringComparison.Ordinal))
                return new(callbackKind, worldMinutes, restInterruption, false, -1, false, "RAND_ENCOUNTER_SETTLEMENT_EXEMPT");
            if (freeDynamicActorSlots <= 0)
                return new(callbackKind, worldMinutes, restInterruption, false, -1, false, "RAND_ENCOUNTER_DYNAMIC_ACTOR_SLOTS_FULL");
            // A draw triggers only when it divides evenly by 100; for example, 4200 triggers and
            // 4201 does not.
            if (rng.NextUInt16() % TriggerOneIn != 0)
                return new(callbackKind, worldMinutes, restInterruption, false, -1, false, "RAND_ENCOUNTER_NOT_ROLLED");
            // The table index is the second draw modulo TableCount; with 14 tables, a draw of 30
            // picks table 2.
            int table = rng.NextUInt16() % ArenaRandEncounterAuthorityV01.TableCount;
            return new(callbackKind, worldMinutes, restInterruption, true, table, restInterruption, "RAND_ENCOUNTER_ROLLED");
        }
    }
}
