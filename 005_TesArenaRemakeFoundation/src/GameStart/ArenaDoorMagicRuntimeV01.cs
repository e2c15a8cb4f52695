/*
 * Resolves a player's queued door spell against a chosen door, changing both the door and the
 * player's state in place. SelectDoor first tries the Open effect, then Wizard's Lock, and removes
 * the pending spell once it is no longer active. Any roll uses the player's stored RNG state and
 * consumption count, and writes both back afterwards.
 */
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.PlayableRuntime;
using UnityEngine;
namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// Applies pending Open and Wizard's Lock effects when a door is selected. Open
/// resolution consumes at most one runtime RNG roll; Wizard's Lock locks an
/// unlocked door and consumes its effect.
/// </summary>
public static class ArenaDoorMagicRuntimeV01
{
    /// <summary>Cancels a not-yet-started queued spell and refunds its magicka.</summary>
    public static bool Cancel(ArenaGlobalRpgStateV01 player)
    {
        if (!player.HasPendingDoorSpell)
        {
            return false;
        }

        var refund = player.PendingDoorSpell!.RefundableMagicka;
        player.PendingDoorSpell = null;
        player.Magicka = (ushort)(player.Magicka + refund);
        return true;
    }

    public static ArenaDoorMagicResultV01 SelectDoor(
        ArenaGlobalRpgStateV01 player,
        ArenaDoorStateV01 door)
    {
        var pending = player.PendingDoorSpell;
        // A missing spell and an inactive spell are both rejected, and neither the door nor the
        // player is changed.
        if (pending?.Active != true)
        {
            return new ArenaDoorMagicResultV01(
                false,
                false,
                door.Open,
                "NO_PENDING_DOOR_SPELL");
        }

        var opened = false;
        var consumedOpenEffect = false;
        var reason = "DOOR_NOT_APPLICABLE_TO_PENDING_SPELL";

        if (pending.OpenChance != 0 && door.Locked && door.LockLevel is { } lockLevel)
        {
            // The caster-minus-lock difference is cast to sbyte, so it can go negative. For
            // example, chance 50, caster level 10 and lock 4 give 80, while caster 2 against lock
            // 5 gives 35.
            var openChance = (short)(pending.OpenChance
                + (5 * (sbyte)(pending.OpenCasterLevel - (byte)lockLevel)));

            // A chance of exactly 2000 against a lock level of 25 or less succeeds without
            // rolling, so no RNG state is used.
            var success = pending.OpenChance == 2000 && (byte)lockLevel <= 25;
            if (!success)
            {
                var rng = new ArenaRpgRngV01(player.RngState)
                {
                    ConsumptionCount = player.RngConsumptionCount
                };

                // The roll succeeds when it equals openChance or is lower.
                success = rng.NextBelow(100) <= openChance;
                player.RngState = rng.State;
                player.RngConsumptionCount = rng.ConsumptionCount;
            }

            // The spell is consumed whether or not the roll succeeds.
            pending.OpenChance = 0;
            consumedOpenEffect = true;
            reason = success ? "OPEN_SPELL_DOOR_OPEN" : "OPEN_SPELL_FAILED";

            if (success)
            {
                door.Locked = false;
                door.Open = true;
                opened = true;
            }
        }

        // This runs after Open, so a door that Open just unlocked in this same call is locked
        // again here.
        if (pending.WizardLockLevel != 0 && !door.Locked)
        {
            door.Locked = true;
            door.LockLevel = (byte)pending.WizardLockLevel;
            door.RequiredKeyId = null;
            door.RequiredItemId = "";
            pending.WizardLockLevel = 0;
            consumedOpenEffect = opened = true;
            reason = "WIZARD_LOCK_APPLIED";
        }

        if (!pending.Active)
        {
            player.PendingDoorSpell = null;
        }

        return new ArenaDoorMagicResultV01(
            consumedOpenEffect,
            opened,
            door.Open,
            reason);
    }
}
