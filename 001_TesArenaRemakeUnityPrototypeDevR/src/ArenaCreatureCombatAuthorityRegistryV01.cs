/*
 * Looks up level and agility bytes by original dynamic actor type in a JSON table that is loaded
 * and parsed on first use, then cached in a static field. Lookups by template id first take the
 * movement registry's entry and then use its dynamic actor type, so both tables must agree on the
 * types they list. Unknown types throw rather than return null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Level and agility of each original dynamic actor type, read once from the population
    /// registry resource ArenaCreatureCombatAuthorityRegistryV01 (JSON: {"records":[{
    /// "original_dynamic_actor_type","level_raw","agility_raw"}]}). A template id resolves through
    /// its movement entry's dynamic actor type.
    /// </summary>
    public static class ArenaCreatureCombatAuthorityRegistryV01
    {
        public const string ResourceName = "ArenaCreatureCombatAuthorityRegistryV01";
        public const string AssetPath = "Arena/ClassicOriginal/Population/Resources/ArenaCreatureCombatAuthorityRegistryV01.json";
        private static readonly object Sync = new object();
        /// <summary>
        /// Null until the first complete load; it is set only after every row has parsed.
        /// </summary>
        private static Dictionary<byte, ArenaCreatureCombatAuthorityV01> records;

        public static ArenaCreatureCombatAuthorityV01 Require(byte originalDynamicActorType)
        {
            if (Records().TryGetValue(originalDynamicActorType, out var record)) return record;
            throw new InvalidOperationException("CREATURE_COMBAT_AUTHORITY_UNRESOLVED:" + originalDynamicActorType);
        }

        public static ArenaCreatureCombatAuthorityV01 Require(string actorTemplateId)
        {
            return Require(ArenaCreatureMovementAuthorityRegistryV01.Require(actorTemplateId).OriginalDynamicActorType);
        }

        private static Dictionary<byte, ArenaCreatureCombatAuthorityV01> Records()
        {
            lock (Sync)
            {
                if (records != null) return records;
                var text = ArenaHydratedMapAssetsV01.LoadJsonTextAsset(ResourceName, AssetPath)
                    ?? throw new InvalidOperationException("CREATURE_COMBAT_AUTHORITY_RESOURCE_REQUIRED");
                // Each row's values become byte fields of a record, so disposing the document at
                // the end of the block leaves the table intact.
                using var document = JsonDocument.Parse(text.text);
                var table = new Dictionary<byte, ArenaCreatureCombatAuthorityV01>();
                foreach (var row in document.RootElement.GetProperty("records").EnumerateArray())
                {
                    var record = new ArenaCreatureCombatAuthorityV01(
                        row.GetProperty("original_dynamic_actor_type").GetByte(),
                        row.GetProperty("level_raw").GetByte(),
                        row.GetProperty("agility_raw").GetByte());
                    // Dictionary.Add throws on a repeated type, so a duplicate row fails the load;
                    // records stays null and the next call reads the asset again.
                    table.Add(record.OriginalDynamicActorType, record);
                }
                records = table;
                return records;
            }
        }
    }
}
