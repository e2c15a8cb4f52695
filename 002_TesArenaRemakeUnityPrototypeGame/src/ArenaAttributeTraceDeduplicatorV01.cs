using System;
using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Accepts each attribute trace event once: a second event with the same event id and
/// transaction identity is refused.
/// </summary>
public sealed class ArenaAttributeTraceDeduplicatorV01
{
    private readonly HashSet<(string EventId, string TransactionIdentity)> accepted = new();

    public int AcceptedCount => accepted.Count;

    public bool TryAccept(string eventId, string transactionIdentity)
    {
        if (string.IsNullOrWhiteSpace(eventId))
            throw new ArgumentException("Attribute trace event id is required.", nameof(eventId));
        return accepted.Add((eventId, transactionIdentity ?? ""));
    }
}
