using System;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Character progression on the global RPG state: experience gain, level-ups and the upkeep
/// after an attribute changes at a level-up or an Oghma allocation.
/// </summary>
public static class ArenaCharacterRuntimeV01
{
    /// <summary>
    /// A ready character for a race, class and sex: the creation roll from the seed, as character
    /// creation makes it, with its bonus pool left unspent. The portrait id is recorded on the
    /// creation choice, as the creation screens do.
    /// </summary>
    public static ArenaGlobalRpgStateV01 CreateCharacterRpgState(ArenaGlobalRpgRegistryV01 registry, int raceId, int classId, bool female, uint seed, string portraitId)
    {
        var draft = new ArenaCharacterCreationDraftV01();
        draft.Choice.RaceId = raceId;
        draft.Choice.ClassId = classId;
        draft.Choice.SexVariant = female;
        draft.Choice.GenerationSeed = seed;
        draft.Choice.PortraitId = portraitId ?? string.Empty;
        return ArenaCharacterCreationRuntimeV01.GenerateCandidate(registry, draft);
    }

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

    /// <summary>
    /// Raises the stored level by one once experience has reached the class threshold above it
    /// (the display level is the stored level + 1, as the DOS import labels a save) and opens the
    /// level-up's bonus pool, drawn from the character's RPG stream. The draft starts empty: an
    /// attribute is drafted only once a point moves. When every attribute is already at 100 the
    /// level is raised with no allocation pending, as the Oghma use opens none.
    /// </summary>
    public static ArenaLevelUpBeginResultV01 TryBeginLevelUp(ArenaGlobalRpgStateV01 player, ArenaClassDefinitionV01 arenaClass)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));
        if (arenaClass == null) throw new ArgumentNullException(nameof(arenaClass));
        if (player.PendingLevelUp != null) return new ArenaLevelUpBeginResultV01 { Code = "LEVEL_UP_ALREADY_PENDING" };
        if (player.PendingOghmaAllocation != null) return new ArenaLevelUpBeginResultV01 { Code = "ATTRIBUTE_ALLOCATION_ALREADY_PENDING" };
        if (ArenaGlobalRpgMathV01.LevelForExperience(arenaClass.ExperienceThresholdSeed, player.Experience) <= player.StoredLevel)
            return new ArenaLevelUpBeginResultV01 { Code = "LEVEL_UP_NOT_DUE" };
        player.StoredLevel = checked((byte)(player.StoredLevel + 1));
        player.DisplayLevel = player.StoredLevel + 1;
        var rng = new ArenaRpgRngV01(player.RngState) { ConsumptionCount = player.RngConsumptionCount };
        int headroom = 0;
        foreach (byte value in player.AttributesEncoded.Values) headroom += Math.Max(0, 100 - ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(value));
        // Plain choice (no pool size in the code base): 10 to 20 points, as at character creation, never more than the attributes can still take below 100.
        int points = Math.Min(headroom, rng.NextOriginalRangeExclusive(10, 21));
        player.RngState = rng.State;
        player.RngConsumptionCount = rng.ConsumptionCount;
        if (points == 0) return new ArenaLevelUpBeginResultV01 { Advanced = true, Code = "LEVEL_UP_ALL_ATTRIBUTES_MAXIMUM" };
        player.PendingLevelUp = new ArenaLevelUpAllocationStateV01
        {
            TransactionId = $"LEVELUP:{player.DisplayLevel}:{player.Experience}",
            RemainingPoints = points,
        };
        return new ArenaLevelUpBeginResultV01 { Advanced = true, Code = "LEVEL_UP_ALLOCATION_REQUIRED" };
    }

    /// <summary>
    /// Moves one bonus point of the pending level-up: +1 takes a point from the pool, -1 returns
    /// it. An attribute never exceeds 100 and never drops below its value before the level-up.
    /// </summary>
    public static ArenaLevelUpAdjustmentResultV01 AdjustPendingLevelUp(ArenaGlobalRpgStateV01 player, ArenaClassDefinitionV01 arenaClass, ArenaAttributeIdV01 attributeId, int delta)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));
        if (arenaClass == null) throw new ArgumentNullException(nameof(arenaClass));
        var pending = player.PendingLevelUp;
        if (pending == null) return new ArenaLevelUpAdjustmentResultV01 { Code = "NO_LEVEL_UP_PENDING" };
        string key = attributeId.ToString();
        if ((delta != 1 && delta != -1) || !player.AttributesEncoded.TryGetValue(key, out byte baselineEncoded))
            return new ArenaLevelUpAdjustmentResultV01 { Code = "LEVEL_UP_ADJUSTMENT_INVALID" };
        byte draft = pending.DraftAttributesEncoded.TryGetValue(key, out byte drafted) ? drafted : baselineEncoded;
        int value = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(draft), baseline = ArenaGlobalRpgMathV01.EncodedToPercentUnsigned(baselineEncoded), next = value + delta;
        if (delta > 0 && (pending.RemainingPoints == 0 || next > 100))
            return new ArenaLevelUpAdjustmentResultV01 { Completed = pending.RemainingPoints == 0, Code = "ATTRIBUTE_OR_POOL_MAXIMUM" };
        if (delta < 0 && value <= baseline)
            return new ArenaLevelUpAdjustmentResultV01 { Code = "ATTRIBUTE_LEVEL_UP_BASELINE" };
        pending.DraftAttributesEncoded[key] = checked((byte)Math.Min(255, ArenaGlobalRpgMathV01.PercentToEncodedUnsigned(next)));
        pending.RemainingPoints -= delta;
        return new ArenaLevelUpAdjustmentResultV01 { Applied = true, Completed = pending.RemainingPoints == 0, Code = pending.RemainingPoints == 0 ? "LEVEL_UP_READY_TO_COMMIT" : "LEVEL_UP_POINT_ALLOCATED" };
    }

    /// <summary>
    /// Writes the drafted attributes once every bonus point is spent and closes the level-up; a
    /// partial draft is refused with LEVEL_UP_POINTS_REMAINING.
    /// </summary>
    public static ArenaLevelUpCommitResultV01 CommitPendingLevelUp(ArenaGlobalRpgStateV01 player)
    {
        if (player == null) throw new ArgumentNullException(nameof(player));
        var pending = player.PendingLevelUp;
        if (pending == null) return new ArenaLevelUpCommitResultV01 { Code = "NO_LEVEL_UP_PENDING" };
        if (pending.RemainingPoints != 0) return new ArenaLevelUpCommitResultV01 { Code = "LEVEL_UP_POINTS_REMAINING" };
        foreach (var (key, value) in pending.DraftAttributesEncoded) { player.AttributesEncoded[key] = value; player.AttributeRecoveryCeilingsEncoded[key] = value; }
        player.PendingLevelUp = null;
        return new ArenaLevelUpCommitResultV01 { Committed = true, Code = "LEVEL_UP_COMMITTED" };
    }
}
