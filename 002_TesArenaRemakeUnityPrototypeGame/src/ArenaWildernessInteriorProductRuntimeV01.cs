using System;
using System.IO;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Interiors entered from the wilderness: the stable parent map id their exits name, and their
/// compilation. The import of a wilderness interior from its source entrance is not in the code
/// base, so compiling one is refused with WILDERNESS_INTERIOR_COMPILER_UNAVAILABLE.
/// </summary>
public static class ArenaWildernessInteriorProductRuntimeV01
{
    public const string StableRuntimeParentPrefix = "ARENA-RUNTIME-WILDERNESS-PARENT-V01:";

    /// <summary>The parent map id of a location's wilderness interiors, for example
    /// "ARENA-RUNTIME-WILDERNESS-PARENT-V01:" followed by the location id.</summary>
    public static string ResolveStableRuntimeParentMapId(string locationId)
    {
        if (string.IsNullOrWhiteSpace(locationId)) throw new ArgumentException("Location id is required.", nameof(locationId));
        return StableRuntimeParentPrefix + locationId;
    }

    public static ArenaWildernessInteriorRuntimeMapV01 CompileInterior(string sourceRoot,
        ArenaWildernessInteriorEntranceV01 entrance, uint continentalCellIndex)
    {
        if (entrance == null) throw new ArgumentNullException(nameof(entrance));
        throw new InvalidDataException("WILDERNESS_INTERIOR_COMPILER_UNAVAILABLE:" + entrance.DestinationMapId);
    }
}
