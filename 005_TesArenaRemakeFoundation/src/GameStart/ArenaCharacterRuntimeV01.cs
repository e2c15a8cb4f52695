using System;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Character progression on the global RPG state: experience gain and the upkeep after an
/// attribute changes at a level-up or an Oghma allocation.
/// </summary>
public static class ArenaCharacterRuntimeV01
{
    /// <summary>
    /// Adds experience; the total is an unsigned 32-bit count and an overflow throws, leaving the
    /// state unchanged. No level is raised here: callers compare against the class thresholds.
    /// </summary>
    public static void AddExperience(ArenaGlobalRpgStateV01 player, uint experience)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));
        player.Experience = checked(player.Experience + experience);
    }

    /// <summary>
    /// Keeps the current pools inside the stored maximums after an attribute edit: health,
    /// magicka and stored fatigue are cut back to their maximums and never raised. The maximums
    /// themselves stay as stored (the repository holds no derivation rule for them).
    /// </summary>
    public static void RecalculateAfterLevelAttributeEdit(ArenaGlobalRpgStateV01 owner, ArenaClassDefinitionV01 arenaClass, ArenaAttributeIdV01 attributeId)
    {
        if (owner == null) throw new ArgumentNullException(nameof(owner));
        if (arenaClass == null) throw new ArgumentNullException(nameof(arenaClass));
        if (!Enum.IsDefined(typeof(ArenaAttributeIdV01), attributeId)) throw new ArgumentOutOfRangeException(nameof(attributeId));
        var derived = owner.Derived ?? throw new InvalidOperationException("DERIVED_STATS_REQUIRED");
        owner.Health = Math.Min(owner.Health, derived.MaximumHealth);
        owner.Magicka = Math.Min(owner.Magicka, derived.MaximumMagicka);
        owner.FatigueStored = Math.Min(owner.FatigueStored, derived.MaximumFatigueStored);
    }
}
