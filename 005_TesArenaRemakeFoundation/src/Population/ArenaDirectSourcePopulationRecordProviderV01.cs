/*
 * Decodes creature and humanoid-class actor records, humanoid class records and CFA component
 * headers straight from source files through the injected content service. Each public request
 * first checks that the source session is still valid. Module-backed requests then get the
 * unpacked ACD.EXE image from RequireAcdModule, whose decoder checks the length and SHA-256 of
 * both the packed and the unpacked bytes before returning them. Those module bytes go into a small
 * per-request decoder, whose Decode calls a static parser that reads fixed tables at constant
 * offsets. Stable ids tie the paths together: creature ids come from slugged display names,
 * humanoid ids from zero-padded class numbers, and ParseActor dispatches on which form it sees.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TesArenaRemake.Foundation.Population;

/// <summary>
/// Direct final source decoder for executable-resident population routes.  Requests read and verify exact
/// original files; no generation-era route/accounting/acceptance layer participates.
/// </summary>
public sealed class ArenaDirectSourcePopulationRecordProviderV01
{
    /// <summary>
    /// The packed file must have exactly this length and SHA-256. Unpacking from the given
    /// compressed start offset must then give exactly the unpacked length and hash, and any
    /// difference aborts decoding.
    /// </summary>
    private const string AcdAssetId = "ACD.EXE";
    private const int PackedAcdLength = 174429;
    private const int UnpackedAcdLength = 305520;
    private const int OriginalArenaBehaviorCompressedStartOffset = 752;
    private const string PackedAcdSha256 = "40dfed48a66154feeda2dc33b9549570b4392874750101f264e7de25ece98a7d";
    private const string UnpackedAcdSha256 = "8999c88aef7a55c7d45b0da7383457b2d81e1824509036a8f9032be80ae981ca";
    /// <summary>
    /// Creature tables hold 24 entries and humanoid class tables hold 18. The offsets below are
    /// byte positions in the unpacked module, not in the packed file.
    /// </summary>
    private const int CreatureCount = 24;
    private const int HumanoidClassCount = 18;
    /// <summary>
    /// Names and animation ids are runs of NUL-terminated strings, one string per index. Hit points
    /// take 4 bytes per creature (two little-endian 16-bit values), damage and scale take 2 bytes
    /// each, and the humanoid code and hit-die tables take one byte per class.
    /// </summary>
    private const int CreatureNameOffset = 224702;
    private const int CreatureAnimationOffset = 255999;
    private const int CreatureHitPointOffset = 255666;
    private const int CreatureScaleOffset = 255546;
    private const int CreatureDamageOffset = 255882;
    private const int HumanoidClassCodeOffset = 255056;
    private const int HumanoidClassNameOffset = 255074;
    private const int HumanoidClassHitDieOffset = 255445;
    /// <summary>
    /// This is compared with the SHA-256 of a requested stable id to recognise the last creature,
    /// which the name loop in ParseActor does not reach.
    /// </summary>
    private const string FinalCreatureStableIdSha256 = "dfd1ca5afc928a6164cae51b7d9ed6528be544b86c63f6cc706da058c206cd2a";
    /// <summary>
    /// These strings are copied verbatim into humanoid actor and class records; nothing in this
    /// class interprets them.
    /// </summary>
    private const string HumanoidCombatProfileId = "ARENA_HUMANOID_COMBAT_GENERATION_PROFILE_V01";
    private const string HumanoidPresentationResolverId = "ARENA_HUMANOID_PRESENTATION_RESOLVER_V01";
    private const string HumanoidPresentationComponentRegistryId = "ARENA_HUMANOID_PRESENTATION_COMPONENT_REGISTRY_V01";
    private const string HumanoidClassAuthorityStatus = "SOURCE_CLASS_ID_CODE_AND_PRESENTATION_SELECTOR_EXACT_COMBAT_GENERATION_SEPARATE_OWNER";
    /// <summary>
    /// Entries are indexed in parallel with the creature tables: entry i is the flat asset for the
    /// creature whose name is string i, so reordering the array breaks the mapping. The last entry
    /// has no extension.
    /// </summary>
    private static readonly string[] CreatureFlatAssetIds =
    {
        "RAT.DFA", "GOBLIN.DFA", "LIZRDMAN.DFA", "WOLF.DFA", "SNOWWOLF.DFA", "ORC.DFA",
        "SKELETON.DFA", "OGRE.DFA", "SPIDER.DFA", "GHOUL.DFA", "HELLHOUN.DFA", "GHOST.DFA",
        "ZOMBIE.DFA", "TROLL.DFA", "WRAITH.DFA", "BEHOLDER.DFA", "ICEGOLEM.DFA", "STONEGOL.DFA",
        "IRONGOLE.DFA", "FIREDAEM.DFA", "MEDUSA.DFA", "VAMPIRE.DFA", "LICH.DFA", "JTHARN"
    };
    /// <summary>
    /// A component name is two digits (01–05 or 11–15), then a code, then a suffix. Because the
    /// suffixes differ, a name matches at most one of these patterns: for example, 03PLTWLK.CFA is
    /// a body walk, 03PLTSWD.CFA a body action and 12SWORD.CFA a weapon overlay. The patterns are
    /// uppercase, so they are tested only after normalisation.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex HumanoidBodyWalk = new("^(?:0[1-5]|1[1-5])(?:BAR|CHN|LTR|MAG|MNK|PLT|UNA)WLK\\.CFA$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex HumanoidBodyAction = new("^(?:0[1-5]|1[1-5])(?:BAR|CHN|LTR|MAG|MNK|PLT|UNA)(?:ATT|BOW|KIC|SPL|STF|SWD)\\.CFA$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private static readonly System.Text.RegularExpressions.Regex HumanoidWeaponOverlay = new("^(?:0[1-5]|1[1-5])(?:AXE|BAXE|BMACE|BSWORD|MACE|PAXE|PMACE|PSHLD|PSWORD|SHIELD|SWORD)\\.CFA$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    private readonly IArenaRuntimeContentService contentService;

    public ArenaDirectSourcePopulationRecordProviderV01(IArenaRuntimeContentService contentService)
    {
        this.contentService = contentService ?? throw new ArgumentNullException(nameof(contentService));
    }

    /// <summary>
    /// The id is normalised, the session checked and the module loaded before the record is
    /// requested under a presentation key built from the normalised id. ParseActor throws
    /// LAZY_ACTOR_TEMPLATE_ROUTE_MISSING when the id names neither a humanoid class nor a creature.
    /// </summary>
    public ArenaSourceActorTemplateRecordV01 RequireActorTemplate(string stableId)
    {
        string normalizedStableId = NormalizeRequiredStableId(stableId);
        contentService.SourceSession.VerifyStillValid();
        byte[] module = RequireAcdModule();
        return contentService.Require(new ArenaContentRequest<ArenaSourceActorTemplateRecordV01>(
            new ArenaContentKey(ArenaContentKind.Presentation, normalizedStableId, "ACD_ACTOR_TEMPLATE_RECORD_V01"),
            new ActorRecordDecoder(module, normalizedStableId)));
    }

    /// <summary>
    /// A flat asset name maps to a stable id by position: the matching index selects the name
    /// string with the same index, which is then slugged. The loop stops one short of the array, so
    /// the last entry returns null here, just like an unknown name. For example, " rat.dfa "
    /// becomes RAT.DFA and matches index 0.
    /// </summary>
    public string? FindActorTemplateIdForSource(string sourceAssetId)
    {
        string source = NormalizeSourceAssetId(sourceAssetId);
        contentService.SourceSession.VerifyStillValid();
        byte[] module = RequireAcdModule();
        for (int index = 0; index < CreatureFlatAssetIds.Length - 1; index++)
        {
            if (string.Equals(CreatureFlatAssetIds[index], source, StringComparison.Ordinal))
            {
                return CreatureStableId(ReadCStringAtIndex(module, CreatureNameOffset, index, CreatureCount));
            }
        }
        return null;
    }

    /// <summary>
    /// A creature's raw willpower byte. The module offset of that table is not mapped in this
    /// repository (none of the offsets above holds it), so this fails closed instead of guessing:
    /// ids outside 0–23 and every mapped id throw.
    /// </summary>
    public byte RequireCreatureWillpowerRaw(int creatureId)
    {
        if (creatureId < 0 || creatureId >= CreatureCount)
        {
            throw new InvalidOperationException("LAZY_CREATURE_ROUTE_MISSING:" + creatureId.ToString(CultureInfo.InvariantCulture));
        }
        throw new InvalidOperationException("LAZY_CREATURE_WILLPOWER_TABLE_UNMAPPED:" + creatureId.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The range check runs before any source access, so ids outside 0–17 fail without loading the
    /// module. The stable id takes the same form as for humanoid actors, for example class 7 →
    /// ARENA-HUMANOID-CLASS-007-V01.
    /// </summary>
    public ArenaSourceHumanoidClassRecordV01 RequireHumanoidClass(int classId)
    {
        if (classId < 0 || classId >= HumanoidClassCount)
        {
            throw new InvalidOperationException("LAZY_HUMANOID_CLASS_ROUTE_MISSING:" + classId.ToString(CultureInfo.InvariantCulture));
        }
        contentService.SourceSession.VerifyStillValid();
        byte[] module = RequireAcdModule();
        return contentService.Require(new ArenaContentRequest<ArenaSourceHumanoidClassRecordV01>(
            new ArenaContentKey(ArenaContentKind.Presentation, HumanoidStableId(classId), "ACD_HUMANOID_CLASS_RECORD_V01"),
            new HumanoidClassRecordDecoder(module, classId)));
    }

    /// <summary>
    /// Names that fit none of the component patterns return null before the session is touched.
    /// Names that do match are read from their own CFA file rather than from the module, keyed by
    /// the normalised file name.
    /// </summary>
    public ArenaSourceHumanoidComponentRecordV01? FindComponent(string sourceAssetId)
    {
        string source = NormalizeSourceAssetId(sourceAssetId);
        string? group = ClassifyComponent(source);
        if (group is null)
        {
            return null;
        }
        contentService.SourceSession.VerifyStillValid();
        return contentService.Require(new ArenaContentRequest<ArenaSourceHumanoidComponentRecordV01>(
            new ArenaContentKey(ArenaContentKind.Presentation, source, "CFA_COMPONENT_HEADER_V01"),
            new ComponentRecordDecoder(source, group)));
    }

    /// <summary>
    /// This supplies the module to every module-backed request. The key is fixed, so every call
    /// asks the content service for the same raw-source entry, and the shared AcdModuleDecoder
    /// instance does the verification.
    /// </summary>
    private byte[] RequireAcdModule()
    {
        return contentService.Require(new ArenaContentRequest<byte[]>(
            new ArenaContentKey(ArenaContentKind.RawSource, AcdAssetId, "PKLITE_NORMALIZED_MODULE_V01"),
            AcdModuleDecoder.Instance));
    }

    private static ArenaSourceActorTemplateRecordV01 ParseActor(byte[] module, string stableId)
    {
        // Humanoid ids are tried first. The text between the prefix and -V01 must be exactly three
        // plain digits naming a class in range, and it must round-trip:
        // ARENA-HUMANOID-CLASS-007-V01 gives 7, while ...-7-V01 or ...-018-V01 fall through to the
        // creature checks.
        string humanoidPrefix = "ARENA-HUMANOID-CLASS-";
        if (stableId.StartsWith(humanoidPrefix, StringComparison.Ordinal) &&
            stableId.EndsWith("-V01", StringComparison.Ordinal))
        {
            string middle = stableId.Substring(humanoidPrefix.Length, stableId.Length - humanoidPrefix.Length - 4);
            if (middle.Length == 3 &&
                int.TryParse(middle, NumberStyles.None, CultureInfo.InvariantCulture, out int classId) &&
                classId >= 0 && classId < HumanoidClassCount &&
                string.Equals(stableId, HumanoidStableId(classId), StringComparison.Ordinal))
            {
                return ParseHumanoidActor(module, classId);
            }
        }
        // Creature ids are matched by slugging each stored name in turn. Index 23 is left out here
        // and is recognised only by the hash comparison below, which also rebuilds the display
        // name from the id itself.
        for (int index = 0; index < CreatureCount - 1; index++)
        {
            string name = ReadCStringAtIndex(module, CreatureNameOffset, index, CreatureCount);
            if (string.Equals(CreatureStableId(name), stableId, StringComparison.Ordinal))
            {
                return ParseCreatureActor(module, index, name, stableId);
            }
        }
        if (string.Equals(Sha256Ascii(stableId), FinalCreatureStableIdSha256, StringComparison.Ordinal))
        {
            string displayName = DisplayNameFromCreatureStableId(stableId);
            return ParseCreatureActor(module, CreatureCount - 1, displayName, stableId);
        }
        throw new InvalidOperationException("LAZY_ACTOR_TEMPLATE_ROUTE_MISSING:" + stableId);
    }

    /// <summary>
    /// Fields are read at offsets scaled by index. For example, index 2 reads hit points at
    /// 255674–255677, damage at 255886–255887 and scale at 255550–255551. Each range is checked
    /// before any byte is read.
    /// </summary>
    private static ArenaSourceActorTemplateRecordV01 ParseCreatureActor(byte[] module, int index, string displayName, string stableId)
    {
        RequireModuleRange(module, CreatureHitPointOffset + index * 4, 4, "CREATURE_HP");
        RequireModuleRange(module, CreatureDamageOffset + index * 2, 2, "CREATURE_DAMAGE");
        RequireModuleRange(module, CreatureScaleOffset + index * 2, 2, "CREATURE_SCALE");
        int hitMinimum = ReadUInt16(module, CreatureHitPointOffset + index * 4);
        int hitMaximum = ReadUInt16(module, CreatureHitPointOffset + index * 4 + 2);
        int damageMinimum = module[CreatureDamageOffset + index * 2];
        int damageExclusiveMaximum = module[CreatureDamageOffset + index * 2 + 1];
        int rawUnitScale = ReadUInt16(module, CreatureScaleOffset + index * 2);
        // Hit points are an inclusive range, so minimum equal to maximum is allowed. Damage bytes
        // are a minimum and an exclusive maximum, so equal values are rejected as well.
        if (hitMinimum > hitMaximum)
        {
            throw new InvalidDataException("DIRECT_SOURCE_CREATURE_HP_RANGE_INVALID:" + stableId);
        }
        if (damageMinimum >= damageExclusiveMaximum)
        {
            throw new InvalidDataException("DIRECT_SOURCE_CREATURE_DAMAGE_RANGE_INVALID:" + stableId);
        }
        // Animation ids are a separate string table, walked with the same index as the names.
        string animationAssetId = ReadCStringAtIndex(module, CreatureAnimationOffset, index, CreatureCount);
        if (string.IsNullOrWhiteSpace(animationAssetId))
        {
            throw new InvalidDataException("DIRECT_SOURCE_CREATURE_ANIMATION_EMPTY:" + stableId);
        }
        // Scale is raw/256, with 0 treated as 256: 384 gives 1.5 and 0 gives 1.0. The value index
        // + 1 numbers creatures from 1, and the fields used only by humanoids stay null.
        return new ArenaSourceActorTemplateRecordV01(
            stableId,
            "CREATURE",
            displayName,
            "ARENA-ACTOR-ANIMATION-" + CreatureSlugFromStableId(stableId) + "-V01",
            animationAssetId,
            CreatureFlatAssetIds[index],
            (rawUnitScale == 0 ? 256 : rawUnitScale) / 256.0f,
            index + 1,
            null,
            null,
            null,
            null,
            null,
            null,
            new ArenaSourceIntegerRangeV01(hitMinimum, hitMaximum),
            new ArenaSourceIntegerRangeV01(damageMinimum, damageExclusiveMaximum));
    }

    private static ArenaSourceActorTemplateRecordV01 ParseHumanoidActor(byte[] module, int classId)
    {
        string displayName = ReadCStringAtIndex(module, HumanoidClassNameOffset, classId, HumanoidClassCount);
        RequireModuleRange(module, HumanoidClassCodeOffset + classId, 1, "HUMANOID_CLASS_CODE");
        int classCode = module[HumanoidClassCodeOffset + classId];
        string bodyPrefix = HumanoidBodyPrefix(classId);
        return new ArenaSourceActorTemplateRecordV01(
            HumanoidStableId(classId),
            "HUMANOID_CLASS",
            displayName,
            "ARENA-ACTOR-ANIMATION-HUMANOID-CLASS-" + classId.ToString("000", CultureInfo.InvariantCulture) + "-V01",
            "0@" + bodyPrefix.ToLowerInvariant() + "wlk.cfa",
            "01" + bodyPrefix + "WLK.CFA",
            1.0f,
            null,
            classId,
            classCode,
            classId + CreatureCount,
            HumanoidPresentationResolverId,
            HumanoidPresentationComponentRegistryId,
            HumanoidCombatProfileId,
            new ArenaSourceIntegerRangeV01(0, 0),
            new ArenaSourceIntegerRangeV01(0, 0));
    }

    /// <summary>
    /// Both one-byte reads are range-checked first. The class code and hit die go into the record
    /// as raw bytes, 0–255.
    /// </summary>
    private static ArenaSourceHumanoidClassRecordV01 ParseHumanoidClass(byte[] module, int classId)
    {
        RequireModuleRange(module, HumanoidClassCodeOffset + classId, 1, "HUMANOID_CLASS_CODE");
        RequireModuleRange(module, HumanoidClassHitDieOffset + classId, 1, "HUMANOID_HIT_DIE");
        return new ArenaSourceHumanoidClassRecordV01(
            HumanoidStableId(classId),
            classId,
            module[HumanoidClassCodeOffset + classId],
            module[HumanoidClassHitDieOffset + classId],
            HumanoidCombatProfileId,
            HumanoidClassAuthorityStatus);
    }

    private static string HumanoidStableId(int classId)
    {
        return "ARENA-HUMANOID-CLASS-" + classId.ToString("000", CultureInfo.InvariantCulture) + "-V01";
    }

    /// <summary>
    /// Classes 0–6 get MAG, class 12 gets MNK, class 15 gets BAR, and every other id gets UNA.
    /// </summary>
    private static string HumanoidBodyPrefix(int classId)
    {
        if (classId >= 0 && classId <= 6)
        {
            return "MAG";
        }
        if (classId == 12)
        {
            return "MNK";
        }
        if (classId == 15)
        {
            return "BAR";
        }
        return "UNA";
    }

    private static string CreatureStableId(string displayName)
    {
        return "ARENA-ACTOR-" + Slug(displayName) + "-V01";
    }

    /// <summary>
    /// This cuts off the fixed ARENA-ACTOR- prefix and the last four characters without checking
    /// them, so callers must pass an id of that form, for example ARENA-ACTOR-ICE_GOLEM-V01 →
    /// ICE_GOLEM.
    /// </summary>
    private static string CreatureSlugFromStableId(string stableId)
    {
        return stableId.Substring("ARENA-ACTOR-".Length, stableId.Length - "ARENA-ACTOR-".Length - 4);
    }

    /// <summary>
    /// Each underscore-separated word is capitalised, so ICE_GOLEM → Ice Golem. Empty words from
    /// doubled underscores are dropped, which keeps normalized[0] in range.
    /// </summary>
    private static string DisplayNameFromCreatureStableId(string stableId)
    {
        string[] words = CreatureSlugFromStableId(stableId).Split('_', StringSplitOptions.RemoveEmptyEntries);
        for (int index = 0; index < words.Length; index++)
        {
            string normalized = words[index].ToLowerInvariant();
            words[index] = char.ToUpperInvariant(normalized[0]) + normalized.Substring(1);
        }
        return string.Join(" ", words);
    }

    /// <summary>
    /// The value is uppercased and only letters and digits are kept. Each run of other characters
    /// between two kept characters becomes one underscore, and runs at either end vanish, so " ice
    /// golem! " → ICE_GOLEM. A name with no letters or digits throws.
    /// </summary>
    private static string Slug(string value)
    {
        var builder = new StringBuilder(value.Length);
        bool previousSeparator = false;
        foreach (char character in value.ToUpperInvariant())
        {
            if (char.IsLetterOrDigit(character))
            {
                if (previousSeparator && builder.Length > 0)
                {
                    builder.Append('_');
                }
                builder.Append(character);
                previousSeparator = false;
            }
            else
            {
                previousSeparator = true;
            }
        }
        if (builder.Length == 0)
        {
            throw new InvalidDataException("DIRECT_SOURCE_ACTOR_DISPLAY_NAME_UNQUALIFIED");
        }
        return builder.ToString();
    }

    private static string? ClassifyComponent(string sourceAssetId)
    {
        if (HumanoidBodyWalk.IsMatch(sourceAssetId))
        {
            return "HUMANOID_BODY_WALK";
        }
        if (HumanoidBodyAction.IsMatch(sourceAssetId))
        {
            return "HUMANOID_BODY_ACTION";
        }
        if (HumanoidWeaponOverlay.IsMatch(sourceAssetId))
        {
            return "HUMANOID_WEAPON_OVERLAY";
        }
        return null;
    }

    /// <summary>
    /// Trimming and uppercasing make lookups case-insensitive. Path separators are rejected, and
    /// empty or whitespace-only input throws with &lt;EMPTY&gt;.
    /// </summary>
    private static string NormalizeRequiredStableId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("LAZY_ACTOR_TEMPLATE_ROUTE_MISSING:<EMPTY>");
        }
        string normalized = value.Trim().ToUpperInvariant();
        if (normalized.IndexOf('/') >= 0 || normalized.IndexOf('\\') >= 0)
        {
            throw new InvalidOperationException("LAZY_ACTOR_TEMPLATE_ROUTE_MISSING:" + normalized);
        }
        return normalized;
    }

    /// <summary>
    /// Only bare file names are accepted: GetFileName must leave the value unchanged, and any ".."
    /// is refused. For example, " rat.dfa " → RAT.DFA, while DATA/RAT.DFA throws.
    /// </summary>
    private static string NormalizeSourceAssetId(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidOperationException("LAZY_POPULATION_SOURCE_ROUTE_MISSING:<EMPTY>");
        }
        string normalized = value.Trim().ToUpperInvariant();
        if (!string.Equals(System.IO.Path.GetFileName(normalized), normalized, StringComparison.Ordinal) ||
            normalized.IndexOf("..", StringComparison.Ordinal) >= 0)
        {
            throw new InvalidOperationException("LAZY_POPULATION_SOURCE_ROUTE_MISSING:" + normalized);
        }
        return normalized;
    }

    private sealed class AcdModuleDecoder : IArenaContentDecoder<byte[]>
    {
        public static readonly AcdModuleDecoder Instance = new();
        public string Identity => "ARENA_ACD_PKLITE_NORMALIZED_MODULE_DECODER_V01";
        /// <summary>
        /// Verification happens in two stages, the packed length and hash before unpacking and the
        /// unpacked length and hash after. As a result, the table offsets are applied only to the
        /// expected image.
        /// </summary>
        public byte[] Decode(IArenaSourceSession source, ArenaContentKey key)
        {
            source.VerifyStillValid();
            ReadOnlyMemory<byte> packed = source.Open(AcdAssetId).Memory;
            if (packed.Length != PackedAcdLength || !string.Equals(Sha256(packed.Span), PackedAcdSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("DIRECT_SOURCE_ACD_PACKED_IDENTITY_MISMATCH");
            }
            byte[] module = PkliteExecutableUnpacker.Unpack(packed.Span, OriginalArenaBehaviorCompressedStartOffset).DecompressedBytes.ToArray();
            if (module.Length != UnpackedAcdLength || !string.Equals(Sha256(module), UnpackedAcdSha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("DIRECT_SOURCE_ACD_UNPACKED_IDENTITY_MISMATCH");
            }
            return module;
        }
        /// <summary>
        /// The module's size is reported as its byte length.
        /// </summary>
        public long MeasureBytes(byte[] content)
        {
            return content.Length;
        }
    }

    /// <summary>
    /// This carries the module and the normalised id from the request into ParseActor. The reported
    /// size is a fixed 512, not a measured value.
    /// </summary>
    private sealed class ActorRecordDecoder : IArenaContentDecoder<ArenaSourceActorTemplateRecordV01>
    {
        private readonly byte[] module;
        private readonly string stableId;
        public ActorRecordDecoder(byte[] module, string stableId) { this.module = module; this.stableId = stableId; }
        public string Identity => "ARENA_ACD_ACTOR_TEMPLATE_SINGLE_RECORD_DECODER_V01";
        public ArenaSourceActorTemplateRecordV01 Decode(IArenaSourceSession source, ArenaContentKey key) { source.VerifyStillValid(); return ParseActor(module, stableId); }
        public long MeasureBytes(ArenaSourceActorTemplateRecordV01 content) { return 512L; }
    }

    /// <summary>
    /// This carries the module and class id into ParseHumanoidClass and reports a fixed size of
    /// 256.
    /// </summary>
    private sealed class HumanoidClassRecordDecoder : IArenaContentDecoder<ArenaSourceHumanoidClassRecordV01>
    {
        private readonly byte[] module;
        private readonly int classId;
        public HumanoidClassRecordDecoder(byte[] module, int classId) { this.module = module; this.classId = classId; }
        public string Identity => "ARENA_ACD_HUMANOID_CLASS_SINGLE_RECORD_DECODER_V01";
        public ArenaSourceHumanoidClassRecordV01 Decode(IArenaSourceSession source, ArenaContentKey key) { source.VerifyStillValid(); return ParseHumanoidClass(module, classId); }
        public long MeasureBytes(ArenaSourceHumanoidClassRecordV01 content) { return 256L; }
    }

    /// <summary>
    /// This reads only the header of the named CFA file; the group is the one ClassifyComponent
    /// already chose.
    /// </summary>
    private sealed class ComponentRecordDecoder : IArenaContentDecoder<ArenaSourceHumanoidComponentRecordV01>
    {
        private readonly string sourceAssetId;
        private readonly string componentGroup;
        public ComponentRecordDecoder(string sourceAssetId, string componentGroup) { this.sourceAssetId = sourceAssetId; this.componentGroup = componentGroup; }
        public string Identity => "ARENA_CFA_COMPONENT_SINGLE_HEADER_DECODER_V01";
        public ArenaSourceHumanoidComponentRecordV01 Decode(IArenaSourceSession source, ArenaContentKey key)
        {
            source.VerifyStillValid();
            ReadOnlyMemory<byte> bytes = source.Open(sourceAssetId).Memory;
            // The header needs at least 10 bytes because x and y are read from bytes 6–9 as
            // little-endian unsigned 16-bit values. For example, bytes 6–7 of 0x10 0x01 give 272.
            if (bytes.Length < 10)
            {
                throw new InvalidDataException("DIRECT_SOURCE_CFA_HEADER_TRUNCATED:" + sourceAssetId);
            }
            int xOffset = bytes.Span[6] | (bytes.Span[7] << 8);
            int yOffset = bytes.Span[8] | (bytes.Span[9] << 8);
            // The record id uses the name without its extension, so 03PLTWLK.CFA →
            // ARENA-POPULATION-CFA-03PLTWLK-V01.
            string name = System.IO.Path.GetFileNameWithoutExtension(sourceAssetId);
            return new ArenaSourceHumanoidComponentRecordV01(
                "ARENA-POPULATION-CFA-" + name + "-V01",
                sourceAssetId,
                componentGroup,
                xOffset,
                yOffset);
        }
        public long MeasureBytes(ArenaSourceHumanoidComponentRecordV01 content) { return 256L; }
    }

    /// <summary>
    /// This walks NUL-terminated strings laid end to end from startOffset and skips requestedIndex
    /// of them, so index 2 returns the third string. An empty string in between still counts as an
    /// entry. The target must not be blank, and a string that runs to the end of the module throws.
    /// Count bounds only the index; it does not check that the table really holds that many
    /// strings.
    /// </summary>
    private static string ReadCStringAtIndex(byte[] module, int startOffset, int requestedIndex, int count)
    {
        if (requestedIndex < 0 || requestedIndex >= count)
        {
            throw new InvalidDataException("DIRECT_SOURCE_CSTRING_INDEX_OUT_OF_RANGE");
        }
        int offset = startOffset;
        for (int index = 0; index <= requestedIndex; index++)
        {
            RequireModuleRange(module, offset, 1, "CSTRING_START");
            int end = offset;
            while (end < module.Length && module[end] != 0)
            {
                end++;
            }
            if (end >= module.Length)
            {
                throw new InvalidDataException("DIRECT_SOURCE_CSTRING_UNTERMINATED");
            }
            if (index == requestedIndex)
            {
                string value = Encoding.ASCII.GetString(module, offset, end - offset);
                if (string.IsNullOrWhiteSpace(value))
                {
                    throw new InvalidDataException("DIRECT_SOURCE_CSTRING_EMPTY");
                }
                return value;
            }
            offset = end + 1;
        }
        // This is not reached, because the loop returns when index equals requestedIndex.
        throw new InvalidDataException("DIRECT_SOURCE_CSTRING_ROUTE_UNREACHABLE");
    }

    /// <summary>
    /// The value is little-endian, so bytes 0x2C 0x01 give 300.
    /// </summary>
    private static int ReadUInt16(byte[] bytes, int offset)
    {
        RequireModuleRange(bytes, offset, 2, "UINT16");
        return bytes[offset] | (bytes[offset + 1] << 8);
    }

    /// <summary>
    /// The test is written as offset &gt; Length − length so that offset + length cannot overflow.
    /// With 305520 bytes, a 2-byte read at 305519 fails because 305519 &gt; 305518.
    /// </summary>
    private static void RequireModuleRange(byte[] module, int offset, int length, string field)
    {
        if (offset < 0 || length < 0 || offset > module.Length - length)
        {
            throw new InvalidDataException("DIRECT_SOURCE_ACD_FIELD_OUT_OF_RANGE:" + field);
        }
    }
    private static string Sha256Ascii(string value) => Sha256(Encoding.ASCII.GetBytes(value));
    /// <summary>
    /// The hash is written as lowercase hex with no separators, the same form as the stored hash
    /// constants.
    /// </summary>
    private static string Sha256(ReadOnlySpan<byte> bytes)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(bytes.ToArray())).Replace("-", string.Empty).ToLowerInvariant();
    }
}
