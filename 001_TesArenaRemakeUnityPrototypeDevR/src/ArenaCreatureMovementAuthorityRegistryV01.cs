/*
 * Serves the 24 creature movement entries from a JSON table that is read once under a lock and
 * kept as an array whose positions are the class indices. Lookups by index are bounds-checked, and
 * lookups by template id scan the array, ignoring case, and return the first match. A missing
 * asset, a bad row or a wrong row count throws. Because the cache is set only after a full
 * successful read, the next call tries again.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// The movement entries of the 24 source creature classes, by zero-based class index and by
    /// actor template id. The table is read once from the population registry resource
    /// ArenaCreatureMovementAuthorityRegistryV01 (JSON: {"records":[{"actor_template_id",
    /// "original_dynamic_actor_type","speed_raw"}]}, in class-index order), the same route the other
    /// population registries take.
    /// </summary>
    public static class ArenaCreatureMovementAuthorityRegistryV01
    {
        public const string ResourceName = "ArenaCreatureMovementAuthorityRegistryV01";
        public const string AssetPath = "Arena/ClassicOriginal/Population/Resources/ArenaCreatureMovementAuthorityRegistryV01.json";
        public const int CreatureClassCount = 24;
        private static readonly object Sync = new object();
        private static ArenaCreatureMovementAuthorityV01[] records;

        public static ArenaCreatureMovementAuthorityV01 Require(byte classIndex)
        {
            var table = Records();
            // classIndex is zero-based, so with 24 entries any value from 24 to 255 throws.
            if (classIndex >= table.Length) throw new ArgumentOutOfRangeException(nameof(classIndex));
            return table[classIndex];
        }

        public static ArenaCreatureMovementAuthorityV01 Require(string actorTemplateId)
        {
            // Rejecting blank ids also means that a row whose template id was read as an empty
            // string can never be matched.
            if (string.IsNullOrWhiteSpace(actorTemplateId)) throw new ArgumentException("Actor template id is required.", nameof(actorTemplateId));
            foreach (var record in Records())
                if (string.Equals(record.ActorTemplateId, actorTemplateId, StringComparison.OrdinalIgnoreCase)) return record;
            throw new InvalidOperationException("CREATURE_MOVEMENT_AUTHORITY_UNRESOLVED:" + actorTemplateId);
        }

        private static ArenaCreatureMovementAuthorityV01[] Records()
        {
            lock (Sync)
            {
                if (records != null) return records;
                var text = ArenaHydratedMapAssetsV01.LoadJsonTextAsset(ResourceName, AssetPath)
                    ?? throw new InvalidOperationException("CREATURE_MOVEMENT_AUTHORITY_RESOURCE_REQUIRED");
                using var document = JsonDocument.Parse(text.text);
                var list = new List<ArenaCreatureMovementAuthorityV01>();
                foreach (var row in document.RootElement.GetProperty("records").EnumerateArray())
                {
                    list.Add(new ArenaCreatureMovementAuthorityV01(
                        row.GetProperty("actor_template_id").GetString() ?? "",
                        row.GetProperty("original_dynamic_actor_type").GetByte(),
                        row.GetProperty("speed_raw").GetByte()));
                }
                // For example, a table of 23 or 25 rows throws here, before records is set.
                if (list.Count != CreatureClassCount) throw new InvalidOperationException("CREATURE_MOVEMENT_AUTHORITY_COUNT_MISMATCH:" + list.Count);
                // The array order follows the JSON rows, so reordering the file changes which
                // creature each class index returns.
                records = list.ToArray();
                return records;
            }
        }
    }
}
