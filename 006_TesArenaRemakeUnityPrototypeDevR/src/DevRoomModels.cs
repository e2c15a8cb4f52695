/*
 * Defines the serializable data shapes of the Dev Room catalog (contract, assets, families, zones
 * and pages), plus generation settings and a validation report. DevRoomCatalogDocument is the root
 * that gathers the contract and the record arrays. DevRoomRegistryContract.ValidateIdentity pins a
 * loaded contract to fixed schema names, hashes and counts. Both ValidateIdentity and
 * DevRoomGenerationSettings.Validate bound the page size by the same 256 constant.
 * DevRoomExhibitRecord.FromAsset projects an asset record onto the smaller exhibit shape.
 */
using System;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    [Serializable]
    public sealed class DevRoomRegistryContract
    {
        /// <summary>
        /// The Expected constants are the only values ValidateIdentity accepts for the matching
        /// lowercase fields below.
        /// </summary>
        public const string ExpectedCatalogSchema = "dev-room-unity-catalog-v01.1";
        public const string ExpectedContractId = "DEV_ROOM_ASSET_REGISTRY_CONTRACT_V01_1_CORRECTED_FROZEN";
        public const string ExpectedContractVersion = "V01.1";
        public const string ExpectedOriginalV01ManifestSha256 = "cd9497fc4438bba4f11728bb369b6d5857256617e123f3f70aaf2cb21f7ff5a4";
        public const string ExpectedFrozenManifestSha256 = "ea1bf9878a08b7b36b9d36a73c9375f26101d29345a8f719dae11a5038fd4219";
        public const string ExpectedRegistrySha256 = "49f59cc1b136aea7097d76895812ef6750517b7acfadb116d8f58c3d30f37e09";
        public const string ExpectedFamilyRegistrySha256 = "4264914a56f3de6e5b3d1b0f3e5e5a20fbc341eed1b7f288ecbb53a513ad5ea6";
        public const string ExpectedAssetSchema = "dev-room-asset-registry-v01";
        public const string ExpectedFamilySchema = "dev-room-asset-family-registry-v01.1";
        public const string ExpectedZoneSchema = "dev-room-zone-manifest-v01";
        public const string ExpectedPageSchema = "dev-room-page-manifest-v01.1";
        /// <summary>
        /// Holds the loaded contract values. They start empty, so an unpopulated contract fails
        /// ValidateIdentity on its first check.
        /// </summary>
        public string contract_id = "";
        public string contract_version = "";
        public string original_v01_manifest_sha256 = "";
        public string frozen_manifest_sha256 = "";
        public string registry_sha256 = "";
        public string family_registry_sha256 = "";
        public string asset_schema_version = "";
        public string family_schema_version = "";
        public string zone_schema_version = "";
        public string page_schema_version = "";
        /// <summary>
        /// approved_unity_ready_root, generation_scope, covered_family_count and
        /// blocked_family_count are not part of ValidateIdentity's checks.
        /// </summary>
        public string approved_unity_ready_root = "";
        public string generation_scope = "";
        public int asset_count;
        public int exhibit_count;
        public int family_count;
        public int family_node_count;
        public int leaf_family_count;
        public int group_family_count;
        public int zone_count;
        public int page_count;
        public int placeholder_count;
        public int unity_ready_count;
        public int covered_family_count;
        public int blocked_family_count;
        public int runtime_pagination_page_count;
        public int intentional_empty_page_count;
        public int unqualified_candidate_count;
        public int candidate_promotions;
        public int source_seal_count;
        public bool quest_items_blocks_first_dungeon;
        public int default_bounded_page_size;

        /// <summary>
        /// Checks the contract in three stages and throws InvalidOperationException at the first
        /// failure. It first compares string identity fields by exact ordinal match, then the fixed
        /// counts and the quest-items flag, then the page size.
        /// </summary>
        public void ValidateIdentity()
        {
            RequireEqual(contract_id, ExpectedContractId, nameof(contract_id));
            RequireEqual(contract_version, ExpectedContractVersion, nameof(contract_version));
            RequireEqual(original_v01_manifest_sha256, ExpectedOriginalV01ManifestSha256, nameof(original_v01_manifest_sha256));
            RequireEqual(frozen_manifest_sha256, ExpectedFrozenManifestSha256, nameof(frozen_manifest_sha256));
            RequireEqual(registry_sha256, ExpectedRegistrySha256, nameof(registry_sha256));
            RequireEqual(family_registry_sha256, ExpectedFamilyRegistrySha256, nameof(family_registry_sha256));
            RequireEqual(asset_schema_version, ExpectedAssetSchema, nameof(asset_schema_version));
            RequireEqual(family_schema_version, ExpectedFamilySchema, nameof(family_schema_version));
            RequireEqual(zone_schema_version, ExpectedZoneSchema, nameof(zone_schema_version));
            RequireEqual(page_schema_version, ExpectedPageSchema, nameof(page_schema_version));
            // The expected counts agree with each other: 41 leaf plus 6 group families make 47,
            // and 7604 placeholders plus 1048 Unity-ready records make the 8652 assets, exhibits
            // and source seals.
            if (asset_count != 8652 || exhibit_count != 8652 || family_count != 47
                || family_node_count != 47 || leaf_family_count != 41 || group_family_count != 6
                || zone_count != 6 || page_count != 41 || placeholder_count != 7604
                || unity_ready_count != 1048 || runtime_pagination_page_count != 2
                || intentional_empty_page_count != 26
                || unqualified_candidate_count != 1271 || candidate_promotions != 0
                || source_seal_count != 8652 || !quest_items_blocks_first_dungeon)
            {
                throw new InvalidOperationException("V01.1 Dev Room contract qualification counts or dependency facts differ from the corrected frozen contract.");
            }
            // The accepted range is 1 through
            // DevRoomGenerationSettings.ConservativeDefaultPageSize, which is 256, so both 0 and
            // 257 throw.
            if (default_bounded_page_size <= 0
                || default_bounded_page_size > DevRoomGenerationSettings.ConservativeDefaultPageSize)
            {
                throw new InvalidOperationException($"Bounded page size {default_bounded_page_size} is outside the accepted range 1..256.");
            }
        }

        /// <summary>
        /// The exception message names the field and shows both the actual and the expected value.
        /// </summary>
        private static void RequireEqual(string actual, string expected, string field)
        {
            if (!string.Equals(actual, expected, StringComparison.Ordinal))
                throw new InvalidOperationException($"Dev Room contract field '{field}' is '{actual}', expected '{expected}'.");
        }
    }

    [Serializable]
    public sealed class DevRoomAssetRecord
    {
        public string asset_id = "";
        public string exhibit_id = "";
        public string[] aliases = Array.Empty<string>();
        public string family = "";
        public string family_id = "";
        public string parent_group_id = "";
        public string zone = "";
        public string page = "";
        public string sort_key = "";
        public string display_name = "";
        public string primary_disposition = "";
        public bool placeholder_required;
        public string placeholder_class = "";
        /// <summary>
        /// These fields have no initializer, so they stay null unless assigned, unlike the other
        /// string fields that start empty.
        /// </summary>
        public string unity_ready_relative_path;
        public string unity_ready_asset_sha256;
        public string resolution_authority = "";
        public bool candidate_path_promoted;
        public string staged_asset_project_path;
        public int width;
        public int height;
        public string format;
        public string source_record_identity;
        public string[] blocker_summary = Array.Empty<string>();
        public string[] validation_requirements = Array.Empty<string>();
    }

    [Serializable]
    public sealed class DevRoomExhibitRecord
    {
        public string asset_id = "";
        public string exhibit_id = "";
        public string family = "";
        public string family_id = "";
        public string zone = "";
        public string page = "";
        public string sort_key = "";
        public string display_name = "";
        public string primary_disposition = "";
        public bool placeholder_required;
        public string placeholder_class = "";
        public string[] blocker_summary = Array.Empty<string>();
        public string[] validation_requirements = Array.Empty<string>();

        /// <summary>
        /// Copies the shared identity, placement and placeholder fields. Aliases, parent_group_id,
        /// resolution data, dimensions, format and source identity are dropped. Null blocker and
        /// validation arrays become empty arrays, while null strings are copied as null.
        /// </summary>
        public static DevRoomExhibitRecord FromAsset(DevRoomAssetRecord asset)
        {
            return new DevRoomExhibitRecord
            {
                asset_id = asset.asset_id,
                exhibit_id = asset.exhibit_id,
                family = asset.family,
                family_id = asset.family_id,
                zone = asset.zone,
                page = asset.page,
                sort_key = asset.sort_key,
                display_name = asset.display_name,
                primary_disposition = asset.primary_disposition,
                placeholder_required = asset.placeholder_required,
                placeholder_class = asset.placeholder_class,
                blocker_summary = asset.blocker_summary ?? Array.Empty<string>(),
                validation_requirements = asset.validation_requirements ?? Array.Empty<string>()
            };
        }
    }

    [Serializable]
    public sealed class DevRoomFamilyRecord
    {
        public string family_id = "";
        public string canonical_name = "";
        public string zone = "";
        public string node_type = "";
        /// <summary>
        /// parent_family has no initializer and stays null unless set, while child_family_ids
        /// starts as an empty array.
        /// </summary>
        public string parent_family;
        public string[] child_family_ids = Array.Empty<string>();
        public bool exhibit_generation;
        public string coverage_status = "";
        public string aggregate_disposition = "";
        public string best_available_disposition = "";
        public string worst_case_disposition = "";
        public bool blocks_first_dungeon;
        public bool mixed_readiness;
        public int blocker_count;
        public int asset_identity_count;
        public int ready_member_count;
        public int placeholder_member_count;
        public int blocked_member_count;
        public string[] source_aliases = Array.Empty<string>();
    }

    [Serializable]
    public sealed class DevRoomZoneRecord
    {
        public string zone = "";
        public string[] family_ids = Array.Empty<string>();
        public int asset_count;
        public bool implemented;
    }

    [Serializable]
    public sealed class DevRoomPageRecord
    {
        public string page_key = "";
        public string family_id = "";
        public string zone = "";
        public string display_name = "";
        public int asset_count;
        public int declared_asset_count;
        public bool placeholder_required;
        public bool placeholder_only;
        public int recommended_page_size;
        public string future_implementation_status = "";
        public bool page_requires_runtime_pagination;
        public bool intentional_empty_page;
        /// <summary>
        /// Has no initializer and stays null unless set, unlike the page's other string fields.
        /// </summary>
        public string empty_page_reason;
        public int bounded_page_size;
        public int bounded_page_count;
        public bool implemented;
    }

    [Serializable]
    public sealed class DevRoomCatalogDocument
    {
        public string schema_version = "";
        public DevRoomRegistryContract contract = new DevRoomRegistryContract();
        public DevRoomAssetRecord[] assets = Array.Empty<DevRoomAssetRecord>();
        public DevRoomFamilyRecord[] families = Array.Empty<DevRoomFamilyRecord>();
        public DevRoomZoneRecord[] zones = Array.Empty<DevRoomZoneRecord>();
        public DevRoomPageRecord[] pages = Array.Empty<DevRoomPageRecord>();
    }

    [Serializable]
    public sealed class DevRoomGenerationSettings
    {
        /// <summary>
        /// Serves as both the default page size and the upper bound shared with
        /// DevRoomRegistryContract.ValidateIdentity.
        /// </summary>
        public const int ConservativeDefaultPageSize = 256;
        public int boundedPageSize = ConservativeDefaultPageSize;
        public float horizontalSpacing = 4.25f;
        public float verticalSpacing = 4.5f;
        public int columns = 8;
        public float previewScale = 2.2f;
        public string groundPageKey = "FAM-ENV-FLOOR";
        public string wallPageKey = "FAM-ENV-WALL";
        public string placeholderDiagnosticPageKey = "FAM-DATA-INTERACTION";

        /// <summary>
        /// Throws InvalidOperationException unless boundedPageSize is between 1 and 256 and columns
        /// is between 1 and boundedPageSize. The defaults, 256 and 8, pass; columns 10 with
        /// boundedPageSize 8 fails.
        /// </summary>
        public void Validate()
        {
            if (boundedPageSize <= 0
                || boundedPageSize > ConservativeDefaultPageSize)
            {
                throw new InvalidOperationException("Dev Room bounded page size must be between 1 and 256.");
            }
            if (columns <= 0 || columns > boundedPageSize)
                throw new InvalidOperationException("Dev Room column count is outside the bounded page range.");
        }
    }

    [Serializable]
    public sealed class DevRoomValidationReport
    {
        public string schema_version = "arena.dev_room.unity_generation_validation.v01.1";
        /// <summary>
        /// Starts as "FAIL", so a report counts as failing until its result is set explicitly.
        /// </summary>
        public string result = "FAIL";
        public int assets;
        public int exhibits;
        public int families;
        public int leaf_families;
        public int group_families;
        public int group_generated_pages;
        public int group_generated_exhibits;
        public int zones;
        public int pages;
        public int placeholder_records;
        public int unity_ready_records;
        public int runtime_pagination_pages;
        public int intentional_empty_pages;
        public int unqualified_candidate_promotions;
        public bool quest_items_blocks_first_dungeon;
        public int generated_scenes;
        public int generated_prefabs;
        public int generated_exhibit_objects;
        public int placeholder_objects;
        public int resolved_asset_objects;
        public int maximum_active_exhibits_in_any_page;
        public int missing_script_references;
        public int broken_serialized_references;
        public string unity_version = "";
        public string registry_sha256 = "";
        public string[] scene_paths = Array.Empty<string>();
        public string[] prefab_paths = Array.Empty<string>();
        public string[] hierarchy_fingerprints = Array.Empty<string>();
        public string[] errors = Array.Empty<string>();
    }
}
