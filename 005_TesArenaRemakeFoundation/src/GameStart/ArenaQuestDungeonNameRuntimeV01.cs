/*
 * Gives procedural dungeon locations the short names that quests use, and keeps quest text in step
 * with those names. Names are generated from seeded picks over name chunk lists 47 to 49 plus a
 * kind word, or built from a person or creature name for local proposals. Bind takes, in order, a
 * name already recorded in the quest state, then a usable name from a bound quest's dialogue
 * context, then a name generated from the location's seed. It then writes the chosen name over
 * blank or "Dungeon N" placeholders in dialogue tokens, journal entries and pending text requests.
 * Every generated proposal is cut to 19 characters.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.Foundation.GameStart
{
    public static class ArenaQuestDungeonNameRuntimeV01
    {
        public static void Clear(ArenaWorldLocationRegistryV02 world)
        { foreach (var location in world.Locations) location.QuestDisplayName = ""; }
        /// <summary>
        /// A location counts as procedural only if it is active, not a bootstrap location, a hidden
        /// coordinate candidate, in source slot 34 to 47, of the dungeon-or-special class, and has
        /// an empty source name.
        /// </summary>
        private static bool IsProcedural(ArenaWorldLocationDefinitionV02 location)
        {
            if (location.Active && !location.IsBootstrapLocation && location.HiddenCoordinateCandidate
                && location.SourceSlot is >= 34 and <= 47
                && location.LocationClass == ArenaWorldLocationClassV02.DungeonOrSpecial)
                return location.SourceName.Length == 0;
            return false;
        }
        /// <summary>
        /// A name is missing when it is null or whitespace, or when it is exactly the placeholder
        /// "Dungeon " plus the slot number (for example "Dungeon 35" for slot 35).
        /// </summary>
        private static bool IsMissing(string name, ArenaWorldLocationDefinitionV02 location)
        {
            if (!string.IsNullOrWhiteSpace(name)) return string.Equals(
                name, "Dungeon " + location.SourceSlot, StringComparison.Ordinal);
            return true;
        }
        /// <summary>
        /// The two seeds are the input rotated 4 bits left and 4 bits right. For example,
        /// 0x12345678 gives kind seed 0x23456781 and person seed 0x81234567.
        /// </summary>
        public static string GenerateName(uint seed,
            IReadOnlyList<List<string>> chunks)
        { return GenerateFromSeeds((seed << 4) | (seed >> 28),
            (seed >> 4) | (seed << 28), chunks); }
        private static readonly string[] OriginalKinds = {
            "Mines", "Dungeon", "Cavern", "Labyrinth", "Catacombs", "Hole", "Crypt", "Fortress"};
        public static string GenerateArtifactName(uint informantIdentity, bool secondStage,
            long worldMinutes, IReadOnlyList<List<string>> chunks)
        {
            // The second stage seeds both generators with the identity plus the minutes. This sum
            // wraps in uint, so a very large minute count still yields a seed.
            if (worldMinutes < 0) throw new ArgumentOutOfRangeException("worldMinutes");
            if (!secondStage) return GenerateName(informantIdentity, chunks);
            return GenerateFromSeeds(informantIdentity + (uint)worldMinutes,
                informantIdentity + (uint)worldMinutes, chunks);
        }
        private static string GenerateFromSeeds(uint kindSeed, uint personSeed,
            IReadOnlyList<List<string>> chunks)
        {
            // Chunk lists 47, 48 and 49 must exist and be non-empty, because each one is indexed
            // below.
            if (chunks.Count <= 49 || chunks[47].Count == 0 || chunks[48].Count == 0 || chunks[49].Count == 0)
                throw new ArgumentException("Original dungeon name chunks are required.", nameof(chunks));
            var kindRandom = new ArenaQuestRngV01(kindSeed);
            var personRandom = new ArenaQuestRngV01(personSeed);
            // The kind comes only from the low 3 bits of the first 16-bit draw, so it always
            // selects one of the eight entries.
            string kind = OriginalKinds[kindRandom.NextUInt16() & 7];
            string name = chunks[47][personRandom.NextOriginalRangeExclusive(0, chunks[47].Count)];
            // A draw of 75 or less in [0, 100) inserts a middle chunk. The first and last chunks
            // are always used.
            if (personRandom.NextOriginalRangeExclusive(0, 100) <= 75)
                name += chunks[48][personRandom.NextOriginalRangeExclusive(0, chunks[48].Count)];
            name += chunks[49][personRandom.NextOriginalRangeExclusive(0, chunks[49].Count)];
            string proposal = kind + " of " + name;
            // The 19-character cap leaves little room for the name: "Labyrinth of " already takes
            // 13 characters, so only 6 characters of the generated name survive.
            return proposal.Length <= 19 ? proposal : proposal.Substring(0, 19);
        }
        public static string GenerateLocalProposal(int subtype, int variant, int province, uint identity,
            uint originNameSeed, long startNoon, int relation, int classCode, int targetEntity,
            IReadOnlyList<List<string>> chunks)
        {
            // Out-of-range context is rejected as invalid data before any name is built. The upper
            // bounds of variant and targetEntity keep the OriginalKinds index and the creature
            // index 9 + targetEntity in range.
            if (subtype is < 0 or > 2 || variant is < 0 or > 7 || province is < 0 or > 7 ||
                startNoon < 0 || relation is < 0 or > 65535 || classCode is < 0 or > 255 || targetEntity is < 0 or > 23)
                throw new InvalidDataException("QUEST_LOCAL_NAME_CONTEXT_INVALID");
            string proposal;
            if (subtype == 2)
                proposal = ArenaCitizenNameRuntimeV01.GenerateQuestCreatureName(9 + targetEntity, identity, chunks) + "'s Lair";
            else
            {
                // The start noon is added in uint arithmetic, so the sum can wrap.
                uint seed = originNameSeed + (uint)startNoon;
                // Only the low 16 bits take the relation, with no carry upward. For example,
                // 0x0001FFF0 plus 0x20 becomes 0x00010010.
                seed = (seed & 0xFFFF0000u) | unchecked((ushort)((ushort)seed + relation));
                // The class code is added into the low byte in the same way, again with no carry.
                // For example, 0x00010010 plus 0xF5 becomes 0x00010005.
                seed = (seed & 0xFFFFFF00u) | unchecked((byte)((byte)seed + classCode));
                string person = ArenaCitizenNameRuntimeV01.GenerateHumanName(
                    province, ArenaCitizenDialogueGenderV01.Male, seed, chunks);
                int space = person.IndexOf(' ');
                // The part before the first space is used. If the name has no space, its last
                // character is dropped instead.
                string surname = space >= 0 ? person.Substring(0, space) : person.Substring(0, Math.Max(0, person.Length - 1));
                proposal = subtype == 0 ? OriginalKinds[variant] + " of " + surname
                    : surname + "'s " + OriginalKinds[variant];
            }
            return proposal.Length <= 19 ? proposal : proposal.Substring(0, 19);
        }
        public static void ProjectAssignedNames(ArenaWorldLocationRegistryV02 world,
            ArenaQuestRuntimeStateV01 state)
        {
            // When no names have been recorded yet, every QuestDisplayName keeps its current
            // value.
            if (state.OriginalLocalDungeonNames.Count == 0) return;
            foreach (var location in world.Locations)
                if (IsProcedural(location) &&
                    state.OriginalLocalDungeonNames.TryGetValue(location.LocationId, out string name) &&
                    !IsMissing(name, location))
                    location.QuestDisplayName = name;
        }
        public static void Bind(ArenaWorldLocationRegistryV02 world, ArenaQuestRuntimeStateV01 state,
            ArenaJournalStateV01 journal, IReadOnlyList<List<string>> chunks, ArenaQuestRegistryV01 textRegistry = null)
        {
            if (chunks.Count <= 49 || chunks[47].Count == 0 || chunks[48].Count == 0 || chunks[49].Count == 0)
                throw new ArgumentException("Original dungeon name chunks are required.", nameof(chunks));
            // Locations are keyed by id. ToDictionary throws if two procedural locations share an
            // id.
            var locations = world.Locations.Where(IsProcedural).ToDictionary(value => value.LocationId, StringComparer.Ordinal);
            var bindings = new List<(ArenaQuestInstanceRuntimeStateV01 quest, string token, ArenaWorldLocationDefinitionV02 location)>();
            void Add(ArenaQuestInstanceRuntimeStateV01 quest, string token, string id)
            { if (locations.TryGetValue(id, out var location)) bindings.Add((quest, token, location)); }
            // Quests are visited in ordinal id order. This fixes which binding fills a location
            // first when several quests point at it.
            foreach (var quest in state.QuestInstances.Values.OrderBy(value => value.QuestInstanceId, StringComparer.Ordinal))
            {
                if (quest.Family == ArenaQuestFamilyV01.Artifact)
                {
                    Add(quest, "%amn", quest.DestinationLocationId);
                    Add(quest, "%adn", quest.SecondaryDestinationLocationId);
                }
                else if (quest.Family == ArenaQuestFamilyV01.Palace && quest.SourceCandidatePoolIndex == 7)
                {
                    Add(quest, "%tan", quest.DestinationLocationId);
                    Add(quest, "%tl", quest.DestinationLocationId);
                    Add(quest, "%tc", quest.DestinationLocationId);
                }
            }
            // Names are cleared and re-projected only after the state is reconciled, so recorded
            // names take precedence over anything set earlier.
            state.ReconcileAfterLoad();
            Clear(world);
            ProjectAssignedNames(world, state);
            // A location takes the first usable dialogue name among its bindings. Later bindings
            // are skipped because the name is no longer empty.
            foreach (var binding in bindings)
                if (binding.location.QuestDisplayName.Length == 0 &&
                    binding.quest.DialogueContext.Values.TryGetValue(binding.token, out string context) &&
                    !IsMissing(context, binding.location))
                    binding.location.QuestDisplayName = context;
            // Any procedural location still unnamed falls back to a name generated from its source
            // seed.
            foreach (var location in locations.Values)
                if (location.QuestDisplayName.Length == 0)
                    location.QuestDisplayName = GenerateName(location.SourceSeed, chunks);
            var regenerate = new HashSet<string>(StringComparer.Ordinal);
            foreach (var binding in bindings)
            {
                var quest = binding.quest;
                quest.DialogueContext.Values.TryGetValue(binding.token, out string oldName);
                // For an artifact quest whose location is not yet revealed but already has a
                // recorded name, the token is rewritten even when it holds a real name.
                bool reveal = quest.Family == ArenaQuestFamilyV01.Artifact &&
                    !state.RevealedLocationIds.Contains(binding.location.LocationId) &&
                    state.OriginalLocalDungeonNames.ContainsKey(binding.location.LocationId);
                if (!IsMissing(oldName, binding.location) && !reveal) continue;
                // A blank token is left alone without a text registry, because its journal text
                // could not be rebuilt.
                if (string.IsNullOrWhiteSpace(oldName) && textRegistry == null) continue;
                string name = binding.location.DisplayName;
                quest.DialogueContext.Values[binding.token] = name;
                quest.DialogueContext.Genders.Remove(binding.token);
                // Blank tokens have no old text to search for, so their quests' journals are
                // rebuilt from the registry at the end.
                if (string.IsNullOrWhiteSpace(oldName)) { regenerate.Add(quest.QuestInstanceId); continue; }
                // The secondary artifact destination is left out of journal rewrites. It only
                // reaches the map hint request below.
                if (binding.token != "%adn")
                    foreach (var entry in journal.Entries.Where(value =>
                        value.StableId == "ARENA-JOURNAL-" + quest.QuestInstanceId ||
                        value.SemanticReferences.Contains(quest.QuestInstanceId)))
                        entry.Text = ReplaceNumberedName(entry.Text, oldName, name);
                // For artifact quests, only the %adn map hint request is updated. For other
                // quests, every request whose event id ends in "-" plus the quest id is updated.
                foreach (var request in state.PendingTextRequests)
                    if (quest.Family == ArenaQuestFamilyV01.Artifact
                        ? binding.token == "%adn" &&
                            request.EventId == "ARENA-TEXT-ARTIFACT-MAP-HINT-" + quest.QuestInstanceId
                        : request.EventId.EndsWith("-" + quest.QuestInstanceId, StringComparison.Ordinal))
                        request.Text = ReplaceNumberedName(request.Text, oldName, name);
            }
            // Names are recorded only for palace quests or revealed locations. TryAdd keeps the
            // first name ever stored for a location id.
            foreach (var binding in bindings)
                if (binding.quest.Family == ArenaQuestFamilyV01.Palace || state.RevealedLocationIds.Contains(binding.location.LocationId))
                    if (binding.quest.DialogueContext.Values.TryGetValue(binding.token, out string name) && !IsMissing(name, binding.location))
                        state.OriginalLocalDungeonNames.TryAdd(binding.location.LocationId, name);
            if (textRegistry == null) return;
            foreach (var owner in regenerate)
            {
                var quest = state.QuestInstances[owner];
                // The template is the artifact's map hint text, or the first JOURNAL entry of the
                // matching generated family. A missing template leaves the journal as it was.
                string proposal = quest.Family == ArenaQuestFamilyV01.Artifact
                    ? textRegistry.Artifact(quest.DefinitionId).ArtifactMapHintText
                    : textRegistry.GeneratedFamilies.FirstOrDefault(value => value.FamilyId == quest.DefinitionId)
                        ?.DialogueBranches.GetValueOrDefault("JOURNAL")
                        ?.Entries.FirstOrDefault();
                if (string.IsNullOrEmpty(proposal)) continue;
                foreach (var entry in journal.Entries.Where(value =>
                    value.StableId == "ARENA-JOURNAL-" + owner || value.SemanticReferences.Contains(owner)))
                    entry.Text = quest.DialogueContext.Resolve(proposal, quest.QuestRngState);
            }
        }
        /// <summary>
        /// The old name is escaped and matched only as a whole word, so "Dungeon 35" does not match
        /// inside "Dungeon 350". The evaluator inserts the new name literally, so "$" in it is not
        /// treated as a substitution.
        /// </summary>
        private static string ReplaceNumberedName(string text, string oldName, string name)
        { return Regex.Replace(text, @"\b" + Regex.Escape(oldName) + @"\b", _ => name); }
    }
}
