/*
 * Names six random encounter callback kinds; Minute is zero and the default.
 */
namespace TesArenaRemake.Foundation.Population;

public enum ArenaRandEncounterCallbackKindV01
{
    Minute,
    Hour,
    ChangeArenaNightsEsperance,
    ChangeRandCallingEnemy,
    Wilderness,
    EncounterTable,
}
