/*
 * Builds the inventory and status text for the game-start shell, and carries out the player's use,
 * equip, unequip and drop actions on the selected item. Commands pick an item by clamping
 * selectedInventoryRow into the current list. They then either activate it as a magic item through
 * PlayableController.UseProductMagicItem or run an item transaction. Each outcome is turned into a
 * single system message. Failure codes from transactions and telemetry strings from magic-item use
 * are mapped to player-facing sentences. The status panels read the shared game RPG state and
 * close on back, confirm, Escape or a pointer hit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour, IArenaMapTransitionActivationSinkV01, IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Builds up to three lines: condition, a traits line, and charges. The category name is
        /// used only when none of these apply. If the item has a matching entry in game.Rpg,
        /// condition and damage come from that runtime state; otherwise the raw instance and
        /// definition values are shown.
        /// </summary>
        private string CanonicalItemInformation(ArenaItemInstanceV01 item)
        {
            ArenaItemDefinitionV01 definition = itemCatalog.Require(item.ItemDefinitionId);
            // SingleOrDefault gives null when game is null or no RPG item has this instance id, so
            // every later canonical check must handle null.
            ArenaRpgItemStateV01 canonical = game?.Rpg.Items.SingleOrDefault(value =>
                value.StableInstanceId == item.ItemInstanceId);
            List<string> lines = new();
            if (item.MaximumCondition is > 0)
            {
                // Without RPG state the condition is shown as current/maximum, e.g. 40 of 50 gives
                // "40/50".
                string condition = canonical != null
                    ? ArenaEquipmentRuntimeV01.ConditionBand(canonical)
                    : $"{item.CurrentCondition.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}/{item.MaximumCondition.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)}";
                lines.Add("Condition: " + condition);
            }
            List<string> traits = new();
            if (definition.Family == ArenaItemFamilyV01.Weapon &&
                definition.DamageMaximum is > 0)
            {
                int damageMinimum = definition.DamageMinimum.GetValueOrDefault();
                int damageMaximum = definition.DamageMaximum.GetValueOrDefault();
                (int low, int high) = canonical == null
                    ? (damageMinimum, damageMaximum)
                    : ArenaEquipmentRuntimeV01.CalculateWeaponDamageRange(
                        registry, canonical, damageMinimum, damageMaximum);
                // The shown upper bound is one below high but never below low, e.g. (2, 10) gives
                // "Damage: 2 - 9" and (3, 3) gives "Damage: 3 - 3".
                traits.Add("Damage: " + low.ToString(CultureInfo.InvariantCulture) + " - " + Math.Max(low, high - 1).ToString(CultureInfo.InvariantCulture));
            }
            else if (canonical?.ArmorContribution is > 0)
                traits.Add("-" + canonical.ArmorContribution.ToString(CultureInfo.InvariantCulture) + " to AR");
            if (definition.WeightRaw is int weightRaw)
                traits.Add("Weight: " + weightRaw.ToString(CultureInfo.InvariantCulture));
            if (traits.Count > 0)
                lines.Add(string.Join("   ", traits));
            if (item.MaximumCharges is > 0)
                lines.Add(item.CurrentCharges == 1 ? "1 use left" : item.CurrentCharges.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) + " charge(s) left");
            if (lines.Count == 0)
                lines.Add(CanonicalItemCategory(item));
            return string.Join("\n", lines.Take(3));
        }

        /// <summary>
        /// An out-of-range selectedInventoryRow is clamped to the nearest end of the inventory, so
        /// this acts on the first or last item rather than failing.
        /// </summary>
        private void UseOrEquipSelectedCanonicalItem()
        {
            if (PlayableController == null || game == null || PlayableController.CanonicalInventory.Count == 0) return;
            ArenaItemInstanceV01 item = PlayableController.CanonicalInventory[
                Math.Clamp(selectedInventoryRow, 0, PlayableController.CanonicalInventory.Count - 1)];
            UseOrEquipCanonicalItem(item, true);
        }

        /// <summary>
        /// The magic-item check runs before the equippable check, so non-equippable potions, soul
        /// traps, Oghma Infinium, artifacts and charged items are activated here and never reach
        /// the equip path.
        /// </summary>
        private void UseOrEquipCanonicalItem(ArenaItemInstanceV01 canonical, bool toggleEquipped)
        {
            if (PlayableController == null || game == null) return;
            ArenaItemDefinitionV01 definition = itemCatalog.Require(canonical.ItemDefinitionId);
            if (ShouldActivateMagicItemFromInventory(definition, canonical))
            { ActivateCanonicalItem(canonical, definition); return; }
            if (!definition.IsEquippable)
            { AddMessage("That item cannot be equipped.", ArenaPlayerMessageTypeV03.System); return; }
            string name = definition.SourceName;
            bool equipped = PlayableController.State.ItemRuntime.Equipment.IsEquipped(canonical.ItemInstanceId);
            // When toggleEquipped is false, an item that is already equipped is left equipped and
            // no message is added.
            if (equipped && !toggleEquipped) return;
            var transaction = equipped
                ? ArenaItemTransactionKindV01.Unequip
                : ArenaItemTransactionKindV01.Equip;
            // Equip and unequip go through the global RPG permission boundary.
            var permissions = new ArenaAcceptedRpgEquipmentPermissionAuthorityV01(
                registry,
                game.Rpg);
            // Quantity 0 is passed for equip and unequip; the whole stack is not moved.
            var result = PlayableController.ExecuteProductItemTransaction(
                transaction,
                canonical.ItemInstanceId,
                0,
                permissions);
            AddMessage(result.Committed
                ? name + (equipped ? " unequipped." : " equipped.")
                : PlayerVisibleItemTransactionFailure(
                    result.Code,
                    "That item cannot be equipped."), ArenaPlayerMessageTypeV03.System);
        }
        /// <summary>
        /// Indexes into the filtered usable list passed by the caller, not into the full inventory,
        /// so selectedInventoryRow must refer to that list.
        /// </summary>
        private void UseSelectedCanonicalItem(IReadOnlyList<ArenaItemInstanceV01> usableItems)
        {
            if (PlayableController == null || usableItems.Count == 0) return;
            ArenaItemInstanceV01 item = usableItems[
                Math.Clamp(selectedInventoryRow, 0, usableItems.Count - 1)];
            ActivateCanonicalItem(item, itemCatalog.Require(item.ItemDefinitionId));
        }

        private void ActivateCanonicalItem(
            ArenaItemInstanceV01 canonical,
            ArenaItemDefinitionV01 definition)
        {
            if (PlayableController == null) return;
            ArenaMagicItemUseResultV01 result =
                PlayableController.UseProductMagicItem(canonical.ItemInstanceId);
            // This telemetry value adds no message. It clears the item information text and opens
            // the allocation panel instead.
            if (result.Telemetry == "OGHMA_ALLOCATION_REQUIRED")
            {
                selectedItemInformation = "";
                OpenSourceOghmaAllocation();
                return;
            }
            // The telemetry codes in this switch share their strings with the magic-item runtime,
            // and any code not listed falls back to the generic refusal.
            string message = result.Used
                ? definition.SourceName + " used."
                : result.Telemetry switch
                {
                    "MAGIC_ITEM_TARGET_REQUIRED" => "That magic item requires a target.",
                    "DIRECT_CHARGE_FAMILY_EMPTY" => "That magic item has no charges remaining.",
                    "COFFER_ALREADY_USED_TODAY" => "That artifact has already been used today.",
                    "SKELETON_KEY_ALREADY_USED_TODAY" => "That artifact has already been used today.",
                    "COFFER_EXHAUSTED" => definition.SourceName + " is exhausted.",
                    "ATTRIBUTE_ALLOCATION_ALREADY_PENDING" => "Finish the current attribute allocation first.",
                    _ => "That item cannot be used."
                };
            AddMessage(message, ArenaPlayerMessageTypeV03.System);
        }

        /// <summary>
        /// Artifacts whose id is "0x" followed by hex digits that parse into a byte use the
        /// record-number rules below. Any other artifact id falls through to the general rule for
        /// potions, soul traps, Oghma Infinium and charged items.
        /// </summary>
        public static bool IsSelectableUseItem(
            ArenaItemDefinitionV01 definition,
            ArenaItemInstanceV01 instance, bool equipped)
        {
            if (definition.Family == ArenaItemFamilyV01.Artifact &&
                instance.ArtifactId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) &&
                byte.TryParse(instance.ArtifactId[2..], NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out byte artifactRecord))
            {
                // Record 136 is never selectable, 141 to 143 always are, and the rest of 128 to
                // 140 are selectable only while equipped. Any other parsed value is rejected.
                if (artifactRecord == 136) return false;
                if (artifactRecord is >= 141 and <= 143) return true;
                return artifactRecord is >= 128 and <= 140 && equipped;
            }
            // An equippable item qualifies only while it is equipped; a non-equippable item
            // qualifies whenever its family or charges match.
            return (definition.Family is ArenaItemFamilyV01.Potion
                    or ArenaItemFamilyV01.SoulTrap
                    or ArenaItemFamilyV01.OghmaInfinium ||
                    instance.CurrentCharges != null) &&
                   (!definition.IsEquippable || equipped);
        }

        /// <summary>
        /// Unlike IsSelectableUseItem, this accepts any non-equippable artifact regardless of its
        /// id, and it never accepts equippable items.
        /// </summary>
        public static bool ShouldActivateMagicItemFromInventory(
            ArenaItemDefinitionV01 definition,
            ArenaItemInstanceV01 instance) =>
            !definition.IsEquippable &&
            (definition.Family is ArenaItemFamilyV01.Potion
                  or ArenaItemFamilyV01.SoulTrap
                  or ArenaItemFamilyV01.OghmaInfinium
                  or ArenaItemFamilyV01.Artifact ||
              instance.CurrentCharges != null);

        /// <summary>
        /// Several class and race codes collapse into one message each. Codes not listed return the
        /// caller's fallback, so equip and drop failures can read differently.
        /// </summary>
        public static string PlayerVisibleItemTransactionFailure(string code, string fallback) => code switch
        {
            "CLASS_NOT_ALLOWED" or
            "CLASS_FORBIDDEN" or
            "CLASS_WEAPON_RESTRICTION" or
            "CLASS_SHIELD_RESTRICTION" or
            "CLASS_ARMOR_RESTRICTION" =>
                "Thy class may not use that item.",
            "RACE_NOT_ALLOWED" or "RACE_FORBIDDEN" =>
                "Thy race may not use that item.",
            "ITEM_BROKEN" => "That item is broken and cannot be equipped.",
            "SLOT_NOT_ALLOWED" => "That item cannot be equipped there.",
            "TWO_HANDED_WEAPON_CONFLICT" => "You cannot use a shield with a two-handed weapon.",
            "ITEM_NOT_USABLE" => "That item cannot be used.",
            "ITEM_NOT_EQUIPPED" => "That item is not equipped.",
            "INVENTORY_FULL" => "Your inventory is full.",
            "WORLD_ITEM_NOT_AVAILABLE" or "CONTAINER_ITEM_NOT_FOUND" =>
                "That item is no longer available.",
            "DROP_PRESENTATION_AUTHORITY_UNRESOLVED" =>
                "That item cannot be dropped here.",
            _ => fallback
        };

        private void DropSelectedCanonicalItem()
        {
            if (PlayableController == null || PlayableController.CanonicalInventory.Count == 0) return;
            ArenaItemInstanceV01 canonical = PlayableController.CanonicalInventory[
                Math.Clamp(selectedInventoryRow, 0, PlayableController.CanonicalInventory.Count - 1)];
            string name = itemCatalog.Require(canonical.ItemDefinitionId).SourceName;
            // Passes the instance's full Quantity, so the whole stack is dropped at once.
            ArenaItemTransactionResultV01 result = PlayableController.ExecuteProductItemTransaction(
                ArenaItemTransactionKindV01.Drop, canonical.ItemInstanceId, canonical.Quantity);
            AddMessage(result.Committed
                ? name + " dropped."
                : PlayerVisibleItemTransactionFailure(result.Code, "That item cannot be dropped."),
                ArenaPlayerMessageTypeV03.System);
            // The inventory may have shrunk, so the row is clamped again. Math.Max keeps the upper
            // bound at 0 when the inventory is now empty.
            selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, PlayableController.CanonicalInventory.Count - 1));
        }

        private void DrawSourceCharacterStatus()
        {
            ArenaGlobalRpgStateV01 rpg = game.Rpg;
            // CurrentPaperDoll can return null, in which case the status is composed without a
            // paper doll.
            vanilla.ComposeInGameCharacterStatus(
                game.CharacterName,
                game.SexVariant,
                rpg.RaceId,
                ParsePortrait(game.PortraitId),
                rpg,
                registry,
                CurrentPaperDoll());
            // Escape or a pointer press inside the fixed 48-by-22 rectangle at (0, 178) closes the
            // panel.
            if (Input.GetKeyDown(KeyCode.Escape) ||
                TryConsumeSourcePointerIn(new RectInt(0, 178, 48, 22)))
                CloseSourcePanel();
        }

        private void DrawSourcePlayerStatus()
        {
            string locationIdentifier = game.Universal.WorldMap.CurrentLocationId;
            // A blank location id is replaced here because SourceStatusText throws on a blank
            // location.
            string location = string.IsNullOrWhiteSpace(locationIdentifier)
                ? "an unknown place"
                : travelLocations.Require(locationIdentifier).DisplayName;
            long minutes = game.Universal.WorldMap.WorldMinutes;
            // Weight is divided by 256 with integer division before multiplying by quantity, so
            // each item's share is truncated, e.g. a raw weight of 640 gives 2 per item and 3
            // items give 6. Negative raw weights count as 0.
            int carried = PlayableController?.CanonicalInventory.Sum(item =>
                Math.Max(0, itemCatalog.Require(item.ItemDefinitionId).WeightRaw ?? 0) / 256 *
                item.Quantity) ?? 0;
            // Clamped at 0 so a negative encumbrance value cannot make SourceStatusText throw.
            int maximum = Math.Max(0, (int)game.Rpg.Derived.Encumbrance);
            ArenaGameplayStatusProjectionV02 gameplayStatus =
                PlayableController?.CurrentGameplayStatus();
            string status = SourceStatusText(location, minutes, carried, maximum,
                gameplayStatus, game.Rpg.Health, game.Rpg.Derived.MaximumHealth);
            vanilla.ComposeStatusPopUp(status);
            vanilla.PresentGameplayOverlay(true);
            if (ConsumeSourceMenuBack() || ConsumeSourceConfirmAnywhere())
                CloseSourcePanel();
        }

        /// <summary>
        /// Returns four fixed lines (location, time, date, carried weight) followed by condition
        /// lines in a fixed order. "You are healthy." is added only when no condition applies. A
        /// null gameplayStatus skips every condition except critical health.
        /// </summary>
        public static string SourceStatusText(
            string location,
            long worldMinutes,
            int carriedWeight,
            int maximumWeight,
            ArenaGameplayStatusProjectionV02 gameplayStatus = null,
            int health = 1,
            int maximumHealth = 1)
        {
            if (string.IsNullOrWhiteSpace(location)) throw new ArgumentException(nameof(location));
            if (carriedWeight < 0) throw new ArgumentOutOfRangeException(nameof(carriedWeight));
            if (maximumWeight < 0) throw new ArgumentOutOfRangeException(nameof(maximumWeight));
            if (health < 0) throw new ArgumentOutOfRangeException(nameof(health));
            if (maximumHealth < 0) throw new ArgumentOutOfRangeException(nameof(maximumHealth));
            List<string> lines =
            [
                $"You are in {location}.",
                $"It is {ArenaOriginalWorldClockRuntimeV01.FormatTime(worldMinutes)}.",
                $"The date is {ArenaOriginalWorldClockRuntimeV01.FormatDate(worldMinutes)}",
                $"You are currently carrying {carriedWeight} kg out of {maximumWeight} kg."
            ];
            bool hasCondition = false;
            // A local function, so each condition line also sets the shared hasCondition flag.
            void AddCondition(string adjective)
            {
                lines.Add($"You are {adjective}.");
                hasCondition = true;
            }
            // Cause subtypes 0 to 3 map to diseased, poisoned, paralyzed and cursed, and several
            // can appear together.
            if (gameplayStatus?.CauseSubtypes.Contains((byte)0) == true) AddCondition("diseased");
            if (gameplayStatus?.CauseSubtypes.Contains((byte)1) == true) AddCondition("poisoned");
            // The threshold uses integer division. With a maximum of 25 the limit is 2, so health
            // 2 is critical and 3 is not. With a maximum of 5 only health 0 counts, and a maximum
            // of 0 never counts.
            if (maximumHealth > 0 && health <= maximumHealth / 10) AddCondition("in critical condition");
            if (gameplayStatus?.Intoxicated == true) AddCondition("drunk");
            if (gameplayStatus?.CauseSubtypes.Contains((byte)2) == true) AddCondition("paralyzed");
            if (gameplayStatus?.CauseSubtypes.Contains((byte)3) == true) AddCondition("cursed");
            if (!hasCondition) lines.Add("You are healthy.");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Returns null when there is no controller or game. Otherwise it resolves the paper doll
        /// from sex, race, portrait and the controller's current equipment runtime.
        /// </summary>
        private ArenaPaperDollCompositionV01 CurrentPaperDoll()
        {
            if (PlayableController == null || game == null) return null;
            return ArenaPaperDollPresentationRegistryV01.Resolve(
                game.SexVariant, game.Rpg.RaceId,
                ParsePortrait(game.PortraitId),
                PlayableController.State.ItemRuntime, itemCatalog);
        }
    }
}
