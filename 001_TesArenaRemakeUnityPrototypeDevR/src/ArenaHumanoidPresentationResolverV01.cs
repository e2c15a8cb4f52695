using System;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.Population;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Presentation of a class-backed humanoid: its full class code, read from the validated
    /// source module, and the body sprite files of its walk and attack. Body codes follow the
    /// source population rule: classes 0-6 wear MAG, 12 MNK, 15 BAR and every other class UNA; the
    /// sprite prefix is 01, as in the source actor template's walk asset.
    /// </summary>
    public static class ArenaHumanoidPresentationResolverV01
    {
        public const string ResolverId = "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01";
        private const string SpritePrefix = "01";

        public static int FullClassCode(int classId)
        {
            return new ArenaDirectSourcePopulationRecordProviderV01(ArenaDirectSourceRuntimeV01.RuntimeContentService)
                .RequireHumanoidClass(classId).FullClassCode;
        }

        public static ArenaHumanoidPresentationBundleV01 ResolveCombatBundle(ArenaHumanoidCombatProfileV01 profile)
        {
            if (profile == null) throw new ArgumentNullException(nameof(profile));
            string body = BodyCode(profile.OriginalClassId);
            return new ArenaHumanoidPresentationBundleV01
            {
                ResolverId = ResolverId,
                AuthorityStatus = "SOURCE_CLASS_BODY_CODE_RULE",
                WalkBodySourceAssets = new[] { SpritePrefix + body + "WLK.CFA" },
                AttackBodySourceAsset = SpritePrefix + body + "ATT.CFA",
                SourceAttackAction = "ATT"
            };
        }

        private static string BodyCode(int classId)
        {
            if (classId >= 0 && classId <= 6) return "MAG";
            if (classId == 12) return "MNK";
            if (classId == 15) return "BAR";
            return "UNA";
        }
    }
}
