/*
 * Copies health, fatigue and magicka with their derived maximums out of the game's RPG state into
 * a HUD projection, passing the messages through, with null becoming empty.
 */
using System;
using System.Collections.Generic;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>Reads what the gameplay HUD shows from the authoritative RPG state.</summary>
public static class ArenaHudRuntimeV01
{
    public static ArenaHudProjectionV01 Project(ArenaNewGameStateV01 game, IReadOnlyList<string> messages)
    {
        // A missing game or RPG state throws instead of producing an empty HUD.
        if (game?.Rpg == null) throw new InvalidOperationException("HUD_RPG_STATE_REQUIRED");
        var rpg = game.Rpg;
        return new ArenaHudProjectionV01(
            rpg.Health,
            rpg.Derived.MaximumHealth,
            rpg.FatigueStored,
            rpg.Derived.MaximumFatigueStored,
            rpg.Magicka,
            rpg.Derived.MaximumMagicka,
            messages ?? Array.Empty<string>());
    }
}
