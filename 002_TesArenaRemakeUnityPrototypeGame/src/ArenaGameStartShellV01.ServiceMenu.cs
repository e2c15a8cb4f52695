/*
 * Runs the town service menus for equipment shops, mages guilds, inns and temples, driven by one
 * shared field, activeServiceMenuStage. ResetSourceServiceMenu picks the starting stage, and
 * SelectSourceServiceMenuChoice and BackSourceServiceMenu move between stages through
 * SetSourceServiceMenuStage. BuildSourceServiceEntries reads the current stage to list
 * purchasable, sellable or actionable entries. A picked entry goes through
 * SelectSourceServiceEntry, which either opens a price negotiation, asks for an inn stay length
 * first, or starts the entry directly. Stage changes and negotiation starts both clear the
 * selected row or information text and re-enter the classic input state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.GameStart
{
    public sealed partial class ArenaGameStartShellV01 : MonoBehaviour,
        IArenaMapTransitionActivationSinkV01,
        IArenaWildernessGateActivationSinkV01
    {
        /// <summary>
        /// Turns a numbered choice on a staged menu into the next stage, an immediate action, or
        /// closing the panel, depending on the current stage and the service family.
        /// </summary>
        private void SelectSourceServiceMenuChoice(ArenaServiceInstanceStateV01 service, int choice)
        {
            // The sneak stage acts as a confirm prompt. Choice 0 immediately hires room 0 for one
            // day as a sneak attempt, and any other choice goes back to the root menu.
            if (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.InnSneak)
            {
                if (choice == 0)
                {
                    ExecuteSourceServiceEntry(new ArenaServiceMenuEntryV01
                    {
                        Kind = ArenaCommerceTransactionKindV01.HireInnRoom,
                        SneakRoom = true,
                        ChooseSneakRoomOnSuccess = true,
                        RoomIndex = 0,
                        DurationDays = 1
                    });
                }
                else
                {
                    SetSourceServiceMenuStage(ArenaSourceServiceMenuStageV01.Root);
                }
                // Returns here because InnSneak has no arm in the transition table below and would
                // throw.
                return;
            }

            // With an inn room already rented, the inn root menu shows fewer options, so the
            // choice is remapped onto the full numbering. 0 stays drinks, 1 becomes 3 (rumors),
            // and anything else becomes 4, which falls to LegacyAll and closes the panel.
            if (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.Root &&
                service.Family == ArenaServiceFamilyV01.Inn &&
                PlayableController.HasActiveInnRoom())
            {
                choice = choice switch
                {
                    0 => 0,
                    1 => 3,
                    _ => 4
                };
            }

            // Transition table. Unlisted choices on a root menu map to LegacyAll, and unlisted
            // choices on a buy-kind submenu go back to Root. Any other stage and family pair, such
            // as a leaf stage or a temple at Root, throws.
            var next = activeServiceMenuStage switch
            {
                ArenaSourceServiceMenuStageV01.Root when service.Family == ArenaServiceFamilyV01.Equipment => choice switch
                {
                    0 => ArenaSourceServiceMenuStageV01.EquipmentBuyKind,
                    1 => ArenaSourceServiceMenuStageV01.EquipmentSell,
                    2 => ArenaSourceServiceMenuStageV01.EquipmentRepair,
                    3 => ArenaSourceServiceMenuStageV01.EquipmentSteal,
                    _ => ArenaSourceServiceMenuStageV01.LegacyAll
                },
                ArenaSourceServiceMenuStageV01.EquipmentBuyKind => choice switch
                {
                    0 => ArenaSourceServiceMenuStageV01.EquipmentBuyWeapon,
                    1 => ArenaSourceServiceMenuStageV01.EquipmentBuyArmor,
                    _ => ArenaSourceServiceMenuStageV01.Root
                },
                ArenaSourceServiceMenuStageV01.Root when service.Family == ArenaServiceFamilyV01.MagesGuild => choice switch
                {
                    0 => ArenaSourceServiceMenuStageV01.MagesGuildBuyKind,
                    1 => ArenaSourceServiceMenuStageV01.MagesGuildDetectMagic,
                    3 => ArenaSourceServiceMenuStageV01.MagesGuildSteal,
                    _ => ArenaSourceServiceMenuStageV01.LegacyAll
                },
                ArenaSourceServiceMenuStageV01.MagesGuildBuyKind => choice switch
                {
                    0 => ArenaSourceServiceMenuStageV01.MagesGuildBuyPotions,
                    1 => ArenaSourceServiceMenuStageV01.MagesGuildBuyMagicItems,
                    2 => ArenaSourceServiceMenuStageV01.MagesGuildBuySpells,
                    _ => ArenaSourceServiceMenuStageV01.Root
                },
                ArenaSourceServiceMenuStageV01.Root when service.Family == ArenaServiceFamilyV01.Inn => choice switch
                {
                    0 => ArenaSourceServiceMenuStageV01.InnDrinks,
                    1 => ArenaSourceServiceMenuStageV01.InnRooms,
                    2 => ArenaSourceServiceMenuStageV01.InnSneak,
                    3 => ArenaSourceServiceMenuStageV01.InnRumors,
                    _ => ArenaSourceServiceMenuStageV01.LegacyAll
                },
                _ => throw new InvalidOperationException("SOURCE_SERVICE_MENU_CHOICE_STAGE_INVALID")
            };

            // Mages guild choice 2 maps to LegacyAll in the table. This check therefore has to run
            // before the LegacyAll close below, so that the choice opens the spellmaker instead.
            if (activeServiceMenuStage == ArenaSourceServiceMenuStageV01.Root &&
                service.Family == ArenaServiceFamilyV01.MagesGuild && choice == 2)
            {
                BeginSourceSpellmaker();
                return;
            }

            // Entering rumors calls OpenActiveInnRumors for its side effect. If that returns
            // false, an information message is shown and the stage stays unchanged.
            if (next == ArenaSourceServiceMenuStageV01.InnRumors &&
                !PlayableController.OpenActiveInnRumors())
            {
                AddMessage("Rumors are not available here.",
                    ArenaPlayerMessageTypeV03.Information, 0);
                return;
            }

            // LegacyAll as a destination means leaving the staged menus, so the panel is closed
            // rather than switched to the flat list.
            if (next == ArenaSourceServiceMenuStageV01.LegacyAll)
            {
                CloseSourcePanel();
                return;
            }

            SetSourceServiceMenuStage(next);
        }

        /// <summary>
        /// Routes a picked entry: bargainable entries start a negotiation, and the rest start
        /// directly without one.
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
        /// Maps each stage to its parent. Weapon and armor lists go back to the equipment buy-kind
        /// menu, and potion, magic item and spell lists go back to the guild buy-kind menu.
        /// First-level submenus return to Root, and Root, LegacyAll or any other stage closes the
        /// panel.
        /// </summary>
        private void BackSourceServiceMenu()
        {
            var parent = activeServiceMenuStage switch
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
                ArenaSourceServiceMenuStageV01.MagesGuildSteal or
                ArenaSourceServiceMenuStageV01.InnDrinks or
                ArenaSourceServiceMenuStageV01.InnRooms or
                ArenaSourceServiceMenuStageV01.InnSneak or
                ArenaSourceServiceMenuStageV01.InnRumors =>
                    ArenaSourceServiceMenuStageV01.Root,
                _ => ArenaSourceServiceMenuStageV01.LegacyAll
            };

            if (parent == ArenaSourceServiceMenuStageV01.LegacyAll)
            {
                CloseSourcePanel();
                return;
            }

            SetSourceServiceMenuStage(parent);
        }

        /// <summary>
        /// Switches stage and resets per-list state, so a row index or item text left over from the
        /// previous list cannot point into the new one. It also re-enters the input state with the
        /// current left mouse button state.
        /// </summary>
        private void SetSourceServiceMenuStage(ArenaSourceServiceMenuStageV01 stage)
        {
            activeServiceMenuStage = stage;
            selectedInventoryRow = 0;
            selectedItemInformation = "";
            ResetSourceDialoguePresentation();
            classicInput.EnterState(Input.GetMouseButton(0));
        }

        /// <summary>
        /// Only the three families with staged menus start at Root. A temple, any other family or a
        /// null service starts at LegacyAll, the flat list. The gameplay overlay flag is cleared in
        /// every case.
        /// </summary>
        private void ResetSourceServiceMenu(ArenaServiceInstanceStateV01 service = null)
        {
            activeServiceMenuStage = service?.Family is ArenaServiceFamilyV01.Equipment or
                ArenaServiceFamilyV01.Inn or ArenaServiceFamilyV01.MagesGuild
                ? ArenaSourceServiceMenuStageV01.Root
                : ArenaSourceServiceMenuStageV01.LegacyAll;
            sourceServiceFrameUsesGameplayOverlay = false;
        }

        /// <summary>
        /// Builds the visible entries for the current stage and service. An empty list comes back
        /// when the playable controller or the game is missing.
        /// </summary>
        private List<ArenaServiceMenuEntryV01> BuildSourceServiceEntries(
            ArenaServiceInstanceStateV01 service)
        {
            var entries = new List<ArenaServiceMenuEntryV01>();
            if (PlayableController == null || game == null)
            {
                return entries;
            }

            // LegacyAll is the flat list that mixes every action. Its labels get verb prefixes
            // such as BUY, SELL or REPAIR, and stealth mode can turn purchases there into steals.
            var exhibitStealth =
                activeServiceMenuStage == ArenaSourceServiceMenuStageV01.LegacyAll;
            // Equipment stock appears in the flat list, in the weapon and armor buy lists, and in
            // the steal list.
            var equipmentStockStage =
                service.Family == ArenaServiceFamilyV01.Equipment &&
                activeServiceMenuStage is ArenaSourceServiceMenuStageV01.LegacyAll or
                    ArenaSourceServiceMenuStageV01.EquipmentBuyWeapon or
                    ArenaSourceServiceMenuStageV01.EquipmentBuyArmor or
                    ArenaSourceServiceMenuStageV01.EquipmentSteal;
            // Guild stock appears in the flat list, the potion and magic item lists, and the guild
            // steal list. Spells come from a separate source further down.
            var magesStockStage =
                service.Family == ArenaServiceFamilyV01.MagesGuild &&
                activeServiceMenuStage is ArenaSourceServiceMenuStageV01.LegacyAll or
                    ArenaSourceServiceMenuStageV01.MagesGuildBuyPotions or
                    ArenaSourceServiceMenuStageV01.MagesGuildBuyMagicItems or
                    ArenaSourceServiceMenuStageV01.MagesGuildSteal;
            if (equipmentStockStage || magesStockStage)
            {
                // Ordinal ordering by StockEntryId keeps the row order stable between rebuilds,
                // whatever order the stock collection holds.
                foreach (var stock in service.Stock.OrderBy(
                    value => value.StockEntryId, StringComparer.Ordinal))
                {
                    var itemFamily = itemCatalog.Require(stock.Item.ItemDefinitionId).Family;
                    // Per-stage filter. The armor list also includes clothing, the potion and
                    // magic item lists filter by stock kind rather than item family, and the steal
                    // lists and flat list include everything.
                    var include = activeServiceMenuStage switch
                    {
                        ArenaSourceServiceMenuStageV01.EquipmentBuyWeapon =>
                            itemFamily == ArenaItemFamilyV01.Weapon,
                        ArenaSourceServiceMenuStageV01.EquipmentBuyArmor =>
                            itemFamily is ArenaItemFamilyV01.Armor or ArenaItemFamilyV01.Clothing,
                        ArenaSourceServiceMenuStageV01.MagesGuildBuyPotions =>
                            stock.StockKind == ArenaCommerceStockKindV01.PotionOrIngredient,
                        ArenaSourceServiceMenuStageV01.MagesGuildBuyMagicItems =>
                            stock.StockKind == ArenaCommerceStockKindV01.MagicTreasure,
                        _ => true
                    };
                    if (!include)
                    {
                        continue;
                    }

                    // A price is quoted even for entries that end up marked as steals.
                    var price = PlayableController.QuoteActiveStockPurchase(stock);
                    // Steal stages mark every row as a steal. In the flat list a row becomes a
                    // steal only in Stealth interaction mode, and only for exhibit stock in an
                    // equipment shop or magic treasure in a guild.
                    var steal = activeServiceMenuStage is
                            ArenaSourceServiceMenuStageV01.EquipmentSteal or
                            ArenaSourceServiceMenuStageV01.MagesGuildSteal ||
                        (exhibitStealth &&
                        game.Universal.Engines.InteractionMode.Mode == ArenaInteractionModeV01.Stealth &&
                        ((service.Family == ArenaServiceFamilyV01.Equipment &&
                          stock.StockKind == ArenaCommerceStockKindV01.ExhibitForSale) ||
                         (service.Family == ArenaServiceFamilyV01.MagesGuild &&
                          stock.StockKind == ArenaCommerceStockKindV01.MagicTreasure)));
                    // Staged lists show the bare item line, because the stage itself already says
                    // what the action is.
                    entries.Add(new ArenaServiceMenuEntryV01
                    {
                        Label = exhibitStealth
                            ? (steal ? "STEAL " : "BUY ") + CanonicalItemLine(stock.Item)
                            : CanonicalItemLine(stock.Item),
                        Kind = ArenaCommerceTransactionKindV01.BuyStock,
                        Price = price,
                        StockEntryId = stock.StockEntryId,
                        StealStock = steal
                    });
                }
            }

            if (service.Family == ArenaServiceFamilyV01.Equipment)
            {
                if (exhibitStealth ||
                    activeServiceMenuStage == ArenaSourceServiceMenuStageV01.EquipmentSell)
                {
                    // Each inventory item is quoted for sale. Items whose quote throws
                    // InvalidOperationException are skipped silently, so they never appear as
                    // sellable.
                    foreach (var item in PlayableController.CanonicalInventory)
                    {
                        try
                        {
                            var price = PlayableController.QuoteInventorySale(item);
                            entries.Add(new ArenaServiceMenuEntryV01
                            {
                                Label = exhibitStealth
                                    ? "SELL " + CanonicalItemLine(item)
                                    : CanonicalItemLine(item),
                                Kind = ArenaCommerceTransactionKindV01.SellInventoryItem,
                                Price = price,
                                ItemInstanceId = item.ItemInstanceId
                            });
                        }
                        catch (InvalidOperationException)
                        {
                        }
                    }
                }
                if (exhibitStealth ||
                    activeServiceMenuStage == ArenaSourceServiceMenuStageV01.EquipmentRepair)
                {
                    // Only repairable items are listed. The duration in days is appended only when
                    // the item actually needs repair, and the charged price comes from the same
                    // repair quote.
                    foreach (var item in PlayableController.CanonicalInventory)
                    {
                        if (!ArenaCommerceRuntimeV01.IsRepairable(item))
                        {
                            continue;
                        }
                        var quote = PlayableController.QuoteEquipmentRepair(item);
                        entries.Add(new ArenaServiceMenuEntryV01
                        {
                            Label = (exhibitStealth ? "REPAIR " : "") +
                                CanonicalItemLine(item) +
                                (ArenaCommerceRuntimeV01.NeedsRepair(item)
                                    ? $" - {quote.DurationDays} DAYS"
                                    : ""),
                            Kind = ArenaCommerceTransactionKindV01.HireRepair,
                            Price = quote.ChargedPrice,
                            DurationDays = quote.DurationDays,
                            ItemInstanceId = item.ItemInstanceId
                        });
                    }
                    // Unretrieved repair jobs at this shop are listed as COLLECT when finished or
                    // REPAIRING otherwise. ItemInstanceId carries the repair job id for these
                    // entries.
                    foreach (var job in service.RepairJobs.Where(value => !value.Retrieved))
                    {
                        long worldMinutes =
                            PlayableController.State.RestCamp.WorldMinutes;
                        // Readiness needs world minutes within the uint range, then uses a
                        // wrapping subtraction read as a signed int. For example, world 1000 with
                        // completion 900 gives 100, which is ready. World 900 with completion 1000
                        // wraps to -100, which is not ready.
                        var ready = worldMinutes >= 0 &&
                            worldMinutes <= uint.MaxValue &&
                            unchecked((int)((uint)worldMinutes - job.CompletionTime)) >= 0;
                        entries.Add(new ArenaServiceMenuEntryV01
                        {
                            Label = (ready ? "COLLECT " : "REPAIRING ") +
                                CanonicalItemLine(job.Item),
                            Kind = ArenaCommerceTransactionKindV01.CollectRepair,
                            ItemInstanceId = job.RepairJobId
                        });
                    }
                }
            }
            else if (service.Family == ArenaServiceFamilyV01.Inn)
            {
                // Room rows are sneak attempts on the InnSneak stage, or in the flat list while
                // the interaction mode is Stealth.
                var sneak = activeServiceMenuStage == ArenaSourceServiceMenuStageV01.InnSneak ||
                    (exhibitStealth &&
                     game.Universal.Engines.InteractionMode.Mode == ArenaInteractionModeV01.Stealth);
                // Room rows appear in the flat list and on both the rooms and sneak stages.
                if (exhibitStealth ||
                    activeServiceMenuStage is ArenaSourceServiceMenuStageV01.InnRooms or
                        ArenaSourceServiceMenuStageV01.InnSneak)
                {
                    // Rooms are quoted for one day unless the current negotiation entry is a
                    // non-sneak inn room whose duration was already chosen. A null negotiation
                    // entry makes the Kind comparison true, which also gives one day.
                    var rentalDuration = sneak ||
                        activeServiceNegotiationEntry?.Kind !=
                            ArenaCommerceTransactionKindV01.HireInnRoom ||
                        !activeServiceNegotiationEntry.InnDurationSelected
                            ? (ushort)1
                            : activeServiceNegotiationEntry.DurationDays;
                    // One row per base rate. InnRoomNames is indexed with the same room number, so
                    // it must be at least as long as InnRoomBaseRates.
                    for (var room = 0; room < ArenaTownServiceAuthorityV01.InnRoomBaseRates.Length; room++)
                    {
                        var price = PlayableController.QuoteActiveInnRoom(
                            room, rentalDuration);
                        // The label pluralizes the duration: 1 gives "1 DAY" and 3 gives "3 DAYS".
                        entries.Add(new ArenaServiceMenuEntryV01
                        {
                            Label = (sneak ? "SNEAK INTO " : "") +
                                ArenaSourceServiceMenuAuthorityV01.InnRoomNames[room] +
                                $" - {rentalDuration} DAY{(rentalDuration == 1 ? "" : "S")}",
                            Kind = ArenaCommerceTransactionKindV01.HireInnRoom,
                            Price = price,
                            RoomIndex = room,
                            DurationDays = rentalDuration,
                            SneakRoom = sneak
                        });
                    }
                }
                // Drinks are hidden whenever room rows are sneak attempts, including the flat list
                // in Stealth mode.
                if (!sneak && (exhibitStealth ||
                    activeServiceMenuStage == ArenaSourceServiceMenuStageV01.InnDrinks))
                {
                    foreach (var drink in PlayableController.ActiveInnDrinks())
                    {
                        entries.Add(new ArenaServiceMenuEntryV01
                        {
                            Label = drink.OriginalName,
                            Kind = ArenaCommerceTransactionKindV01.BuyInnDrink,
                            Price = drink.CurrentPrice,
                            DrinkOriginalId = drink.OriginalId
                        });
                    }
                }
            }
            else if (service.Family == ArenaServiceFamilyV01.MagesGuild)
            {
                // Every inventory item is offered for identification. Already identified items
                // cost 0, and only unidentified ones are quoted.
                if (exhibitStealth ||
                    activeServiceMenuStage == ArenaSourceServiceMenuStageV01.MagesGuildDetectMagic)
                {
                    foreach (var item in PlayableController.CanonicalInventory)
                    {
                        entries.Add(new ArenaServiceMenuEntryV01
                        {
                            Label = exhibitStealth
                                ? "IDENTIFY " + CanonicalItemLine(item)
                                : CanonicalItemLine(item),
                            Kind = ArenaCommerceTransactionKindV01.IdentifyGuildItem,
                            Price = item.Identified
                                ? 0
                                : PlayableController.QuoteActiveGuildIdentification(item),
                            ItemInstanceId = item.ItemInstanceId
                        });
                    }
                }
                // Each available guild spell is listed with its own quoted price under the
                // SellGuildSpell kind.
                if (exhibitStealth || activeServiceMenuStage ==
                    ArenaSourceServiceMenuStageV01.MagesGuildBuySpells)
                {
                    foreach (var spell in PlayableController.AvailableMagesGuildSpells())
                    {
                        var spellPrice = PlayableController.QuoteMagesGuildSpell(spell.OriginalId);
                        entries.Add(new ArenaServiceMenuEntryV01
                        {
                            Label = exhibitStealth ? "LEARN " + spell.OriginalName : spell.OriginalName,
                            Kind = ArenaCommerceTransactionKindV01.SellGuildSpell,
                            Price = spellPrice,
                            SpellId = spell.OriginalId
                        });
                    }
                }
                // The flat list offers the spellmaker only to spell-capable classes. On the staged
                // menu it is reached through root choice 2 instead.
                if (exhibitStealth && registry.Class(game.Rpg.ClassId).SpellCapable)
                {
                    entries.Add(new ArenaServiceMenuEntryV01
                    {
                        Label = "SPELLMAKER",
                        Kind = ArenaCommerceTransactionKindV01.BuildGuildSpell
                    });
                }
            }
            else if (service.Family == ArenaServiceFamilyV01.Temple)
            {
                // Healing is offered only when current health is below the derived maximum.
                if (game.Rpg.Health < game.Rpg.Derived.MaximumHealth)
                {
                    entries.Add(new ArenaServiceMenuEntryV01
                    {
                        Label = "HEAL",
                        Kind = ArenaCommerceTransactionKindV01.TempleHeal,
                        Price = PlayableController.QuoteActiveTempleHealing()
                    });
                }
                // Each cure pairs a bit mask with a label. The label must exactly match an active
                // effect's source kind for the cure to be offered, and the mask is what gets
                // priced and stored on the entry.
                foreach (var cure in new[]
                {
                    (Mask: (byte)1, Label: "DISEASE"),
                    (Mask: (byte)2, Label: "POISON"),
                    (Mask: (byte)4, Label: "CURSE")
                })
                {
                    if (game.Rpg.ActiveEffects.Any(effect => string.Equals(
                        ArenaConditionIdentityV01.SourceKindOf(effect),
                        cure.Label, StringComparison.Ordinal)))
                    {
                        entries.Add(new ArenaServiceMenuEntryV01
                        {
                            Label = "CURE " + cure.Label,
                            Kind = ArenaCommerceTransactionKindV01.TempleCure,
                            Price = PlayableController.QuoteActiveTempleCure(cure.Mask),
                            CureMask = cure.Mask
                        });
                    }
                }
                // The blessing is always offered, at the quoted minimum donation.
                var blessPrice = PlayableController.QuoteActiveTempleBlessMinimum();
                entries.Add(new ArenaServiceMenuEntryV01
                {
                    Label = "BLESS: MIN DONATION",
                    Kind = ArenaCommerceTransactionKindV01.TempleBless,
                    Price = blessPrice
                });
            }
            return entries;
        }

        /// <summary>
        /// Decides whether an entry goes through price negotiation. Steals, sneak rooms and drinks
        /// never do.
        /// </summary>
        private static bool IsSourceServiceEntryBargainable(
            ArenaServiceInstanceStateV01 service,
            ArenaServiceMenuEntryV01 entry)
        {
            if (entry.StealStock || entry.SneakRoom)
            {
                return false;
            }
            if (entry.Kind == ArenaCommerceTransactionKindV01.BuyInnDrink)
            {
                return false;
            }
            if (entry.Kind == ArenaCommerceTransactionKindV01.BuyStock)
            {
                // The stock row is matched by ordinal id. SingleOrDefault throws if two stock rows
                // share an id, and a missing row makes the entry non-bargainable.
                var stock = service.Stock.SingleOrDefault(value =>
                    string.Equals(value.StockEntryId, entry.StockEntryId, StringComparison.Ordinal));
                return stock != null &&
                    ArenaCommerceRuntimeV01.CanNegotiateStockPurchase(service, stock);
            }
            // All other kinds follow the runtime's rule for the service family and transaction
            // kind.
            return ArenaCommerceRuntimeV01.CanNegotiate(service.Family, entry.Kind);
        }

        /// <summary>
        /// Starts bargaining for an entry. Inn rooms are handled first, because they may skip
        /// negotiation or need a stay length before a price can be set.
        /// </summary>
        private void BeginSourceServiceNegotiation(ArenaServiceMenuEntryV01 entry)
        {
            if (PlayableController == null)
            {
                return;
            }
            // On a complimentary day a normal room is forced to one day at price 0 and executed at
            // once, skipping negotiation.
            if (entry.Kind == ArenaCommerceTransactionKindV01.HireInnRoom &&
                !entry.SneakRoom && PlayableController.IsActiveInnComplimentaryDay())
            {
                entry.DurationDays = 1;
                entry.Price = 0;
                ExecuteSourceServiceEntry(entry);
                return;
            }
            // A normal room without a chosen stay length is parked as the pending inn duration
            // entry, with empty input text, and the method returns without opening a negotiation.
            if (entry.Kind == ArenaCommerceTransactionKindV01.HireInnRoom &&
                !entry.SneakRoom && !entry.InnDurationSelected)
            {
                pendingInnDurationEntry = entry;
                pendingInnDurationText = "";
                selectedItemInformation = "";
                classicInput.EnterState(Input.GetMouseButton(0));
                return;
            }
            try
            {
                // The controller opens the negotiation from the entry's kind, listed price and
                // stock id. The local fields set after it record the entry, start with an empty
                // offer, and open the choice menu on its first option.
                activeServiceNegotiation = PlayableController.BeginActiveServiceNegotiation(
                    entry.Kind, entry.Price, entry.StockEntryId);
                activeServiceNegotiationEntry = entry;
                activeServiceNegotiationOffer = "";
                activeServiceNegotiationChoiceOpen = true;
                activeServiceNegotiationChoice = 0;
                selectedItemInformation = "";
                classicInput.EnterState(Input.GetMouseButton(0));
            }
            catch (InvalidOperationException source)
            {
                // If the controller refuses with InvalidOperationException, the failure is shown
                // and the negotiation state is reset, so no half-opened negotiation is left
                // behind.
                ShowSourceServiceFailure(source);
                ResetSourceServiceNegotiation();
            }
        }
    }
}
