namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCommerceTransactionRequestV01
    {
    }
}
