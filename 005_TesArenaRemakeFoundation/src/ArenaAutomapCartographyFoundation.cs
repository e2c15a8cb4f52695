/*
 * Declares three enumerations for automap work, none with behavior of its own: a five-way filter
 * over review exceptions, the visual classes a map cell can be drawn as, and the outcomes of a
 * reveal request. As with any C# enum, an unset field of each type holds its first member: Any,
 * Walkable or Revealed.
 */
namespace TesArenaRemake.Foundation
{
    public enum ArenaAtlasReviewExceptionFilterV01
    {
        Any,
        WithExceptions,
        WithoutExceptions,
        All,
        ExceptionsOnly,
    }

    public enum ArenaAutomapCellVisualV02
    {
        Walkable,
        Wall,
        Water,
        DryChasm,
        LavaChasm,
        Raised,
        TransparentWall,
        Edge,
        DoorClosed,
        DoorOpen,
        Transition,
        TransitionUp,
        TransitionDown,
        TransitionEnter,
        TransitionExit,
        Exterior,
        ExteriorWater,
        InteriorDecoded,
        InteriorUnavailable,
        RuntimeTransition,
        RuntimeTransitionEntrance,
        RuntimeTransitionExit,
        RuntimeTransitionLevelDown,
        RuntimeTransitionLevelUp,
        SelectableEmpty,
        UndiscoveredBlocked,
        UndiscoveredCavern,
        UndiscoveredPlain,
        UndiscoveredUnclear,
    }

    public enum ArenaAutomapRevealStatusV02
    {
        Revealed,
        AlreadyRevealed,
        Nontraversable,
        OutsideTopology
    }
}
