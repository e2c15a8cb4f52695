namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Result of awarding an actor's experience: whether it was committed, the code, the actor, the
/// experience awarded, and the experience and display level before and after.
/// </summary>
public sealed record ArenaExperienceAwardResultV02(
    bool Committed,
    string Code,
    string ActorStableId,
    uint ExperienceAwarded,
    uint ExperienceBefore,
    uint ExperienceAfter,
    int DisplayLevelBefore,
    int DisplayLevelAfter);
