/*
 * Holds an ArenaNewGameStateV01 together with a read-only list of warning strings.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    public sealed record ArenaDosSaveConversionResultV01(ArenaNewGameStateV01 State, IReadOnlyList<string> Warnings);
}
