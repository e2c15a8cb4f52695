using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.RpgSystems;

/// <summary>
/// A level-up waiting for its bonus points: the transaction it belongs to, the points still to
/// distribute, and the attribute values (encoded) as the allocation so far would leave them.
/// </summary>
public sealed class ArenaLevelUpAllocationStateV01
{
    public string TransactionId { get; set; } = "";
    public int RemainingPoints { get; set; }
    public Dictionary<string, byte> DraftAttributesEncoded { get; set; } = new Dictionary<string, byte>(StringComparer.Ordinal);
}
