namespace TesArenaRemake.Foundation.Population
{
    /// <summary>An item generated into a humanoid's equipment; empty quality and effect ids mean none.</summary>
    public sealed class ArenaGeneratedHumanoidItemV01
    {
        public string ItemId { get; set; } = "";
        public int Quantity { get; set; } = 1;
        public string QualityId { get; set; } = "";
        public string MagicEffectId { get; set; } = "";
    }
}
