namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The saved state of the game's rule engines (work in progress: only the quest runtime is
/// named by callers so far).
/// </summary>
public sealed class ArenaUniversalEnginesStateV01
{
    public ArenaQuestRuntimeStateV01 QuestRuntime { get; set; } = new();
}
