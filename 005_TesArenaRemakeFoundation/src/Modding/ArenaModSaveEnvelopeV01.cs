using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// The mod part of a save: the mods that were active and each mod's own key/value data. A save
/// written with no mods is zero-mod and stores no envelope.
/// </summary>
public sealed class ArenaModSaveEnvelopeV01
{
    public List<ArenaModSaveRecordV01> ActiveMods { get; set; } = new();
    public Dictionary<string, Dictionary<string, string>> ModData { get; set; } = new();

    [JsonIgnore]
    public bool IsZeroMod => ActiveMods.Count == 0 && ModData.Count == 0;
}
