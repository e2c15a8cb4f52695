using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.P27;
using TesArenaRemake.Foundation.CombatSimulation;

namespace TesArenaRemake.Foundation;

public sealed record ArenaNormalizedMapPackage
{
    public ArenaNormalizedMapIdentity Identity { get; set; } = new();
    public IReadOnlyList<ArenaNormalizedSourceRecord> SourceRecords { get; set; } = Array.Empty<ArenaNormalizedSourceRecord>();
    public ArenaNormalizedProvenance Provenance { get; set; } = new();
    public IReadOnlyList<ArenaNormalizedLevel> Levels { get; set; } = Array.Empty<ArenaNormalizedLevel>(); // coll-name
    public IReadOnlyList<ArenaNormalizedAnchor> PlayerStartAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>(); // coll-name
    public IReadOnlyList<ArenaNormalizedAnchor> NpcAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>(); // coll
    public IReadOnlyList<ArenaNormalizedAnchor> QuestAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>(); // coll-name
    public IReadOnlyList<ArenaNormalizedAnchor> MonsterSpawnAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>(); // coll-name
    public IReadOnlyList<ArenaNormalizedTransition> LevelTransitions { get; set; } = Array.Empty<ArenaNormalizedTransition>(); // coll-name
    public IReadOnlyList<ArenaNormalizedCell> CellRegistry { get; set; } = Array.Empty<ArenaNormalizedCell>(); // coll-name
    public IReadOnlyList<ArenaNormalizedAnchor> TriggerAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>(); // coll-name
    public IReadOnlyList<string> DoorDescriptors { get; set; } = Array.Empty<string>(); // coll??
    public IReadOnlyList<string> FloorDescriptors { get; set; } = Array.Empty<string>(); // coll??
    public IReadOnlyList<string> SurfaceBindings { get; set; } = Array.Empty<string>(); // coll??
    public IReadOnlyList<ArenaNormalizedTransition> EntrancesAndExits { get; set; } = Array.Empty<ArenaNormalizedTransition>(); // coll-name
    public IReadOnlyList<string> Features { get; set; } = Array.Empty<string>(); // coll??
    public IReadOnlyList<string> WallDescriptors { get; set; } = Array.Empty<string>(); // coll??
    public IReadOnlyList<string> CeilingDescriptors { get; set; } = Array.Empty<string>(); // coll??
    public object TopologyGraph { get; set; } // ??
    public IReadOnlyList<string> InteractionDescriptors { get; set; } = Array.Empty<string>(); // coll??
    public object CoordinateSystem { get; set; } // ??
    public IReadOnlyList<string> CollisionDescriptors { get; set; } = Array.Empty<string>(); // coll??
    public object ItemAnchors { get; set; } // ??
    public object LootAnchors { get; set; } // ??
    public IReadOnlyList<string> AutomapTopology { get; set; } = Array.Empty<string>(); // coll??
}
