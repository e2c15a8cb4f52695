namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// One spell effect running on a character: its effect, magnitude, source, remaining time and
/// periodic pulse.
/// </summary>
public sealed class ArenaActiveSpellEffectV01
{
    public int[] ConditionPeriodicModifiers { get; set; }
    public int ConditionRoundsRemaining { get; set; }
    public byte EffectId { get; set; }
    public int ElementId { get; set; }
    public int Magnitude { get; set; }
    public int MinutesUntilNextPulse { get; set; }
    public byte? OriginalConditionId { get; set; }
    public int PeriodicIntervalMinutes { get; set; }
    public int RemainingTicks { get; set; }
    public byte ResourceSubtype { get; set; }
    public string SourceKind { get; set; } = "";
}
