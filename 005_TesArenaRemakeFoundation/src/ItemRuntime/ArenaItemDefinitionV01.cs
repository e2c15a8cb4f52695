/*
 * Describes items as flat, serializable definition records and groups them in a catalog that
 * supports lookup by ID and consistency checks. Each ArenaItemDefinitionV01 keeps the source
 * record's category and item number together with equipment, restriction, stack, combat and asset
 * references. Nullable numbers mark values that may be absent. ArenaItemCatalogV01 holds the list,
 * offers a dictionary view and a throwing lookup, and Validate checks registry-wide rules in a
 * fixed order, throwing at the first rule broken.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace TesArenaRemake.Foundation.ItemRuntime
{
    public sealed class ArenaItemDefinitionV01
    {
        public string ItemDefinitionId { get; set; } = "";
        public string OriginalRecordIdentity { get; set; } = "";
        public int OriginalCategory { get; set; }
        public int OriginalItemId { get; set; }
        public string SourceName { get; set; } = "";
        public ArenaItemFamilyV01 Family { get; set; }
        public ArenaEquipmentSlotV01 EquipmentSlot { get; set; }
        public string Subtype { get; set; } = "";
        public string Material { get; set; } = "";
        public int Hands { get; set; }
        public int? WeightRaw { get; set; }
        public int? Value { get; set; }
        public int? MinimumGenerationLevel { get; set; }
        public List<string> AllowedClassIds { get; set; } = [];
        public List<string> ForbiddenClassIds { get; set; } = [];
        public List<string> AllowedRaceIds { get; set; } = [];
        public List<string> ForbiddenRaceIds { get; set; } = [];
        public int? ConditionMaximum { get; set; }
        public string CurrentConditionRule { get; set; } = "";
        /// <summary>
        /// Validate requires this to be at least 1, and exactly 1 unless Stackable is true.
        /// </summary>
        public int MaximumQuantity { get; set; } = 1;
        public bool Stackable { get; set; }
        public int? MaximumCharges { get; set; }
        public int? TransparencyIndex { get; set; }
        public string WorldSpriteId { get; set; } = "";
        public string InventorySpriteId { get; set; } = "";
        public int? DamageMinimum { get; set; }
        public int? DamageMaximum { get; set; }
        public int? CombatQuality { get; set; }
        public string PaletteId { get; set; } = "";
        public string CombatReferenceId { get; set; } = "";
        public string StatReferenceId { get; set; } = "";
        public string MagicQualityReferenceId { get; set; } = "";
        public string SourceProvenance { get; set; } = "";
        public List<string> UnresolvedAuthority { get; set; } = [];
        /// <summary>
        /// Computed from the slot and excluded from JSON, so it is never written or read back; an
        /// item is equippable whenever its slot is anything other than None.
        /// </summary>
        [JsonIgnore] public bool IsEquippable => EquipmentSlot != ArenaEquipmentSlotV01.None;
    }

    public sealed class ArenaItemCatalogV01
    {
        public string RegistryId { get; set; } = "ARENA_ITEM_DEFINITION_REGISTRY_V01";
        public List<ArenaItemDefinitionV01> Definitions { get; set; } = [];
        /// <summary>
        /// Built anew from Definitions on every access, so lookups inside a loop rebuild it each
        /// time; ToDictionary throws ArgumentException if two definitions share an ID, and keys
        /// compare ordinally.
        /// </summary>
        [JsonIgnore] public IReadOnlyDictionary<string, ArenaItemDefinitionV01> ById =>
            Definitions.ToDictionary(x => x.ItemDefinitionId, StringComparer.Ordinal);
        /// <summary>
        /// Scans the list for an exact ordinal ID match; SingleOrDefault also throws
        /// InvalidOperationException when more than one definition matches, so this fails on
        /// duplicates as well as on an unknown ID.
        /// </summary>
        public ArenaItemDefinitionV01 Require(string id) =>
            Definitions.SingleOrDefault(x => x.ItemDefinitionId == id)
            ?? throw new InvalidOperationException("Unknown item definition: " + id);
        public void Validate()
        {
            if (Definitions.Count == 0)
            {
                throw new InvalidOperationException("Item registry is empty.");
            }

            // Blank or whitespace-only IDs and source names are rejected before the duplicate
            // check runs, so that check only compares non-blank IDs.
            if (Definitions.Any(x => string.IsNullOrWhiteSpace(x.ItemDefinitionId)
                || string.IsNullOrWhiteSpace(x.SourceName)))
            {
                throw new InvalidOperationException("Item registry contains an incomplete identity.");
            }

            if (Definitions.Select(x => x.ItemDefinitionId).Distinct(StringComparer.Ordinal).Count()
                != Definitions.Count)
            {
                throw new InvalidOperationException("Item definition IDs are duplicated.");
            }

            // A stack limit below 1 is always invalid, and a non-stackable item must allow exactly
            // one; for example Stackable false with MaximumQuantity 5 fails, while Stackable true
            // with 5 passes.
            if (Definitions.Any(x => x.MaximumQuantity < 1
                || (!x.Stackable && x.MaximumQuantity != 1)))
            {
                throw new InvalidOperationException("Item stack rules are inconsistent.");
            }

            // Every weapon needs both damage bounds, a minimum of at least 0 and a maximum
            // strictly above the minimum: 2 to 8 passes, 5 to 5 fails.
            if (Definitions.Any(x => x.Family == ArenaItemFamilyV01.Weapon
                && (!x.DamageMinimum.HasValue || !x.DamageMaximum.HasValue
                    || x.DamageMinimum < 0 || x.DamageMaximum <= x.DamageMinimum)))
            {
                throw new InvalidOperationException("Weapon combat ranges are incomplete.");
            }

            // Artifacts must meet the weapon damage rule only when they sit in the weapon-hand
            // slot; artifacts in other slots may leave damage empty.
            if (Definitions.Any(x => x.Family == ArenaItemFamilyV01.Artifact
                && x.EquipmentSlot == ArenaEquipmentSlotV01.WeaponHand
                && (!x.DamageMinimum.HasValue || !x.DamageMaximum.HasValue
                    || x.DamageMinimum < 0 || x.DamageMaximum <= x.DamageMinimum)))
            {
                throw new InvalidOperationException("Artifact weapon combat ranges are incomplete.");
            }

            // Builds a category:item:subtype:material key per definition, such as
            // "3:12:Sword:Iron", and fails if two definitions share one, even when their IDs
            // differ.
            if (Definitions.Select(x => $"{x.OriginalCategory}:{x.OriginalItemId}:{x.Subtype}:{x.Material}")
                .Distinct(StringComparer.Ordinal).Count() != Definitions.Count)
            {
                throw new InvalidOperationException("Distinct original items were collapsed.");
            }
        }
    }
}
