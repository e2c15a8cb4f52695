using System;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>One decoded palette-indexed frame: Width x Height indices, top row first.</summary>
    public sealed class ArenaIndexedVisualFrameV01
    {
        public int Width { get; init; }
        public int Height { get; init; }
        /// <summary>Where the frame is drawn relative to its file's origin, in source pixels.</summary>
        public int XOffset { get; init; }
        public int YOffset { get; init; }
        public byte[] Indices { get; init; } = Array.Empty<byte>();
        /// <summary>The frame's own 256-colour RGB palette (768 bytes) when its file carries one; null otherwise.</summary>
        public byte[] PaletteRgb { get; init; }
        /// <summary>Whether palette index 0 is drawn transparent by default for this file kind.</summary>
        public bool DefaultIndexZeroTransparent { get; init; }
    }
}
