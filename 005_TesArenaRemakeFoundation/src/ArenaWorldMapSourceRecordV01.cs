/*
 * Describes one world map source: its normalized levels plus identifying strings for the map, its
 * MIF file and hash, the source record, the location and the kind of source; it only holds data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.Modding;
using TesArenaRemake.Foundation.CombatSimulation;

namespace TesArenaRemake.Foundation;

public sealed class ArenaWorldMapSourceRecordV01
{
    /// <summary>
    /// Starts as an empty list, and every string property starts empty, so a new record holds no
    /// nulls.
    /// </summary>
    public List<ArenaNormalizedLevel> Levels { get; set; } = new();
    public string MapFamily { get; set; } = "";
    public string MapId { get; set; } = "";
    public string MifName { get; set; } = "";
    public string MifSha256 { get; set; } = "";
    public string SourceRecordId { get; set; } = "";
    public string LocationId { get; set; } = "";
    public string SourceKind { get; set; } = "";
    public string DisplayName { get; set; } = "";
}
