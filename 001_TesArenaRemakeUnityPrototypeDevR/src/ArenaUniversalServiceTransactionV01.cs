namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaUniversalServiceTransactionV01
    {
    }
}
