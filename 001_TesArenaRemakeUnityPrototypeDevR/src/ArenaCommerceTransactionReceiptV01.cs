namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCommerceTransactionReceiptV01
    {
    }
}
