/*
 * Holds voxel texture, flat texture and sound filenames as three read-only collections in one
 * record.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    public sealed record ArenaReplacementCatalog(
        IReadOnlyCollection<string> VoxelTextureFilenames,
        IReadOnlyCollection<string> FlatTextureFilenames,
        IReadOnlyCollection<string> SoundFilenames)
    {
        /// <summary>
        /// Created once and shared; all three lists start empty.
        /// </summary>
        public static ArenaReplacementCatalog Empty { get; } = new(
            VoxelTextureFilenames: new List<string>(),
            FlatTextureFilenames: new List<string>(),
            SoundFilenames: new List<string>());
    }
}
