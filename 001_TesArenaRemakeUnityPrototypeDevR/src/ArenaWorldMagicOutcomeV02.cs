using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>A spell cast at a world interaction: whether it changed the world, how it resolved and what it cost.</summary>
    public sealed record ArenaWorldMagicOutcomeV02(bool Committed, ArenaEffectResolutionV01 Resolution, int MagickaCost, string Code);
}
