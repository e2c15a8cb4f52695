using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// What a dispatched event carries to the mods' handlers and back: free parameters, and the
/// override text, override number and cancel flag a handler may set.
/// </summary>
public sealed class ArenaModEventArgsV01
{
    public ArenaModEventArgsV01(ArenaModEventKindV01 kind, string subjectId)
    {
        Kind = kind;
        SubjectId = subjectId ?? "";
    }

    public ArenaModEventKindV01 Kind { get; }
    public string SubjectId { get; }
    public Dictionary<string, object> Parameters { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string OverrideText { get; set; }
    public double OverrideNumericValue { get; set; }
    public bool Cancelled { get; set; }
}
