using System;
using System.Collections.Generic;
using System.Linq;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// The player as the starting-dungeon runtime keeps them: vitals, placement, equipped weapon,
/// inventory stacks and the door keys held.
/// </summary>
public sealed class ArenaPlayerStateV01
{
    public string ProfileId { get; set; } = "";
    public bool NoncanonicalTemporaryCharacter { get; set; }
    public bool Alive { get; set; } = true;
    public int Health { get; set; }
    public int MaximumHealth { get; set; }
    public int Magicka { get; set; }
    public int MaximumMagicka { get; set; }
    public int Fatigue { get; set; }
    public int MaximumFatigue { get; set; }
    public ArenaPoint2 Position { get; set; }
    public int FacingHeading { get; set; }
    public bool Wet { get; set; }
    public ArenaWeaponState WeaponState { get; set; }
    public string EquippedWeaponId { get; set; } = "";
    public List<ArenaInventoryStackV01> Inventory { get; set; } = new();
    public List<int> DoorKeyIds { get; set; } = new();

    public bool HasDoorKey(int keyId) => DoorKeyIds.Contains(keyId);

    /// <summary>
    /// A key is held at most once.
    /// </summary>
    public bool CanAddDoorKey(int keyId) => !DoorKeyIds.Contains(keyId);

    public void AddDoorKey(int keyId)
    {
        if (!CanAddDoorKey(keyId)) throw new InvalidOperationException("DOOR_KEY_ALREADY_HELD");
        DoorKeyIds.Add(keyId);
    }

    public void RemoveDoorKey(int keyId)
    {
        DoorKeyIds.Remove(keyId);
    }

    /// <summary>
    /// The total quantity of the stacks of this item (ordinal id match).
    /// </summary>
    public int Quantity(string itemId)
    {
        return Inventory.Where(stack => string.Equals(stack.ItemId, itemId, StringComparison.Ordinal)).Sum(stack => stack.Quantity);
    }

    /// <summary>
    /// Puts the weapon in hand; false, with nothing changed, when it is already in hand.
    /// </summary>
    public bool EquipWeapon(string itemId)
    {
        string next = itemId ?? "";
        if (string.Equals(EquippedWeaponId, next, StringComparison.Ordinal)) return false;
        EquippedWeaponId = next;
        return true;
    }

    /// <summary>
    /// True when a review-only stack sits in the inventory, which a production save must never
    /// carry.
    /// </summary>
    public bool HasProductionSaveLeak() => Inventory.Any(stack => stack.ReviewOnly);
}
