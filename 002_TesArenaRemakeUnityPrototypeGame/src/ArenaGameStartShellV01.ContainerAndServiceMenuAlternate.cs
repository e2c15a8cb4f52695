/*
 * Runs the per-frame draw-and-input handling for the source-style looting popup and the shop or
 * guild service screens, and the staged menus that sit in front of some services. Each Draw method
 * first closes the panel when its controller state is gone. Otherwise it composes the current
 * frame through vanilla, then reads back, navigation, confirm and pointer input, usually acting on
 * one input per frame. The fields activeServiceMenuStage, selectedInventoryRow,
 * selectedItemInformation and sourceServiceFrameUsesGameplayOverlay carry state between frames.
 * Stage changes go through SetSourceServiceMenuStage or ResetSourceServiceMenu so that the
 * selection and presentation reset together.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.Classic;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.ItemData;
using TesArenaRemake.Foundation.MapRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;
using Debug = UnityEngine.Debug;
using TesArenaRemake.UnityPrototype.DevRoom;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Shows the active container's contents as a loot popup and moves the selected item out
        /// when the player confirms or clicks a row. The popup is composed before input is read, so
        /// a change made this frame is shown on the next frame.
        /// </summary>
        private void DrawSourceContainer()
        {
            // With no controller or no open container there is nothing to list, so the panel
            // closes instead of drawing a stale popup.
            if (PlayableController == null)
            {
                CloseSourcePanel();
                return;
            }

            var container = PlayableController.ActiveContainer;
            if (container == null)
            {
                CloseSourcePanel();
                return;
            }

            var contents = container.Contents;
            // Keeps the row valid after the contents shrink. With an empty container, Math.Max(0,
            // -1) gives 0, so the row is 0 even though there is no item there. For that reason the
            // transfer paths below also check Count.
            selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, contents.Count - 1));
            var inventoryLines = contents.Select(item => new ArenaClassicInventoryLineV02(
                SourceLootItemLine(item),
                ArenaClassicGameStartRendererV01.LootText)).ToArray();
            vanilla.ComposeLootPopup(inventoryLines, selectedInventoryRow);

            // Back is checked before navigation and confirm, so a frame that has both closes the
            // panel without moving or transferring anything.
            if (ConsumeSourceMenuBack())
            {
                CloseSourcePanel();
                return;
            }
            var sourceNavigation = ConsumeSourceMenuNavigation(allowsHorizontal: false);
            if (sourceNavigation != 0)
            {
                selectedInventoryRow = Math.Clamp(
                    selectedInventoryRow + sourceNavigation,
                    0,
                    Math.Max(0, contents.Count - 1));
            }
            if (IntentDown(ArenaInputIntentV01.DialogueConfirm) && contents.Count != 0)
            {
                // Returns right after the transfer so that this frame's pointer input is not used
                // against the changed list.
                TransferSelectedContainerItem(container);
                return;
            }
            // Button 1 is consumed and closes the popup, wherever the pointer is.
            if (TryConsumeSourcePointer(1, out _))
            {
                CloseSourcePanel();
                return;
            }
            if (!TryConsumeSourcePointer(0, out var point))
            {
                return;
            }
            // The scroll arrows move one row and clamp the same way as keyboard navigation. For
            // example, with 3 items and row 2, scroll down stays at 2.
            if (ArenaClassicGameStartRendererV01.LootScrollUpRectangle.Contains(point))
            {
                selectedInventoryRow = Math.Max(0, selectedInventoryRow - 1);
                return;
            }
            if (ArenaClassicGameStartRendererV01.LootScrollDownRectangle.Contains(point))
            {
                selectedInventoryRow = Math.Min(Math.Max(0, contents.Count - 1), selectedInventoryRow + 1);
                return;
            }
            // A click on a list row selects that row and transfers it in one step. There is no
            // separate highlight-then-confirm step for pointer input.
            if (ArenaClassicGameStartRendererV01.LootListRectangle.Contains(point) && contents.Count != 0)
            {
                selectedInventoryRow = LootRowAt(point, contents.Count);
                TransferSelectedContainerItem(container);
                return;
            }
            // Reached only when the click missed the arrows and a usable list. The renderer
            // decides whether that point counts as outside the popup.
            if (ArenaClassicGameStartRendererV01.ShouldDismissLootPopup(point))
            {
                CloseSourcePanel();
            }
        }

        /// <summary>
        /// Draws a service screen. It either hands off to the staged menu or shows the entry list,
        /// with any pending inn-duration, negotiation or purchase-confirmation modal taking over
        /// input.
        /// </summary>
        private void DrawSourceService()
        {
            // Cleared at the start of every frame. Only DrawSourceServiceMenu sets it back to
            // true, so the flag reflects the branch drawn this frame.
            sourceServiceFrameUsesGameplayOverlay = false;
            var service = PlayableController?.ActiveService;
            if (service == null || game == null)
            {
                CloseSourcePanel();
                return;
            }

            // Equipment and mages guild services must not stay in LegacyAll. When they are found
            // there, they restart at Root and are drawn as a menu in this same frame.
            if (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.LegacyAll &&
                (service.Family == ArenaServiceFamilyV01.Equipment ||
                 service.Family == ArenaServiceFamilyV01.MagesGuild))
            {
                ResetSourceServiceMenu(service);
            }
            if (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.Root ||
                activeServiceMenuStage == ArenaSourceServiceMenuStageV01.EquipmentBuyKind ||
                activeServiceMenuStage == ArenaSourceServiceMenuStageV01.MagesGuildBuyKind)
            {
                DrawSourceServiceMenu(service);
                return;
            }

            // The entries are rebuilt each frame, so the row is clamped again in case the list
            // changed size.
            var entries = BuildSourceServiceEntries(service);
            selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, Math.Max(0, entries.Count - 1));
            // The price column is left blank for free entries, steal stock and sneak-room entries.
            // For example, an entry priced 25 shows "25", and the same entry marked StealStock
            // shows nothing.
            var inventoryLines = entries.Select(entry => new ArenaClassicInventoryLineV02(
                entry.Label,
                ArenaClassicGameStartRendererV01.SheetText,
                entry.Price == 0 || entry.StealStock || entry.SneakRoom ? "" : entry.Price.ToString())).ToArray();
            // Only one modal runs per frame, in this priority: inn duration, then negotiation,
            // then purchase confirmation. Each returns before the normal list input, so list
            // navigation is frozen while a modal is open.
            if (pendingInnDurationEntry != null)
            {
                vanilla.ComposeServiceInventory(
                    inventoryLines,
                    selectedInventoryRow,
                    "",
                    game.Rpg.Gold,
                    game.Rpg.DisplayLevel);
                vanilla.OverlayServiceCounterOffer("HOW MANY DAYS ARE YOU STAYING?", pendingInnDurationText);
                // The duration prompt reads Unity's IMGUI Event.current instead of the intent
                // helpers, so it relies on an active IMGUI event when this runs.
                HandleSourceInnDurationInput(Event.current);
                return;
            }
            else if (activeServiceNegotiation != null && activeServiceNegotiationEntry != null)
            {
                DrawSourceServiceNegotiation(inventoryLines);
                return;
            }
            else if (pendingServicePurchaseEntry != null)
            {
                DrawSourceServicePurchaseConfirmation(inventoryLines);
                return;
            }

            // The bargain hint and the B key both use the same IsSourceServiceEntryBargainable
            // test on the selected row, so the hint appears exactly when B would act.
            var canBargainSelectedEntry =
                entries.Count != 0 && IsSourceServiceEntryBargainable(service, entries[selectedInventoryRow]);
            // A non-blank item description takes over the whole information line. Otherwise the
            // line shows the family name and current gold, plus the bargain hint when it applies.
            var information = !string.IsNullOrWhiteSpace(selectedItemInformation)
                ? selectedItemInformation
                : $"{service.Family} — GOLD {game.Rpg.Gold}" + (canBargainSelectedEntry ? " — B: BARGAIN" : "");
            vanilla.ComposeServiceInventory(
                inventoryLines,
                selectedInventoryRow,
                information,
                game.Rpg.Gold,
                game.Rpg.DisplayLevel);
            if (ConsumeSourceMenuBack())
            {
                BackSourceServiceMenu();
                return;
            }
            var sourceNavigation = ConsumeSourceMenuNavigation(allowsHorizontal: false);
            if (sourceNavigation != 0)
            {
                selectedInventoryRow = Math.Clamp(
                    selectedInventoryRow + sourceNavigation,
                    0,
                    Math.Max(0, entries.Count - 1));
            }
            if (IntentDown(ArenaInputIntentV01.ServiceBargain) &&
                entries.Count != 0 &&
                IsSourceServiceEntryBargainable(service, entries[selectedInventoryRow]))
            {
                BeginSourceServiceNegotiation(entries[selectedInventoryRow]);
                return;
            }
            // Unlike the other actions, confirm does not return here, so pointer input is still
            // read later in the same frame.
            if (IntentDown(ArenaInputIntentV01.DialogueConfirm) && entries.Count != 0)
            {
                SelectSourceServiceEntry(service, entries[selectedInventoryRow]);
            }
            if (!TryConsumeSourcePointer(0, out var point))
            {
                return;
            }
            if (ArenaClassicGameStartRendererV01.InventoryScrollUpRectangle.Contains(point))
            {
                selectedInventoryRow = Math.Max(0, selectedInventoryRow - 1);
                return;
            }
            if (ArenaClassicGameStartRendererV01.InventoryScrollDownRectangle.Contains(point))
            {
                selectedInventoryRow = Math.Min(Math.Max(0, entries.Count - 1), selectedInventoryRow + 1);
                return;
            }
            if (ArenaClassicGameStartRendererV01.InventoryListRectangle.Contains(point) && entries.Count != 0)
            {
                selectedInventoryRow = InventoryRowAt(point, entries.Count);
                SelectSourceServiceEntry(service, entries[selectedInventoryRow]);
                return;
            }
            // A click inside the fixed rectangle from x 0 to 56 and y 180 to 199 acts like back.
            // Unity's RectInt.Contains treats xMax and yMax as exclusive.
            if (new RectInt(0, 180, 57, 20).Contains(point))
            {
                BackSourceServiceMenu();
            }
        }

        /// <summary>
        /// Draws the page of choices for the Root or buy-kind stage. The title and the list depend
        /// on both the stage and the service family.
        /// </summary>
        private void DrawSourceServiceMenu(ArenaServiceInstanceStateV01 service)
        {
            // Root is valid here only for the equipment and mages guild families. Any other stage
            // or family throws, because this method is reached only for stages that
            // ResetSourceServiceMenu or SelectSourceServiceMenuChoice can produce.
            var (pageTitle, choices) = activeServiceMenuStage switch
            {
                ArenaSourceServiceMenuStageV01.Root when service.Family == ArenaServiceFamilyV01.Equipment =>
                    ("MENU  OPTIONS", ArenaSourceServiceMenuAuthorityV01.EquipmentRootChoices),
                ArenaSourceServiceMenuStageV01.Root when service.Family == ArenaServiceFamilyV01.MagesGuild =>
                    ("MENU  OPTIONS", ArenaSourceServiceMenuAuthorityV01.MagesGuildRootChoices),
                ArenaSourceServiceMenuStageV01.EquipmentBuyKind =>
                    ("BUY  OPTIONS", ArenaSourceServiceMenuAuthorityV01.EquipmentBuyChoices),
                ArenaSourceServiceMenuStageV01.MagesGuildBuyKind =>
                    ("PICK  ITEM", ArenaSourceServiceMenuAuthorityV01.MagesGuildBuyChoices),
                _ => throw new InvalidOperationException("SOURCE_SERVICE_MODAL_STAGE_INVALID")
            };
            // Math.Clamp throws when its maximum is below its minimum, so this relies on each
            // choice list being non-empty.
            selectedInventoryRow = Math.Clamp(selectedInventoryRow, 0, choices.Count - 1);
            // Marks this frame as a menu drawn over the gameplay view, after DrawSourceService
            // cleared the flag.
            sourceServiceFrameUsesGameplayOverlay = true;
            // The open-animation key joins the service id and the stage, so each stage of each
            // service has its own entry in SourceDialogueOpenProgress.
            var openProgress = SourceDialogueOpenProgress(
                $"SERVICE|{service.ServiceStableId}|{activeServiceMenuStage}");
            vanilla.ComposeServiceMenu(pageTitle, choices, selectedInventoryRow, openProgress);

            if (ConsumeSourceMenuBack())
            {
                BackSourceServiceMenu();
                return;
            }
            var sourceNavigation = ConsumeSourceMenuNavigation(allowsHorizontal: false);
            if (sourceNavigation != 0)
            {
                selectedInventoryRow = Math.Clamp(
                    selectedInventoryRow + sourceNavigation,
                    0,
                    choices.Count - 1);
            }
            if (IntentDown(ArenaInputIntentV01.DialogueConfirm))
            {
                SelectSourceServiceMenuChoice(service, selectedInventoryRow);
                return;
            }
            if (!TryConsumeSourcePointer(0, out var point))
            {
                return;
            }
            // The first choice rectangle that contains the click wins, and clicks outside every
            // choice are ignored.
            for (var index = 0; index < choices.Count; index++)
            {
                if (vanilla.ServiceMenuChoiceRectangle(pageTitle, choices, index).Contains(point))
                {
                    SelectSourceServiceMenuChoice(service, index);
                    return;
                }
            }
        }

        /// <summary>
        /// Maps a chosen menu row to the next stage, from the current stage, the family and the row
        /// index.
        /// </summary>
        private void SelectSourceServiceMenuChoice(
            ArenaServiceInstanceStateV01 service,
            int choice)
        {
            // The wildcard rows cover any other index for a stage. Unlisted Root rows give
            // LegacyAll, which closes the panel. Unlisted buy-kind rows return to Root. For
            // example, Root with Equipment and choice 2 gives EquipmentRepair, and
            // EquipmentBuyKind with choice 5 gives Root.
            var nextStage = (activeServiceMenuStage, service.Family, choice) switch
            {
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.Equipment, 0) =>
                    ArenaSourceServiceMenuStageV01.EquipmentBuyKind,
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.Equipment, 1) =>
                    ArenaSourceServiceMenuStageV01.EquipmentSell,
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.Equipment, 2) =>
                    ArenaSourceServiceMenuStageV01.EquipmentRepair,
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.Equipment, 3) =>
                    ArenaSourceServiceMenuStageV01.EquipmentSteal,
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.Equipment, _) =>
                    ArenaSourceServiceMenuStageV01.LegacyAll,
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.MagesGuild, 0) =>
                    ArenaSourceServiceMenuStageV01.MagesGuildBuyKind,
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.MagesGuild, 1) =>
                    ArenaSourceServiceMenuStageV01.MagesGuildDetectMagic,
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.MagesGuild, 3) =>
                    ArenaSourceServiceMenuStageV01.MagesGuildSteal,
                (ArenaSourceServiceMenuStageV01.Root, ArenaServiceFamilyV01.MagesGuild, _) =>
                    ArenaSourceServiceMenuStageV01.LegacyAll,
                (ArenaSourceServiceMenuStageV01.EquipmentBuyKind, _, 0) =>
                    ArenaSourceServiceMenuStageV01.EquipmentBuyWeapon,
                (ArenaSourceServiceMenuStageV01.EquipmentBuyKind, _, 1) =>
                    ArenaSourceServiceMenuStageV01.EquipmentBuyArmor,
                (ArenaSourceServiceMenuStageV01.EquipmentBuyKind, _, _) =>
                    ArenaSourceServiceMenuStageV01.Root,
                (ArenaSourceServiceMenuStageV01.MagesGuildBuyKind, _, 0) =>
                    ArenaSourceServiceMenuStageV01.MagesGuildBuyPotions,
                (ArenaSourceServiceMenuStageV01.MagesGuildBuyKind, _, 1) =>
                    ArenaSourceServiceMenuStageV01.MagesGuildBuyMagicItems,
                (ArenaSourceServiceMenuStageV01.MagesGuildBuyKind, _, 2) =>
                    ArenaSourceServiceMenuStageV01.MagesGuildBuySpells,
                (ArenaSourceServiceMenuStageV01.MagesGuildBuyKind, _, _) =>
                    ArenaSourceServiceMenuStageV01.Root,
                _ => throw new InvalidOperationException("SOURCE_SERVICE_MENU_CHOICE_STAGE_INVALID")
            };
            // Mages guild Root choice 2 falls under the LegacyAll wildcard above, but this check
            // runs before that result is applied. It opens the spellmaker instead and leaves the
            // menu stage unchanged.
            if (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.Root &&
                service.Family == ArenaServiceFamilyV01.MagesGuild &&
                choice == 2)
            {
                BeginSourceSpellmaker();
                return;
            }
            if (nextStage == ArenaSourceServiceMenuStageV01.LegacyAll) CloseSourcePanel();
            else SetSourceServiceMenuStage(nextStage);
        }

        /// <summary>
        /// Bargainable entries always go through negotiation first. Any other entry starts at once.
        /// </summary>
        private void SelectSourceServiceEntry(
            ArenaServiceInstanceStateV01 service,
            ArenaServiceMenuEntryV01 entry)
        {
            if (IsSourceServiceEntryBargainable(service, entry))
            {
                BeginSourceServiceNegotiation(entry);
                return;
            }
            BeginSourceServiceEntry(entry);
        }

        /// <summary>
        /// Steps back one level. Buy lists return to their buy-kind page, first-level pages return
        /// to Root, and Root or any other stage maps to LegacyAll, which closes the panel.
        /// </summary>
        private void BackSourceServiceMenu()
        {
            var nextStage = activeServiceMenuStage switch
            {
                ArenaSourceServiceMenuStageV01.EquipmentBuyWeapon or
                ArenaSourceServiceMenuStageV01.EquipmentBuyArmor =>
                    ArenaSourceServiceMenuStageV01.EquipmentBuyKind,
                ArenaSourceServiceMenuStageV01.MagesGuildBuyPotions or
                ArenaSourceServiceMenuStageV01.MagesGuildBuyMagicItems or
                ArenaSourceServiceMenuStageV01.MagesGuildBuySpells =>
                    ArenaSourceServiceMenuStageV01.MagesGuildBuyKind,
                ArenaSourceServiceMenuStageV01.EquipmentBuyKind or
                ArenaSourceServiceMenuStageV01.EquipmentSell or
                ArenaSourceServiceMenuStageV01.EquipmentRepair or
                ArenaSourceServiceMenuStageV01.EquipmentSteal or
                ArenaSourceServiceMenuStageV01.MagesGuildBuyKind or
                ArenaSourceServiceMenuStageV01.MagesGuildDetectMagic or
                ArenaSourceServiceMenuStageV01.MagesGuildSteal =>
                    ArenaSourceServiceMenuStageV01.Root,
                _ => ArenaSourceServiceMenuStageV01.LegacyAll
            };
            if (nextStage == ArenaSourceServiceMenuStageV01.LegacyAll) CloseSourcePanel();
            else SetSourceServiceMenuStage(nextStage);
        }

        /// <summary>
        /// Every stage change goes through here, so the new page opens at row 0 with no item
        /// description and a restarted dialogue presentation.
        /// </summary>
        private void SetSourceServiceMenuStage(
            ArenaSourceServiceMenuStageV01 stage)
        {
            activeServiceMenuStage = stage;
            selectedInventoryRow = 0;
            selectedItemInformation = "";
            ResetSourceDialoguePresentation();
            // Hands classicInput the current left-button state on entering the new state, so a
            // press still held from the click that changed the stage can be recognised.
            classicInput.EnterState(Input.GetMouseButton(0));
        }

        /// <summary>
        /// Sets the starting stage for a service. Only the equipment and mages guild families get
        /// the staged Root menu. A null service or any other family uses LegacyAll, because
        /// service?.Family is null or fails the pattern.
        /// </summary>
        private void ResetSourceServiceMenu(ArenaServiceInstanceStateV01 service = null)
        {
            activeServiceMenuStage =
                service?.Family is ArenaServiceFamilyV01.Equipment or ArenaServiceFamilyV01.MagesGuild
                    ? ArenaSourceServiceMenuStageV01.Root
                    : ArenaSourceServiceMenuStageV01.LegacyAll;
            sourceServiceFrameUsesGameplayOverlay = false;
        }
    }
}
