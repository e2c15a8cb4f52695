using TesArenaRemake.Foundation.PlayableRuntime;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>A note the player or a direction answer put on the automap of one map level.</summary>
    public sealed class ArenaAutomapAnnotationV01
    {
        public string StableId { get; set; } = "";
        public string MapId { get; set; } = "";
        public int Level { get; set; }
        public ArenaPoint2 Location { get; set; }
        public string Text { get; set; } = "";
    }
}
