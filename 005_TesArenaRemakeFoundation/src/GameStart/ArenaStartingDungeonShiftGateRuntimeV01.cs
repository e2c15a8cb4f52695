using System;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The starting dungeon's shift gate (GATE.IMG): on the first load the destination is chosen once,
/// packed as the homeland province (the race's province) and a source slot of that province; the
/// gate then resolves it to the location of that slot and is committed once, after the
/// destination map has loaded.
/// </summary>
public static class ArenaStartingDungeonShiftGateRuntimeV01
{
    /// <summary>Location slots per province (source slots 0 to 31).</summary>
    public const int ProvinceSlotCount = 32;

    /// <summary>
    /// Chooses the destination once: the province is the race id (races and provinces share their
    /// index, as the race province dialog shows) and the slot is one draw of the RPG stream. A gate
    /// already preselected is left as it is and draws nothing.
    /// </summary>
    public static void Preselect(int raceId, ArenaRpgRngV01 rng, ArenaStartingDungeonShiftGateStateV01 gate)
    {
        if (rng == null) throw new ArgumentNullException(nameof(rng));
        if (gate == null) throw new ArgumentNullException(nameof(gate));
        if (raceId is < 0 or > 7) throw new ArgumentOutOfRangeException(nameof(raceId));
        if (gate.DestinationPreselected) return;
        gate.DestinationProvinceIndex = raceId;
        // Plain choice: every one of the province's 32 location slots is equally likely.
        gate.DestinationSourceSlot = rng.NextBelow(ProvinceSlotCount);
        gate.DestinationPreselected = true;
        gate.Validate();
    }

    /// <summary>
    /// The plan for the gate's transition: the one active location of the chosen province and slot.
    /// Another transition id, a gate without a destination or a slot without exactly one location
    /// throws.
    /// </summary>
    public static ArenaStartingDungeonShiftGatePlanV01 ResolvePlan(
        ArenaStartingDungeonShiftGateStateV01 gate,
        ArenaWorldLocationRegistryV02 locations,
        string transitionId)
    {
        if (gate == null) throw new ArgumentNullException(nameof(gate));
        if (locations == null) throw new ArgumentNullException(nameof(locations));
        if (!string.Equals(transitionId, ArenaPlayableRuntimeAuthority.ShiftGateTransitionId, StringComparison.Ordinal))
            throw new InvalidOperationException("SHIFT_GATE_TRANSITION_UNKNOWN");
        gate.Validate();
        if (!gate.DestinationPreselected)
            throw new InvalidOperationException("SHIFT_GATE_DESTINATION_NOT_PRESELECTED");
        var matches = locations.Locations
            .Where(value => value.Active && value.ProvinceIndex == gate.DestinationProvinceIndex
                && value.SourceSlot == gate.DestinationSourceSlot)
            .ToList();
        if (matches.Count != 1)
            throw new InvalidDataException("SHIFT_GATE_DESTINATION_UNRESOLVED:" + gate.DestinationProvinceIndex + ":" + gate.DestinationSourceSlot);
        var location = matches[0];
        if (string.IsNullOrWhiteSpace(location.DestinationMapId))
            throw new InvalidDataException("SHIFT_GATE_DESTINATION_MAP_MISSING:" + location.LocationId);
        return new ArenaStartingDungeonShiftGatePlanV01
        {
            TransitionId = transitionId,
            DestinationAlgorithmId = ArenaPlayableRuntimeAuthority.ShiftGateDestinationAlgorithmId,
            DestinationLocationId = location.LocationId,
            DestinationMapId = location.DestinationMapId,
            DestinationArrivalAnchorId = location.ArrivalAnchorId,
            DestinationSourceName = location.SourceName
        };
    }

    /// <summary>
    /// Records that the player went through the gate. Nothing is recorded when the destination did
    /// not load, the gate has no destination, or it was already used.
    /// </summary>
    public static ArenaStartingDungeonShiftGateCommitResultV01 Commit(
        ArenaStartingDungeonShiftGateStateV01 gate,
        ArenaStartingDungeonShiftGatePlanV01 plan,
        bool destinationLoaded)
    {
        if (gate == null) throw new ArgumentNullException(nameof(gate));
        if (plan == null) throw new ArgumentNullException(nameof(plan));
        if (!destinationLoaded)
            return new ArenaStartingDungeonShiftGateCommitResultV01 { Code = "SHIFT_GATE_DESTINATION_NOT_LOADED" };
        if (!gate.DestinationPreselected)
            return new ArenaStartingDungeonShiftGateCommitResultV01 { Code = "SHIFT_GATE_DESTINATION_NOT_PRESELECTED" };
        if (gate.ActivationCommitted)
            return new ArenaStartingDungeonShiftGateCommitResultV01 { Code = "SHIFT_GATE_ALREADY_COMMITTED" };
        gate.ActivationCommitted = true;
        return new ArenaStartingDungeonShiftGateCommitResultV01 { Committed = true, Code = "SHIFT_GATE_COMMITTED" };
    }
}
