using System;

namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// Equipment rules on the RPG item state: repair, recharge, items made with a condition, and
    /// the daily uses of the Skeleton Key and of King Orgnum's Coffer. These artifacts have no
    /// charge pool, so their Charges holds the day (world minutes / 1440, plus one) of their last
    /// daily use, 0 when never used, and each can be used once per game day. The coffer's
    /// CurrentCondition is its use state, starting at 10000: each daily use pays a tenth of that
    /// (1000 gold) out of it, and the coffer is gone once the state reaches 0.
    /// </summary>
    public static partial class ArenaEquipmentRuntimeV01
    {
        private const uint MinutesPerDay = 1440;
        private const int CofferPayout = 1000;

        /// <summary>
        /// Takes the key's use for today; false when it was already used today.
        /// </summary>
        public static bool UseSkeletonsKey(ArenaGlobalRpgStateV01 owner, ArenaRpgItemStateV01 key, uint originalWorldMinutes)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (key == null) throw new ArgumentNullException(nameof(key));
            return TakeDailyUse(key, originalWorldMinutes);
        }

        /// <summary>
        /// Pays the coffer's daily gold into the owner's purse and lowers its use state; returns
        /// whether a daily use was taken. An empty coffer is removed from the owner's items.
        /// </summary>
        public static bool UseKingOrgnumsCoffer(ArenaGlobalRpgStateV01 owner, ArenaRpgItemStateV01 coffer, uint originalWorldMinutes)
        {
            if (owner == null) throw new ArgumentNullException(nameof(owner));
            if (coffer == null) throw new ArgumentNullException(nameof(coffer));
            bool used = false;
            if (coffer.CurrentCondition > 0 && TakeDailyUse(coffer, originalWorldMinutes))
            {
                int payout = Math.Min(CofferPayout, coffer.CurrentCondition);
                coffer.CurrentCondition -= payout;
                owner.Gold = checked(owner.Gold + (uint)payout);
                used = true;
            }
            if (coffer.CurrentCondition <= 0) owner.Items.Remove(coffer);
            return used;
        }

        /// <summary>
        /// A new RPG item with the given condition, for review and test set-ups.
        /// </summary>
        public static ArenaRpgItemStateV01 CreateItemWithCondition(string itemId, int currentCondition, int maximumCondition)
        {
            if (string.IsNullOrWhiteSpace(itemId)) throw new ArgumentException("Item id is required.", nameof(itemId));
            if (maximumCondition < 0 || currentCondition < 0 || currentCondition > maximumCondition)
                throw new ArgumentOutOfRangeException(nameof(currentCondition));
            return new ArenaRpgItemStateV01
            {
                ItemId = itemId,
                CurrentCondition = checked((ushort)currentCondition),
                MaximumCondition = checked((ushort)maximumCondition)
            };
        }

        /// <summary>
        /// Sets the condition a repair reaches, never above the item's maximum.
        /// </summary>
        public static void RepairItem(ArenaRpgItemStateV01 item, int repairedCondition)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (repairedCondition < 0) throw new ArgumentOutOfRangeException(nameof(repairedCondition));
            item.CurrentCondition = checked((ushort)Math.Min(repairedCondition, item.MaximumCondition));
        }

        /// <summary>
        /// Sets the charges a recharge restores.
        /// </summary>
        public static void RechargeItem(ArenaRpgItemStateV01 item, int charges)
        {
            if (item == null) throw new ArgumentNullException(nameof(item));
            if (charges < 0) throw new ArgumentOutOfRangeException(nameof(charges));
            item.Charges = checked((ushort)charges);
        }

        private static bool TakeDailyUse(ArenaRpgItemStateV01 item, uint originalWorldMinutes)
        {
            int today = checked((int)(originalWorldMinutes / MinutesPerDay) + 1);
            if (item.Charges == today) return false;
            item.Charges = checked((ushort)today);
            return true;
        }
    }
}
