using System.Collections.Generic;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// One actor of the starting dungeon as the playable runtime keeps it: AI state, health, placement,
/// movement telemetry, regeneration and loot.
/// </summary>
public sealed class ArenaActorRuntimeStateV01
{
    public bool ActiveHostileBehavior { get; set; }
    public bool Alive { get; set; }
    public int AttackFrame { get; set; }
    public int ConsecutiveZeroProgressUpdates { get; set; }
    public bool CorpseLooted { get; set; }
    public List<ArenaInventoryStackV01> FixedContents { get; set; } = new();
    public int Heading { get; set; }
    public int Health { get; set; }
    public bool HostileBehavior { get; set; }
    public ArenaHumanoidGenerationInputsV01 HumanoidGenerationInputs { get; set; }
    public bool ImpactCommitted { get; set; }
    public ArenaPoint2 LastAcceptedDisplacement { get; set; }
    public string LastMovementOutcome { get; set; } = "";
    public int LastPursuitMetric { get; set; }
    public ArenaPoint2 LastRequestedDisplacement { get; set; }
    public ArenaPoint2 LastTargetPosition { get; set; }
    public int MaximumHealth { get; set; }
    public byte OriginalDynamicActorType { get; set; }
    public bool OriginalRegenerationActive { get; set; }
    public int OriginalRegenerationCountdownSeconds { get; set; }
    public int OriginalRegenerationDefeatSequence { get; set; }
    public bool OriginalRegenerationInitialized { get; set; }
    public int OriginalRegenerationIntervalSeconds { get; set; }
    public int OriginalRegenerationReviveTicksRemaining { get; set; }
    public double OriginalRegenerationSecondAccumulator { get; set; }
    public ArenaPoint2 Position { get; set; }
    public ulong RngConsumptionCount { get; set; }
    public uint RngState { get; set; }
    public bool SimulationFrozen { get; set; }
    public bool SourceDefeatKeyGranted { get; set; }
    public uint SourceExperienceReward { get; set; }
    public ArenaPoint2 SpawnPosition { get; set; }
    public string StableInstanceId { get; set; } = "";
    public ArenaAiState State { get; set; }
    public double StateSeconds { get; set; }
    public bool TargetAcquired { get; set; }
    public string TemplateId { get; set; } = "";
    public int TotalAlternateSteps { get; set; }
    public int TotalDoorRequests { get; set; }
    public int TotalMovementCommits { get; set; }
    public int TotalRejectedMovementUpdates { get; set; }
    public long VolendrungSuppressedUntilWorldMinute { get; set; }
}
