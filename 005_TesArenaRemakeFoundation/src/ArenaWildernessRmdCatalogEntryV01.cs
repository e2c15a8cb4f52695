/*
 * Holds catalog data for one wilderness RMD source file: its hash and size, encoding, consumed and
 * trailing byte counts, and per-plane hashes.
 */
using System.Collections.Generic;

namespace TesArenaRemake.Foundation
{
    public sealed record ArenaWildernessRmdCatalogEntryV01(
        int TemplateId,
        string SourceFilename,
        string SourceSha256,
        int SourceByteCount,
        string Encoding,
        int ConsumedByteCount,
        int TrailingByteCount,
        string TrailingBytesSha256,
        IReadOnlyList<string> PlaneSha256);
}
