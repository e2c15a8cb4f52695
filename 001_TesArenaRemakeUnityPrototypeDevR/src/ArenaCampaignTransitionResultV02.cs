namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed class ArenaCampaignTransitionResultV02
    {
    }
}
