/*
 * Builds a validated, read-only lookup over a Dev Room catalog document, rejecting the whole
 * document with an InvalidDataException (or a KeyNotFoundException for the quest-item family) at
 * the first rule it breaks. The constructor indexes families first, checks their GROUP/LEAF
 * hierarchy, then indexes zones and pages, and finally assets, whose family, zone, page and alias
 * references must all resolve against the earlier dictionaries. It then cross-checks page asset
 * counts and caches ordinally sorted snapshots of each record list. The lookup, alias-resolution
 * and enumeration methods read only these dictionaries and snapshots, and enumeration results are
 * ordered by the shared sort-key comparer.
 */
namespace TesArenaRemake.UnityPrototype.DevRoom;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

public sealed class DevRoomCatalogIndex
{
    /// <summary>
    /// The set of GROUP family IDs in a document must match this set exactly (SetEquals), so a
    /// missing or an extra GROUP is rejected.
    /// </summary>
    private static readonly HashSet<string> RequiredGroupIds = new(
        ["FAM-ACTOR", "FAM-ANIMATION", "FAM-AUDIO", "FAM-DATA", "FAM-ENV", "FAM-ITEM"],
        StringComparer.Ordinal);

    private readonly Dictionary<string, DevRoomAssetRecord> assetsById = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps each alias to the asset ID of the record that declared it; filled only while assets are
    /// indexed.
    /// </summary>
    private readonly Dictionary<string, string> aliases = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DevRoomExhibitRecord> exhibitsById = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DevRoomFamilyRecord> familiesById = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DevRoomZoneRecord> zonesById = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DevRoomPageRecord> pagesById = new(StringComparer.Ordinal);

