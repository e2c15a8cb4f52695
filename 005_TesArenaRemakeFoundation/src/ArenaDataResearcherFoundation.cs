using System;
using System.Security.Cryptography;

namespace TesArenaRemake.Foundation
{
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

// Duplicate copy left out of the build; the built copy is in IArenaSourceSession.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    public interface IArenaSourceSession
    {
        string RootPath { get; }
        string Identity { get; }
        string GlobalBsaSha256 { get; }
        ArenaSourceIndex Index { get; }
        ArenaSourceValidationResult Validation { get; }

        ArenaSourceSlice Open(string relativePath);
        /// <summary>
        /// Try pattern: slice is meaningful only when this returns true.
        /// </summary>
        bool TryOpen(string relativePath, out ArenaSourceSlice slice);
        /// <summary>
        /// Confirms the bound source still matches what was validated.
        /// </summary>
        void VerifyStillValid();
    }
#endif

// Duplicate copy left out of the build; the built copy is in IArenaRuntimeContentService.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    public interface IArenaRuntimeContentService
    {
        IArenaSourceSession SourceSession { get; }
        ArenaCacheSnapshot CacheSnapshot { get; }
        /// <summary>
        /// The request's type parameter fixes the returned content type.
        /// </summary>
        T Require<T>(ArenaContentRequest<T> request);
        void ClearCache();
    }
#endif

// Duplicate copy left out of the build; the built copy is in ArenaContentService.cs.
#if ARENA_REBUILT_DUPLICATE_COPY
    public interface IArenaContentDecoder<T>
    {
        string Identity { get; }
        T Decode(IArenaSourceSession source, ArenaContentKey key);
        /// <summary>
        /// Size of one decoded item in bytes.
        /// </summary>
        long MeasureBytes(T content);
    }
#endif
}
