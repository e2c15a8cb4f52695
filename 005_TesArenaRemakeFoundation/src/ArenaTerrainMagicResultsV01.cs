/*
 * Tracks a terrain spell that needs several map selections, split into stages that each carry a
 * mutation kind and a count of selections still owed, plus the records returned when such a cast
 * begins and when a selection is committed. Callers read Kind and RemainingSelections, while
 * ConsumeAcceptedSelection lowers the current stage's count and moves StageIndex forward. When
 * Stages is empty, the operation uses the Kind and RemainingSelections values set on it directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.Foundation;

public sealed class ArenaTerrainMagicSelectionStageV01
{
    public ArenaTerrainMutationKindV01 Kind { get; init; }
    public int RemainingSelections { get; set; }
}

public sealed class ArenaTerrainMagicPendingOperationV01
{
    private ArenaTerrainMutationKindV01 fallbackKind;
    private int fallbackRemainingSelections;

    public byte SpellId { get; init; }
    public string LevelId { get; init; } = "";
    public IReadOnlyList<ArenaTerrainMagicSelectionStageV01> Stages { get; init; } = Array.Empty<ArenaTerrainMagicSelectionStageV01>();
    public ArenaTerrainMutationKindV01 Kind
    {
        // StageIndex is clamped to the last stage, so Kind still reports that stage's kind after
        // its count runs out.
        get => Stages.Count == 0 ? fallbackKind : Stages[Math.Min(StageIndex, Stages.Count - 1)].Kind;
        init => fallbackKind = value;
    }
    public int StageIndex { get; private set; }
    public int RemainingSelections
    {
        // Sums the current and later stages, so counts 2 and 1 at StageIndex 0 give 3. The setter
        // only writes the fallback, which is read only when Stages is empty.
        get => Stages.Count == 0 ? fallbackRemainingSelections : Stages.Skip(StageIndex).Sum(value => value.RemainingSelections);
        set => fallbackRemainingSelections = value;
    }

    internal void ConsumeAcceptedSelection()
    {
        if (Stages.Count == 0)
        {
            fallbackRemainingSelections -= 1;
            return;
        }

        Stages[StageIndex].RemainingSelections -= 1;
        // The index moves only when a later stage exists, so the final stage stays current.
        if (Stages[StageIndex].RemainingSelections == 0 && StageIndex + 1 < Stages.Count)
        {
            StageIndex += 1;
        }
    }
}

public sealed record ArenaTerrainMagicBeginResultV01(
    ArenaEffectResolutionV01 Resolution,
    int MagickaCost,
    ArenaTerrainMagicPendingOperationV01 Pending,
    string Code)
{
    /// <summary>
    /// Acceptance needs both an Accepted resolution and a non-null Pending.
    /// </summary>
    public bool Accepted => Resolution == ArenaEffectResolutionV01.Accepted && Pending != null;
    public ArenaPreparedCastV01 PreparedCast { get; init; }
    public ArenaSpellDefinitionV01 NonTerrainSpell { get; init; }
}

public sealed record ArenaTerrainMagicCommitResultV01(bool Accepted,
    string Code,
    ArenaTerrainMutationKindV01 Kind,
    string LevelId,
    int X,
    int Y,
    int RemainingSelections,
    bool? WallPresent,
    bool? FloorPresent);
