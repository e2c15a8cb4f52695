using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// One journal entry: its stable id, status, text, the world minute it was written and the ids
/// (quest, stage, location) it refers to, which later renames and repairs look up.
/// </summary>
public sealed class ArenaJournalEntryV01
{
    public string StableId { get; set; } = "";
    public ArenaJournalStatusV01 Status { get; set; }
    public string Text { get; set; } = "";
    public long TimeToken { get; set; }
    public List<string> SemanticReferences { get; set; } = new();
}
