using System;

namespace TesArenaRemake.Foundation;

/// <summary>
/// The generic normalized-map importer. Chasm floors are the three chasm kinds the importer
/// writes (DryChasm, WetChasm, LavaChasm). Canonical text is the form the map package store
/// keeps and hashes: indented snake_case JSON, LF line endings, one trailing LF.
/// </summary>
public static class ArenaNormalizedMapImporterV02
{
    public static bool IsChasmKind(string kind) =>
        string.Equals(kind, "DryChasm", StringComparison.Ordinal)
        || string.Equals(kind, "WetChasm", StringComparison.Ordinal)
        || string.Equals(kind, "LavaChasm", StringComparison.Ordinal);

    public static string SerializeCanonical<T>(T value) =>
        ArenaProductionMapPackageStoreCompilerV01.SerializeCanonical(value);
}
