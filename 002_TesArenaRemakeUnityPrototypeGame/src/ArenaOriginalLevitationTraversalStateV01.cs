namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Levitation's eye height in original vertical units; 60 is the ordinary standing eye height
/// (no offset from the dry camera).
/// </summary>
public sealed record ArenaOriginalLevitationTraversalStateV01(int VerticalArenaUnits);
