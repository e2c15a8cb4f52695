using System;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Read-only bytes of one original file opened through a source session or file provider.
    /// </summary>
    public sealed record ArenaSourceSlice(string RelativePath, ReadOnlyMemory<byte> Memory)
    {
        public int Length => Memory.Length;
    }
}
