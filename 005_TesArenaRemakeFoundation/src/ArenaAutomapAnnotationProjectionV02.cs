namespace TesArenaRemake.Foundation;

/// <summary>
/// One player note placed on the automap, as the automap projection draws it: its id, its position
/// in arena units and its text.
/// </summary>
public sealed record ArenaAutomapAnnotationProjectionV02(string StableId, int ArenaX, int ArenaY, string Text);
