namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCitizenMovementDecisionV01
    {
    }
}
