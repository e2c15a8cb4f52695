using System;
using System.IO;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The direct-source content mode: the validated original Arena folder, its session identity,
/// the user-local on-demand cache, and the services that read content from them. Inactive until
/// the public direct-source gate has verified a launcher-prepared launch and activated it;
/// callers test Active first. While inactive the roots and identity read as empty strings and the
/// services throw.
/// </summary>
public static class ArenaDirectSourceRuntimeV01
{
    private static volatile Session? current;

    public static bool Active => current != null;

    public static string SourceSessionIdentity => current?.Identity ?? string.Empty;

    /// <summary>
    /// The validated original Arena folder (the one holding GLOBAL.BSA), outside the package.
    /// </summary>
    public static string OriginalSourceRoot => current?.SourceRoot ?? string.Empty;

    /// <summary>
    /// The same folder as OriginalSourceRoot: the launcher reports the validated source under both
    /// names.
    /// </summary>
    public static string ExternalSourceRoot => current?.SourceRoot ?? string.Empty;

    public static string OnDemandCacheRoot => current?.CacheRoot ?? string.Empty;

    public static IArenaSourceSession ValidatedSourceSession
        => Require(value => value.SourceSession, nameof(ValidatedSourceSession));

    public static IArenaRuntimeContentService RuntimeContentService
        => Require(value => value.ContentService, nameof(RuntimeContentService));

    public static IArenaRuntimeMapProviderV01 RuntimeMapProvider
        => Require(value => value.MapProvider, nameof(RuntimeMapProvider));

    public static ArenaSettlementExactSourceIndexV01 SettlementSourceIndex
        => Require(value => value.SettlementIndex, nameof(SettlementSourceIndex));

    public static ArenaFileProvider ValidatedSourceProvider
        => Require(value => value.SourceProvider, nameof(ValidatedSourceProvider));

    /// <summary>
    /// Called by the public direct-source gate after it has verified this launch. The identity
    /// must be a lowercase SHA-256 and both folders must exist. A service not given stays
    /// unavailable and throws when read.
    /// </summary>
    public static void Activate(
        string sourceSessionIdentity,
        string originalSourceRoot,
        string onDemandCacheRoot,
        IArenaSourceSession? validatedSourceSession,
        IArenaRuntimeContentService? runtimeContentService,
        IArenaRuntimeMapProviderV01? runtimeMapProvider,
        ArenaSettlementExactSourceIndexV01? settlementSourceIndex,
        ArenaFileProvider? validatedSourceProvider)
    {
        if (!ArenaMacHelperPinsV01.IsValidSha256(sourceSessionIdentity))
            throw new InvalidDataException("DIRECT_SOURCE_SESSION_IDENTITY_INVALID");
        if (string.IsNullOrWhiteSpace(originalSourceRoot) || !Directory.Exists(originalSourceRoot))
            throw new DirectoryNotFoundException("DIRECT_SOURCE_ORIGINAL_ROOT_MISSING");
        if (string.IsNullOrWhiteSpace(onDemandCacheRoot) || !Directory.Exists(onDemandCacheRoot))
            throw new DirectoryNotFoundException("DIRECT_SOURCE_ON_DEMAND_CACHE_MISSING");
        current = new Session(
            sourceSessionIdentity,
            Path.GetFullPath(originalSourceRoot),
            Path.GetFullPath(onDemandCacheRoot),
            validatedSourceSession,
            runtimeContentService,
            runtimeMapProvider,
            settlementSourceIndex,
            validatedSourceProvider);
    }

    private static T Require<T>(Func<Session, T?> select, string name) where T : class
    {
        var session = current ?? throw new InvalidOperationException("DIRECT_SOURCE_RUNTIME_NOT_ACTIVE");
        return select(session) ?? throw new InvalidOperationException(
            "DIRECT_SOURCE_RUNTIME_SERVICE_UNAVAILABLE:" + name);
    }

    /// <summary>
    /// One activation, replaced whole so readers never see parts of two sessions.
    /// </summary>
    private sealed record Session(
        string Identity,
        string SourceRoot,
        string CacheRoot,
        IArenaSourceSession? SourceSession,
        IArenaRuntimeContentService? ContentService,
        IArenaRuntimeMapProviderV01? MapProvider,
        ArenaSettlementExactSourceIndexV01? SettlementIndex,
        ArenaFileProvider? SourceProvider);
}
