using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// The vitals the gameplay HUD shows, with their maximums (fatigue in its stored fixed-point
/// units), and the messages it lists.
/// </summary>
public sealed record ArenaHudProjectionV01(
    int Health,
    int MaximumHealth,
    int Fatigue,
    int MaximumFatigue,
    int Magicka,
    int MaximumMagicka,
    IReadOnlyList<string> Messages);
