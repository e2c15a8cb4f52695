namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaLootGenerationProvenanceV02
    {
    }
}
