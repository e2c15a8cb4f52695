namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCommerceNegotiationSessionV01
    {
    }
}
