using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>A decoded original image file: its member name and its palette-indexed frames in file order.</summary>
    public sealed class ArenaIndexedVisualV01
    {
        public string SourceMember { get; init; } = "";
        public IReadOnlyList<ArenaIndexedVisualFrameV01> Frames { get; init; } = Array.Empty<ArenaIndexedVisualFrameV01>();
    }
}
