/*
 * Decides whether a player can open a door, unlocking it and consuming a door key when one
 * matches, and reports the reason when it stays shut. Outcomes are returned as immutable records,
 * while the door's Open and Locked flags change in place.
 */
namespace TesArenaRemake.Foundation.PlayableRuntime;

public sealed record ArenaDoorOpenOutcomeV01(
    ArenaDoorOpenOutcomeKindV01 Kind,
    string RequiredItemId = "",
    int? LockLevel = null,
    string SourceSpecialKind = "",
    int? RequiredKeyId = null)
{
    public bool Opened => Kind == ArenaDoorOpenOutcomeKindV01.Opened;
}

public sealed class ArenaDoorStateV01
{
    public string StableDoorId { get; set; } = "";
    public bool Open { get; set; }
    public bool Locked { get; set; }
    public string RequiredItemId { get; set; } = "";
    public int? LockLevel { get; set; }
    public int? RequiredKeyId { get; set; }

    /// <summary>
    /// Checks run in a fixed order: key match first, then custom item, lock level, bare key id, and
    /// finally the unresolved special case.
    /// </summary>
    public ArenaDoorOpenOutcomeV01 TryOpenWithOutcome(ArenaPlayerStateV01 player)
    {
        if (!Locked)
        {
            Open = true;
            return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.Opened);
        }

        // An explicit RequiredKeyId wins; otherwise a key id is derived from LockLevel, and with
        // neither there is no key.
        var keyId = RequiredKeyId ?? (LockLevel is null ? null : ArenaDoorKeyRuntimeV01.ResolveKeyId(LockLevel.Value));
        if (keyId is not null && player.HasDoorKey(keyId.Value))
        {
            // The key is used up, so a second locked door needing the same id needs another key.
            player.RemoveDoorKey(keyId.Value);
            Locked = false;
            Open = true;
            return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.Opened, RequiredKeyId: keyId);
        }

        if (Locked && !string.IsNullOrWhiteSpace(RequiredItemId) && player.Quantity(RequiredItemId) == 0)
        {
            return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.MissingCustomItem, RequiredItemId);
        }

        if (Locked && string.IsNullOrWhiteSpace(RequiredItemId) && LockLevel is not null)
        {
            return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.OrdinaryLocked, LockLevel: LockLevel, RequiredKeyId: keyId);
        }

        // Reached when the key is not held and either there is no LockLevel, or a custom item is
        // set and the player holds it.
        if (Locked && keyId is not null)
        {
            return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.MissingCustomItem, RequiredKeyId: keyId);
        }

        if (Locked && string.IsNullOrWhiteSpace(RequiredItemId))
        {
            return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.UnresolvedSpecialLock, SourceSpecialKind: "UNRESOLVED_SOURCE_SPECIAL_LOCK");
        }

        // Reached only when a custom item is required, the player holds it and no key id applies;
        // the item is not removed.
        Locked = false;
        Open = true;
        return new ArenaDoorOpenOutcomeV01(ArenaDoorOpenOutcomeKindV01.Opened);
    }

    public bool TryOpen(ArenaPlayerStateV01 player)
    {
        return TryOpenWithOutcome(player).Opened;
    }
}
