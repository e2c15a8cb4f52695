namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaGeneratedLootItemProvenanceV02
    {
    }
}
