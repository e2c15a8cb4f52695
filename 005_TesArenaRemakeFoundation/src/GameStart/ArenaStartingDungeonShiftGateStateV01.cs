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

    /// <summary>
    /// The gate cannot have been used before its destination was chosen.
    /// </summary>
    public void Validate()
    {
        if (ActivationCommitted && !DestinationPreselected)
            throw new InvalidDataException("SHIFT_GATE_STATE_INVALID");
    }
}
