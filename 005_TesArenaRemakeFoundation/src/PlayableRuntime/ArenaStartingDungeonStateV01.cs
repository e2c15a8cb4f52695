using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;

namespace TesArenaRemake.Foundation.PlayableRuntime;

/// <summary>
/// The starting dungeon's saved state: the player, actors, doors, containers and loose items, the
/// item runtime, the dungeon RNG, rest/camp state, loot provenance and whether the exit has been
/// taken.
/// </summary>
public sealed class ArenaStartingDungeonStateV01
{
    public ArenaPlayerStateV01 Player { get; set; } = new();
    public List<ArenaActorRuntimeStateV01> Actors { get; set; } = new();
    public List<ArenaDoorStateV01> Doors { get; set; } = new();
    public List<ArenaContainerStateV01> Containers { get; set; } = new();
    public List<ArenaWorldItemStateV01> WorldItems { get; set; } = new();
    public ArenaItemRuntimeStateV01 ItemRuntime { get; set; } = new();
    public uint RngState { get; set; }
    public ulong RngConsumptionCount { get; set; }
    public ArenaRestCampStateV02 RestCamp { get; set; } = new();
    public int RandomLootGenerationEvents { get; set; }
    public List<ArenaLootGenerationProvenanceV02> LootGenerationProvenance { get; set; } = new();
    public bool ReviewOnlyLoadoutEnabled { get; set; }
    public bool ExitActivated { get; set; }
    public string ExitDestinationAlgorithmId { get; set; } = "";

    /// <summary>
    /// Takes hit points from the player, never below zero; at zero the player is dead.
    /// Non-positive damage changes nothing.
    /// </summary>
    public void ApplyPlayerDamage(int damage)
    {
        if (damage <= 0 || !Player.Alive) return;
        Player.Health = Math.Max(0, Player.Health - damage);
        if (Player.Health == 0) Player.Alive = false;
    }

    /// <summary>
    /// Moves a loose item that is still lying in the dungeon into the player's inventory, stacking
    /// with an equal stack. Returns false when no such item lies there.
    /// </summary>
    public bool Pickup(string stableInstanceId)
    {
        var item = WorldItems.FirstOrDefault(value => !value.PickedUp && string.Equals(value.StableInstanceId, stableInstanceId, StringComparison.Ordinal));
        if (item == null) return false;
        item.PickedUp = true;
        var stack = Player.Inventory.FirstOrDefault(value => string.Equals(value.ItemId, item.ItemId, StringComparison.Ordinal) && value.Condition == item.Condition);
        if (stack != null)
        {
            stack.Quantity += item.Quantity;
        }
        else
        {
            Player.Inventory.Add(new ArenaInventoryStackV01 { ItemId = item.ItemId, Quantity = item.Quantity, Condition = item.Condition });
        }

        return true;
    }

    /// <summary>
    /// Takes the dungeon exit once, toward the given destination algorithm; a second call returns
    /// false and changes nothing.
    /// </summary>
    public bool ActivateExit(string destinationAlgorithmId)
    {
        if (ExitActivated || string.IsNullOrWhiteSpace(destinationAlgorithmId)) return false;
        ExitActivated = true;
        ExitDestinationAlgorithmId = destinationAlgorithmId;
        return true;
    }
}