    /// <summary>
    /// Order matters: families are indexed before pages and assets because both look them up, and
    /// pages and zones are indexed before assets for the same reason. Some records are modified in
    /// place, with null arrays replaced by empty ones.
    /// </summary>
    public DevRoomCatalogIndex(DevRoomCatalogDocument document)
    {
        Document = document ?? throw new ArgumentNullException(nameof(document));

        foreach (DevRoomFamilyRecord family in document.families)
        {
            RequireNonEmpty(family.family_id, "family ID");
            RequireNonEmpty(family.node_type, "family node type");
            if (family.node_type is not ("GROUP" or "LEAF"))
            {
                throw new InvalidDataException($"Family '{family.family_id}' has unknown node type '{family.node_type}'.");
            }

            // Null child and alias arrays become empty here so that the hierarchy checks can
            // iterate and call Contains on them without null checks.
            family.child_family_ids ??= Array.Empty<string>();
            family.source_aliases ??= Array.Empty<string>();
            if (!familiesById.TryAdd(family.family_id, family))
            {
                throw new InvalidDataException($"Duplicate Dev Room family ID '{family.family_id}'.");
            }
        }

        ValidateFamilyHierarchy();

        foreach (DevRoomZoneRecord zone in document.zones)
        {
            RequireNonEmpty(zone.zone, "zone ID");
            if (!zonesById.TryAdd(zone.zone, zone))
            {
                throw new InvalidDataException($"Duplicate Dev Room zone ID '{zone.zone}'.");
            }
        }

        foreach (DevRoomPageRecord page in document.pages)
        {
            RequireNonEmpty(page.page_key, "page key");
            if (!pagesById.TryAdd(page.page_key, page))
            {
                throw new InvalidDataException($"Duplicate Dev Room page key '{page.page_key}'.");
            }

            if (!familiesById.ContainsKey(page.family_id))
            {
                throw new InvalidDataException($"Page '{page.page_key}' references missing family '{page.family_id}'.");
            }
            // Only LEAF families may own a page; a page that points at a GROUP family is rejected
            // here.
            if (!string.Equals(familiesById[page.family_id].node_type, "LEAF", StringComparison.Ordinal))
            {
                throw new InvalidDataException($"GROUP family '{page.family_id}' must not generate page '{page.page_key}'.");
            }

            if (!zonesById.ContainsKey(page.zone))
            {
                throw new InvalidDataException($"Page '{page.page_key}' references missing zone '{page.zone}'.");
            }
            if (page.asset_count != page.declared_asset_count)
            {
                throw new InvalidDataException($"Page '{page.page_key}' asset counts disagree.");
            }
            // A page's bound must lie in 1..256, the same range GetBoundedPage enforces for a
            // caller-supplied size.
            if (page.bounded_page_size <= 0 || page.bounded_page_size > 256)
            {
                throw new InvalidDataException($"Page '{page.page_key}' has invalid bound {page.bounded_page_size}.");
            }
            if (page.recommended_page_size != page.bounded_page_size)
            {
                throw new InvalidDataException($"Page '{page.page_key}' does not honor its recommended page size.");
            }
            // Ceiling division with a floor of one page. For example, 130 assets at size 64 gives
            // (130+63)/64 = 3, and 0 assets gives 0, which is raised to 1, so an empty page still
            // counts as one bounded page.
            int expectedPages = Math.Max(1, (page.asset_count + page.bounded_page_size - 1) / page.bounded_page_size);
            if (page.bounded_page_count != expectedPages)
            {
                throw new InvalidDataException($"Page '{page.page_key}' bounded page count is {page.bounded_page_count}, expected {expectedPages}.");
            }
            // An intentionally empty page must have zero assets and a non-blank reason; a page
            // with zero assets that lacks the flag is not checked here.
            if (page.intentional_empty_page)
            {
                if (page.asset_count != 0 || string.IsNullOrWhiteSpace(page.empty_page_reason))
                {
                    throw new InvalidDataException($"Intentional empty page '{page.page_key}' lacks its required empty-page state.");
                }
            }
        }

        // Assets come last because every asset must reference a family, zone and page that are
        // already indexed.
        foreach (DevRoomAssetRecord record in document.assets)
        {
            RequireNonEmpty(record.asset_id, "asset ID");
            RequireNonEmpty(record.exhibit_id, "exhibit ID");
            if (!assetsById.TryAdd(record.asset_id, record))
            {
                throw new InvalidDataException($"Duplicate active Dev Room asset ID '{record.asset_id}'.");
            }

            // Exhibit IDs are checked for uniqueness across all assets, separately from asset IDs.
            DevRoomExhibitRecord exhibit = DevRoomExhibitRecord.FromAsset(record);
            if (!exhibitsById.TryAdd(exhibit.exhibit_id, exhibit))
            {
                throw new InvalidDataException($"Duplicate active Dev Room exhibit ID '{exhibit.exhibit_id}'.");
            }

            if (!familiesById.TryGetValue(record.family_id, out DevRoomFamilyRecord? family))
            {
                throw new InvalidDataException($"Exhibit '{record.exhibit_id}' references missing family '{record.family_id}'.");
            }
            // The family must be a LEAF that generates exhibits, matching the flag the hierarchy
            // check requires of every LEAF.
            if (!string.Equals(family.node_type, "LEAF", StringComparison.Ordinal) || !family.exhibit_generation)
            {
                throw new InvalidDataException($"Exhibit '{record.exhibit_id}' references non-generating family '{record.family_id}'.");
            }
            // The asset's own parent group must repeat its family's parent_family exactly, so the
            // two copies of the hierarchy cannot drift apart.
            if (!string.Equals(record.parent_group_id, family.parent_family, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Exhibit '{record.exhibit_id}' parent GROUP '{record.parent_group_id}' differs from family hierarchy '{family.parent_family}'.");
            }

            if (!zonesById.ContainsKey(record.zone))
            {
                throw new InvalidDataException($"Exhibit '{record.exhibit_id}' references missing zone '{record.zone}'.");
            }
            if (!pagesById.ContainsKey(record.page))
            {
                throw new InvalidDataException($"Exhibit '{record.exhibit_id}' references missing page '{record.page}'.");
            }
            // The page the asset sits on must belong to the same family as the asset.
            if (!string.Equals(pagesById[record.page].family_id, record.family_id, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Exhibit '{record.exhibit_id}' family/page assignment differs.");
            }
            if (record.candidate_path_promoted)
            {
                throw new InvalidDataException($"Unqualified same-name path candidate was promoted for '{record.asset_id}'.");
            }
            record.aliases ??= Array.Empty<string>();
            foreach (string alias in record.aliases)
            {
                RequireNonEmpty(alias, "alias");
                // An alias may equal its own asset's ID. This check only sees assets indexed so
                // far, so a collision with a later asset is caught by the loop after this one.
                if (assetsById.ContainsKey(alias) && !string.Equals(alias, record.asset_id, StringComparison.Ordinal))
                {
                    throw new InvalidDataException($"Alias '{alias}' collides with an active asset ID.");
                }
                // Aliases are unique across the whole catalog; the second asset that declares the
                // same alias is rejected.
                if (!aliases.TryAdd(alias, record.asset_id))
                {
                    throw new InvalidDataException($"Duplicate active Dev Room alias '{alias}'.");
                }
            }
        }

        // Re-checks every alias now that all asset IDs are known, catching an alias that matches
        // an asset listed later in the document.
        foreach (KeyValuePair<string, string> alias in aliases)
        {
            if (assetsById.ContainsKey(alias.Key) && !string.Equals(alias.Key, alias.Value, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"Alias '{alias.Key}' collides with an active asset ID.");
            }
        }

        // Compares each page's declared asset_count with the number of assets that actually point
        // at it; the earlier check only compared asset_count with declared_asset_count.
        foreach (DevRoomPageRecord page in document.pages)
        {
            int actual = document.assets.Count(asset => string.Equals(asset.page, page.page_key, StringComparison.Ordinal));
            if (actual != page.asset_count)
            {
                throw new InvalidDataException($"Page '{page.page_key}' declares {page.asset_count} assets but catalog contains {actual}.");
            }
        }

        // Indexing familiesById directly is possible here because every page and asset family ID
        // was already confirmed to exist.
        if (document.pages.Any(page => string.Equals(familiesById[page.family_id].node_type, "GROUP", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("GROUP family generated a page.");
        }
        if (document.assets.Any(asset => string.Equals(familiesById[asset.family_id].node_type, "GROUP", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("GROUP family generated an exhibit.");
        }

        // The FAM-ITEM-QUEST family must exist (KeyNotFoundException otherwise), must still block
        // the first dungeon, and must not be marked COVERED.
        DevRoomFamilyRecord questItems = GetRequiredFamilyInternal("FAM-ITEM-QUEST");
        if (!questItems.blocks_first_dungeon || string.Equals(questItems.coverage_status, "COVERED", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Corrected quest_items first-dungeon blocking state was not retained.");
        }

        // Snapshots are sorted by ordinal string order, so their order does not depend on document
        // order or on culture.
        Assets = document.assets.OrderBy(asset => asset.asset_id, StringComparer.Ordinal).ToArray();
        Exhibits = exhibitsById.Values.OrderBy(exhibit => exhibit.exhibit_id, StringComparer.Ordinal).ToArray();
        Families = document.families.OrderBy(family => family.family_id, StringComparer.Ordinal).ToArray();
        LeafFamilies = document.families
            .Where(family => string.Equals(family.node_type, "LEAF", StringComparison.Ordinal))
            .OrderBy(family => family.family_id, StringComparer.Ordinal)
            .ToArray();
        GroupFamilies = document.families
            .Where(family => string.Equals(family.node_type, "GROUP", StringComparison.Ordinal))
            .OrderBy(family => family.family_id, StringComparer.Ordinal)
            .ToArray();
        Zones = document.zones.OrderBy(zone => zone.zone, StringComparer.Ordinal).ToArray();
        Pages = document.pages.OrderBy(page => page.page_key, StringComparer.Ordinal).ToArray();
    }

    public DevRoomCatalogDocument Document { get; }
    public IReadOnlyList<DevRoomAssetRecord> Assets { get; }
    public IReadOnlyList<DevRoomExhibitRecord> Exhibits { get; }
    public IReadOnlyList<DevRoomFamilyRecord> Families { get; }
    public IReadOnlyList<DevRoomFamilyRecord> LeafFamilies { get; }
    public IReadOnlyList<DevRoomFamilyRecord> GroupFamilies { get; }
    public IReadOnlyList<DevRoomZoneRecord> Zones { get; }
    public IReadOnlyList<DevRoomPageRecord> Pages { get; }

    /// <summary>
    /// The GetRequired* lookups use exact ordinal keys and throw KeyNotFoundException rather than
    /// returning null.
    /// </summary>
    public DevRoomAssetRecord GetRequiredAsset(string assetId) =>
        assetsById.TryGetValue(assetId, out DevRoomAssetRecord? record)
            ? record
            : throw new KeyNotFoundException($"Unknown Dev Room asset ID '{assetId}'.");

    public DevRoomExhibitRecord GetRequiredExhibit(string exhibitId) =>
        exhibitsById.TryGetValue(exhibitId, out DevRoomExhibitRecord? record)
            ? record
            : throw new KeyNotFoundException($"Unknown Dev Room exhibit ID '{exhibitId}'.");

    public DevRoomPageRecord GetRequiredPage(string pageKey) =>
        pagesById.TryGetValue(pageKey, out DevRoomPageRecord? record)
            ? record
            : throw new KeyNotFoundException($"Unknown Dev Room page '{pageKey}'.");

    public DevRoomFamilyRecord GetRequiredFamily(string familyId) => GetRequiredFamilyInternal(familyId);

    /// <summary>
    /// A direct asset ID wins over an alias; an alias resolves to the asset ID it was registered
    /// against. Returns false with a null record when neither matches.
    /// </summary>
    public bool TryResolveAssetOrAlias(string stableId, out DevRoomAssetRecord? record)
    {
        if (assetsById.TryGetValue(stableId, out record))
        {
            return true;
        }

        if (aliases.TryGetValue(stableId, out string? canonicalAssetId))
        {
            return assetsById.TryGetValue(canonicalAssetId, out record);
        }

        record = null;
        return false;
    }

    /// <summary>
    /// Matches either the asset's family field or its family_id, so a caller may pass either form.
    /// </summary>
    public IReadOnlyList<DevRoomAssetRecord> EnumerateFamily(string familyOrId) =>
        Assets.Where(asset =>
            string.Equals(asset.family, familyOrId, StringComparison.Ordinal) ||
            string.Equals(asset.family_id, familyOrId, StringComparison.Ordinal))
            .OrderBy(asset => asset, StableComparer)
            .ToArray();

    public IReadOnlyList<DevRoomAssetRecord> EnumerateZone(string zone) =>
        Assets.Where(asset => string.Equals(asset.zone, zone, StringComparison.Ordinal))
            .OrderBy(asset => asset, StableComparer)
            .ToArray();

    public IReadOnlyList<DevRoomAssetRecord> EnumeratePage(string pageKey) =>
        Assets.Where(asset => string.Equals(asset.page, pageKey, StringComparison.Ordinal))
            .OrderBy(asset => asset, StableComparer)
            .ToArray();

    /// <summary>
    /// Passing true returns assets that need a placeholder, and false returns those that do not.
    /// </summary>
    public IReadOnlyList<DevRoomAssetRecord> EnumerateStatus(bool placeholders) =>
        Assets.Where(asset => asset.placeholder_required == placeholders)
            .OrderBy(asset => asset, StableComparer)
            .ToArray();

    /// <summary>
    /// Returns one slice of a page's sorted assets. Example: index 2 with size 64 skips 128 assets
    /// and takes up to 64. An index past the end yields an empty array.
    /// </summary>
    public IReadOnlyList<DevRoomAssetRecord> GetBoundedPage(string pageKey, int boundedPageIndex, int? pageSize = null)
    {
        // The page record is looked up only when no size is given, so an explicit size with an
        // unknown page key yields an empty result instead of an exception.
        int size = pageSize ?? GetRequiredPage(pageKey).bounded_page_size;
        if (size <= 0 || size > 256)
        {
            throw new ArgumentOutOfRangeException(nameof(pageSize));
        }
        if (boundedPageIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(boundedPageIndex));
        }

        // checked turns an overflowing index × size product into an OverflowException instead of a
        // wrapped negative skip count.
        return EnumeratePage(pageKey)
            .Skip(checked(boundedPageIndex * size))
            .Take(size)
            .ToArray();
    }

    /// <summary>
    /// Null, empty and whitespace-only values are all rejected.
    /// </summary>
    private static void RequireNonEmpty(string? value, string label)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidDataException($"Dev Room {label} must be non-empty.");
        }
    }

    private DevRoomFamilyRecord GetRequiredFamilyInternal(string familyId) =>
        familiesById.TryGetValue(familyId, out DevRoomFamilyRecord? record)
            ? record
            : throw new KeyNotFoundException($"Unknown Dev Room family '{familyId}'.");

    /// <summary>
    /// Enforces a two-level shape. GROUP families have no parent and generate no exhibits, and each
    /// listed child must be a LEAF that names that group as its parent. Each LEAF generates
    /// exhibits and names an existing GROUP parent that lists it back.
    /// </summary>
    private void ValidateFamilyHierarchy()
    {
        HashSet<string> groupIds = new(
            familiesById.Values.Where(family => string.Equals(family.node_type, "GROUP", StringComparison.Ordinal))
                .Select(family => family.family_id),
            StringComparer.Ordinal);
        // Runs before the per-family checks, so an unexpected or missing group is reported first.
        if (!groupIds.SetEquals(RequiredGroupIds))
        {
            throw new InvalidDataException("V01.1 GROUP family identity set differs from the corrected contract.");
        }

        foreach (DevRoomFamilyRecord family in familiesById.Values)
        {
            if (string.Equals(family.node_type, "GROUP", StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(family.parent_family) || family.exhibit_generation)
                {
                    throw new InvalidDataException($"GROUP family '{family.family_id}' must be organizational-only.");
                }
                foreach (string childId in family.child_family_ids)
                {
                    if (!familiesById.TryGetValue(childId, out DevRoomFamilyRecord? child))
                    {
                        throw new InvalidDataException($"GROUP family '{family.family_id}' references missing child '{childId}'.");
                    }
                    if (!string.Equals(child.node_type, "LEAF", StringComparison.Ordinal) ||
                        !string.Equals(child.parent_family, family.family_id, StringComparison.Ordinal))
                    {
                        throw new InvalidDataException($"GROUP family '{family.family_id}' has invalid child '{childId}'.");
                    }
                }
            }
            else
            {
                if (!family.exhibit_generation || string.IsNullOrWhiteSpace(family.parent_family))
                {
                    throw new InvalidDataException($"LEAF family '{family.family_id}' lacks its generating parent relationship.");
                }
                if (!familiesById.TryGetValue(family.parent_family, out DevRoomFamilyRecord? parent) ||
                    !string.Equals(parent.node_type, "GROUP", StringComparison.Ordinal) ||
                    !parent.child_family_ids.Contains(family.family_id, StringComparer.Ordinal))
                {
                    throw new InvalidDataException($"LEAF family '{family.family_id}' has a dangling or asymmetric parent link.");
                }
            }
        }

        // Visit states are 0 unvisited, 1 on the current parent chain and 2 finished; every family
        // starts at 0.
        Dictionary<string, int> states = familiesById.Keys.ToDictionary(key => key, _ => 0, StringComparer.Ordinal);
        foreach (string familyId in familiesById.Keys)
        {
            VisitFamily(familyId, states);
        }
    }

    /// <summary>
    /// Walks up the parent chain depth-first. Meeting a family still marked 1 means the chain has
    /// looped back on itself, and families already marked 2 are skipped so each chain is walked
    /// once.
    /// </summary>
    private void VisitFamily(string familyId, Dictionary<string, int> states)
    {
        if (states[familyId] == 2)
        {
            return;
        }
        if (states[familyId] == 1)
        {
            throw new InvalidDataException($"Family hierarchy cycle detected at '{familyId}'.");
        }

        states[familyId] = 1;
        DevRoomFamilyRecord family = familiesById[familyId];
        if (!string.IsNullOrWhiteSpace(family.parent_family))
        {
            VisitFamily(family.parent_family, states);
        }
        states[familyId] = 2;
    }

    /// <summary>
    /// Orders assets by sort_key and breaks ties by exhibit_id, both compared ordinally, so assets
    /// that share a sort key still come out in a fixed order.
    /// </summary>
    private static readonly IComparer<DevRoomAssetRecord> StableComparer =
        Comparer<DevRoomAssetRecord>.Create((left, right) =>
        {
            int comparison = string.Compare(left.sort_key, right.sort_key, StringComparison.Ordinal);
            return comparison == 0
                ? string.Compare(left.exhibit_id, right.exhibit_id, StringComparison.Ordinal)
                : comparison;
        });
}
