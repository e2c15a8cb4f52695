/*
 * Prices commerce requests at town services and applies them to the player's RPG state, the item
 * runtime's inventory and the commerce state. Preview and Commit both run Evaluate, which checks
 * the transaction id, the service, its family and the expected versions before pricing the request
 * with the quote methods. Commit therefore repeats every check against the state it is given, not
 * the state a preview saw. EnsureServiceReady must run before any request or negotiation on a
 * service, and each service opened, negotiation begun and offer made takes words from the player's
 * RPG stream through NextWord. Open negotiations live in two places: their state in the commerce
 * state, which Evaluate reads, and their session in this object's private map, which
 * AbandonServiceNegotiations searches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.TownServices;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>
/// The commerce rules bound to the catalog, the RPG registry and the price calendars (a quarter
/// count for each kind of price at a world time, 4 being the plain price): services made ready
/// once per stable id, quotes, previews and commits of requests against a service, and the
/// haggles over them. The player's gold is the RPG state's purse; bought stock goes into the item
/// runtime's inventory and sold items leave it.
/// </summary>
public sealed partial class ArenaCommerceRuntimeV01
{
    /// <summary>
    /// Used to require item definitions and to find a stock item's family, and handed to each
    /// inventory transaction runtime Commit builds.
    /// </summary>
    private readonly ArenaItemCatalogV01 catalog;
    private readonly IArenaEquipmentPermissionAuthorityV01 permissions;
    private readonly ArenaGlobalRpgRegistryV01 registry;
    /// <summary>
    /// Each calendar gives, for a world time (and for guild and equipment stock, a kind or family),
    /// a count of quarters of the plain price that Price applies: 4 keeps the basis, 6 makes it one
    /// and a half times, 0 makes it free.
    /// </summary>
    private readonly Func<uint, byte> innRoomQuarters;
    private readonly Func<uint, byte> templeHealingQuarters;
    private readonly Func<uint, byte> templeCureQuarters;
    private readonly Func<uint, byte> templeDonationMinimumQuarters;
    private readonly Func<uint, ArenaCommerceTransactionKindV01, byte> guildServiceQuarters;
    private readonly Func<uint, ArenaCommerceStockKindV01, byte> guildStockQuarters;
    private readonly Func<uint, ArenaItemFamilyV01, byte> equipmentStockQuarters;
    private readonly Func<uint, byte> innDrinkQuarters;
    /// <summary>
    /// Keyed by negotiation id with ordinal comparison and held only by this object.
    /// AbandonServiceNegotiations finds a service's negotiations only through this map, so it
    /// cannot find one that is recorded in the commerce state but has no session here.
    /// </summary>
    private readonly Dictionary<string, ArenaCommerceNegotiationSessionV01> sessions = new(StringComparer.Ordinal);

    public ArenaCommerceRuntimeV01(
        ArenaItemCatalogV01 catalog,
        IArenaEquipmentPermissionAuthorityV01 permissions,
        ArenaGlobalRpgRegistryV01 registry,
        Func<uint, byte> innRoomQuarters,
        Func<uint, byte> templeHealingQuarters,
        Func<uint, byte> templeCureQuarters,
        Func<uint, byte> templeDonationMinimumQuarters,
        Func<uint, ArenaCommerceTransactionKindV01, byte> guildServiceQuarters,
        Func<uint, ArenaCommerceStockKindV01, byte> guildStockQuarters,
        Func<uint, ArenaItemFamilyV01, byte> equipmentStockQuarters,
        Func<uint, byte> innDrinkQuarters)
    {
        // Every dependency is required at construction, so the pricing methods use them without
        // further null checks.
        this.catalog = catalog ?? throw new ArgumentNullException(nameof(catalog));
        this.permissions = permissions ?? throw new ArgumentNullException(nameof(permissions));
        this.registry = registry ?? throw new ArgumentNullException(nameof(registry));
        this.innRoomQuarters = innRoomQuarters ?? throw new ArgumentNullException(nameof(innRoomQuarters));
        this.templeHealingQuarters = templeHealingQuarters ?? throw new ArgumentNullException(nameof(templeHealingQuarters));
        this.templeCureQuarters = templeCureQuarters ?? throw new ArgumentNullException(nameof(templeCureQuarters));
        this.templeDonationMinimumQuarters = templeDonationMinimumQuarters ?? throw new ArgumentNullException(nameof(templeDonationMinimumQuarters));
        this.guildServiceQuarters = guildServiceQuarters ?? throw new ArgumentNullException(nameof(guildServiceQuarters));
        this.guildStockQuarters = guildStockQuarters ?? throw new ArgumentNullException(nameof(guildStockQuarters));
        this.equipmentStockQuarters = equipmentStockQuarters ?? throw new ArgumentNullException(nameof(equipmentStockQuarters));
        this.innDrinkQuarters = innDrinkQuarters ?? throw new ArgumentNullException(nameof(innDrinkQuarters));
    }

    /// <summary>
    /// Creates the service state under its stable id the first time it is opened: its venue value
    /// drawn from the RPG stream, and for an inn its drink menu from the building record seed.
    /// A service already known is left as it is.
    /// </summary>
    public ArenaServiceInstanceStateV01 EnsureServiceReady(ArenaCommerceStateV01 commerce, ArenaGlobalRpgStateV01 rpg, string serviceStableId,
        ArenaServiceFamilyV01 family, uint worldTime, string serviceNpcStableId, uint buildingRecordSeed, bool buildingRecordAvailable)
    {
        if (commerce == null) throw new ArgumentNullException(nameof(commerce));
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        if (string.IsNullOrWhiteSpace(serviceStableId)) throw new ArgumentException("Service id is required.", nameof(serviceStableId));
        // A known service is returned unchanged: a later call's family, NPC and seed are ignored,
        // and the RPG stream is not drawn again.
        if (commerce.Services.TryGetValue(serviceStableId, out var existing)) return existing;
        // The venue value takes the next two words of the RPG stream in order, so opening services
        // in a different order gives them different venue values; the version starts at 1 for
        // Evaluate's staleness check.
        var service = new ArenaServiceInstanceStateV01
        {
            ServiceStableId = serviceStableId,
            Family = family,
            ServiceNpcStableId = serviceNpcStableId ?? "",
            VenueValue = ArenaTownServiceAuthorityV01.GenerateOrdinaryServiceVenueValue(NextWord(rpg), NextWord(rpg)),
            Version = 1
        };
        // Only an inn gets a drink menu, and it depends on the building record seed alone, so the
        // same seed gives the same menu.
        if (family == ArenaServiceFamilyV01.Inn)
            service.InnDrinkMenuOriginalIds.AddRange(ArenaOriginalInnDrinkAuthorityV01.BuildMenu(buildingRecordSeed));
        commerce.Services[serviceStableId] = service;
        return service;
    }

    /// <summary>
    /// Equipment and unspecified stock use the equipment calendar for the item's family, other
    /// kinds the guild stock calendar. The basis is the item's generated value, at least 1 and 1
    /// when missing. Worked: value 40, 5 quarters, quantity 2 gives 40 * 5 / 4 = 50 each, 100 in
    /// all; an overflow throws.
    /// </summary>
    public uint QuoteStockPurchase(ArenaCommerceStockEntryV01 stock, int quantity, uint worldTime)
    {
        if (stock?.Item == null) throw new ArgumentNullException(nameof(stock));
        if (quantity <= 0 || quantity > stock.Quantity) throw new ArgumentOutOfRangeException(nameof(quantity));
        byte quarters = stock.StockKind is ArenaCommerceStockKindV01.Equipment or ArenaCommerceStockKindV01.Unspecified
            ? equipmentStockQuarters(worldTime, catalog.Require(stock.Item.ItemDefinitionId).Family)
            : guildStockQuarters(worldTime, stock.StockKind);
        return checked(Price((uint)Math.Max(1, stock.Item.GeneratedValue ?? 1), quarters) * (uint)quantity);
    }

    /// <summary>
    /// Worked: a room base rate of 10 at 4 quarters for 3 days gives 10 * 4 / 4 * 3 = 30. Zero days
    /// throws here; Evaluate refuses it with a code first.
    /// </summary>
    public uint QuoteInnRoomForTime(int roomIndex, ushort durationDays, uint worldTime)
    {
        if (durationDays == 0) throw new ArgumentOutOfRangeException(nameof(durationDays));
        return checked(Price(ArenaTownServiceAuthorityV01.RequireInnRoomBaseRate(roomIndex), innRoomQuarters(worldTime)) * durationDays);
    }

    /// <summary>
    /// A day whose inn room price is zero quarters (a holiday) is complimentary.
    /// </summary>
    public bool IsComplimentaryInnDay(uint worldTime) => innRoomQuarters(worldTime) == 0;

    public IReadOnlyList<ArenaInnDrinkOfferV01> AvailableInnDrinks(ArenaServiceInstanceStateV01 service, uint worldTime)
    {
        // The offers are built from the service's own drink menu at the day's drink quarters.
        return ArenaOriginalInnDrinkAuthorityV01.Offers(service ?? throw new ArgumentNullException(nameof(service)), innDrinkQuarters(worldTime));
    }

    public uint QuoteInnDrink(ArenaServiceInstanceStateV01 service, byte originalDrinkId, uint worldTime)
    {
        if (service == null) throw new ArgumentNullException(nameof(service));
        // Evaluate makes the same menu check and returns INN_DRINK_NOT_ON_MENU as a code before
        // this throw can be reached.
        if (!service.InnDrinkMenuOriginalIds.Contains(originalDrinkId)) throw new InvalidOperationException("INN_DRINK_NOT_ON_MENU");
        return ArenaOriginalInnDrinkAuthorityV01.Quote(originalDrinkId, innDrinkQuarters(worldTime));
    }

    /// <summary>
    /// Healing costs the temple's healing base price for the player's level (the town service
    /// rule), nothing when no health is missing.
    /// </summary>
    public uint QuoteTempleHealForTime(ArenaGlobalRpgStateV01 rpg, uint worldTime)
    {
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        // Health above the maximum counts as nothing missing rather than a negative amount; the
        // derived stats must be present.
        uint missing = (uint)Math.Max(0, rpg.Derived.MaximumHealth - rpg.Health);
        return missing == 0 ? 0U : Price(ArenaTownServiceAuthorityV01.ComputeTempleHealingBasePrice(rpg.StoredLevel), templeHealingQuarters(worldTime));
    }

    /// <summary>
    /// A cure costs the temple cure price (ArenaTownServiceAuthorityV01) of the three cure levels
    /// set in the mask, for the player's level and maximum health; an empty mask costs nothing.
    /// </summary>
    public uint QuoteTempleCureForTime(ArenaGlobalRpgStateV01 rpg, byte cureMask, uint worldTime)
    {
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        // Only the low three bits of the mask matter, so a mask of 0b1000 alone is free.
        if ((cureMask & 0b111) == 0) return 0U;
        // The maximum health is cut to 16 bits without an overflow check.
        return Price(ArenaTownServiceAuthorityV01.ComputeTempleCurePrice(rpg.StoredLevel, unchecked((ushort)rpg.Derived.MaximumHealth), cureMask), templeCureQuarters(worldTime));
    }

    /// <summary>
    /// The smallest donation a blessing takes: the player's level in gold at the plain price.
    /// </summary>
    public uint QuoteTempleBlessMinimumForTime(ArenaGlobalRpgStateV01 rpg, uint worldTime)
    {
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        // A stored level of 0 counts as 1, so at 4 quarters a new character's minimum donation is
        // 1 gold.
        return Price(Math.Max((byte)1, rpg.StoredLevel), templeDonationMinimumQuarters(worldTime));
    }

    public uint QuoteOrdinaryEquipmentSale(ArenaItemInstanceV01 item)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        catalog.Require(item.ItemDefinitionId);
        // A missing or non-positive maximum condition counts as 1, and a missing current condition
        // as full, so an item without condition data sells as undamaged.
        int maximum = item.MaximumCondition is > 0 ? item.MaximumCondition.Value : 1;
        int current = item.CurrentCondition ?? maximum;
        // The current condition is clamped into 0 to maximum, and the result is multiplied by the
        // stack size, at least 1. No price calendar applies to sales.
        return ArenaTownServiceAuthorityV01.ComputeOrdinaryEquipmentSaleBasePrice(
            checked((ushort)Math.Clamp(current, 0, maximum)), checked((ushort)maximum), (uint)Math.Max(1, item.GeneratedValue ?? 1)) * (uint)Math.Max(1, item.Quantity);
    }

    /// <summary>
    /// Identification costs a tenth of the item's value, at least one gold, at the guild's price.
    /// </summary>
    public uint QuoteGuildIdentificationForTime(ArenaItemInstanceV01 item, uint worldTime)
    {
        if (item == null) throw new ArgumentNullException(nameof(item));
        if (item.Identified) throw new InvalidOperationException("ITEM_ALREADY_IDENTIFIED");
        // Worked: a value of 250 gives a basis of 25; a missing value or one below 20 gives the
        // minimum basis of 1.
        return Price((uint)Math.Max(1, (item.GeneratedValue ?? 0) / 10), guildServiceQuarters(worldTime, ArenaCommerceTransactionKindV01.GuildIdentify));
    }

    /// <summary>
    /// A guild spell costs the Mages Guild spell base price of its stored point cost at the
    /// guild's price.
    /// </summary>
    public uint QuoteMagesGuildSpell(byte spellId, uint worldTime)
    {
        var spell = registry.Spell(spellId);
        // A stored point cost below 1 is priced as 1 point; the spell id must be known to the
        // registry.
        return Price(ArenaTownServiceAuthorityV01.ComputeMagesGuildSpellBasePrice(checked((ushort)Math.Max(1, spell.StoredPointCost))), guildServiceQuarters(worldTime, ArenaCommerceTransactionKindV01.GuildBuySpell));
    }

    public uint QuoteMagesGuildCustomSpell(ArenaGlobalRpgStateV01 rpg, string customSpellRecordBase64)
    {
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        // A null record is read as empty; the price is the spellmaker's service cost, with no
        // guild calendar applied.
        var specification = ArenaSpellmakerRuntimeV01.DeserializeCustomSpell(registry, Convert.FromBase64String(customSpellRecordBase64 ?? ""));
        return ArenaSpellmakerRuntimeV01.CalculateCustomSpellServiceCost(specification);
    }

    /// <summary>
    /// The registry's spells the player does not know yet, for a Mages Guild only.
    /// </summary>
    public IReadOnlyList<ArenaSpellDefinitionV01> AvailableMagesGuildSpells(ArenaServiceInstanceStateV01 service, ArenaGlobalRpgStateV01 rpg)
    {
        if (service == null) throw new ArgumentNullException(nameof(service));
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        // Any service other than a Mages Guild offers no spells.
        if (service.Family != ArenaServiceFamilyV01.MagesGuild) return Array.Empty<ArenaSpellDefinitionV01>();
        return registry.Spells.Where(spell => !rpg.Spellbook.Contains(spell.OriginalId)).ToArray();
    }

    public ArenaCommerceTransactionPreviewV01 Preview(ArenaCommerceStateV01 commerce, ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaCommerceTransactionRequestV01 request)
    {
        // Preview changes nothing: Evaluate and the quote methods it calls only read state.
        var (code, price, credit) = Evaluate(commerce, items, rpg, request, out _, out _);
        bool ok = code.Length == 0;
        return new ArenaCommerceTransactionPreviewV01
        {
            WouldCommit = ok,
            ResultCode = ok ? "COMMERCE_PREVIEW_OK" : code,
            Price = price,
            GoldBefore = rpg?.Gold ?? 0,
            GoldAfter = !ok ? rpg?.Gold ?? 0 : credit ? rpg.Gold + price : rpg.Gold - price
        };
    }

    /// <summary>
    /// Commits the request when its preview passes: gold moves, the stock item enters the
    /// inventory or the sold item leaves it, a room is paid to its expiry, and the service and
    /// player versions and the transaction sequence advance. A negotiation it used is closed.
    /// </summary>
    public ArenaCommerceTransactionReceiptV01 Commit(ArenaCommerceStateV01 commerce, ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg, ArenaCommerceTransactionRequestV01 request)
    {
        // Evaluate runs again on the state as it is now; any refusal returns its code with nothing
        // changed.
        var (code, price, credit) = Evaluate(commerce, items, rpg, request, out var service, out var stock);
        if (code.Length != 0)
            return new ArenaCommerceTransactionReceiptV01 { TransactionId = request?.TransactionId ?? "", ResultCode = code, GoldAfter = rpg?.Gold ?? 0 };
        var transactions = new ArenaInventoryTransactionRuntimeV01(catalog, permissions);
        switch (request.Kind)
        {
            case ArenaCommerceTransactionKindV01.StockPurchase:
            case ArenaCommerceTransactionKindV01.BuyStock:
            case ArenaCommerceTransactionKindV01.Buy:
            {
                // One unit is bought per commit. Its instance id is the stock item's id plus the
                // next transaction sequence, e.g. ":8" when the sequence is 7, so repeated
                // purchases from one entry get distinct ids.
                var bought = stock.Item.Clone();
                bought.Quantity = 1;
                bought.ItemInstanceId = stock.Item.ItemInstanceId + ":" + (commerce.TransactionSequence + 1);
                var added = transactions.Execute(items, new ArenaItemTransactionRequestV01 { TransactionId = request.TransactionId, Kind = ArenaItemTransactionKindV01.Add, Item = bought });
                // If the inventory refuses the item, the receipt carries its code and gold, stock
                // and versions stay as they were.
                if (!added.Committed)
                    return new ArenaCommerceTransactionReceiptV01 { TransactionId = request.TransactionId, ResultCode = added.Code, GoldAfter = rpg.Gold };
                // The stock entry is dropped once its last unit is sold.
                if (--stock.Quantity <= 0) service.Stock.Remove(stock);
                break;
            }
            case ArenaCommerceTransactionKindV01.Sell:
            case ArenaCommerceTransactionKindV01.Sale:
            case ArenaCommerceTransactionKindV01.SellInventoryItem:
            {
                // The item leaves the inventory by instance id; a refusal returns before the purse
                // is credited.
                var removed = transactions.Execute(items, new ArenaItemTransactionRequestV01 { TransactionId = request.TransactionId, Kind = ArenaItemTransactionKindV01.Remove, ItemInstanceId = request.ItemInstanceId });
                if (!removed.Committed)
                    return new ArenaCommerceTransactionReceiptV01 { TransactionId = request.TransactionId, ResultCode = removed.Code, GoldAfter = rpg.Gold };
                break;
            }
            case ArenaCommerceTransactionKindV01.InnRoom:
            case ArenaCommerceTransactionKindV01.HireInnRoom:
            case ArenaCommerceTransactionKindV01.RoomPurchase:
                // The expiry is counted from the request's own world time and duration.
                service.RoomPaidUntil = ArenaTownServiceAuthorityV01.ComputeInnRoomExpiry(request.WorldTime, request.DurationDays);
                break;
            case ArenaCommerceTransactionKindV01.TempleHeal:
                // Max sets health to the maximum but never lowers health that is already above it.
                rpg.Health = Math.Max(rpg.Health, rpg.Derived.MaximumHealth);
                break;
            case ArenaCommerceTransactionKindV01.MagesGuildSpellPurchase:
            case ArenaCommerceTransactionKindV01.GuildBuySpell:
            case ArenaCommerceTransactionKindV01.SpellPurchase:
                // The second check keeps the spellbook free of duplicates.
                if (!rpg.Spellbook.Contains(request.SpellId)) rpg.Spellbook.Add(request.SpellId);
                break;
            case ArenaCommerceTransactionKindV01.GuildIdentification:
            case ArenaCommerceTransactionKindV01.GuildIdentify:
                // For drinks, cures and blessings no case applies here; only the gold, versions
                // and receipt history below change.
                items.Inventory.Items.Single(value => value.ItemInstanceId == request.ItemInstanceId).Identified = true;
                break;
        }
        // The debit cannot go below zero because Evaluate refused any purchase above the purse; a
        // credit that overflows throws.
        rpg.Gold = credit ? checked(rpg.Gold + price) : rpg.Gold - price;
        // Advancing both versions makes every request built on the old numbers come back
        // COMMERCE_STATE_STALE, so a request must be rebuilt after each commit.
        service.Version++;
        commerce.PlayerStateVersion++;
        commerce.TransactionSequence++;
        // The recorded id makes a resubmitted request return TRANSACTION_ALREADY_COMMITTED instead
        // of charging twice.
        commerce.ReceiptHistory.Add(request.TransactionId);
        if (!string.IsNullOrEmpty(request.NegotiationId)) AbandonNegotiation(commerce, request.NegotiationId);
        return new ArenaCommerceTransactionReceiptV01 { TransactionId = request.TransactionId, Committed = true, ResultCode = "COMMERCE_COMMITTED", Price = price, GoldAfter = rpg.Gold };
    }

    /// <summary>
    /// Opens a haggle over a base price at the service, with the venue's profile and the
    /// player's personality; purchases and rooms haggle down, sales haggle up.
    /// </summary>
    public ArenaCommerceNegotiationSessionV01 BeginNegotiation(ArenaCommerceStateV01 commerce, ArenaGlobalRpgStateV01 rpg, string negotiationId,
        string serviceStableId, ArenaCommerceTransactionKindV01 kind, uint basePrice, string stockEntryId, uint worldTime)
    {
        if (commerce == null) throw new ArgumentNullException(nameof(commerce));
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        if (string.IsNullOrWhiteSpace(negotiationId)) throw new ArgumentException("Negotiation id is required.", nameof(negotiationId));
        // The service must already be made ready, and a second negotiation under an id already
        // open throws.
        if (!commerce.Services.TryGetValue(serviceStableId ?? "", out var service)) throw new InvalidOperationException("SERVICE_NOT_READY");
        if (commerce.Negotiations.ContainsKey(negotiationId)) throw new InvalidOperationException("NEGOTIATION_ALREADY_OPEN");
        // Sale kinds negotiate upward as inventory sales and room kinds as tavern rooms; any other
        // kind is a Mages Guild item purchase at a Mages Guild and an equipment purchase
        // elsewhere.
        ArenaServiceMode mode = kind switch
        {
            ArenaCommerceTransactionKindV01.Sell or ArenaCommerceTransactionKindV01.Sale or ArenaCommerceTransactionKindV01.SellInventoryItem
                or ArenaCommerceTransactionKindV01.EquippedSale => ArenaServiceMode.InventorySale,
            ArenaCommerceTransactionKindV01.InnRoom or ArenaCommerceTransactionKindV01.HireInnRoom or ArenaCommerceTransactionKindV01.RoomPurchase => ArenaServiceMode.TavernRoom,
            _ when service.Family == ArenaServiceFamilyV01.MagesGuild => ArenaServiceMode.MagesGuildItemPurchase,
            _ => ArenaServiceMode.EquipmentPurchase
        };
        // The raw encoded personality byte is used, capped at 100; a character without the
        // attribute counts as 0.
        byte personality = (byte)Math.Min(100, (int)rpg.AttributesEncoded.GetValueOrDefault("Personality"));
        // A venue value above 255 throws here; the profile takes two words of the RPG stream.
        var profile = ArenaTownServiceAuthorityV01.GenerateNegotiationProfile(mode, checked((byte)service.VenueValue), personality, NextWord(rpg), NextWord(rpg));
        var state = ArenaTownServiceAuthorityV01.BeginNegotiation(mode, basePrice, profile);
        // The state goes into the commerce state, where Evaluate looks for it, and the session
        // into this object's map.
        commerce.Negotiations[negotiationId] = state;
        var session = new ArenaCommerceNegotiationSessionV01
        {
            NegotiationId = negotiationId,
            ServiceStableId = serviceStableId,
            Kind = kind,
            StockEntryId = stockEntryId ?? "",
            WorldTime = worldTime,
            State = state
        };
        sessions[negotiationId] = session;
        return session;
    }

    public ArenaNegotiationOutcome SubmitNegotiationOffer(ArenaCommerceStateV01 commerce, ArenaGlobalRpgStateV01 rpg, string negotiationId, ushort displayedOffer)
    {
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        // Each offer draws one word of the player's RPG stream.
        return ArenaTownServiceAuthorityV01.SubmitNegotiationOffer(RequireNegotiation(commerce, negotiationId), displayedOffer, NextWord(rpg));
    }

    public ArenaNegotiationOutcome CancelNegotiation(ArenaCommerceStateV01 commerce, string negotiationId)
    {
        // An unknown id throws NEGOTIATION_NOT_OPEN before anything is removed; otherwise the
        // outcome is taken before both records are dropped.
        var outcome = ArenaTownServiceAuthorityV01.CancelNegotiation(RequireNegotiation(commerce, negotiationId));
        AbandonNegotiation(commerce, negotiationId);
        return outcome;
    }

    /// <summary>
    /// Drops the negotiation; false when none was open under that id.
    /// </summary>
    public bool AbandonNegotiation(ArenaCommerceStateV01 commerce, string negotiationId)
    {
        if (commerce == null) throw new ArgumentNullException(nameof(commerce));
        // A null id is read as the empty string in both maps.
        sessions.Remove(negotiationId ?? "");
        return commerce.Negotiations.Remove(negotiationId ?? "");
    }

    public void AbandonServiceNegotiations(ArenaCommerceStateV01 commerce, string serviceStableId)
    {
        if (commerce == null) throw new ArgumentNullException(nameof(commerce));
        // The ids are copied into an array first because AbandonNegotiation removes entries from
        // the map being searched.
        foreach (var id in sessions.Values.Where(value => value.ServiceStableId == serviceStableId).Select(value => value.NegotiationId).ToArray())
            AbandonNegotiation(commerce, id);
    }

    private (string Code, uint Price, bool Credit) Evaluate(ArenaCommerceStateV01 commerce, ArenaItemRuntimeStateV01 items, ArenaGlobalRpgStateV01 rpg,
        ArenaCommerceTransactionRequestV01 request, out ArenaServiceInstanceStateV01 service, out ArenaCommerceStockEntryV01 stock)
    {
        service = null;
        stock = null;
        // Missing arguments throw, while every rule failure returns a code with price 0 and no
        // credit, except a price change or a short purse, which still report the price.
        if (commerce == null) throw new ArgumentNullException(nameof(commerce));
        if (items == null) throw new ArgumentNullException(nameof(items));
        if (rpg == null) throw new ArgumentNullException(nameof(rpg));
        if (request == null) throw new ArgumentNullException(nameof(request));
        if (string.IsNullOrWhiteSpace(request.TransactionId)) return ("TRANSACTION_ID_MISSING", 0, false);
        // Ids already committed are refused before any pricing.
        if (commerce.ReceiptHistory.Contains(request.TransactionId)) return ("TRANSACTION_ALREADY_COMMITTED", 0, false);
        if (!commerce.Services.TryGetValue(request.ServiceStableId ?? "", out service)) return ("SERVICE_NOT_READY", 0, false);
        if (service.Family != request.ServiceFamily) return ("SERVICE_FAMILY_MISMATCH", 0, false);
        // Both versions must match what the caller read, so a request built before another commit
        // on the player or the service is refused.
        if (request.ExpectedPlayerStateVersion != commerce.PlayerStateVersion || request.ExpectedServiceStateVersion != service.Version)
            return ("COMMERCE_STATE_STALE", 0, false);
        uint price;
        bool credit = false;
        string stockEntryId = request.StockEntryId;
        switch (request.Kind)
        {
            case ArenaCommerceTransactionKindV01.StockPurchase:
            case ArenaCommerceTransactionKindV01.BuyStock:
            case ArenaCommerceTransactionKindV01.Buy:
                // The stock entry is found by id and priced for a single unit, matching the one
                // unit Commit moves.
                stock = service.Stock.FirstOrDefault(value => value.StockEntryId == stockEntryId);
                if (stock == null || stock.Quantity <= 0) return ("STOCK_ENTRY_NOT_FOUND", 0, false);
                price = QuoteStockPurchase(stock, 1, request.WorldTime);
                break;
            case ArenaCommerceTransactionKindV01.Sell:
            case ArenaCommerceTransactionKindV01.Sale:
            case ArenaCommerceTransactionKindV01.SellInventoryItem:
            {
                var item = items.Inventory.Items.FirstOrDefault(value => value.ItemInstanceId == request.ItemInstanceId);
                if (item == null) return ("ITEM_NOT_FOUND", 0, false);
                price = QuoteOrdinaryEquipmentSale(item);
                // Only sales are credits; every other kind debits the purse.
                credit = true;
                break;
            }
            case ArenaCommerceTransactionKindV01.InnRoom:
            case ArenaCommerceTransactionKindV01.HireInnRoom:
            case ArenaCommerceTransactionKindV01.RoomPurchase:
                if (request.DurationDays == 0) return ("INN_DURATION_INVALID", 0, false);
                price = QuoteInnRoomForTime(request.RoomIndex, request.DurationDays, request.WorldTime);
                break;
            case ArenaCommerceTransactionKindV01.InnDrink:
            case ArenaCommerceTransactionKindV01.BuyInnDrink:
                if (!service.InnDrinkMenuOriginalIds.Contains(request.DrinkOriginalId)) return ("INN_DRINK_NOT_ON_MENU", 0, false);
                price = QuoteInnDrink(service, request.DrinkOriginalId, request.WorldTime);
                break;
            case ArenaCommerceTransactionKindV01.TempleHeal:
                price = QuoteTempleHealForTime(rpg, request.WorldTime);
                break;
            case ArenaCommerceTransactionKindV01.TempleCure:
                price = QuoteTempleCureForTime(rpg, request.CureMask, request.WorldTime);
                break;
            case ArenaCommerceTransactionKindV01.TempleBless:
                // The player may donate more than the minimum but never less: a quoted 3 against a
                // minimum of 5 charges 5.
                price = Math.Max(request.QuotedPrice, QuoteTempleBlessMinimumForTime(rpg, request.WorldTime));
                break;
            case ArenaCommerceTransactionKindV01.MagesGuildSpellPurchase:
            case ArenaCommerceTransactionKindV01.GuildBuySpell:
            case ArenaCommerceTransactionKindV01.SpellPurchase:
                if (rpg.Spellbook.Contains(request.SpellId)) return ("SPELL_ALREADY_KNOWN", 0, false);
                price = QuoteMagesGuildSpell(request.SpellId, request.WorldTime);
                break;
            case ArenaCommerceTransactionKindV01.GuildIdentification:
            case ArenaCommerceTransactionKindV01.GuildIdentify:
            {
                var item = items.Inventory.Items.FirstOrDefault(value => value.ItemInstanceId == request.ItemInstanceId);
                if (item == null) return ("ITEM_NOT_FOUND", 0, false);
                if (item.Identified) return ("ITEM_ALREADY_IDENTIFIED", 0, false);
                price = QuoteGuildIdentificationForTime(item, request.WorldTime);
                break;
            }
            default:
                return ("COMMERCE_KIND_UNSUPPORTED:" + request.Kind, 0, false);
        }
        // A haggled price replaces the quote, for the negotiation named by the request only.
        if (!string.IsNullOrEmpty(request.NegotiationId))
        {
            // The negotiation must still be open in the commerce state; its agreed price is taken
            // from the request as given.
            if (!commerce.Negotiations.ContainsKey(request.NegotiationId)) return ("NEGOTIATION_NOT_OPEN", 0, false);
            price = request.QuotedPrice;
        }
        else if (request.QuotedPrice != 0 && request.QuotedPrice != price && request.Kind != ArenaCommerceTransactionKindV01.TempleBless)
        {
            // A quoted price of 0 means the caller expects no particular price. Any other quote
            // that differs from today's price is refused, except a blessing, whose quoted price is
            // the donation.
            return ("COMMERCE_PRICE_CHANGED", price, credit);
        }
        // Sales never check the purse.
        if (!credit && rpg.Gold < price) return ("GOLD_INSUFFICIENT", price, false);
        return ("", price, credit);
    }

    private static ArenaNegotiationState RequireNegotiation(ArenaCommerceStateV01 commerce, string negotiationId)
    {
        if (commerce == null) throw new ArgumentNullException(nameof(commerce));
        // Unlike Evaluate, an unknown negotiation throws instead of returning a code.
        return commerce.Negotiations.TryGetValue(negotiationId ?? "", out var state) ? state : throw new InvalidOperationException("NEGOTIATION_NOT_OPEN");
    }

    private static uint Price(uint basis, byte quarters)
    {
        // Worked: a basis of 7 at 5 quarters is 35 / 4 = 8 gold; a basis of 1 at 3 quarters gives
        // 0, raised to 1 below; an overflow of basis times quarters throws.
        uint gold = checked(basis * quarters) / 4U;
        // Only a zero-quarter day makes something free; any other price is at least 1 gold.
        return gold != 0 || quarters == 0 ? gold : 1U;
    }

    private static ushort NextWord(ArenaGlobalRpgStateV01 rpg)
    {
        // The generator is rebuilt from the stored state and count, and both are written back
        // after one draw, so successive calls continue a single stream and every caller advances
        // it by exactly one word.
        var rng = new ArenaRpgRngV01(rpg.RngState) { ConsumptionCount = rpg.RngConsumptionCount };
        ushort word = rng.NextUInt16();
        rpg.RngState = rng.State;
        rpg.RngConsumptionCount = rng.ConsumptionCount;
        return word;
    }
}
