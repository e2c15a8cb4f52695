/*
 * Keeps journal entries in a list that starts empty; the IsEmpty shortcut is left out of JSON.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.GameStart;

public sealed class ArenaJournalStateV01
{
    public List<ArenaJournalEntryV01> Entries { get; set; } = new();

    [JsonIgnore]
    public bool IsEmpty => Entries.Count == 0;
}
