namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaBuildingReturnPlacementV01
    {
    }
}
