using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The quest cinematics waiting to play and those already seen.
/// </summary>
public sealed class ArenaQuestCinematicRuntimeStateV01
{
    public List<ArenaQuestCinematicRequestV01> Pending { get; set; } = new();
    public List<string> SeenCinematicIds { get; set; } = new();
}
