/*
 * An open game source with root path, identity, global BSA SHA-256, index and validation result.
 * Open and TryOpen take a relative path, and TryOpen returns a bool with the slice as an out
 * value.
 */
using System;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation
{
    public interface IArenaSourceSession
    {
        string RootPath { get; }
        string Identity { get; }
        string GlobalBsaSha256 { get; }
        ArenaSourceIndex Index { get; }
        ArenaSourceValidationResult Validation { get; }
        ArenaSourceSlice Open(string relativePath);
        bool TryOpen(string relativePath, out ArenaSourceSlice slice);
        void VerifyStillValid();
    }
}
