/*
 * Immutable record that pairs a converted game state with its warning messages.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    public sealed record ArenaDosSaveConversionResultV01(
        ArenaNewGameStateV01 State,
        IReadOnlyList<string> Warnings);
}
