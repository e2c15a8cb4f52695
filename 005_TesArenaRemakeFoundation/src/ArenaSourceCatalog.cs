/*
 * Names where source content comes from, a loose file or the global BSA, and what kind of content
 * an entry holds.
 */
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation
{
    public enum ArenaSourceOrigin
    {
        LooseFile,
        GlobalBsa
    }

    public enum ArenaContentKind
    {
        RawSource,
        Map,
        Texture,
        Material,
        Audio,
        Text,
        Presentation,
        Other
    }
}
