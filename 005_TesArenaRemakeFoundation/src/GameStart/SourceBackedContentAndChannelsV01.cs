/*
 * Declares enums for audio channels, classic cursor pivots, day phases, fatigue-costing actions,
 * and first-person weapon actions and families.
 */
namespace TesArenaRemake.Foundation.GameStart
{
    public enum ArenaAudioChannelV01 { Music, SoundEffects, VoiceCinematic, Ambience }
    /// <summary>
    /// The nine pivots run row by row, top row first, left to right within each row.
    /// </summary>
    public enum ArenaClassicCursorPivotV01
    {
        TopLeft, Top, TopRight, MiddleLeft, Middle, MiddleRight, BottomLeft, Bottom, BottomRight
    }
    public enum ArenaDayPhaseV02 { Night, Dawn, Day, Dusk }
    public enum ArenaFatigueActionV01 { RunTick, Attack, Jump, SwimTick }
    public enum ArenaFirstPersonActionV01
    {
        Sheathed, Ready, Attack, BowDraw, BowRelease, SpellReady, SpellCast
    }
    public enum ArenaFirstPersonFamilyV01
    {
        Unarmed, Staff, Sword, Axe, Mace, Hammer, Bow, Spell
    }
}
