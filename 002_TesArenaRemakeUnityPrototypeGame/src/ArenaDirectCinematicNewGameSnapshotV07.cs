namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Where the new-game story sequence stands at a moment: its segment, the frame of the active family to show,
/// and whether that family plays backwards (a scroll closing).
/// </summary>
internal readonly record struct ArenaDirectCinematicNewGameSnapshotV07(
    ArenaDirectCinematicNewGameSegmentV07 Segment,
    int FrameIndex,
    bool Reverse);
