/*
 * Record holding a map's trigger anchors and door IDs, answering door membership from a hash set
 * built once at construction.
 */
using System;
using System.Collections.Generic;

namespace TesArenaRemake.Foundation.GameStart
{
    public sealed record ArenaNarrativeMapAuthorityV01(
        string MapId,
        IReadOnlyList<ArenaNarrativeMapAnchorAuthorityV01> TriggerAnchors,
        IReadOnlyCollection<string> DoorIds)
    {
        /// <summary>
        /// Uses ordinal comparison, so lookups are case-sensitive; the set copies DoorIds, so later
        /// changes to that collection aren't seen.
        /// </summary>
        private readonly HashSet<string> doorIdLookup = new(DoorIds, StringComparer.Ordinal);

        public bool ContainsDoorId(string doorId)
        {
            return doorIdLookup.Contains(doorId);
        }
    }
}
