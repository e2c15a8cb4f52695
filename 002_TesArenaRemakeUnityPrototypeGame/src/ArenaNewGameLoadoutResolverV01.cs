using System;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Turns a confirmed character creation draft into the new game's state: the candidate RPG
/// state with the chosen race and class, the class's starting gold and items, and fresh dungeon,
/// journal and universal states. A draft that is not confirmed, has no candidate, or still has
/// bonus points to distribute is refused.
/// </summary>
public static class ArenaNewGameLoadoutResolverV01
{
    public static ArenaNewGameStateV01 Commit(ArenaCharacterCreationDraftV01 draft, ArenaGlobalRpgRegistryV01 registry,
        ArenaStartingLoadoutRegistryV01 loadouts, ArenaGameSettingsV01 settings)
    {
        if (draft == null) throw new ArgumentNullException(nameof(draft));
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (loadouts == null) throw new ArgumentNullException(nameof(loadouts));
        if (!draft.Confirmed) throw new InvalidOperationException("CHARACTER_CREATION_NOT_CONFIRMED");
        if (string.IsNullOrWhiteSpace(draft.Choice?.Name)) throw new InvalidOperationException("CHARACTER_CREATION_NAME_REQUIRED");
        var rpg = draft.CandidateRpgState ?? throw new InvalidOperationException("CHARACTER_CREATION_CANDIDATE_REQUIRED");
        if (draft.AttributePool != 0) throw new InvalidOperationException("CHARACTER_CREATION_BONUS_POINTS_REMAIN");
        rpg.RaceId = draft.Choice.RaceId;
        rpg.ClassId = draft.Choice.ClassId;
        var loadout = loadouts.ForClass(draft.Choice.ClassId);
        rpg.Gold = loadout.Gold;
        foreach (var item in loadout.Items)
        {
            rpg.Items.Add(new ArenaRpgItemStateV01
            {
                ItemId = item.ItemId,
                OriginalCategory = item.Category,
                CurrentCondition = item.Condition,
                MaximumCondition = item.Condition,
                Equipped = item.Equipped,
            });
        }
        return new ArenaNewGameStateV01
        {
            CharacterName = draft.Choice.Name.Trim(),
            SexVariant = draft.Choice.SexVariant,
            PortraitId = draft.Choice.PortraitId,
            Rpg = rpg,
            Settings = settings,
            Dungeon = new ArenaStartingDungeonStateV01(),
            Journal = new ArenaJournalStateV01(),
        };
    }
}
