/*
 * Holds two plain records for carrying DOS save data into the remake. The resume record checks
 * itself only while Pending is true: LocationId and MapId must not be blank, ArenaX and ArenaY
 * must not be negative, and FacingHeading512 must be 0 to 511; otherwise Validate throws
 * InvalidDataException. Complete clears Pending, so later Validate calls return without checking.
 */
using System;
using System.Collections.Generic;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using UnityEngine;
namespace TesArenaRemake.Foundation.GameStart { public sealed class ArenaDosImportResumeStateV01 { public bool Pending { get; set; } public string LocationId { get; set; } = ""; public string MapId { get; set; } = ""; public string LevelId { get; set; } = ""; public string ArrivalAnchorId { get; set; } = ""; public string SourceLocationName { get; set; } = ""; public string SourceMapName { get; set; } = ""; public int ArenaX { get; set; } public int ArenaY { get; set; } public int FacingHeading512 { get; set; } public void Validate() { if (!Pending) return; if (string.IsNullOrWhiteSpace(LocationId) || string.IsNullOrWhiteSpace(MapId) || ArenaX < 0 || ArenaY < 0 || FacingHeading512 < 0 || FacingHeading512 > 511) throw new System.IO.InvalidDataException("DOS_IMPORT_RESUME_STATE_INVALID"); } public void Complete() { Pending = false; } }
/// <summary>
/// Both dictionaries compare keys ignoring case, so "A.DAT" and "a.dat" are the same key: the
/// indexer overwrites the entry, and Add throws. The string properties start empty rather than
/// null.
/// </summary>
public sealed class ArenaDosLegacyStateV01 { public int SourceSlot { get; set; } public Dictionary<string, string> SourceFileSha256 { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); public string StatesBase64 { get; set; } = ""; public string AutomapBase64 { get; set; } = ""; public string CityDataBase64 { get; set; } = ""; public string JournalBase64 { get; set; } = ""; public string MainQuestBase64 { get; set; } = ""; public string CityQuestsBase64 { get; set; } = ""; public string PalaceQuestsBase64 { get; set; } = ""; public string ArtifactQuestBase64 { get; set; } = ""; public Dictionary<string, string> SidecarsBase64 { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); } }
