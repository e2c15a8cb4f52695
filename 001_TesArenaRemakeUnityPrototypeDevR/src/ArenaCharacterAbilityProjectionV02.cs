namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCharacterAbilityProjectionV02
    {
    }
}
