using System.Collections.Generic;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// A non-quest text of a map cell (a sign, an inscription or a riddle). For a riddle, the doors
/// that open on a right answer and on a wrong one.
/// </summary>
public sealed record ArenaDescriptiveTextEntryV01(
    string EventId,
    string Text,
    IReadOnlyList<string> CorrectDoorIds,
    IReadOnlyList<string> WrongDoorIds);
