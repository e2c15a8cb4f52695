namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Where a player leaving a building stands again: the approach cell in front of the door,
    /// facing away from it (512 steps per turn).
    /// </summary>
    public sealed record ArenaBuildingReturnPlacementV01(int CellX, int CellY, string CellId, int FacingHeading512);
}
