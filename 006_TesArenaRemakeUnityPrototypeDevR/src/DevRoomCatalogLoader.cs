/*
 * Loads the Dev Room catalog JSON from a Unity Resources text asset, a file or a string, checks
 * it, and wraps it in a DevRoomCatalogIndex. All three entry points funnel into LoadFromJson,
 * which parses with JsonUtility and then runs ValidateDocument. ValidateDocument checks the schema
 * version, has the contract check its identity, replaces null arrays with empty ones, and compares
 * each counted quantity with the count the contract declares. Any mismatch throws
 * InvalidDataException naming the source, so an index is built only from a document that passes
 * every check.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    /// <summary>Loads exactly the generated lossless registry; unknown schemas fail fast.</summary>
    public static class DevRoomCatalogLoader
    {
        /// <summary>
        /// Resources.Load takes the name without its file extension.
        /// </summary>
        public const string ResourcesCatalogPath = "DevRoomCatalogV01_1";

        public static DevRoomCatalogIndex LoadFromResources()
        {
            // Resources.Load returns null when no TextAsset has this name, which turns into an
            // exception here.
            var asset = Resources.Load<TextAsset>(ResourcesCatalogPath) ?? throw new InvalidDataException("Generated Dev Room catalog resource 'DevRoomCatalogV01_1' was not found.");
            return LoadFromJson(asset.text, "Resources/DevRoomCatalogV01_1");
        }

        public static DevRoomCatalogIndex LoadFromFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new ArgumentException("Catalog path is required.", nameof(path));
            }
            // File.ReadAllText throws on a missing file; the full path serves only as the identity
            // shown in error messages.
            return LoadFromJson(File.ReadAllText(path), Path.GetFullPath(path));
        }

        public static DevRoomCatalogIndex LoadFromJson(string json, string sourceIdentity = "memory")
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidDataException("Dev Room catalog '" + sourceIdentity + "' is empty.");
            }
            var document = JsonUtility.FromJson<DevRoomCatalogDocument>(json);
            if (document == null)
            {
                throw new InvalidDataException("Dev Room catalog '" + sourceIdentity + "' could not be parsed.");
            }
            ValidateDocument(document, sourceIdentity);
            return new DevRoomCatalogIndex(document);
        }

        public static void ValidateDocument(DevRoomCatalogDocument document, string sourceIdentity = "memory")
        {
            // The version must match exactly, ordinal and case-sensitive; no other schema is
            // accepted.
            if (!string.Equals(document.schema_version, "dev-room-unity-catalog-v01.1", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Unsupported Dev Room catalog schema '" + document.schema_version + "' in '" + sourceIdentity + "'.");
            }
            // Null parts are replaced so the counts below run on empty arrays; a missing contract
            // becomes a default one that must still pass ValidateIdentity.
            document.contract = document.contract ?? new DevRoomRegistryContract();
            document.contract.ValidateIdentity();
            document.assets = document.assets ?? new DevRoomAssetRecord[0];
            document.families = document.families ?? new DevRoomFamilyRecord[0];
            document.zones = document.zones ?? new DevRoomZoneRecord[0];
            document.pages = document.pages ?? new DevRoomPageRecord[0];

            // asset_count and exhibit_count are both compared with the asset array length, so they
            // must be equal; family_count and family_node_count likewise.
            RequireCount(document.assets.Length, document.contract.asset_count, "asset", sourceIdentity);
            RequireCount(document.assets.Length, document.contract.exhibit_count, "exhibit", sourceIdentity);
            RequireCount(document.families.Length, document.contract.family_count, "family", sourceIdentity);
            RequireCount(document.families.Length, document.contract.family_node_count, "family node", sourceIdentity);
            // node_type is matched case-sensitively, and families of any other type count toward
            // neither LEAF nor GROUP, so those two counts need not add up to the family total.
            RequireCount(document.families.Count(family => string.Equals(family.node_type, "LEAF", StringComparison.Ordinal)), document.contract.leaf_family_count, "LEAF family", sourceIdentity);
            RequireCount(document.families.Count(family => string.Equals(family.node_type, "GROUP", StringComparison.Ordinal)), document.contract.group_family_count, "GROUP family", sourceIdentity);
            RequireCount(document.zones.Length, document.contract.zone_count, "zone", sourceIdentity);
            RequireCount(document.pages.Length, document.contract.page_count, "page", sourceIdentity);
            RequireCount(document.assets.Count(asset => asset.placeholder_required), document.contract.placeholder_count, "placeholder", sourceIdentity);
            // A record counts as Unity-ready only if it has a non-blank relative path.
            RequireCount(document.assets.Count(asset => !string.IsNullOrWhiteSpace(asset.unity_ready_relative_path)), document.contract.unity_ready_count, "Unity-ready", sourceIdentity);
            RequireCount(document.pages.Count(page => page.page_requires_runtime_pagination), document.contract.runtime_pagination_page_count, "runtime-pagination page", sourceIdentity);
            RequireCount(document.pages.Count(page => page.intentional_empty_page), document.contract.intentional_empty_page_count, "intentional empty page", sourceIdentity);
            // Checks run in order and stop at the first mismatch, so only one discrepancy is
            // reported per load.
            RequireCount(document.assets.Count(asset => asset.candidate_path_promoted), document.contract.candidate_promotions, "candidate promotion", sourceIdentity);
        }

        /// <summary>
        /// With 3 pages against a declared page_count of 4, this throws "Dev Room page count in
        /// 'memory' is 3, expected 4."
        /// </summary>
        private static void RequireCount(int actual, int expected, string label, string sourceIdentity)
        {
            if (actual != expected)
            {
                throw new InvalidDataException("Dev Room " + label + " count in '" + sourceIdentity + "' is " + actual + ", expected " + expected + ".");
            }
        }
    }
}
