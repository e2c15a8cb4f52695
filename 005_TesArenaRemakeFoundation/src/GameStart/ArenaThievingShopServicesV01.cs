/*
 * Holds the data for theft transactions at shops and inns: request objects naming a transaction
 * and the state versions the caller expects, a receipt recording the outcome, rolls, gold and
 * state versions before and after, and per-player theft state. The theft state tracks which locks
 * were attempted on the current map and keeps receipts keyed by string. All string keys use
 * ordinal, case-sensitive comparison.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    public sealed class ArenaTheftTransactionReceiptV01
    {
        public string TransactionId { get; set; } = "";
        public ArenaTheftOutcomeKindV01 Outcome { get; set; }
        public string ResultCode { get; set; } = "";
        public bool Committed { get; set; }
        public bool Noticed { get; set; }
        public string TargetStableId { get; set; } = "";
        public int ChancePercent { get; set; }
        /// <summary>
        /// Defaults to -1, so a receipt whose roll was never set is distinguishable from a real
        /// roll of zero.
        /// </summary>
        public int AttemptRoll { get; set; } = -1;
        public int TargetDifficulty { get; set; }
        public int? NoticeRoll { get; set; }
        public uint GoldBefore { get; set; }
        public uint GoldAfter { get; set; }
        public long PlayerStateVersionBefore { get; set; }
        public long PlayerStateVersionAfter { get; set; }
        public long ServiceStateVersionBefore { get; set; }
        public long ServiceStateVersionAfter { get; set; }
    }

    public sealed class ArenaTheftStateV01
    {
        public string CurrentMapId { get; private set; } = "";
        /// <summary>
        /// Cleared whenever a different map is bound, so lock attempts are only remembered for the
        /// current map.
        /// </summary>
        public HashSet<string> AttemptedLockIds { get; } = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Unlike AttemptedLockIds, receipts are not cleared by BindMap and persist across map
        /// changes.
        /// </summary>
        public Dictionary<string, ArenaTheftTransactionReceiptV01> Receipts { get; } = new Dictionary<string, ArenaTheftTransactionReceiptV01>(StringComparer.Ordinal);

        public void BindMap(string mapId)
        {
            // Rebinding the same map is a no-op, keeping the attempted-lock set intact.
            if (string.Equals(CurrentMapId, mapId, StringComparison.Ordinal))
            {
                return;
            }
            CurrentMapId = mapId;
            AttemptedLockIds.Clear();
        }
    }

    public sealed class ArenaShopTheftRequestV01
    {
        public string TransactionId { get; set; } = "";
        public string ServiceStableId { get; set; } = "";
        public ArenaServiceFamilyV01 ServiceFamily { get; set; }
        public string StockEntryId { get; set; } = "";
        /// <summary>
        /// Defaults to one item when not set.
        /// </summary>
        public int Quantity { get; set; } = 1;
        public int TargetDifficulty { get; set; }
        public long ExpectedPlayerStateVersion { get; set; }
        public long ExpectedServiceStateVersion { get; set; }
    }

    public sealed class ArenaInnRoomSneakRequestV01
    {
        public string TransactionId { get; set; } = "";
        public string ServiceStableId { get; set; } = "";
        public int RoomIndex { get; set; }
        /// <summary>
        /// Defaults to a one-day stay when not set.
        /// </summary>
        public ushort DurationDays { get; set; } = 1;
        public bool ChooseRoomOnSuccess { get; set; }
        public uint WorldTime { get; set; }
        public int TargetDifficulty { get; set; }
        public long ExpectedPlayerStateVersion { get; set; }
        public long ExpectedServiceStateVersion { get; set; }
    }
}
