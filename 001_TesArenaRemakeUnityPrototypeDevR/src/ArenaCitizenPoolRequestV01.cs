namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCitizenPoolRequestV01
    {
    }
}
