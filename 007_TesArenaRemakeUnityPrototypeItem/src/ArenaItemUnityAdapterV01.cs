/*
 * Loads the item definition and creature loot registries from JSON into runtime catalogs, and
 * checks whether an item may be equipped against the accepted RPG state. LoadRegistry picks the
 * JSON source from two runtime flags: the bundled Resources, a direct-source artifact path, or a
 * hydrated content store. LoadCatalog and LoadCreatureLootProfiles each parse that text with
 * JsonUtility into private DTOs, copy the DTOs into runtime records and call Validate before
 * returning. The equipment authority turns a catalog definition into an RPG item state and passes
 * it to the shared equipment runtime for the final decision.
 */
using System;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.ItemRuntime
{
    public static class ArenaItemUnityAdapterV01
    {
        /// <summary>Production Resources key.</summary>
        public const string ResourceId = "ARENA_ITEM_DEFINITION_REGISTRY_V01";
        public const string CreatureLootResourceId = "ARENA_CREATURE_LOOT_PROFILE_REGISTRY_V01";

        private const string HydratedResourceRoot = "ItemRuntime/Resources";
        /// <summary>
        /// Both relative paths repeat the path that LoadRegistry builds, so the direct materializer
        /// and the normal loader address the same file.
        /// </summary>
        internal const string DirectItemRegistryRelativePath =
            HydratedResourceRoot + "/" + ResourceId + ".json";
        internal const string DirectCreatureLootRegistryRelativePath =
            HydratedResourceRoot + "/" + CreatureLootResourceId + ".json";

        /// <summary>
        /// The DTO field names are written in snake_case because JsonUtility matches JSON keys to
        /// field names exactly.
        /// </summary>
        [Serializable]
        private sealed class ItemRegistryDto
        {
            public string registry_id = "";
            public ItemDefinitionDto[] records = Array.Empty<ItemDefinitionDto>();
        }

        [Serializable]
        private sealed class CombatStatReferenceDto
        {
            public int damage_min;
            public int damage_max;
            public int quality;
        }

        [Serializable]
        private sealed class CreatureLootRegistryDto
        {
            public string registry_id = "";
            public CreatureLootProfileDto[] profiles = Array.Empty<CreatureLootProfileDto>();
        }

        [Serializable]
        private sealed class CreatureLootProfileDto
        {
            public string creature_id = "";
            public string actor_template_id = "";
            public int original_creature_index;
            public int runtime_level;
            public int gold_percent;
            public int magic_item_percent;
            public int non_magic_equipment_percent;
            public int magic_equipment_percent;
            public bool standard_path_applicable;
        }

        [Serializable]
        private sealed class ItemDefinitionDto
        {
            public string item_definition_id = "";
            public string original_record_identity = "";
            public int original_category;
            public int original_item_id;
            public string source_name = "";
            public string item_family = "";
            public string subtype = "";
            public string material = "";
            public string equipment_slot = "";
            public int handedness;
            public int value;
            public float weight;
            public int condition_maximum;
            public string current_condition_rule = "";
            public int minimum_generation_level;
            public CombatStatReferenceDto combat_stat_reference;
            public int maximum_quantity;
            public bool stackable;
            public string world_sprite = "";
            public string inventory_sprite = "";
            public string palette = "";
            public string[] implementation_authority = Array.Empty<string>();
            public string[] unresolved_authority_disposition = Array.Empty<string>();
        }

        /// <summary>
        /// Builds the item catalog in two passes, so artifact records may appear before or after
        /// the weapons they borrow from in the JSON.
        /// </summary>
        public static ArenaItemCatalogV01 LoadCatalog()
        {
            // A null TextAsset from LoadRegistry, including the direct-source case it returns
            // early for, ends here as ITEM_REGISTRY_RESOURCE_MISSING.
            var text = LoadRegistry(ResourceId)
                ?? throw new InvalidOperationException("ITEM_REGISTRY_RESOURCE_MISSING");
            var dto = JsonUtility.FromJson<ItemRegistryDto>(text.text)
                ?? throw new InvalidOperationException("ITEM_REGISTRY_JSON_INVALID");
            var catalog = new ArenaItemCatalogV01 { RegistryId = dto.registry_id };
            foreach (var record in dto.records)
            {
                // Family and slot names are parsed case-insensitively, and any unknown name stops
                // the whole load instead of skipping that record.
                if (!Enum.TryParse(record.item_family, true,
                     out ArenaItemFamilyV01 family))
                    throw new InvalidOperationException(
                        "ITEM_FAMILY_INVALID:" + record.item_family);
                if (!Enum.TryParse(record.equipment_slot, true,
                     out ArenaEquipmentSlotV01 slot))
                    throw new InvalidOperationException(
                        "ITEM_SLOT_INVALID:" + record.equipment_slot);
                // Values of zero or below for value, minimum generation level and maximum
                // condition become null. Weight is stored as a fixed-point count of 1/256 units,
                // so a weight of 2.5 becomes 640. A combat reference of 1..8 on original item 3
                // yields the id "ACD.EXE:weapon:3:damage=1..8". A null reference leaves the damage
                // fields null and the id empty.
                catalog.Definitions.Add(new ArenaItemDefinitionV01
                {
                    ItemDefinitionId = record.item_definition_id,
                    OriginalRecordIdentity = record.original_record_identity,
                    OriginalCategory = record.original_category,
                    OriginalItemId = record.original_item_id,
                    SourceName = record.source_name,
                    Family = family,
                    Subtype = record.subtype ?? "",
                    Material = record.material ?? "",
                    EquipmentSlot = slot,
                    Hands = record.handedness,
                    WeightRaw = Mathf.RoundToInt(record.weight * 256f),
                    Value = record.value > 0 ? record.value : null,
                    MinimumGenerationLevel =
                        record.minimum_generation_level > 0
                            ? record.minimum_generation_level : null,
                    ConditionMaximum = record.condition_maximum > 0
                        ? record.condition_maximum : null,
                    CurrentConditionRule = record.current_condition_rule ?? "",
                    Stackable = record.stackable,
                    MaximumQuantity = record.maximum_quantity,
                    WorldSpriteId = record.world_sprite ?? "",
                    InventorySpriteId = record.inventory_sprite ?? "",
                    PaletteId = record.palette ?? "",
                    DamageMinimum = record.combat_stat_reference?.damage_min,
                    DamageMaximum = record.combat_stat_reference?.damage_max,
                    CombatQuality = record.combat_stat_reference?.quality,
                    CombatReferenceId = record.combat_stat_reference == null
                        ? ""
                        : "ACD.EXE:weapon:" + record.original_item_id
                          + ":damage=" + record.combat_stat_reference.damage_min
                          + ".." + record.combat_stat_reference.damage_max,
                    SourceProvenance = string.Join(" | ",
                        record.implementation_authority ?? Array.Empty<string>()),
                    UnresolvedAuthority = (record.unresolved_authority_disposition
                        ?? Array.Empty<string>()).ToList()
                });
            }
            // The second pass runs only after every record has been added, so each weapon profile
            // that the artifacts need is already in Definitions.
            foreach (var artifact in catalog.Definitions.Where(value =>
                value.Family == ArenaItemFamilyV01.SpecialWeaponPlaceholder
                && value.OriginalItemId is >= 132 and <= 136))
            {
                // The artifact's Subtype must hold one of the listed weapon ids as an integer, or
                // the catalog load fails.
                if (!int.TryParse(artifact.Subtype, out var semanticWeaponId)
                    || semanticWeaponId is not (0 or 6 or 9 or 13 or 17))
                    throw new InvalidOperationException(
                        "ARTIFACT_WEAPON_SEMANTIC_INVALID:" + artifact.ItemDefinitionId);
                // SingleOrDefault also throws when two Weapon definitions share the original id,
                // so duplicate weapon profiles stop the load as well.
                var profile = catalog.Definitions.SingleOrDefault(value =>
                    value.Family == ArenaItemFamilyV01.Weapon
                    && value.OriginalItemId == semanticWeaponId)
                    ?? throw new InvalidOperationException(
                        "ARTIFACT_WEAPON_PROFILE_MISSING:" + artifact.ItemDefinitionId);
                // The artifact takes its slot, damage, quality and hands from the weapon profile.
                // Its combat id chains its own identity to the profile's id, for example
                // "X->ACD.EXE:weapon:6:damage=…".
                artifact.EquipmentSlot = ArenaEquipmentSlotV01.PrimaryHand;
                artifact.DamageMinimum = profile.DamageMinimum;
                artifact.DamageMaximum = profile.DamageMaximum;
                artifact.CombatQuality = profile.CombatQuality;
                artifact.Hands = profile.Hands;
                artifact.CombatReferenceId = artifact.OriginalRecordIdentity
                    + "->" + profile.CombatReferenceId;
            }
            // Validate runs last, so it sees the artifact fields already filled in from their
            // weapon profiles.
            catalog.Validate();
            return catalog;
        }

        /// <summary>
        /// Copies each loot profile field for field without range checks. Any checks on the
        /// percentages and levels are left to the registry's Validate.
        /// </summary>
        public static ArenaCreatureLootProfileRegistryV01 LoadCreatureLootProfiles()
        {
            var text = LoadRegistry(CreatureLootResourceId)
                ?? throw new InvalidOperationException(
                    "CREATURE_LOOT_REGISTRY_RESOURCE_MISSING");
            var dto = JsonUtility.FromJson<CreatureLootRegistryDto>(text.text)
                ?? throw new InvalidOperationException(
                    "CREATURE_LOOT_REGISTRY_JSON_INVALID");
            var registry = new ArenaCreatureLootProfileRegistryV01
            {
                RegistryId = dto.registry_id
            };
            foreach (var record in dto.profiles)
                registry.Profiles.Add(new ArenaCreatureLootProfileV01
                {
                    CreatureId = record.creature_id,
                    ActorTemplateId = record.actor_template_id,
                    OriginalCreatureIndex = record.original_creature_index,
                    RuntimeLevel = record.runtime_level,
                    GoldPercent = record.gold_percent,
                    MagicItemPercent = record.magic_item_percent,
                    NonMagicEquipmentPercent = record.non_magic_equipment_percent,
                    MagicEquipmentPercent = record.magic_equipment_percent,
                    StandardPathApplicable = record.standard_path_applicable
                });
            registry.Validate();
            return registry;
        }

        /// <summary>
        /// Returns null when no JSON can be found, and each caller turns that null into its own
        /// *_RESOURCE_MISSING error.
        /// </summary>
        private static TextAsset LoadRegistry(string resourceId)
        {
            // Both public resource ids pass this check, so for the two loaders here directAllowed
            // is always true.
            var directAllowed = string.Equals(resourceId, ResourceId,
                StringComparison.Ordinal)
                || string.Equals(resourceId, CreatureLootResourceId,
                    StringComparison.Ordinal);
            // With direct source active but no hydrated store, nothing is loaded and null is
            // returned.
            if (!ArenaRuntimeContentRootV01.HydratedStoreActive
                && ArenaDirectSourceRuntimeV01.Active && directAllowed)
                return null;
            var relative = HydratedResourceRoot + "/" + resourceId + ".json";
            // Without a hydrated store, the registry comes from Unity Resources under its bare id,
            // with no folder or extension.
            if (!ArenaRuntimeContentRootV01.HydratedStoreActive)
                return Resources.Load<TextAsset>(resourceId);
            if (ArenaDirectSourceRuntimeV01.Active && directAllowed)
            {
                // RequireAsset is called before the existence check. The file is read only if it
                // exists once that call returns.
                var artifactPath = ArenaDirectContentRequestV01
                    .RequireAsset(relative).ArtifactPath;
                return File.Exists(artifactPath)
                    ? new TextAsset(File.ReadAllText(artifactPath)) : null;
            }
            // Hydrated store without direct source: the relative path is resolved through the
            // content root, and a missing file gives null.
            var path = ArenaRuntimeContentRootV01
                .ResolveHydratedAsset(relative);
            return File.Exists(path) ? new TextAsset(File.ReadAllText(path)) : null;
        }

        internal static TextAsset MaterializeAndLoadDirectItemRegistry(
            string path, Func<string, bool> fileExists,
            Func<string, string> readAllText,
            Action<string> requireAsset)
            => MaterializeAndLoadDirectRegistry(path, DirectItemRegistryRelativePath,
                fileExists, readAllText, requireAsset);

        /// <summary>
        /// File checks, reads and materialization are passed in as delegates, so this works without
        /// touching the real file system. requireAsset runs only when the first check fails, and
        /// the second fileExists call decides whether it produced the file.
        /// </summary>
        internal static TextAsset MaterializeAndLoadDirectRegistry(
            string path, string relativePath, Func<string, bool> fileExists,
            Func<string, string> readAllText,
            Action<string> requireAsset)
        {
            if (!fileExists(path))
                requireAsset(relativePath);
            return fileExists(path)
                ? new TextAsset(readAllText(path)) : null;
        }

        /// <summary>
        /// Hands the whole projection to ArenaItemRpgProjectionV01 and adds no logic of its own.
        /// </summary>
        public static void ProjectToAcceptedRpg(ArenaItemRuntimeStateV01 source,
            ArenaItemCatalogV01 catalog, ArenaGlobalRpgStateV01 destination)
            => ArenaItemRpgProjectionV01.Project(source, catalog, destination);

        /// <summary>
        /// Require is given the instance's definition id, and the source name comes from the
        /// matching catalog definition.
        /// </summary>
        public static string SourceDisplayName(ArenaItemCatalogV01 catalog,
            ArenaItemInstanceV01 item)
            => catalog.Require(item.ItemDefinitionId).SourceName;
    }

    /// <summary>
    /// Answers equip requests by first checking the definition's own slot, then building an RPG
    /// item state that the shared equipment runtime judges against the stored registry and state.
    /// </summary>
    public sealed class ArenaAcceptedRpgEquipmentPermissionAuthorityV01
        : IArenaEquipmentPermissionAuthorityV01
    {
        private readonly ArenaGlobalRpgRegistryV01 registry;
        private readonly ArenaGlobalRpgStateV01 state;

        public ArenaAcceptedRpgEquipmentPermissionAuthorityV01(
            ArenaGlobalRpgRegistryV01 registry,
            ArenaGlobalRpgStateV01 state)
        { this.registry = registry; this.state = state; }

        public bool CanEquip(ArenaItemDefinitionV01 definition,
            ArenaEquipmentSlotV01 slot, out string rejection)
        {
            rejection = "";
            // A definition may only go into the one slot it declares, and only if it is
            // equippable. Any other slot is rejected before the RPG rules are consulted.
            if (!definition.IsEquippable || definition.EquipmentSlot != slot)
            {
                rejection = "SLOT_NOT_ALLOWED"; return false;
            }
            // Category is clamped into 0..3, so 7 becomes 3. The checked casts throw
            // OverflowException when the original item id or the hand count is outside 0..255.
            // Hands below 1 become 1. Condition is fixed at 1 of 1, so the runtime sees the item
            // at full condition. Any material other than chain or leather, plate included, maps to
            // armor subtype 0.
            var projected = new ArenaRpgItemStateV01
            {
                ItemId = definition.ItemDefinitionId,
                OriginalCategory = (ArenaRpgItemCategoryV01)
                    (byte)Math.Clamp(definition.OriginalCategory, 0, 3),
                OriginalTypeId = checked((byte)definition.OriginalItemId),
                Hands = checked((byte)Math.Max(1, definition.Hands)),
                CurrentCondition = 1, MaximumCondition = 1,
                ArmorSubtype = definition.Material.ToUpperInvariant() switch
                { "PLATE" => 0,
                  "CHAIN" => 1,
                  "LEATHER" => 2,
                  _ => 0 }
            };
            // Only shields get a ShieldType, taken from the original item id with the same checked
            // byte cast.
            if (definition.Family == ArenaItemFamilyV01.Shield)
                projected.ShieldType = checked((byte)definition.OriginalItemId);
            // The runtime's rejection text replaces the empty default set above, and its result is
            // returned unchanged.
            return ArenaEquipmentRuntimeV01.CanEquip(registry, state,
                projected, out rejection);
        }
    }
}
