using System;
using System.Collections;
using UnityEngine;
using TesArenaRemake.UnityPrototype.WorldRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart;

// built copy: ArenaEarlyDirectBootstrapTransactionV01.cs
#if ARENA_REBUILT_DUPLICATE_COPY
[DefaultExecutionOrder(-10000)]
[DisallowMultipleComponent]
internal sealed class ArenaEarlyDirectBootstrapTransactionV01
{
    /// <summary>
    /// All transactions target this single starting map.
    /// </summary>
    public string MapId { get; } = "ARENA-MAP-STARTING-DUNGEON-0001";
    public string Result { get; internal set; } = "RUNNING";
    public string Stage { get; internal set; } = "DEFERRED_UNTIL_FIRST_VISION_FRAME";
    public string Error { get; internal set; } = "";

    public ArenaEarlyDirectBootstrapTransactionV01(
        long generation,
        long sessionId,
        long characterId,
        string sourceSessionIdentity,
        ArenaProductionMapLoaderV01 loaderIdentity)
    {
        // The exception names generation, but it also covers an invalid session or character id.
        if (generation <= 0 || sessionId <= 0 || characterId <= 0)
            throw new ArgumentOutOfRangeException(nameof(generation),
                "EARLY_DIRECT_BOOTSTRAP_IDENTITY_INVALID");
        if (string.IsNullOrWhiteSpace(sourceSessionIdentity))
            throw new ArgumentException(
                "EARLY_DIRECT_BOOTSTRAP_SOURCE_IDENTITY_REQUIRED",
                nameof(sourceSessionIdentity));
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
    public string SourceSessionIdentity { get; }
    public ArenaProductionMapLoaderV01 LoaderIdentity { get; }
    public Exception? DurableException { get; internal set; }
    public Coroutine? OwnerCoroutine { get; internal set; }
    public IEnumerator? LoaderEnumerator { get; internal set; }
    public bool JoinRequested { get; internal set; }
    public int LoaderInvocationCount { get; internal set; }

    /// <summary>
    /// Generation is not compared, so a matching request can rejoin the transaction from any
    /// generation. The loader is compared by reference, not by value.
    /// </summary>
    public bool Matches(
        long sessionId,
        long characterId,
        string sourceSessionIdentity,
        ArenaProductionMapLoaderV01 loaderIdentity)
        => SessionId == sessionId
           && CharacterId == characterId
           && string.Equals(
               SourceSessionIdentity,
               sourceSessionIdentity,
               StringComparison.Ordinal)
           && ReferenceEquals(LoaderIdentity, loaderIdentity);
}
#endif

/// <summary>
/// At most one current transaction exists for a source session. Replacement
/// is rejected until the current one is cancelled; terminal records are bounded
/// to current/last.
/// </summary>
internal sealed class ArenaEarlyDirectBootstrapOwnershipV01
{
    /// <summary>
    /// Incremented before each use, so the first generation is 1, which satisfies the
    /// positive-generation check in the constructor.
    /// </summary>
    private long nextGeneration;

    public ArenaEarlyDirectBootstrapTransactionV01? Current { get; private set; }
    public ArenaEarlyDirectBootstrapTransactionV01? LastTerminal { get; private set; }
    public int CreatedTransactionCount { get; private set; }

    /// <summary>
    /// Idempotent for the same identity: it returns the existing transaction with created=false. A
    /// different identity throws until CancelCurrent is called.
    /// </summary>
    public ArenaEarlyDirectBootstrapTransactionV01 Begin(
        long sessionId,
        long characterId,
        string sourceSessionIdentity,
        ArenaProductionMapLoaderV01 loaderIdentity,
        out bool created)
    {
        if (Current is not null)
        {
            if (!Current.Matches(
                sessionId,
                characterId,
                sourceSessionIdentity,
                loaderIdentity))
                throw new InvalidOperationException(
                    "EARLY_DIRECT_BOOTSTRAP_REPLACEMENT_REQUIRES_CANCEL");
            created = false;
            return Current;
        }
        Current = new ArenaEarlyDirectBootstrapTransactionV01(
            ++nextGeneration,
            sessionId,
            characterId,
            sourceSessionIdentity,
            loaderIdentity);
        CreatedTransactionCount++;
        created = true;
        return Current;
    }

