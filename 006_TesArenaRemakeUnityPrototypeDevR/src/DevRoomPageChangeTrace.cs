/*
 * Plain serializable records with snake_case public fields. DevRoomPaginationState describes one
 * page of records. DevRoomPageChangeTrace logs a page change with its before and after pages and
 * the visible ids.
 */
using System;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    [Serializable]
    public sealed class DevRoomPaginationState
    {
        public int page_size;
        public int page_count;
        public int current_page_index;
        public int first_visible_record_index;
        public int last_visible_record_index;
        public int total_record_count;
        /// <summary>
        /// Arrays and strings start empty rather than null, and result starts as "PASS".
        /// </summary>
        public string[] visible_stable_exhibit_ids = Array.Empty<string>();
        public string selected_record_id = "";
    }

    [Serializable]
    public sealed class DevRoomPageChangeTrace
    {
        public string schema_version = "arena.dev_room.page_change_trace.v01";
        public string action = "";
        public string room = "";
        public int page_before;
        public int page_after;
        public string[] visible_ids_before = Array.Empty<string>();
        public string[] visible_ids_after = Array.Empty<string>();
        public bool world_interaction_suppressed;
        public string result = "PASS";
    }
}
