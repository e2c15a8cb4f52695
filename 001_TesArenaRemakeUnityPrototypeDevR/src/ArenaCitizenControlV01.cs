namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCitizenControlV01
    {
    }
}
