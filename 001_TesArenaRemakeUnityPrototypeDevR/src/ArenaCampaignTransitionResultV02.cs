namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>A campaign state transition; Code names the outcome.</summary>
    public sealed record ArenaCampaignTransitionResultV02(bool Committed, string Code);
}
