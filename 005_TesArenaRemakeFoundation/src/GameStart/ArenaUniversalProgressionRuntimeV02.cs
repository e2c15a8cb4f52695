/*
 * Grants experience to the player for defeating an actor, at most once per transaction id within
 * the shared engine state, and reports the experience and display level before and after along
 * with a status code.
 */
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

public static class ArenaUniversalProgressionRuntimeV02
{
    public static ArenaExperienceAwardResultV02 AwardActorDefeat(
        ArenaUniversalEngineStateV01 engines,
        ArenaGlobalRpgRegistryV01 registry,
        ArenaGlobalRpgStateV01 player,
        string actorStableId,
        uint sourceExperience,
        string? experienceTransactionId = null)
    {
        // Rejects a blank actor id or a zero award without recording anything, so the result shows
        // no change.
        if (string.IsNullOrWhiteSpace(actorStableId) || sourceExperience == 0U)
        {
            return new ArenaExperienceAwardResultV02(false, "SOURCE_EXPERIENCE_REQUIRED", actorStableId ?? "", 0U, player.Experience, player.Experience, player.DisplayLevel, player.DisplayLevel);
        }

        // With no explicit transaction id, the actor id is the key, so each actor yields
        // experience once per engine state.
        string transactionId = string.IsNullOrWhiteSpace(experienceTransactionId) ? actorStableId : experienceTransactionId;
        if (!engines.ExperienceAwardedActorIds.Add(transactionId))
        {
            return new ArenaExperienceAwardResultV02(false, "ALREADY_AWARDED", actorStableId, 0U, player.Experience, player.Experience, player.DisplayLevel, player.DisplayLevel);
        }

        uint before = player.Experience;
        int levelBefore = player.DisplayLevel;
        var playerClass = registry.Class(player.ClassId);
        ArenaCharacterRuntimeV01.AddExperience(player, sourceExperience);
        // Flags a level-up as due when the level earned by total experience exceeds the stored
        // level; the level itself is not raised here.
        bool levelUpDue = ArenaGlobalRpgMathV01.LevelForExperience(playerClass.ExperienceThresholdSeed, player.Experience) > player.StoredLevel;
        return new ArenaExperienceAwardResultV02(
            true,
            levelUpDue ? "EXPERIENCE_AWARDED_LEVEL_UP_DUE" : "EXPERIENCE_AWARDED",
            actorStableId,
            sourceExperience,
            before,
            player.Experience,
            levelBefore,
            player.DisplayLevel);
    }
}
