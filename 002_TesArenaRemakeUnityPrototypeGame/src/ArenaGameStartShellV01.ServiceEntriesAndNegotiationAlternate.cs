/*
 * Builds the rows of a town service menu for a merchant, tavern, temple or mages guild, and runs
 * the bargaining flow between picking a row and carrying it out. BuildSourceServiceEntries turns
 * the service state, the player's canonical inventory and PlayableController quotes into rows for
 * the current menu stage. IsSourceServiceEntryBargainable decides whether a row may be haggled
 * over. BeginSourceServiceNegotiation then does one of three things: executes a free inn day at
 * once, asks for a stay length through HandleSourceInnDurationInput, or opens a negotiation
 * session. DrawSourceServiceNegotiation drives that session on each GUI pass until
 * ResolveSourceServiceNegotiationChoice or ResetSourceServiceNegotiation ends it, and all of these
 * share the activeServiceNegotiation and pendingInnDuration fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.DevRoom;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Savegame;
using TesArenaRemake.Foundation.Worldspace.Interior;
using TesArenaRemake.Foundation.Worldspace.Exterior;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.Foundation.RuntimeIdentity;
using TesArenaRemake.UnityPrototype.DevRoom;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.ItemRuntime;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Returns an empty list when no controller or game is loaded. Otherwise stock rows come
        /// first, then the rows for the service family. The stage picks which sections appear, and
        /// every price is quoted fresh on each call.
        /// </summary>
        private List<ArenaServiceMenuEntryV01> BuildSourceServiceEntries(ArenaServiceInstanceStateV01 service) {
            var entries = new List<ArenaServiceMenuEntryV01>();
            if (PlayableController == null || game == null) {
                return entries;
            }

            // LegacyAll puts every section into one list and prefixes each label with its action
            // verb. Any other stage shows a single section with bare item lines.
            bool legacyAll = activeServiceMenuStage == ArenaSourceServiceMenuStageV01.LegacyAll;
            // Stock rows are listed only for a SmartMerchant in LegacyAll or one of its equipment
            // stages. Guild stock below follows the same rule for the MagesGuild stages.
            bool equipmentStock =
                service.Family == ArenaServiceFamilyV01.SmartMerchant &&
                activeServiceMenuStage is ArenaSourceServiceMenuStageV01.LegacyAll
                    or ArenaSourceServiceMenuStageV01.EquipmentBuyWeapon
                    or ArenaSourceServiceMenuStageV01.EquipmentBuyArmor
                    or ArenaSourceServiceMenuStageV01.EquipmentSteal;
            bool guildStock =
                service.Family == ArenaServiceFamilyV01.MagesGuild &&
                activeServiceMenuStage is ArenaSourceServiceMenuStageV01.LegacyAll
                    or ArenaSourceServiceMenuStageV01.MagesGuildBuyPotions
                    or ArenaSourceServiceMenuStageV01.MagesGuildBuyMagicItems
                    or ArenaSourceServiceMenuStageV01.MagesGuildSteal;
            if (equipmentStock || guildStock) {
                // Sorting by StockEntryId with an ordinal comparison makes the row order depend
                // only on the ids, not on the stock list's order or the culture.
                foreach (ArenaCommerceStockEntryV01 stock in service.Stock.OrderBy(
                    value => value.StockEntryId, StringComparer.Ordinal)) {
                    var family = itemCatalog.Require(stock.Item.ItemDefinitionId).Family;
                    // LegacyAll and the two steal stages take every stock row. The weapon stage
                    // keeps the Weapon family, and the armor stage keeps Armor and Shield. The
                    // potion and magic-item stages filter on StockKind instead of item family.
                    bool include = activeServiceMenuStage is ArenaSourceServiceMenuStageV01.LegacyAll
                            or ArenaSourceServiceMenuStageV01.EquipmentSteal
                            or ArenaSourceServiceMenuStageV01.MagesGuildSteal
                        || (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.EquipmentBuyWeapon
                            && family == ArenaItemFamilyV01.Weapon)
                        || (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.EquipmentBuyArmor
                            && family is ArenaItemFamilyV01.Armor or ArenaItemFamilyV01.Shield)
                        || (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.MagesGuildBuyPotions
                            && stock.StockKind == ArenaCommerceStockKindV01.Potion)
                        || (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.MagesGuildBuyMagicItems
                            && stock.StockKind == ArenaCommerceStockKindV01.MagicItem);
                    if (!include) continue;
                    // The quote is for one unit and is taken for every included row, including
                    // rows that will be stolen.
                    uint stockQuote = PlayableController.QuoteActiveStockPurchase(stock, 1);
                    // A row is a theft in either steal stage. In LegacyAll it is a theft only
                    // while the player is Invisible and the row is merchant equipment or guild
                    // magic items, so guild potions in LegacyAll are always bought.
                    bool steal = activeServiceMenuStage is ArenaSourceServiceMenuStageV01.EquipmentSteal
                        or ArenaSourceServiceMenuStageV01.MagesGuildSteal
                        || (legacyAll
                            && game.Universal.Engines.InteractionMode.Mode == ArenaInteractionModeV01.Invisible
                            && ((service.Family == ArenaServiceFamilyV01.SmartMerchant
                                 && stock.StockKind == ArenaCommerceStockKindV01.EquipmentItem)
                                || (service.Family == ArenaServiceFamilyV01.MagesGuild
                                    && stock.StockKind == ArenaCommerceStockKindV01.MagicItem)));
                    // For example, an invisible player in LegacyAll sees "STEAL " plus the item
                    // line. In a stage menu the label is the bare item line.
                    entries.Add(new ArenaServiceMenuEntryV01 {
                        Label = legacyAll
                            ? (steal ? "STEAL " : "BUY ") + CanonicalItemLine(stock.Item)
                            : CanonicalItemLine(stock.Item),
                        Kind = ArenaCommerceTransactionKindV01.PurchaseStock,
                        Price = stockQuote,
                        StockEntryId = stock.StockEntryId,
                        StealStock = steal,
                    });
                }
            }

            if (service.Family == ArenaServiceFamilyV01.SmartMerchant) {
                if (legacyAll || activeServiceMenuStage == ArenaSourceServiceMenuStageV01.EquipmentSell) foreach (ArenaItemInstanceV01 item in
                    PlayableController.CanonicalInventory) {
                    // Catching per item means one unsellable item skips only its own row instead
                    // of aborting the whole list. Other exception types still propagate.
                    try {
                        var saleQuote = PlayableController.QuoteInventorySale(item);
                        entries.Add(new ArenaServiceMenuEntryV01 {
                            Label = (legacyAll ? "SELL " : "") + CanonicalItemLine(item),
                            Kind = ArenaCommerceTransactionKindV01.SellInventory,
                            Price = saleQuote,
                            ItemInstanceId = item.ItemInstanceId,
                        });
                    } catch (InvalidOperationException) {
                        // Excluded items remain visible in the inventory but cannot be offered through this menu.
                    }
                }
                // This brace encloses both the repair rows and the collect rows, so pending repair
                // jobs are also listed only in LegacyAll or the repair stage.
                if (legacyAll || activeServiceMenuStage == ArenaSourceServiceMenuStageV01.EquipmentRepair) {
                foreach (ArenaItemInstanceV01 item in PlayableController.CanonicalInventory) {
                    // Items with a null current or maximum condition never get a repair row. For
                    // example, condition 40 of 50 gets a row, while 50 of 50 does not.
                    if (item.CurrentCondition is int current &&
                        item.MaximumCondition is int maximum &&
                        current < maximum) {
                        // One quote supplies both the charged price and the repair duration shown
                        // in the label.
                        var quote = PlayableController.QuoteEquipmentRepair(item);
                        entries.Add(new ArenaServiceMenuEntryV01 {
                            Label = (legacyAll ? "REPAIR " : "") + CanonicalItemLine(item) +
                                    $" — {quote.DurationDays} DAYS",
                            Kind = ArenaCommerceTransactionKindV01.RepairEquipment,
                            Price = quote.ChargedPrice,
                            DurationDays = quote.DurationDays,
                            ItemInstanceId = item.ItemInstanceId,
                        });
                    }
                }
                // Each repair job that has not been retrieved becomes a collect row with no price.
                // The row's ItemInstanceId field carries the RepairJobId, not an item id.
                foreach (ArenaCommerceRepairJobV01 job in service.RepairJobs.Where(value => !value.Retrieved)) {
                    entries.Add(new ArenaServiceMenuEntryV01 {
                        Label = $"COLLECT {CanonicalItemLine(job.Item)}  READY {job.CompletionTime}",
                        Kind = ArenaCommerceTransactionKindV01.PickUpRepair,
                        ItemInstanceId = job.RepairJobId,
                    });
                }
                }
            } else if (service.Family == ArenaServiceFamilyV01.Tavern) {
                // While Invisible, every room row becomes a one-day sneak row and the drink rows
                // are left out.
                bool sneak = game.Universal.Engines.InteractionMode.Mode == ArenaInteractionModeV01.Invisible;
                // If a room negotiation already has a chosen stay length, the room rows are priced
                // for that length; otherwise they use 1 day. For example, DurationDays 5 with
                // InnDurationSelected gives "ROOM 1 — 5 DAYS". Sneaking always previews 1 day.
                ushort preview = !sneak &&
                    (activeServiceNegotiationEntry is { Kind: ArenaCommerceTransactionKindV01.RentRoom,
                                                       InnDurationSelected: true })
                    ? activeServiceNegotiationEntry.DurationDays
                    : (ushort)1;
                // There is one row per entry in InnRoomBaseRates. RoomIndex is 0-based, while the
                // label shows room + 1.
                for (int room = 0; room < ArenaTownServiceAuthorityV01.InnRoomBaseRates.Length; ++room) {
                    uint quote = PlayableController.QuoteActiveInnRoom(room, preview);
                    entries.Add(new ArenaServiceMenuEntryV01 {
                        Label = sneak
                            ? $"SNEAK INTO ROOM {room + 1} — 1 DAY"
                            : $"ROOM {room + 1} — {preview} DAY{(preview == 1 ? "" : "S")}",
                        Kind = ArenaCommerceTransactionKindV01.RentRoom,
                        Price = quote,
                        RoomIndex = room,
                        DurationDays = preview,
                        SneakRoom = sneak,
                    });
                }
                if (!sneak) foreach (ArenaInnDrinkOfferV01 drink in PlayableController.ActiveInnDrinks()) {
                    entries.Add(new ArenaServiceMenuEntryV01 {
                        Label = drink.OriginalName,
                        Kind = ArenaCommerceTransactionKindV01.BuyDrink,
                        Price = drink.CurrentPrice,
                        DrinkOriginalId = drink.OriginalId,
                    });
                }
            } else if (service.Family == ArenaServiceFamilyV01.Temple) {
                // Healing is offered only while health is below the derived maximum.
                if (game.Rpg.Health < game.Rpg.Derived.MaximumHealth) {
                    entries.Add(new ArenaServiceMenuEntryV01 {
                        Label = "HEAL",
                        Kind = ArenaCommerceTransactionKindV01.Heal,
                        Price = PlayableController.QuoteActiveTempleHealing(),
                    });
                }
                // Each cure pairs a bit mask with a source-kind name. A CURE row appears when any
                // active effect's source kind matches that name exactly under ordinal comparison.
                foreach ((byte mask, string name) cure in new[] {
                    ((byte)1, "DISEASE"), ((byte)2, "POISON"), ((byte)4, "CURSE"),
                }) {
                    if (game.Rpg.ActiveEffects.Any(effect =>
                        string.Equals(
                            ArenaConditionIdentityV01.SourceKindOf(effect),
                            cure.name,
                            StringComparison.Ordinal))) {
                        entries.Add(new ArenaServiceMenuEntryV01 {
                            Label = "CURE " + cure.name,
                            Kind = ArenaCommerceTransactionKindV01.Cure,
                            Price = PlayableController.QuoteActiveTempleCure(cure.mask),
                            CureMask = cure.mask,
                        });
                    }
                }
                // The blessing row is added on every visit, priced at the minimum-donation quote.
                uint blessingQuote = PlayableController.QuoteActiveTempleBlessMinimum();
                entries.Add(new ArenaServiceMenuEntryV01 {
                    Label = "BLESS — MINIMUM DONATION",
                    Kind = ArenaCommerceTransactionKindV01.Bless,
                    Price = blessingQuote,
                });
            } else if (service.Family == ArenaServiceFamilyV01.MagesGuild) {
                // Identify rows cover only inventory items not yet identified, in LegacyAll or the
                // detect-magic stage.
                if (legacyAll || activeServiceMenuStage == ArenaSourceServiceMenuStageV01.MagesGuildDetectMagic) foreach (
                    ArenaItemInstanceV01 item in
                    PlayableController.CanonicalInventory.Where(value => !value.Identified)) {
                    entries.Add(new ArenaServiceMenuEntryV01 {
                        Label = (legacyAll ? "IDENTIFY " : "") + CanonicalItemLine(item),
                        Kind = ArenaCommerceTransactionKindV01.IdentifyItem,
                        Price = PlayableController.QuoteActiveGuildIdentification(item),
                        ItemInstanceId = item.ItemInstanceId,
                    });
                }
                if (legacyAll || activeServiceMenuStage == ArenaSourceServiceMenuStageV01.MagesGuildBuySpells) foreach (
                    var spell in PlayableController.AvailableMagesGuildSpells()) {
                    uint spellQuote = PlayableController.QuoteMagesGuildSpell(spell.OriginalId);
                    entries.Add(new ArenaServiceMenuEntryV01 {
                        Label = (legacyAll ? "LEARN " : "") + spell.OriginalName,
                        Kind = ArenaCommerceTransactionKindV01.LearnSpell,
                        Price = spellQuote,
                        SpellId = spell.OriginalId,
                    });
                }
                // SPELLMAKER appears only in LegacyAll and only for a spell-capable class, and
                // carries no price.
                if (legacyAll && registry.Class(game.Rpg.ClassId).SpellCapable) entries.Add(new ArenaServiceMenuEntryV01 { Label = "SPELLMAKER",
                    Kind = ArenaCommerceTransactionKindV01.OpenSpellmaker });
            }
            return entries;
        }

        /// <summary>
        /// Steal rows, sneak rows and drinks are never bargainable. A stock row depends on its own
        /// stock entry, and a row whose id matches no entry is not bargainable. SingleOrDefault
        /// throws if two entries share the id.
        /// </summary>
        private static bool IsSourceServiceEntryBargainable(
            ArenaServiceInstanceStateV01 service,
            ArenaServiceMenuEntryV01 entry) {
            if (entry.StealStock || entry.SneakRoom) return false;
            if (entry.Kind == ArenaCommerceTransactionKindV01.BuyDrink) return false;
            if (entry.Kind == ArenaCommerceTransactionKindV01.PurchaseStock) {
                var source = service.Stock.SingleOrDefault(value =>
                    string.Equals(value.StockEntryId, entry.StockEntryId, StringComparison.Ordinal));
                return source != null &&
                    ArenaCommerceRuntimeV01.CanNegotiateStockPurchase(service, source);
            }
            // Every other row kind is decided from the service family and the transaction kind
            // alone.
            return ArenaCommerceRuntimeV01.CanNegotiate(service.Family, entry.Kind);
        }

        /// <summary>
        /// The checks run in a fixed order. A complimentary inn day is handled first and skips both
        /// the stay-length prompt and bargaining. A room without a chosen length then opens the
        /// prompt. Only after both checks does a session open. The entry object itself is modified.
        /// </summary>
        private void BeginSourceServiceNegotiation(
            ArenaServiceMenuEntryV01 entry) {
            if (PlayableController == null) return;
            if (entry.Kind == ArenaCommerceTransactionKindV01.RentRoom &&
                !entry.SneakRoom &&
                PlayableController.IsActiveInnComplimentaryDay()) {
                // A free day is forced to 1 day at price 0 before execution, whatever the row
                // previewed.
                entry.DurationDays = 1;
                entry.Price = 0;
                ExecuteSourceServiceEntry(entry);
                return;
            }
            if (entry.Kind == ArenaCommerceTransactionKindV01.RentRoom &&
                !entry.SneakRoom &&
                !entry.InnDurationSelected) {
                // The entry is parked for HandleSourceInnDurationInput, which re-enters this
                // method once a length is set.
                pendingInnDurationEntry = entry;
                pendingInnDurationText = "";
                selectedItemInformation = "";
                classicInput.EnterState(Input.GetMouseButton(0));
                return;
            }
            try {
                // The row's quoted price and stock id form the opening data for the session. The
                // choice menu opens with the first choice highlighted.
                activeServiceNegotiation = PlayableController.BeginActiveServiceNegotiation(
                    entry.Kind, entry.Price, entry.StockEntryId);
                activeServiceNegotiationEntry = entry;
                activeServiceNegotiationOffer = "";
                activeServiceNegotiationChoiceOpen = true;
                activeServiceNegotiationChoice = 0;
                selectedItemInformation = "";
                classicInput.EnterState(Input.GetMouseButton(0));
            } catch (InvalidOperationException error) {
                // A refusal is shown both in the info line and in the message log, and any
                // half-set negotiation state is cleared.
                selectedItemInformation = error.Message;
                AddMessage(error.Message, ArenaPlayerMessageTypeV03.Interface, 0L);
                ResetSourceServiceNegotiation();
            }
        }

        /// <summary>
        /// Only KeyDown events are handled, and only while a stay-length prompt is pending. Handled
        /// keys are consumed with Use so nothing else sees them.
        /// </summary>
        private void HandleSourceInnDurationInput(Event input) {
            if (pendingInnDurationEntry == null || input.type != EventType.KeyDown) return;
            if (input.keyCode == KeyCode.Escape) {
                // Escape drops the prompt without touching any negotiation session.
                pendingInnDurationEntry = null;
                pendingInnDurationText = "";
                input.Use();
                return;
            }
            if (input.keyCode == KeyCode.Backspace) {
                if (pendingInnDurationText.Length > 0) {
                    pendingInnDurationText = pendingInnDurationText[..^1];
                }
                input.Use();
                return;
            }
            if (input.keyCode is KeyCode.Return or KeyCode.KeypadEnter) {
                var entry = pendingInnDurationEntry;
                string text = pendingInnDurationText;
                // The prompt is cleared before parsing, so text the parser rejects, such as an
                // empty string, just closes the prompt with no message.
                pendingInnDurationEntry = null;
                pendingInnDurationText = "";
                input.Use();
                if (!ArenaTownServiceAuthorityV01.TryParseInnDurationDays(
                    text, out var days)) return;
                entry.DurationDays = days;
                entry.InnDurationSelected = true;
                // The price is re-quoted for the chosen length. The re-entry below then passes the
                // duration check because InnDurationSelected is now true.
                entry.Price = PlayableController.QuoteActiveInnRoom(entry.RoomIndex, days);
                entry.Label = $"ROOM {entry.RoomIndex + 1} - {days} DAYS";
                BeginSourceServiceNegotiation(entry);
                return;
            }
            if (input.character >= '0' && input.character <= '9') {
                // At most two digits are kept. For example, typing 1, 4, 7 leaves "14".
                if (pendingInnDurationText.Length < 2) {
                    pendingInnDurationText += input.character;
                }
                input.Use();
            }
        }

        /// <summary>
        /// This is called on each GUI pass only while a session exists, since session.State is read
        /// without a null check. It runs either the choice menu or counter-offer text entry,
        /// depending on activeServiceNegotiationChoiceOpen.
        /// </summary>
        private void DrawSourceServiceNegotiation(
            IReadOnlyList<ArenaClassicInventoryLineV02> lines) {
            var session = activeServiceNegotiation;
            string summary =
                $"MERCHANT OFFER {session.State.CurrentOffer} — " +
                $"TRIES {session.State.RemainingAttempts}";
            // Gold shows as 0 when no game is loaded.
            vanilla.ComposeServiceInventory(
                lines,
                selectedInventoryRow,
                summary,
                (uint?)game?.Rpg.Gold ?? 0,
                game?.Rpg.DisplayLevel);
            if (activeServiceNegotiationChoiceOpen) {
                string price = $"OFFER {session.State.CurrentOffer} GOLD";
                var choices = ArenaSourceServiceMenuAuthorityV01.NegotiationChoices;
                vanilla.OverlayServiceMenu(price, choices, activeServiceNegotiationChoice);
                // Back counts as choice 2, which ends the bargain the same way as cancelling.
                if (ConsumeSourceMenuBack()) {
                    ResolveSourceServiceNegotiationChoice(2);
                    return;
                }
                int vertical = ConsumeSourceMenuNavigation();
                if (vertical != 0) {
                    // Navigation is clamped, so at the first or last choice the highlight stays
                    // put.
                    activeServiceNegotiationChoice = Math.Clamp(
                        activeServiceNegotiationChoice + vertical, 0, choices.Count - 1);
                }
                if (IntentDown(ArenaInputIntentV01.MenuSelect)) {
                    ResolveSourceServiceNegotiationChoice(activeServiceNegotiationChoice);
                    return;
                }
                // A click resolves the choice whose rectangle contains the pointer. A click
                // outside every choice does nothing.
                if (!TryConsumeSourcePointer(0, out var pointer)) return;
                for (int choice = 0; choice < choices.Count; ++choice) {
                    if (vanilla.ServiceMenuChoiceRectangle(price, choices, choice).Contains(pointer)) {
                        ResolveSourceServiceNegotiationChoice(choice);
                        return;
                    }
                }
                return;
            }
            // From here on the counter offer is being typed.
            vanilla.OverlayServiceCounterOffer(
                "Enter counter offer :",
                activeServiceNegotiationOffer);
            Event input = Event.current;
            if (input.type != EventType.KeyDown) return;
            if (input.keyCode == KeyCode.Escape) {
                // Escape returns to the choice menu with the counter-offer choice (1) highlighted
                // and discards the typed digits.
                activeServiceNegotiationChoiceOpen = true;
                activeServiceNegotiationChoice = 1;
                activeServiceNegotiationOffer = "";
                input.Use();
                return;
            }
            if (input.keyCode == KeyCode.Backspace) {
                if (activeServiceNegotiationOffer.Length > 0)
                    activeServiceNegotiationOffer = activeServiceNegotiationOffer[..^1];
                input.Use();
                return;
            }
            if (input.keyCode is KeyCode.Return or KeyCode.KeypadEnter) {
                // NumberStyles.None accepts digits only, with no sign, spaces or separators, and
                // ushort caps the value at 65535. An empty entry or "99999" fails and shows the
                // range message.
                if (!ushort.TryParse(
                    activeServiceNegotiationOffer,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out ushort offer)) {
                    selectedItemInformation = "ENTER AN OFFER FROM 0 TO 65535";
                    input.Use();
                    return;
                }
                try {
                    var outcome = PlayableController.SubmitActiveServiceNegotiation(
                        session.NegotiationId, offer);
                    // A counter-offer reopens the choice menu on "accept" and shows the merchant's
                    // new price and remaining tries.
                    if (outcome.Disposition == ArenaNegotiationDisposition.CounterOffer) {
                        selectedItemInformation = $"COUNTEROFFER {outcome.DisplayedPrice} — {outcome.RemainingAttempts} TRIES";
                        activeServiceNegotiationOffer = "";
                        activeServiceNegotiationChoiceOpen = true;
                        activeServiceNegotiationChoice = 0;
                    } else if (outcome.Disposition == ArenaNegotiationDisposition.Accepted) {
                        // The entry and id are read before the reset because the reset nulls both.
                        var entry = activeServiceNegotiationEntry;
                        string id = session.NegotiationId;
                        ResetSourceServiceNegotiation();
                        ExecuteSourceServiceEntry(entry, id, outcome.TransactionPrice);
                    } else {
                        selectedItemInformation = "OFFER REJECTED";
                        ResetSourceServiceNegotiation();
                    }
                } catch (InvalidOperationException error) {
                    // The controller's session is abandoned before the local state is cleared, so
                    // a failed submit does not leave it active there.
                    PlayableController?.AbandonActiveServiceNegotiation(session.NegotiationId);
                    selectedItemInformation = error.Message;
                    AddMessage(error.Message, ArenaPlayerMessageTypeV03.Interface, 0L);
                    ResetSourceServiceNegotiation();
                }
                input.Use();
                return;
            }
            // Up to five digits are kept. A lone "0" is replaced, so typing 0 then 7 gives "7",
            // not "07".
            if (input.character is >= '0' and <= '9' &&
                activeServiceNegotiationOffer.Length < 5) {
                if (activeServiceNegotiationOffer == "0") activeServiceNegotiationOffer = "";
                activeServiceNegotiationOffer += input.character;
                input.Use();
            }
        }

        /// <summary>
        /// Throws if no session is active. Choice 0 accepts the current offer, choice 1 switches to
        /// text entry, and any other value cancels.
        /// </summary>
        private void ResolveSourceServiceNegotiationChoice(int choice) {
            var session = activeServiceNegotiation ??
                throw new InvalidOperationException("SOURCE_SERVICE_NEGOTIATION_MISSING");
            switch (choice) {
                case 0:
                    // The merchant's own current offer is submitted as the player's offer. Any
                    // result other than acceptance is treated as an error.
                    var accepted = PlayableController.SubmitActiveServiceNegotiation(
                        session.NegotiationId, session.State.CurrentOffer);
                    if (accepted.Disposition != ArenaNegotiationDisposition.Accepted)
                        throw new InvalidOperationException("SOURCE_CURRENT_OFFER_ACCEPTANCE_FAILED");
                    var entry = activeServiceNegotiationEntry;
                    string id = session.NegotiationId;
                    ResetSourceServiceNegotiation();
                    ExecuteSourceServiceEntry(entry, id, accepted.TransactionPrice);
                    return;
                case 1:
                    activeServiceNegotiationChoiceOpen = false;
                    activeServiceNegotiationOffer = "";
                    classicInput.EnterState(Input.GetMouseButton(0));
                    return;
                default:
                    try {
                        // If cancelling throws, the session is abandoned instead, so the local
                        // reset below still runs.
                        PlayableController?.CancelActiveServiceNegotiation(session.NegotiationId);
                    } catch (InvalidOperationException) {
                        PlayableController?.AbandonActiveServiceNegotiation(session.NegotiationId);
                    }
                    selectedItemInformation = "BARGAIN REJECTED";
                    ResetSourceServiceNegotiation();
                    return;
            }
        }

        /// <summary>
        /// Clears both the stay-length prompt and the negotiation. The pendingServicePurchase
        /// fields and selectedItemInformation are left alone, so a message set just before the
        /// reset stays visible.
        /// </summary>
        private void ResetSourceServiceNegotiation() {
            pendingInnDurationEntry = null;
            pendingInnDurationText = "";
            activeServiceNegotiation = null;
            activeServiceNegotiationEntry = null;
            activeServiceNegotiationOffer = "";
            activeServiceNegotiationChoiceOpen = false;
            activeServiceNegotiationChoice = 0;
        }

        /// <summary>
        /// Row kinds that need no confirmation run at once and return the result of execution.
        /// Other kinds are parked in the pendingServicePurchase fields with accept preselected, and
        /// the method returns false. Only one confirmation may be pending, and a second one throws.
        /// </summary>
        private bool BeginSourceServiceEntry(
            ArenaServiceMenuEntryV01 entry,
            string negotiationId = "",
            uint? negotiatedPrice = null) {
            if (!ArenaSourceShopPurchaseFlowV01.RequiresConfirmation(entry.Kind)) {
                return ExecuteSourceServiceEntry(entry, negotiationId, negotiatedPrice);
            }
            if (pendingServicePurchaseEntry != null) {
                throw new InvalidOperationException("SOURCE_SHOP_PURCHASE_CONFIRMATION_ALREADY_ACTIVE");
            }
            pendingServicePurchaseEntry = entry;
            pendingServicePurchaseNegotiationId = negotiationId;
            pendingServicePurchasePrice = negotiatedPrice;
            pendingServicePurchaseAccept = true;
            selectedItemInformation = "";
            classicInput.EnterState(Input.GetMouseButton(0));
            return false;
        }
    }
}
