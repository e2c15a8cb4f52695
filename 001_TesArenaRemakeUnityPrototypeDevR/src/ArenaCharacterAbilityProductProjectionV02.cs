/*
 * Checks that a registry and a player state are given and returns a new character-ability
 * projection for them.
 */
using System;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>Projects the product state onto the character-ability view.</summary>
    public static class ArenaCharacterAbilityProductProjectionV02
    {
        public static ArenaCharacterAbilityProjectionV02 Project(ArenaGlobalRpgRegistryV01 registry, ArenaGlobalRpgStateV01 player)
        {
            if (registry == null) throw new ArgumentNullException(nameof(registry));
            if (player == null) throw new ArgumentNullException(nameof(player));
            // The projection type declares no members, so nothing from either argument is copied
            // into it.
            return new ArenaCharacterAbilityProjectionV02();
        }
    }
}
