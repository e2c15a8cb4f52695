using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;

namespace TesArenaRemake.UnityPrototype.GameStart;

/// <summary>
/// Reads the atlas review index and answers the review window's filtered, paged queries. Entries
/// keep the index's order.
/// </summary>
public static class ArenaAtlasReviewRuntimeV01
{
    /// <summary>
    /// Property names match regardless of case, so the index's JSON keys may use any casing.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// The stated counts must match the entries (materialized plus physical make the total) and
    /// every map id must be present and unique.
    /// </summary>
    public static ArenaAtlasReviewIndexV01 ParseAndValidate(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidDataException("ATLAS_REVIEW_INDEX_EMPTY");
        // A JSON document that is just null deserializes to null and is reported as an empty
        // index.
        ArenaAtlasReviewIndexV01 index = JsonSerializer.Deserialize<ArenaAtlasReviewIndexV01>(json, Options)
            ?? throw new InvalidDataException("ATLAS_REVIEW_INDEX_EMPTY");
        // Null entries are refused here, before the count and map id checks below read entry
        // fields.
        if (index.Entries == null || index.Entries.Any(entry => entry == null))
            throw new InvalidDataException("ATLAS_REVIEW_INDEX_ENTRIES_MISSING");
        if (index.EntryCount != index.Entries.Count)
            throw new InvalidDataException("ATLAS_REVIEW_INDEX_ENTRY_COUNT_MISMATCH");
        // Every entry that is not materialized counts as physical: with 10 entries of which 4 are
        // materialized, the index must state 4 materialized and 6 physical.
        int materialized = index.Entries.Count(entry => entry.Materialized);
        if (index.MaterializedEntryCount != materialized ||
            index.PhysicalEntryCount != index.Entries.Count - materialized)
            throw new InvalidDataException("ATLAS_REVIEW_INDEX_MODE_COUNT_MISMATCH");
        // Ordinal comparison: map ids that differ only by case count as different ids.
        var mapIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in index.Entries)
        {
            if (string.IsNullOrWhiteSpace(entry.MapId))
                throw new InvalidDataException("ATLAS_REVIEW_INDEX_MAP_ID_MISSING");
            // The message names the first repeated id found in index order.
            if (!mapIds.Add(entry.MapId))
                throw new InvalidDataException("ATLAS_REVIEW_INDEX_DUPLICATE_MAP_ID:" + entry.MapId);
        }
        return index;
    }

    /// <summary>
    /// Each option list holds the distinct non-empty values of one field in ordinal order, so
    /// uppercase sorts before lowercase.
    /// </summary>
    public static IReadOnlyList<string> ProvinceOptions(ArenaAtlasReviewIndexV01 index) => DistinctValues(index, entry => entry.ProvinceId);
    public static IReadOnlyList<string> LocationClassOptions(ArenaAtlasReviewIndexV01 index) => DistinctValues(index, entry => entry.LocationClass);
    public static IReadOnlyList<string> MapFamilyOptions(ArenaAtlasReviewIndexV01 index) => DistinctValues(index, entry => entry.MapFamily);
    public static IReadOnlyList<string> ValidationDispositionOptions(ArenaAtlasReviewIndexV01 index) => DistinctValues(index, entry => entry.ValidationDisposition);

    public static ArenaAtlasReviewPageV01 Query(ArenaAtlasReviewIndexV01 index, ArenaAtlasReviewQueryV01 query, int pageIndex, int pageSize)
    {
        if (index == null) throw new ArgumentNullException(nameof(index));
        if (query == null) throw new ArgumentNullException(nameof(query));
        if (pageSize <= 0) throw new ArgumentOutOfRangeException(nameof(pageSize));
        var matches = index.Entries.Where(entry => Matches(entry, query)).ToList();
        // Ceiling division with at least one page: 0 matches give 1 page, and 25 matches at 10 per
        // page give 3.
        int totalPages = Math.Max(1, (matches.Count + pageSize - 1) / pageSize);
        // A requested page past the end returns the last page (page 7 of 3 gives index 2), and a
        // negative one returns page 0.
        int page = Math.Clamp(pageIndex, 0, totalPages - 1);
        return new ArenaAtlasReviewPageV01(
            matches.Skip(page * pageSize).Take(pageSize).ToArray(),
            page,
            matches.Count,
            totalPages);
    }

    private static bool Matches(ArenaAtlasReviewEntryV01 entry, ArenaAtlasReviewQueryV01 query)
    {
        if (!Equal(query.ProvinceId, entry.ProvinceId) || !Equal(query.LocationClass, entry.LocationClass) ||
            !Equal(query.MapFamily, entry.MapFamily) || !Equal(query.ValidationDisposition, entry.ValidationDisposition))
            return false;
        if (query.ExceptionFilter == ArenaAtlasReviewExceptionFilterV01.WithExceptions && entry.ExceptionCount == 0) return false;
        if (query.ExceptionFilter == ArenaAtlasReviewExceptionFilterV01.WithoutExceptions && entry.ExceptionCount != 0) return false;
        // Search is trimmed, so a search of only spaces matches every entry that passed the
        // filters above.
        string search = query.Search?.Trim() ?? "";
        return search.Length == 0 || new[] { entry.MapId, entry.LocationId, entry.ParentMapId, entry.SourceTemplate }
            .Any(value => value != null && value.Contains(search, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null or empty filter accepts any value; otherwise the match is exact and case-sensitive,
    /// unlike Search.
    /// </summary>
    private static bool Equal(string filter, string value) =>
        string.IsNullOrEmpty(filter) || string.Equals(filter, value, StringComparison.Ordinal);

    private static IReadOnlyList<string> DistinctValues(ArenaAtlasReviewIndexV01 index, Func<ArenaAtlasReviewEntryV01, string> select) =>
        index.Entries.Select(select).Where(value => !string.IsNullOrEmpty(value))
            .Distinct(StringComparer.Ordinal).OrderBy(value => value, StringComparer.Ordinal).ToArray();
}
