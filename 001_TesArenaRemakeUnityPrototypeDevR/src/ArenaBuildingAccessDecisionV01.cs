namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaBuildingAccessDecisionV01
    {
    }
}
