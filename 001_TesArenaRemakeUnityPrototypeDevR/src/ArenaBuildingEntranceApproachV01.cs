namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaBuildingEntranceApproachV01
    {
    }
}
