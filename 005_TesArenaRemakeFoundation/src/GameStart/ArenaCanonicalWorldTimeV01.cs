using System;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Keeps the game's one world clock. The universal world map's WorldMinutes is the canonical
/// time; the dungeon's rest-and-camp clock is a mirror of it, except while a rest advances the
/// dungeon clock, which CommitRestTime then carries back. A temple blessing lasts until the
/// clock next crosses a day boundary (1440 minutes, the temple's refresh threshold).
/// </summary>
public static class ArenaCanonicalWorldTimeV01
{
    private const long MinutesPerDay = 1440;

    /// <summary>
    /// Copies the canonical time into the dungeon's rest clock.
    /// </summary>
    public static void MirrorUniversalToDungeon(ArenaNewGameStateV01 game)
    {
        if (game == null) throw new ArgumentNullException(nameof(game));
        var restCamp = game.Dungeon?.RestCamp;
        if (restCamp == null || game.Universal?.WorldMap == null) return;
        restCamp.WorldMinutes = game.Universal.WorldMap.WorldMinutes;
    }

    /// <summary>
    /// Carries the minutes a rest added to the dungeon clock into the canonical clock and runs the
    /// blessing clock over them. A rest clock behind the canonical one throws.
    /// </summary>
    public static void CommitRestTime(ArenaNewGameStateV01 game)
    {
        if (game == null) throw new ArgumentNullException(nameof(game));
        var restCamp = game.Dungeon?.RestCamp ?? throw new InvalidOperationException("REST_CLOCK_REQUIRED");
        var world = game.Universal?.WorldMap ?? throw new InvalidOperationException("WORLD_CLOCK_REQUIRED");
        long before = world.WorldMinutes;
        if (restCamp.WorldMinutes < before) throw new InvalidOperationException("REST_CLOCK_BEHIND_WORLD_CLOCK");
        world.WorldMinutes = restCamp.WorldMinutes;
        if (game.Rpg != null) AdvanceTempleBlessingClock(game.Rpg, before, world.WorldMinutes);
    }

    /// <summary>
    /// The temple blessing's hit adjustment ends when the clock crosses into a new day.
    /// </summary>
    public static void AdvanceTempleBlessingClock(ArenaGlobalRpgStateV01 rpg, long startingWorldMinutes, long endingWorldMinutes)
    {
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        if (startingWorldMinutes < 0 || endingWorldMinutes < startingWorldMinutes)
            throw new ArgumentOutOfRangeException(nameof(endingWorldMinutes));
        if (endingWorldMinutes / MinutesPerDay != startingWorldMinutes / MinutesPerDay)
            rpg.TempleBlessingHitThresholdAdjustment = 0;
    }

    /// <summary>
    /// Before a save, the dungeon takes the canonical time, so the payload holds one time.
    /// </summary>
    public static void SynchronizeForSave(ArenaNewGameStateV01 state)
    {
        MirrorUniversalToDungeon(state);
    }

    /// <summary>
    /// Saves before schema version 4 had no universal state, so their dungeon rest clock is the
    /// only time they hold and becomes the canonical one. Later saves keep the canonical time and
    /// the dungeon mirrors it.
    /// </summary>
    public static void ReconcileAfterLoad(ArenaNewGameStateV01 state, int schemaVersion)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        if (state.Universal == null) throw new InvalidOperationException("WORLD_CLOCK_REQUIRED");
        state.Universal.WorldMap ??= new ArenaWorldMapRuntimeStateV01();
        var restCamp = state.Dungeon?.RestCamp;
        if (schemaVersion < 4 && restCamp != null)
            state.Universal.WorldMap.WorldMinutes = restCamp.WorldMinutes;
        MirrorUniversalToDungeon(state);
    }

    /// <summary>
    /// The canonical clock must exist and be non-negative, and the dungeon clock must mirror it.
    /// </summary>
    public static void Validate(ArenaNewGameStateV01 state)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var world = state.Universal?.WorldMap ?? throw new InvalidOperationException("World clock is missing.");
        if (world.WorldMinutes < 0) throw new InvalidOperationException("World clock is negative.");
        var restCamp = state.Dungeon?.RestCamp;
        if (restCamp != null && restCamp.WorldMinutes != world.WorldMinutes)
            throw new InvalidOperationException("Dungeon clock does not mirror the world clock.");
    }
}
