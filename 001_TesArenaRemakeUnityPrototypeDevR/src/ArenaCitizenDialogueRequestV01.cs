namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCitizenDialogueRequestV01
    {
    }
}
