namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Where the application start (intro, title, quote, historical scroll) sequence stands at a moment: its segment, the frame of the active family to show,
/// and whether that family plays backwards (a scroll closing).
/// </summary>
internal readonly record struct ArenaDirectCinematicStartupSnapshotV07(
    ArenaDirectCinematicStartupSegmentV07 Segment,
    int FrameIndex,
    bool Reverse);
