/*
 * Rewrites the building names stored in quest dialogue context and journal text so they match the
 * building that the settlement source index gives for the quest's interior. Repair first runs
 * BindOriginalCityGiverIdentities, which gives tavern-work quests that lack a giver identity one
 * derived from a tavern menu surface of their origin interior. It then takes each eligible
 * artifact, palace or tavern-work quest. For that quest it rebuilds the name bindings of the
 * parent exterior, picks one surface by position, checks it against the quest's stored context and
 * rewrites the name. Each quest runs in its own try block, so a failure only reports a warning and
 * skips that quest. Both methods return how many quests they changed.
 */
using System;
using System.Linq;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.Foundation.GameStart;

/// <summary>Repairs active/offered palace and destination-tavern provenance before menus or positional quest measures can prove it against wrong-building interiors.</summary>
public static class ArenaLegacyQuestBuildingNamesV01
{
    public static int BindOriginalCityGiverIdentities(ArenaQuestRuntimeStateV01 quests, ArenaSettlementExactSourceIndexV01 index, Action<string>? warning = null)
    {
        var repaired = 0;
        // Only tavern-work quests that are active, offered or declined, and have neither a giver
        // identity nor a recorded DOS record hash, qualify. Quests bound by an earlier call are
        // skipped.
        foreach (var quest in quests.QuestInstances.Values.Where(q => q.Family == ArenaQuestFamilyV01.TavernWork && !q.OriginalGiverBuildingIdentity.HasValue && string.IsNullOrEmpty(q.OriginalDosRecordSha256) && q.Lifecycle is ArenaQuestLifecycleV01.Active or ArenaQuestLifecycleV01.Offered or ArenaQuestLifecycleV01.Declined))
        {
            try
            {
                // The origin interior must exist, belong to the quest's origin location and come
                // from TAVERN4.MIF. Any mismatch defers the quest through the catch below.
                if (!index.TryGetInterior(quest.OriginMapId, out var interior) || interior is null || interior.ParentLocationId != quest.OriginLocationId || interior.SourceMifName != "TAVERN4.MIF") throw new InvalidOperationException("LEGACY_CITY_GIVER_SOURCE_IDENTITY_MISMATCH");
                var slice = index.RequireInteriorSlice(interior.ParentMapId);
                var names = ArenaSettlementBuildingNameAuthorityV01.BuildBindings(index.RequireExterior(interior.ParentMapId), slice.MenuSurfaces);
                // Among surfaces opening into the origin interior whose binding names a TAVERN
                // building, the first by Y, then X, then ordinal id wins. This keeps the choice
                // deterministic when several surfaces lead into one interior.
                var binding = slice.MenuSurfaces.Where(s => s.InteriorMapId == quest.OriginMapId && names.TryGetValue(s.SurfaceBindingId, out var name) && name.BuildingFamily == "TAVERN").OrderBy(s => s.Y).ThenBy(s => s.X).ThenBy(s => s.SurfaceBindingId, StringComparer.Ordinal).FirstOrDefault() ?? throw new InvalidOperationException("LEGACY_CITY_GIVER_SOURCE_BINDING_UNAVAILABLE");
                var identity = ArenaSettlementBuildingNameAuthorityV01.SourceBuildingRecordDword(names[binding.SurfaceBindingId]);
                quest.OriginalGiverBuildingIdentity = identity; repaired++;
            }
            catch (Exception ex) { warning?.Invoke($"Quest giver identity repair deferred for {quest.QuestInstanceId}: {ex.Message}"); }
        }
        return repaired;
    }
    public static int Repair(ArenaQuestRuntimeStateV01 quests, ArenaJournalStateV01 journal, ArenaSettlementExactSourceIndexV01 index, ArenaWorldLocationRegistryV02 locations, Func<ArenaCitizenDialogueCatalogV01> loadNames, Action<string>? warning = null)
    {
        // The giver-identity pass runs first but its count is not added to the returned total. Its
        // failures go to the same warning callback.
        BindOriginalCityGiverIdentities(quests, index, warning);
        var repaired = 0;
        foreach (var quest in quests.QuestInstances.Values)
        {
            var artifact = quest.Family == ArenaQuestFamilyV01.Artifact;
            // Artifact quests qualify when rumored, offered, declined or active. Palace and
            // tavern-work quests qualify only when active, offered or declined and their candidate
            // pool index is 0, 1 or 3. Everything else is skipped.
            if (!(artifact ? quest.Lifecycle is ArenaQuestLifecycleV01.Rumored or ArenaQuestLifecycleV01.Offered or ArenaQuestLifecycleV01.Declined or ArenaQuestLifecycleV01.Active : quest.Family is ArenaQuestFamilyV01.Palace or ArenaQuestFamilyV01.TavernWork && quest.Lifecycle is ArenaQuestLifecycleV01.Active or ArenaQuestLifecycleV01.Offered or ArenaQuestLifecycleV01.Declined && quest.SourceCandidatePoolIndex is 0 or 1 or 3)) continue;
            try
            {
                // Artifact quests are checked against their origin interior, all others against
                // their target interior.
                var targetMap = artifact ? quest.OriginMapId : quest.TargetMapId;
                // For artifacts the interior's parent location must be the quest origin. Otherwise
                // the interior must be the destination location, and its map id must equal the
                // target building instance.
                if (!index.TryGetInterior(targetMap, out var interior) || interior is null || (artifact ? quest.OriginLocationId != interior.ParentLocationId : quest.DestinationLocationId != interior.InteriorLocationId || quest.TargetBuildingInstanceId != interior.InteriorMapId))
                    throw new InvalidOperationException("LEGACY_QUEST_BUILDING_IDENTITY_MISMATCH");
                var plan = index.RequireExterior(interior.ParentMapId);
                var slice = index.RequireInteriorSlice(interior.ParentMapId);
                var names = ArenaSettlementBuildingNameAuthorityV01.BuildBindings(plan, slice.MenuSurfaces);
                // Same Y, X, ordinal-id ordering as the giver pass, so the lowest surface supplies
                // the name.
                var candidates = slice.MenuSurfaces.Where(s => s.InteriorMapId == targetMap && names.ContainsKey(s.SurfaceBindingId)).OrderBy(s => s.Y).ThenBy(s => s.X).ThenBy(s => s.SurfaceBindingId, StringComparer.Ordinal).ToArray();
                if (candidates.Length == 0) throw new InvalidOperationException("LEGACY_QUEST_BUILDING_NAME_UNAVAILABLE");
                var binding = names[candidates[0].SurfaceBindingId];
                // Artifact quests keep their building name under %nt, the others under %tl.
                var key = artifact ? "%nt" : "%tl";
                // Artifacts need a tavern. Other quests need the family's source pool to equal
                // their pool, plus matching province and slot. Their stored row must equal either
                // the binding row or the packed entry position, e.g. raw X 5, Y 3 gives 3 * 128 +
                // 5 = 389.
                if (artifact ? binding.BuildingFamily != "TAVERN" : ArenaSettlementBuildingNameAuthorityV01.SourcePoolForFamily(binding.BuildingFamily) != quest.SourceCandidatePoolIndex || plan.ProvinceIndex != quest.SourceProvinceIndex || plan.SourceSlot != quest.SourceDestinationSlot || (quest.SourceTargetRowIndex != binding.SourceRowIndex && quest.SourceTargetRowIndex != checked(interior.EntryRawY * 128 + interior.EntryRawX)))
                    throw new InvalidOperationException("LEGACY_QUEST_BUILDING_CONTEXT_MISMATCH");
                if (!quest.DialogueContext.Values.TryGetValue(key, out var oldName) || string.IsNullOrWhiteSpace(oldName)) throw new InvalidOperationException("LEGACY_QUEST_BUILDING_CONTEXT_MISMATCH");
                var exact = binding.DisplayNameTemplate;
                // A template containing '%' is filled with a generated person name and a
                // settlement class word. The seed adds the owner's SourceSeed, the row index and
                // the pool index shifted into the top byte. For example, seed 100, row 7 and pool
                // 1 give 100 + 7 + 16777216 = 16777323; that is odd, so the generated name is
                // female.
                if (exact.Contains('%'))
                {
                    var owner = locations.Require(interior.ParentLocationId);
                    var seed = owner.SourceSeed + (uint)binding.SourceRowIndex + (uint)(quest.SourceCandidatePoolIndex << 24);
                    var gender = (seed & 1) == 0 ? ArenaCitizenDialogueGenderV01.Male : ArenaCitizenDialogueGenderV01.Female;
                    var pattern = ArenaCitizenNameRuntimeV01.GenerateHumanName(Math.Clamp(owner.ProvinceIndex, 0, 7), gender, seed, loadNames().NameChunks);
                    var settlementClass = owner.LocationClass switch { ArenaWorldLocationClassV02.CityState => "City", ArenaWorldLocationClassV02.Town => "Town", ArenaWorldLocationClassV02.Village => "Village", _ => "Settlement" };
                    exact = ArenaSettlementBuildingNameAuthorityV01.ResolveDisplayName(exact, pattern, settlementClass);
                }
                // Non-artifact quests are still rewritten when their stored row or type id differs
                // from the binding, even if the name already matches.
                var refreshTarget = !artifact && (quest.SourceTargetRowIndex != binding.SourceRowIndex || quest.SourceTargetTypeId != binding.FirstIndex);
                if (oldName == exact && !refreshTarget) continue;
                // Every ordinal occurrence of the old name is replaced in journal entries that
                // reference this quest.
                foreach (var entry in journal.Entries.Where(e => e.SemanticReferences.Contains(quest.QuestInstanceId))) entry.Text = entry.Text.Replace(oldName, exact, StringComparison.Ordinal);
                quest.DialogueContext.Values[key] = exact;
                // An artifact's %tl value is updated only when it held the same old name.
                if (artifact && quest.DialogueContext.Values.TryGetValue("%tl", out var destination) && destination == oldName) quest.DialogueContext.Values["%tl"] = exact;
                if (!artifact)
                {
                    quest.SourceTargetRowIndex = binding.SourceRowIndex;
                    quest.SourceTargetTypeId = binding.FirstIndex;
                }
                repaired++;
            }
            catch (Exception ex) { warning?.Invoke($"Quest directions repair deferred for {quest.QuestInstanceId}: {ex.Message}"); }
        }
        return repaired;
    }
}