    public ArenaEarlyDirectBootstrapTransactionV01 Require(
        long sessionId,
        long characterId,
        string sourceSessionIdentity,
        ArenaProductionMapLoaderV01 loaderIdentity)
    {
        ArenaEarlyDirectBootstrapTransactionV01? current = Current
            ?? throw new InvalidOperationException(
                "EARLY_DIRECT_BOOTSTRAP_TRANSACTION_REQUIRED");
        if (!current.Matches(
            sessionId,
            characterId,
            sourceSessionIdentity,
            loaderIdentity))
            throw new InvalidOperationException(
                "EARLY_DIRECT_BOOTSTRAP_TRANSACTION_IDENTITY_MISMATCH");
        return current;
    }

    /// <summary>
    /// Only the current transaction can be passed or failed. Both leave it current until it is
    /// retired.
    /// </summary>
    public void Pass(ArenaEarlyDirectBootstrapTransactionV01 transaction)
    {
        RequireCurrent(transaction);
        transaction.Result = "PASS";
        transaction.Stage = "COMPLETE";
        transaction.Error = "";
        transaction.DurableException = null;
    }

    public void Fail(
        ArenaEarlyDirectBootstrapTransactionV01 transaction,
        Exception error)
    {
        RequireCurrent(transaction);
        transaction.Result = "FAIL";
        transaction.Stage = "FAILED";
        transaction.Error = error.GetType().Name + ":" + error.Message;
        transaction.DurableException = error;
    }

    /// <summary>
    /// Returns null when nothing is running. Otherwise the cancelled transaction becomes
    /// LastTerminal, replacing any previous one.
    /// </summary>
    public ArenaEarlyDirectBootstrapTransactionV01? CancelCurrent(string reason)
    {
        ArenaEarlyDirectBootstrapTransactionV01? current = Current;
        if (current is null)
            return null;
        current.Result = "CANCELLED";
        current.Stage = "CANCELLED";
        current.Error = reason;
        // Clears the join flag so waiters do not attach to a cancelled transaction.
        current.JoinRequested = false;
        Current = null;
        LastTerminal = current;
        return current;
    }

    /// <summary>
    /// Retiring requires an earlier Pass. A failed transaction has to go through RetireFailed
    /// instead.
    /// </summary>
    public void RetirePassed(ArenaEarlyDirectBootstrapTransactionV01 transaction)
    {
        RequireCurrent(transaction);
        if (!string.Equals(transaction.Result, "PASS", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "EARLY_DIRECT_BOOTSTRAP_RETIRE_REQUIRES_PASS");
        Current = null;
        LastTerminal = transaction;
    }

    /// <summary>
    /// Unlike the other transitions, this also accepts a transaction that is no longer current.
    /// Current is cleared only if it is that same transaction, but LastTerminal is always
    /// overwritten.
    /// </summary>
    public void RetireFailed(
        ArenaEarlyDirectBootstrapTransactionV01 transaction,
        Exception error)
    {
        transaction.Result = "FAIL";
        transaction.Stage = "FAIL_CLOSED_RETIRED";
        transaction.Error = error.GetType().Name + ":" + error.Message;
        transaction.DurableException = error;
        transaction.JoinRequested = false;
        if (ReferenceEquals(Current, transaction))
            Current = null;
        LastTerminal = transaction;
    }

    private void RequireCurrent(
        ArenaEarlyDirectBootstrapTransactionV01 transaction)
    {
        if (!ReferenceEquals(Current, transaction))
            throw new InvalidOperationException(
                "EARLY_DIRECT_BOOTSTRAP_TRANSACTION_NOT_CURRENT");
    }
}
