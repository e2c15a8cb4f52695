using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TesArenaRemake.Foundation.RpgSystems;

namespace TesArenaRemake.Foundation.ItemRuntime
{
    /// <summary>
    /// Projects the item runtime's inventory onto the RPG state: one RPG item per inventory item,
    /// in inventory order, keyed by the item instance id, plus the purse. An RPG item already
    /// projected for the same instance keeps the values only the RPG side owns (for example an
    /// artifact's daily-use stamp in Charges when the item has no charge pool); items no longer
    /// in the inventory are dropped.
    /// </summary>
    public static class ArenaItemRpgProjectionV01
    {
        public static void Project(ArenaItemRuntimeStateV01 items, ArenaItemCatalogV01 catalog, ArenaGlobalRpgStateV01 rpg)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (catalog == null) throw new ArgumentNullException(nameof(catalog));
            if (rpg == null) throw new ArgumentNullException(nameof(rpg));
            var previous = new Dictionary<string, ArenaRpgItemStateV01>(StringComparer.Ordinal);
            foreach (var existing in rpg.Items)
            {
                if (existing != null && !string.IsNullOrWhiteSpace(existing.StableInstanceId))
                    previous[existing.StableInstanceId] = existing;
            }
            var equipped = new HashSet<string>(items.Equipment.EquippedInstanceBySlot.Values, StringComparer.Ordinal);
            var projected = new List<ArenaRpgItemStateV01>();
            foreach (var item in items.Inventory.Items)
            {
                var definition = catalog.Require(item.ItemDefinitionId);
                if (!previous.TryGetValue(item.ItemInstanceId, out var state))
                    state = new ArenaRpgItemStateV01();
                state.StableInstanceId = item.ItemInstanceId;
                state.ItemId = item.ItemDefinitionId;
                state.OriginalTypeId = checked((byte)definition.OriginalItemId);
                state.Hands = checked((byte)Math.Max(0, definition.Hands));
                state.CurrentCondition = checked((ushort)Math.Max(0, item.CurrentCondition ?? 0));
                state.MaximumCondition = checked((ushort)Math.Max(0, item.MaximumCondition ?? 0));
                if (item.CurrentCharges.HasValue) state.Charges = checked((ushort)item.CurrentCharges.Value);
                state.ArtifactId = ParseArtifactId(item.ArtifactId);
                state.Equipped = equipped.Contains(item.ItemInstanceId);
                projected.Add(state);
            }
            rpg.Items = projected;
            rpg.Gold = checked((uint)Math.Max(0, items.Inventory.Gold));
        }

        /// <summary>
        /// Artifact ids are written "0x8D"; a blank id is no artifact.
        /// </summary>
        private static byte? ParseArtifactId(string artifactId)
        {
            if (string.IsNullOrWhiteSpace(artifactId)) return null;
            string digits = artifactId.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? artifactId.Substring(2) : artifactId;
            return byte.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
    }
}
