/*
 * Names NPC AI states and the animation events marking each stage of an attack, pain or death.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// Aliases share a value, so a switch may hold only one label per value: Pursue is 3, DormantOrIdle
/// 0, ReturnOrIdle 10, Pain 8.
/// </summary>
public enum ArenaAiState
{
    DormantOrIdle,
    ActivationCheck,
    TargetAcquired,
    Pursue,
    PositionForAttack,
    AttackWindup,
    AttackImpact,
    AttackRecovery,
    Pain,
    Disengage,
    ReturnOrIdle,
    Dead,
    CorpseOrRemnant,
    Removed,
    DeathElapsed,
    DeathPending,
    Hit,
    Dying,
    SpawnRemnant,
    // The enemy AI and actor runtime (001) name these states so too.
    MoveTowardTarget = Pursue,
    Dormant = DormantOrIdle,
    ReturnToIdle = ReturnOrIdle,
    PainReaction = Pain,
}

public enum ArenaAnimationEventKind
{
    AnimationStarted,
    WindupEntered,
    AttackImpactPresentation,
    RecoveryEntered,
    PainPresentation,
    DeathPresentationStarted,
    CorpsePresentationCommitted,
    AnimationCompleted
}
