/*
 * Records the identity and progress of one deferred load of the fixed starting-dungeon map. The
 * constructor fixes the session, character, source identity and loader. The internal setters let
 * code in the same assembly record the result, the stage, the error, the coroutine and enumerator
 * driving the load, a join request, and how often the loader ran. Matches checks whether a new
 * request refers to the same session, character, source and loader instance.
 */
using System;
using System.Collections;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Generation-fenced transaction record for the one-frame-delayed ordinary
/// dungeon bootstrap.
/// </summary>
[UnityEngine.DefaultExecutionOrder(-10000)]
[UnityEngine.DisallowMultipleComponent]
sealed class ArenaEarlyDirectBootstrapTransactionV01
{
    public ArenaEarlyDirectBootstrapTransactionV01(
        long generation,
        long sessionId,
        long characterId,
        string sourceSessionIdentity,
        ArenaProductionMapLoaderV01 loaderIdentity)
    {
        // All three numeric identities must be positive; zero or a negative value in any of them
        // throws.
        if (generation <= 0 || sessionId <= 0 || characterId <= 0)
            throw new ArgumentOutOfRangeException(
                nameof(generation),
                "EARLY_DIRECT_BOOTSTRAP_IDENTITY_INVALID");
        if (string.IsNullOrWhiteSpace(sourceSessionIdentity))
            throw new ArgumentException(
                "EARLY_DIRECT_BOOTSTRAP_SOURCE_IDENTITY_REQUIRED",
                nameof(sourceSessionIdentity));
        // The loader is checked for null after the numeric and source-identity checks, so those
        // errors are reported first.
        LoaderIdentity = loaderIdentity
            ?? throw new ArgumentNullException(nameof(loaderIdentity));
        Generation = generation;
        SessionId = sessionId;
        CharacterId = characterId;
        SourceSessionIdentity = sourceSessionIdentity;
    }

    public long Generation { get; }
    public long SessionId { get; }
    public long CharacterId { get; }
    /// <summary>
    /// The map is fixed and never taken from the caller.
    /// </summary>
    public string MapId { get; } = "ARENA-MAP-STARTING-DUNGEON-0001";
    public string SourceSessionIdentity { get; }
    public ArenaProductionMapLoaderV01 LoaderIdentity { get; }
    /// <summary>
    /// A new record starts as RUNNING, with its stage deferred until the first vision frame. Only
    /// code in this assembly can move either value on.
    /// </summary>
    public string Result { get; internal set; } = "RUNNING";
    public string Stage { get; internal set; } =
        "DEFERRED_UNTIL_FIRST_VISION_FRAME";
    public string Error { get; internal set; } = "";
    public Exception? DurableException { get; internal set; }
    public Coroutine? OwnerCoroutine { get; internal set; }
    public IEnumerator? LoaderEnumerator { get; internal set; }
    public bool JoinRequested { get; internal set; }
    public int LoaderInvocationCount { get; internal set; }

    /// <summary>
    /// Generation and MapId are left out of the comparison. The source identity is compared
    /// ordinally, so case matters. The loader must be the very same instance, so an equal but
    /// distinct loader does not match.
    /// </summary>
    public bool Matches(
        long sessionId,
        long characterId,
        string sourceSessionIdentity,
        ArenaProductionMapLoaderV01 loaderIdentity) =>
        SessionId == sessionId &&
        CharacterId == characterId &&
        string.Equals(
            SourceSessionIdentity,
            sourceSessionIdentity,
            StringComparison.Ordinal) &&
        ReferenceEquals(LoaderIdentity, loaderIdentity);
}
