namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Where a player leaving a building stands again: the approach cell in front of the door
    /// (its id and its centre in Arena units), facing away from the door (512 steps per turn).
    /// </summary>
    public sealed record ArenaBuildingReturnPlacementV01(string ApproachCellId, int ArenaX, int ArenaY, int FacingHeading512);
}
