using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Descriptive texts as the player meets them. Entering a cell yields its texts; a text with an
/// event id is shown once and is recorded as consumed in the map state, a text without one shows
/// on every entry. A riddle of the cell stays pending until it is answered correctly.
/// </summary>
public static class ArenaDescriptiveTextRuntimeV01
{
    public sealed class RiddleResult
    {
        public bool Correct { get; init; }
        public bool FirstCorrectCommit { get; init; }
        public string Response { get; init; } = "";
        public IReadOnlyList<string> DoorIds { get; init; } = Array.Empty<string>();
    }

    /// <summary>Riddles handed out by PendingRiddle, by event id, so their answers can be checked.</summary>
    private static readonly Dictionary<string, ArenaDescriptiveTextRegistryV01.Definition> Riddles = new(StringComparer.Ordinal);

    public static IReadOnlyList<ArenaDescriptiveTextEntryV01> CommitCellEntry(ArenaDescriptiveTextRegistryV01 registry,
        ArenaPersistentMapStateV01 map, string mapId, string levelId, int x, int y)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (map == null) throw new ArgumentNullException(nameof(map));
        var entries = new List<ArenaDescriptiveTextEntryV01>();
        foreach (var definition in registry.At(mapId, levelId, x, y))
        {
            if (definition.Riddle) continue;
            if (PersistsOnEntry(definition.ToEntry()) && !map.ConsumedDescriptiveEventIds.Add(definition.EventId)) continue;
            entries.Add(definition.ToEntry());
        }
        return entries;
    }

    /// <summary>A text with an event id is consumed on entry (and so changes the map state).</summary>
    public static bool PersistsOnEntry(ArenaDescriptiveTextEntryV01 entry) =>
        entry != null && !string.IsNullOrEmpty(entry.EventId);

    public static ArenaDescriptiveTextEntryV01 PendingRiddle(ArenaDescriptiveTextRegistryV01 registry,
        ArenaPersistentMapStateV01 map, string mapId, string levelId, int x, int y)
    {
        if (registry == null) throw new ArgumentNullException(nameof(registry));
        if (map == null) throw new ArgumentNullException(nameof(map));
        var riddle = registry.At(mapId, levelId, x, y)
            .FirstOrDefault(value => value.Riddle && !map.ConsumedDescriptiveEventIds.Contains(value.EventId));
        if (riddle == null) return null;
        Riddles[riddle.EventId] = riddle;
        return riddle.ToEntry();
    }

    /// <summary>Answers compare trimmed and without regard to case.</summary>
    public static bool AnswerIsCorrect(ArenaDescriptiveTextEntryV01 riddle, string answer)
    {
        var definition = RequireRiddle(riddle);
        string given = (answer ?? "").Trim();
        return definition.Answers.Any(value => string.Equals((value ?? "").Trim(), given, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A right answer opens the correct doors and consumes the riddle; a wrong one opens the wrong
    /// doors and leaves the riddle pending.
    /// </summary>
    public static RiddleResult CommitRiddleAnswer(ArenaDescriptiveTextEntryV01 riddle, ArenaPersistentMapStateV01 state, string answer)
    {
        if (state == null) throw new ArgumentNullException(nameof(state));
        var definition = RequireRiddle(riddle);
        bool correct = AnswerIsCorrect(riddle, answer);
        bool first = correct && state.ConsumedDescriptiveEventIds.Add(riddle.EventId);
        return new RiddleResult
        {
            Correct = correct,
            FirstCorrectCommit = first,
            Response = correct ? definition.CorrectResponse ?? "" : definition.WrongResponse ?? "",
            DoorIds = correct ? riddle.CorrectDoorIds : riddle.WrongDoorIds,
        };
    }

    private static ArenaDescriptiveTextRegistryV01.Definition RequireRiddle(ArenaDescriptiveTextEntryV01 riddle)
    {
        if (riddle == null) throw new ArgumentNullException(nameof(riddle));
        return Riddles.TryGetValue(riddle.EventId ?? "", out var definition)
            ? definition
            : throw new InvalidOperationException("DESCRIPTIVE_RIDDLE_UNKNOWN:" + riddle.EventId);
    }
}
