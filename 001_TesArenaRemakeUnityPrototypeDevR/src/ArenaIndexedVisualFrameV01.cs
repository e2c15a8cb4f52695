using System;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>One decoded palette-indexed frame: Width x Height indices, top row first.</summary>
    public sealed class ArenaIndexedVisualFrameV01
    {
        public int Width { get; init; }
        public int Height { get; init; }
        public byte[] Indices { get; init; } = Array.Empty<byte>();
    }
}
