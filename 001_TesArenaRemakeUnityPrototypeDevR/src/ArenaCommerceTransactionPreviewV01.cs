namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCommerceTransactionPreviewV01
    {
    }
}
