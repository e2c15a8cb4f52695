using System;

namespace TesArenaRemake.Foundation.RpgSystems
{
    /// <summary>
    /// Equipment rules on the RPG item state: the daily uses of the Skeleton Key and of King
    /// Orgnum's Coffer. An artifact's Charges holds the day (world minutes / 1440, plus one) of
    /// its last daily use, 0 when never used, so each can be used once per game day. The coffer's
    /// CurrentCondition is its use state, starting at 10000: each daily use pays a tenth of that
    /// (1000 gold) out of it, and the coffer is gone once the state reaches 0.
    /// </summary>
    public static class ArenaEquipmentRuntimeV01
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

        private static bool TakeDailyUse(ArenaRpgItemStateV01 item, uint originalWorldMinutes)
        {
            int today = checked((int)(originalWorldMinutes / MinutesPerDay) + 1);
            if (item.Charges == today) return false;
            item.Charges = today;
            return true;
        }
    }
}
