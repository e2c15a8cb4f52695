/*
 * Builds an in-memory dev room catalog whose counts agree with the frozen contract block, and
 * writes it as JSON for loader tests. Build first creates six group families. It then spreads 41
 * leaf families over them round-robin and gives each leaf one page and the asset records from a
 * fixed size table. FrozenContract returns the contract block, whose totals must match what Build
 * produces: 47 family nodes, 8652 records, 26 empty pages and 2 paginated pages. Write serializes
 * any document to a fixed file name inside the given folder.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using TesArenaRemake.UnityPrototype.DevRoom;

namespace ArenaRebuilt.Tests.DevRoom;

/// <summary>
/// Writes a dev room catalog (schema dev-room-unity-catalog-v01.1) that meets the frozen V01.1
/// contract the loader checks (8652 records, 47 families, 41 pages ...), with the fewest fields
/// filled. Page "FAM-ACTOR-L00" holds ten records in bounded pages of four.
/// </summary>
internal static class DevRoomTestCatalog
{
    /// <summary>
    /// This is the id of leaf 0: group FAM-ACTOR, with 0 / 6 = 0 giving "-L00". That leaf gets 10
    /// records in pages of 4, so it has (10 + 3) / 4 = 3 bounded pages.
    /// </summary>
    public const string PagedPageKey = "FAM-ACTOR-L00";

    /// <summary>
    /// The order matters, because leaf i is assigned to the group at index i % 6. FAM-ITEM must
    /// stay at index 5, since the quest leaf is attached to families[5].
    /// </summary>
    private static readonly string[] Groups = { "FAM-ACTOR", "FAM-ANIMATION", "FAM-AUDIO", "FAM-DATA", "FAM-ENV", "FAM-ITEM" };

    public static DevRoomCatalogDocument Build()
    {
        var families = new List<DevRoomFamilyRecord>();
        var leaves = new List<DevRoomFamilyRecord>();
        foreach (var group in Groups)
        {
            families.Add(new DevRoomFamilyRecord { family_id = group, canonical_name = group, zone = "ZONE-" + group, node_type = "GROUP" });
        }
        // 41 leaves over six groups; the quest items leaf keeps blocking the first dungeon.
        for (var i = 0; i < 41; i++)
        {
            // Leaves are appended to families inside this loop, but i % 6 only reaches indexes 0
            // to 5, which are always the six groups added first.
            var group = families[i % 6];
            // Example: i = 7 gives group FAM-ANIMATION and 7 / 6 = 1, so the id is
            // "FAM-ANIMATION-L01". For i = 40, the round-robin would give FAM-ENV-L06, but that
            // leaf is replaced by FAM-ITEM-QUEST under FAM-ITEM.
            var id = i == 40 ? "FAM-ITEM-QUEST" : group.family_id + "-L" + (i / 6).ToString("D2");
            var parent = i == 40 ? families[5] : group;
            var leaf = new DevRoomFamilyRecord
            {
                family_id = id, canonical_name = id, zone = parent.zone, node_type = "LEAF",
                parent_family = parent.family_id, exhibit_generation = true,
                blocks_first_dungeon = i == 40, coverage_status = "BLOCKED",
            };
            // The parent's child array is rebuilt with one more id on each pass, so children
            // appear in leaf order.
            parent.child_family_ids = parent.child_family_ids.Append(id).ToArray();
            families.Add(leaf);
            leaves.Add(leaf);
        }

        // Fifteen leaves hold records: ten on the paged page, 8590 on the next, four on each other.
        var sizes = new int[41];
        // The totals are 10 + 8590 + 13 * 4 = 8652 records. Leaves 15 to 40 keep size 0, and those
        // 26 empty pages match intentional_empty_page_count.
        sizes[0] = 10;
        sizes[1] = 8652 - 10 - 13 * 4;
        for (var i = 2; i < 15; i++) sizes[i] = 4;

        var pages = new List<DevRoomPageRecord>();
        var assets = new List<DevRoomAssetRecord>();
        for (var i = 0; i < leaves.Count; i++)
        {
            var leaf = leaves[i];
            // Only leaf 1 (8590 records) exceeds 100 and gets the 256 bound, which gives (8590 +
            // 255) / 256 = 34 pages. An empty leaf gives (0 + 3) / 4 = 0, which Math.Max raises to
            // 1 page.
            var bound = sizes[i] > 100 ? 256 : 4;
            // Only the first two pages are marked for runtime pagination, matching the contract's
            // runtime_pagination_page_count of 2. Empty pages get a reason string, and non-empty
            // ones leave it null so Write omits it.
            pages.Add(new DevRoomPageRecord
            {
                page_key = leaf.family_id, family_id = leaf.family_id, zone = leaf.zone, display_name = leaf.family_id,
                asset_count = sizes[i], declared_asset_count = sizes[i],
                recommended_page_size = bound, bounded_page_size = bound,
                bounded_page_count = Math.Max(1, (sizes[i] + bound - 1) / bound),
                page_requires_runtime_pagination = i < 2,
                intentional_empty_page = sizes[i] == 0,
                empty_page_reason = sizes[i] == 0 ? "NO_RECORDS_IN_FAMILY" : null,
            });
            for (var n = 0; n < sizes[i]; n++)
            {
                // The running count across all leaves numbers the records AST-00000 to AST-08651
                // with no gaps or repeats. Leaf 0 holds 0 to 9 and leaf 1 holds 10 to 8599.
                var number = assets.Count;
                // The first 1048 records are Unity-ready, the other 7604 are placeholders.
                var ready = number < 1048;
                assets.Add(new DevRoomAssetRecord
                {
                    asset_id = "AST-" + number.ToString("D5"), exhibit_id = "EXH-" + number.ToString("D5"),
                    family = leaf.canonical_name, family_id = leaf.family_id, parent_group_id = leaf.parent_family,
                    zone = leaf.zone, page = leaf.family_id, sort_key = "S" + number.ToString("D5"),
                    display_name = "RECORD " + number,
                    placeholder_required = !ready, placeholder_class = ready ? "NONE" : "MISSING_UNITY_READY_ASSET",
                    unity_ready_relative_path = ready ? "Assets/DevRoom/PrivateStagedAssets/r" + number + ".png" : null,
                });
            }
        }

        // Each zone lists only its group id, one zone per group, giving the contract's six zones.
        return new DevRoomCatalogDocument
        {
            schema_version = DevRoomRegistryContract.ExpectedCatalogSchema,
            contract = FrozenContract(),
            assets = assets.ToArray(),
            families = families.ToArray(),
            zones = Groups.Select(group => new DevRoomZoneRecord { zone = "ZONE-" + group, family_ids = new[] { group } }).ToArray(),
            pages = pages.ToArray(),
        };
    }

    /// <summary>
    /// The ids, hashes and schema names are copied from the contract's own expected constants, so
    /// only the counts below are written by hand. Of these, 47 = 6 groups + 41 leaves, and 7604 +
    /// 1048 = 8652.
    /// </summary>
    public static DevRoomRegistryContract FrozenContract() => new()
    {
        contract_id = DevRoomRegistryContract.ExpectedContractId,
        contract_version = DevRoomRegistryContract.ExpectedContractVersion,
        original_v01_manifest_sha256 = DevRoomRegistryContract.ExpectedOriginalV01ManifestSha256,
        frozen_manifest_sha256 = DevRoomRegistryContract.ExpectedFrozenManifestSha256,
        registry_sha256 = DevRoomRegistryContract.ExpectedRegistrySha256,
        family_registry_sha256 = DevRoomRegistryContract.ExpectedFamilyRegistrySha256,
        asset_schema_version = DevRoomRegistryContract.ExpectedAssetSchema,
        family_schema_version = DevRoomRegistryContract.ExpectedFamilySchema,
        zone_schema_version = DevRoomRegistryContract.ExpectedZoneSchema,
        page_schema_version = DevRoomRegistryContract.ExpectedPageSchema,
        asset_count = 8652, exhibit_count = 8652, family_count = 47, family_node_count = 47,
        leaf_family_count = 41, group_family_count = 6, zone_count = 6, page_count = 41,
        placeholder_count = 7604, unity_ready_count = 1048, runtime_pagination_page_count = 2,
        intentional_empty_page_count = 26, unqualified_candidate_count = 1271, candidate_promotions = 0,
        source_seal_count = 8652, quest_items_blocks_first_dungeon = true, default_bounded_page_size = 256,
    };

    /// <summary>Writes the document as JSON with its snake_case field names; absent strings are left out.</summary>
    public static string Write(DevRoomCatalogDocument document, string folder)
    {
        // An existing file of this name in the folder is overwritten by File.WriteAllText.
        var path = Path.Combine(folder, "DevRoomCatalogV01_1.json");
        // IncludeFields makes the serializer write public fields, which System.Text.Json skips by
        // default. Member names are written as declared, with no naming policy.
        var options = new JsonSerializerOptions { IncludeFields = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
        File.WriteAllText(path, JsonSerializer.Serialize(document, options));
        return path;
    }
}
