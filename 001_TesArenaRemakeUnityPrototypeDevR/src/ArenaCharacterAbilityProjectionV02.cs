namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>The player's character abilities as the product state derives them for the character screen.</summary>
    public sealed class ArenaCharacterAbilityProjectionV02
    {
    }
}
