namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaDialogueTransitionV01
    {
    }
}
