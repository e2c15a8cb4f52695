using System.Security.Cryptography;
using System.Text;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.Population;
using TesArenaRemake.Foundation.PlayableRuntime;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using ArenaRebuilt.Tests.Foundation;
using Xunit;

namespace ArenaRebuilt.Tests.MapRuntime;

/// <summary>
/// A starting dungeon's monster anchor against the actor-template record the population assets
/// look up, and the player's hit roll against the combat hit rule.
/// </summary>
public sealed class AnchorAndHitChanceTests : IDisposable
{
    readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "arena-anchor-" + Guid.NewGuid().ToString("N"))).FullName;

    public void Dispose() => Directory.Delete(folder, true);

    static byte[] Tag(string name, byte[] payload)
        => Encoding.ASCII.GetBytes(name).Concat(new[] { (byte)payload.Length, (byte)(payload.Length >> 8) }).Concat(payload).ToArray();

    static byte[] Layer(string name, int[] words)
    {
        var bytes = words.SelectMany(word => new[] { (byte)word, (byte)(word >> 8) }).ToArray();
        return Tag(name, new[] { (byte)bytes.Length, (byte)(bytes.Length >> 8) }.Concat(new Type08TestEncoder().Literal(bytes).ToArray()).ToArray());
    }

    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    /// <summary>
    /// A made-up 4x4 start map (walls, a GATE.IMG exit, a start point and the RAT.DFA flat at
    /// 2,2), imported from the session, and the unpacked executable module as the content service
    /// holds it after its first decode (the real one is pinned): creature 0 is named "Rat", with
    /// health, damage and animation entries.
    /// </summary>
    [Fact]
    public void TheMonsterAnchorCarriesTheTemplateIdTheActorRecordLookupTakes()
    {
        var header = new byte[25];
        header[2] = 192; header[10] = 64; header[11] = 1; header[19] = 1; header[21] = 4; header[23] = 4;
        var map1 = new[] { 0x0202, 0x0202, 0x0202, 0x0202, 0x0202, 0, 0, 0x0303, 0x0202, 0, 0x8000, 0x0202, 0x0202, 0x0202, 0x0202, 0x0202 };
        var mif = Tag("MHDR", header).Concat(Tag("LEVL", Tag("INFO", Encoding.ASCII.GetBytes("START.INF\0"))
            .Concat(Layer("FLOR", Enumerable.Repeat(0x0100, 16).ToArray())).Concat(Layer("MAP1", map1)).ToArray())).ToArray();
        var inf = Encoding.ASCII.GetBytes("@FLOORS\r\nfloor1.img\r\n@WALLS\r\nwall.img\r\n*LEVELUP\r\ngate.img\r\n@FLATS\r\nrat.dfa\r\n");
        File.WriteAllBytes(Path.Combine(folder, "START.MIF"), mif);
        File.WriteAllBytes(Path.Combine(folder, "START.INF"), inf);
        File.WriteAllBytes(Path.Combine(folder, "GLOBAL.BSA"), new byte[2]);
        var pins = new[] { "START.MIF", "START.INF", "GLOBAL.BSA" }.ToDictionary(name => name, name => Sha(File.ReadAllBytes(Path.Combine(folder, name))));
        var session = ArenaSourceSession.Open(folder, Sha(Encoding.UTF8.GetBytes(string.Join("\n", pins.Values))), pins);
        var package = StartingDungeonNormalizedMapImporter.ImportFromSession(
            new ArenaNormalizedMapImportRequest(folder, "ARENA-MAP-TEST-0001", "START.MIF", pins["START.MIF"], pins["GLOBAL.BSA"], "START.INF", pins["START.INF"]), session);

        var module = new byte[305520];
        Encoding.ASCII.GetBytes("Rat\0").CopyTo(module, 224702);
        module[255666] = 2; module[255668] = 9;
        module[255882] = 1; module[255883] = 4;
        Encoding.ASCII.GetBytes("RAT.CFA\0").CopyTo(module, 255999);
        var content = new ArenaRuntimeContentService(session, 1 << 20);
        content.Require(new ArenaContentRequest<byte[]>(new ArenaContentKey(ArenaContentKind.RawSource, "ACD.EXE", "PKLITE_NORMALIZED_MODULE_V01"), new DecodedModule(module)));
        var records = new ArenaDirectSourcePopulationRecordProviderV01(content);

        var rat = Assert.Single(package.MonsterSpawnAnchors);
        var template = records.RequireActorTemplate(rat.EntityTemplateId);
        Assert.Equal(("CREATURE", "RAT.DFA", "RAT.CFA"), (template.ActorKind, template.SourceFlatAssetId, template.OriginalAnimationResourceIdentity));
        Assert.Equal(records.FindActorTemplateIdForSource("RAT.DFA"), rat.EntityTemplateId);
    }

    /// <summary>
    /// A level-3 player against a level-1 humanoid: chanceOne 128 + 2*5*256/100 = 153 beats the
    /// floor 3*256/100 + 51 = 58, so a roll of 152 hits and 153 misses. Each seed is the one whose
    /// first draw is that roll (low byte of the high word of seed * 7143469).
    /// </summary>
    [Theory]
    [InlineData(0x49f80000u, true)]
    [InlineData(0x999d0000u, false)]
    public void ThePlayersStrikeHitsBelowTheHitRulesThresholdAndMissesAtIt(uint seed, bool hits)
    {
        var player = new ArenaPlayerStateV01 { Position = new ArenaPoint2 { X = 0, Y = 0 } };
        var target = new ArenaActorRuntimeStateV01
        {
            Alive = true, Health = 50, Position = new ArenaPoint2 { X = 64, Y = 0 },
            HumanoidGenerationInputs = new ArenaHumanoidGenerationInputsV01(16, 1, 0, "TEST")
        };
        var attack = new ArenaPlayerAttackRuntimeV01();
        Assert.True(attack.Request(player, ArenaAttackFamilyV02.VerticalChop, "SWORD", 1, 8, 160, 16, 3, null, 1, null, null, null, 0, 0));

        var impact = Assert.Single(attack.TickMany(player, new[] { target }, 0.25f, null, new ArenaRuntimeRng(seed)));

        Assert.Equal(hits, impact.HitRollPassed);
    }

    /// <summary>
    /// A level-3 creature's blow against a level-1 monk (class 12): the monk adjustment brings
    /// chanceOne down to 153*8/256*2 = 8, so the floor 58 decides: 57 hits, 58 misses.
    /// </summary>
    [Theory]
    [InlineData(0xbbbd0000u, true)]
    [InlineData(0x0b620000u, false)]
    public void AnEnemysBlowRollsTheHitRuleAgainstAMonkPlayer(uint seed, bool hits)
    {
        var creature = new ArenaActorRuntimeStateV01 { Alive = true, Health = 10, State = ArenaAiState.AttackImpact, Position = new ArenaPoint2 { X = 64, Y = 0 } };
        var profile = new ArenaActorProfileV01 { LevelRaw = 3, DamageMinimumInclusive = 1, DamageMaximumExclusive = 4 };
        var monk = new ArenaEnemyAttackDefenseV01(1, 128, 12, new int[7], 0);

        var tick = ArenaDeterministicEnemyAiV01.Tick(creature, profile, new ArenaPoint2 { X = 0, Y = 0 }, 0.1, null, new ArenaRuntimeRng(seed), monk, false, false);

        Assert.Equal(hits, tick.Impact);
    }

    sealed class DecodedModule(byte[] module) : IArenaContentDecoder<byte[]>
    {
        public string Identity => "ARENA_ACD_PKLITE_NORMALIZED_MODULE_DECODER_V01";
        public byte[] Decode(IArenaSourceSession source, ArenaContentKey key) => module;
        public long MeasureBytes(byte[] content) => content.Length;
    }
}
