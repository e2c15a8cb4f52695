/*
 * Declares the categories a map environment can fall into and a BSA decoder contract. A caller
 * checks Supports for a compression marker, then passes that marker and the stored bytes to
 * Decode.
 */
using System;

namespace TesArenaRemake.Foundation
{
    public enum ArenaMapEnvironmentCategoryV01
    {
        ExteriorSettlement,
        ExteriorWilderness,
        Dungeon,
        Interior,
        OtherExplicitlyProvenCategory
    }

    public interface IArenaBsaCompressionDecoder
    {
        string Identity { get; }
        bool Supports(ushort compressionMarker);
        ReadOnlyMemory<byte> Decode(ushort compressionMarker, ReadOnlyMemory<byte> storedBytes);
    }
}
