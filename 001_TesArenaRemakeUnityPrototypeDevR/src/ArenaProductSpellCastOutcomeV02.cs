namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaProductSpellCastOutcomeV02
    {
    }
}
