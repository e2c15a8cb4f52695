namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCitizenDialogueResolutionV01
    {
    }
}
