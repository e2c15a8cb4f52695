using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    /// <summary>
    /// The conditions the status display shows: the active condition subtypes (0 disease,
    /// 1 poison, 2 paralysis, 3 curse) and whether the player is drunk.
    /// </summary>
    public sealed class ArenaGameplayStatusProjectionV02
    {
        public IReadOnlyList<byte> CauseSubtypes { get; init; } = Array.Empty<byte>();
        public bool Intoxicated { get; init; }
    }
}
