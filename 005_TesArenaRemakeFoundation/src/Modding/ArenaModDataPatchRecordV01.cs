using System.Text.Json;

namespace TesArenaRemake.Foundation.Modding;

/// <summary>
/// One data patch of a mod: the record TargetId of a domain is removed, replaced, added or
/// merged with Payload. Patches apply in load order, so a later mod's patch wins.
/// </summary>
public sealed class ArenaModDataPatchRecordV01
{
    public ArenaModDomainV01 Domain { get; set; }
    public string TargetId { get; set; } = string.Empty;
    public ArenaModPatchOperationV01 Operation { get; set; }
    public JsonElement Payload { get; set; }
}
