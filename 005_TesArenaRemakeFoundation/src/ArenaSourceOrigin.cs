using System.IO;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation
{
    /// <summary>
    /// Each origin uses its own path rules, so read a path together with its origin.
    /// </summary>
    public enum ArenaSourceOrigin
    {
        /// <summary>Path is relative to the exact atomicity-validated Arena root.</summary>
        LooseFile,

        /// <summary>Canonical-case path inside bound GLOBAL.BSA.</summary>
        GlobalBsa
    }
}
