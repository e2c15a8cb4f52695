using System.IO;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The starting dungeon's shift gate: whether its destination has been chosen (done once, on the
/// first load) and whether the player has gone through it.
/// </summary>
public sealed class ArenaStartingDungeonShiftGateStateV01
{
    public bool DestinationPreselected { get; set; }
    public bool ActivationCommitted { get; set; }
    /// <summary>The homeland province the gate leads to (the race id picks it).</summary>
    public int DestinationProvinceIndex { get; set; }
    /// <summary>The province's location slot (0 to 31) the gate leads to.</summary>
    public int DestinationSourceSlot { get; set; }

    /// <summary>
    /// The gate cannot have been used before its destination was chosen.
    /// </summary>
    public void Validate()
    {
        if (ActivationCommitted && !DestinationPreselected)
            throw new InvalidDataException("SHIFT_GATE_STATE_INVALID");
        if (DestinationPreselected && (DestinationProvinceIndex is < 0 or > 8 || DestinationSourceSlot is < 0 or > 31))
            throw new InvalidDataException("SHIFT_GATE_STATE_INVALID");
    }
}
