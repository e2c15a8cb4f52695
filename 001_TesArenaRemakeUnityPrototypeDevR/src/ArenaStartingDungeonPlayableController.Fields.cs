/*
 * Holds the state of a MonoBehaviour that runs a playable starting dungeon: inspector toggles and
 * status strings, read-only properties for the active container, service and citizen dialogue, and
 * lookup tables for actor navigation, doors, liquids and surface heights keyed by grid cell. It
 * also keeps actor and citizen runtimes, guard and theft bookkeeping, a world clock and the
 * spawned objects for dropped items. The controller's methods read and write these fields.
 * Where-is targets are grouped into menu options, and the nearest target stands for a group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.RpgSystems;
using TesArenaRemake.UnityPrototype.ItemRuntime;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    public sealed partial class ArenaStartingDungeonPlayableController : MonoBehaviour
    {
        public bool ReviewOnlyLoadoutEnabled = true;
        public bool ReviewPresentationEnabled = true;
        /// <summary>
        /// Collections start as empty arrays rather than null, so readers can enumerate them before
        /// anything is assigned.
        /// </summary>
        private IReadOnlyList<ArenaQuestCitizenTopicV01> activeCitizenQuestTopics = Array.Empty<ArenaQuestCitizenTopicV01>();
        /// <summary>
        /// These properties can only be set inside the controller, and each starts empty. Outside
        /// code reads them but cannot write them.
        /// </summary>
        public string ActiveContainerId { get; private set; } = "";
        public string ActiveServiceId { get; private set; } = "";
        public string ActiveServiceProfileId { get; private set; } = "";
        public string ActiveCitizenDialogue { get; private set; } = "";
        public string ActiveCitizenDialogueName { get; private set; } = "";
        public IReadOnlyList<string> ActiveCitizenDialogueChoices { get; private set; } = Array.Empty<string>();

        public ArenaAttackFamilyV02 SelectedAttackFamily = ArenaAttackFamilyV02.MarksmanLongRangeWeapon;
        public string Status = "INITIALIZING PLAYABLE RUNTIME";
        public string LastSave = "";
        public string ReviewSavePath = "";
        public string LastEnemyImpactActorTemplateId { get; private set; } = "";
        /// <summary>
        /// Starts at -1 until a value is set.
        /// </summary>
        public int LastEnemyImpactOriginalClassId { get; private set; } = -1;
        public string LastOpenedDoorSourceWord { get; private set; } = "";

        /// <summary>
        /// Snake-case naming writes a property such as ActorTemplateId as actor_template_id. One
        /// static instance is shared because JsonSerializerOptions caches type metadata once it is
        /// used.
        /// </summary>
        private static readonly JsonSerializerOptions PersistentMapJsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower
        };
        private ArenaPlayerAttackRuntimeV01 playerAttack = new ArenaPlayerAttackRuntimeV01();
        /// <summary>
        /// Seeded with a fixed constant, not from the clock or any other changing source.
        /// </summary>
        private ArenaRuntimeRng rng = new ArenaRuntimeRng(0x13579BDFu);
        private readonly List<string> lastPlayerStrikeRecipientIds = new List<string>();
        /// <summary>
        /// Both frame markers start at -1, so they match no non-negative frame number.
        /// </summary>
        private int enemyAttackDefenseFrame = -1;
        private string actorNavigationCacheLevelId = "";
        /// <summary>
        /// Value-tuple keys compare by their fields, so a new (3, 4) tuple finds the entry stored
        /// under an earlier (3, 4).
        /// </summary>
        private readonly Dictionary<(int X, int Y), ArenaNormalizedCell> actorNavigationCells =
            new Dictionary<(int X, int Y), ArenaNormalizedCell>();
        /// <summary>
        /// The string parts of the key compare with default string equality, which is ordinal and
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<(string FromCell, string Direction), ArenaNormalizedTopologyEdge> actorNavigationEdges =
            new Dictionary<(string, string), ArenaNormalizedTopologyEdge>();
        private readonly Dictionary<(int X, int Y), string> actorDoorIdsByCell =
            new Dictionary<(int X, int Y), string>();
        private readonly Dictionary<string, int> actorDoorIndices = new Dictionary<string, int>(StringComparer.Ordinal);
        private readonly Dictionary<(int X, int Y), string> actorLiquidCells = new Dictionary<(int X, int Y), string>();
        private readonly Dictionary<(int X, int Y), float> actorSurfaceElevations = new Dictionary<(int X, int Y), float>();
        private int actorPhysicsSyncFrame = -1;
        private ArenaPopulationActorRuntime[] actorRuntimes = Array.Empty<ArenaPopulationActorRuntime>();
        private readonly HashSet<ArenaPopulationActorRuntime> dungeonCreatureSlots =
            new HashSet<ArenaPopulationActorRuntime>();
        private readonly List<(ArenaPopulationActorRuntime Runtime, int Level, int Distance)> dungeonCreatureCandidates =
            new List<(ArenaPopulationActorRuntime Runtime, int Level, int Distance)>();
        private ArenaCitizenRuntimeV01[] citizenRuntimes = Array.Empty<ArenaCitizenRuntimeV01>();
        private readonly List<ArenaCitizenStateV01> citizenStateScratch = new List<ArenaCitizenStateV01>();
        private string citizenDirectionsInteriorMapId = "";
        private IReadOnlyList<CitizenWhereIsMenuOptionV01> activeCitizenWhereIsMenuOptions =
            Array.Empty<CitizenWhereIsMenuOptionV01>();
        private IReadOnlyList<ArenaCitizenWhereIsTargetV01> activeCitizenWhereIsSubmenuTargets =
            Array.Empty<ArenaCitizenWhereIsTargetV01>();
        /// <summary>
        /// With ordinal comparers these sets treat ids that differ only in letter case as different
        /// entries.
        /// </summary>
        private readonly HashSet<string> fixedCitizenRepeatInteractions = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> transientGuardIds = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> noticedTheftGuardReceipts = new HashSet<string>(StringComparer.Ordinal);
        private long canonicalWorldMinutes = 346320L;
        private ArenaCitizenTimeBandV01 citizenTimeBand = ArenaCitizenTimeBandV01.Noon;
        private readonly Dictionary<string, GameObject> materializedDroppedWorldItems =
            new Dictionary<string, GameObject>(StringComparer.Ordinal);
        private string activeMapId = "";
        private string activeLevelId = "";

        /// <summary>
        /// True only when the impact did more than zero damage and the target holds a weapon or
        /// armor. With zero or negative damage, &amp;&amp; short-circuits and ActorHasWeaponOrArmor
        /// is never called.
        /// </summary>
        private bool BlocksDoorRoll(ArenaPlayerAttackImpactV01 value) =>
            value.Damage > 0 && ActorHasWeaponOrArmor(value.Target.StableInstanceId);

        /// <summary>
        /// Immutable once built. When the optional arguments are left out, ResponseOverride is "",
        /// TargetCellX and TargetCellY are -1, and LevelIndex is 0. A target made without
        /// coordinates can be recognised by its -1 cells.
        /// </summary>
        private sealed class ArenaCitizenWhereIsTargetV01
        {
            public string StableTargetId { get; }
            public string TargetCellId { get; }
            public int TargetCellX { get; }
            public int TargetCellY { get; }
            public int LevelIndex { get; }
            public string DisplayName { get; }
            public string Direction { get; }
            public int ApproximateDistanceCells { get; }
            public string ResponseOverride { get; }
            public ArenaCitizenWhereIsTargetV01(
                string stableTargetId,
                string targetCellId,
                string displayName,
                string direction,
                int approximateDistanceCells,
                string responseOverride = "",
                int targetCellX = -1,
                int targetCellY = -1,
                int levelIndex = 0)
            {
                StableTargetId = stableTargetId;
                TargetCellId = targetCellId;
                TargetCellX = targetCellX;
                TargetCellY = targetCellY;
                LevelIndex = levelIndex;
                DisplayName = displayName;
                Direction = direction;
                ApproximateDistanceCells = approximateDistanceCells;
                ResponseOverride = responseOverride;
            }
        }

        /// <summary>
        /// A menu option carries a DirectTarget, which may be null, together with a list of
        /// NamedTargets.
        /// </summary>
        private sealed record CitizenWhereIsMenuOptionV01(
            string Label,
            ArenaCitizenWhereIsTargetV01? DirectTarget,
            IReadOnlyList<ArenaCitizenWhereIsTargetV01> NamedTargets);

        /// <summary>
        /// Picks the target with the smallest ApproximateDistanceCells and breaks ties by ordinal
        /// StableTargetId. For example, given (5, "b"), (3, "z") and (3, "a"), it returns (3, "a").
        /// An empty list returns null, and a null list makes LINQ throw ArgumentNullException.
        /// </summary>
        private static ArenaCitizenWhereIsTargetV01? RepresentativeMatch(
            IReadOnlyList<ArenaCitizenWhereIsTargetV01> targets) =>
            targets.OrderBy(value => value.ApproximateDistanceCells)
                .ThenBy(value => value.StableTargetId, StringComparer.Ordinal)
                .FirstOrDefault();
    }
}
