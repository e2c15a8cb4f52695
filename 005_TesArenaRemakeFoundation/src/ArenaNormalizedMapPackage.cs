/*
 * Holds one whole normalized map as a mutable record. Each list property starts as an empty
 * read-only list, and the identity, provenance and coordinate-system objects start freshly built.
 * A package made with no input can therefore be walked without null checks, except for
 * TopologyGraph. Properties use set rather than init, so a package can be filled in step by step
 * after it is created.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation;

/// <summary>
/// A map in the normalized form the importer writes and the loader and generator read as snake_case
/// JSON: its identity and provenance, levels and cells, surfaces, doors, anchors, transitions,
/// topology and coordinate system.
/// </summary>
public sealed record ArenaNormalizedMapPackage
{
    /// <summary>
    /// Array.Empty returns one shared, cached empty array per element type, so the default lists
    /// allocate nothing. To add entries, assign a new list; don't cast the default and mutate it.
    /// </summary>
    public IReadOnlyList<ArenaNormalizedAutomapLevel> AutomapTopology { get; set; } = Array.Empty<ArenaNormalizedAutomapLevel>();
    public IReadOnlyList<ArenaNormalizedCeilingDescriptor> CeilingDescriptors { get; set; } = Array.Empty<ArenaNormalizedCeilingDescriptor>();
    public IReadOnlyList<ArenaNormalizedCell> CellRegistry { get; set; } = Array.Empty<ArenaNormalizedCell>();
    public IReadOnlyList<ArenaNormalizedCollisionDescriptor> CollisionDescriptors { get; set; } = Array.Empty<ArenaNormalizedCollisionDescriptor>();
    /// <summary>
    /// The new() initializer runs once per package, so packages never share a coordinate-system
    /// object.
    /// </summary>
    public ArenaNormalizedCoordinateSystem CoordinateSystem { get; set; } = new();
    public IReadOnlyList<ArenaNormalizedDoor> DoorDescriptors { get; set; } = Array.Empty<ArenaNormalizedDoor>();
    public IReadOnlyList<ArenaNormalizedTransition> EntrancesAndExits { get; set; } = Array.Empty<ArenaNormalizedTransition>();
    public IReadOnlyList<ArenaNormalizedAnchor> Features { get; set; } = Array.Empty<ArenaNormalizedAnchor>();
    public IReadOnlyList<ArenaNormalizedSurfaceDescriptor> FloorDescriptors { get; set; } = Array.Empty<ArenaNormalizedSurfaceDescriptor>();
    public ArenaNormalizedMapIdentity Identity { get; set; } = new();
    public IReadOnlyList<ArenaNormalizedInteractionDescriptor> InteractionDescriptors { get; set; } = Array.Empty<ArenaNormalizedInteractionDescriptor>();
    public IReadOnlyList<ArenaNormalizedAnchor> ItemAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>();
    public IReadOnlyList<ArenaNormalizedTransition> LevelTransitions { get; set; } = Array.Empty<ArenaNormalizedTransition>();
    public IReadOnlyList<ArenaNormalizedLevel> Levels { get; set; } = Array.Empty<ArenaNormalizedLevel>();
    public IReadOnlyList<ArenaNormalizedAnchor> LootAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>();
    public IReadOnlyList<ArenaNormalizedAnchor> MonsterSpawnAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>();
    public IReadOnlyList<ArenaNormalizedAnchor> NpcAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>();
    public IReadOnlyList<ArenaNormalizedAnchor> PlayerStartAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>();
    public ArenaNormalizedProvenance Provenance { get; set; } = new();
    public IReadOnlyList<ArenaNormalizedAnchor> QuestAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>();
    /// <summary>
    /// This list is separate from Provenance.SourceRecords, and nothing here keeps the two in step.
    /// </summary>
    public IReadOnlyList<ArenaNormalizedSourceRecord> SourceRecords { get; set; } = Array.Empty<ArenaNormalizedSourceRecord>();
    public IReadOnlyList<ArenaNormalizedSurfaceBinding> SurfaceBindings { get; set; } = Array.Empty<ArenaNormalizedSurfaceBinding>();
    /// <summary>
    /// TopologyGraph is the only member with no initializer, so it keeps its type's default value
    /// until something assigns it.
    /// </summary>
    public ArenaNormalizedTopologyGraph TopologyGraph { get; set; }
    public IReadOnlyList<ArenaNormalizedAnchor> TriggerAnchors { get; set; } = Array.Empty<ArenaNormalizedAnchor>();
    /// <summary>
    /// Record equality compares each list with its own Equals. Two packages holding equal entries
    /// in different array instances therefore compare unequal.
    /// </summary>
    public IReadOnlyList<ArenaNormalizedSurfaceDescriptor> WallDescriptors { get; set; } = Array.Empty<ArenaNormalizedSurfaceDescriptor>();
}
