namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// The original game's random generator as the citizen code uses it (state * 7143469 with
/// wrap-around, draw = high 16 bits). It is built from a saved state and draw count and hands
/// both back, so citizen generation resumes where it stopped.
/// </summary>
public sealed class ArenaCitizenRngV01
{
    public ArenaCitizenRngV01(uint state, ulong consumptionCount)
    {
        State = state;
        ConsumptionCount = consumptionCount;
    }

    public uint State { get; set; }
    public ulong ConsumptionCount { get; set; }

    public ushort NextUInt16()
    {
        State = unchecked(State * 7143469u);
        ConsumptionCount++;
        return (ushort)(State >> 16);
    }
}
