using System.Security.Cryptography;
using System.Text;
using ArenaRebuilt.GameHost;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.UnityPrototype.DevRoom.MapImport;
using TesArenaRemake.UnityPrototype.GameStart;
using TesArenaRemake.UnityPrototype.WorldRuntime;
using UnityEngine;
using Object = UnityEngine.Object;
using Xunit;

namespace ArenaRebuilt.Tests.GameStart;

/// <summary>
/// The game's first scene as the host builds it, started behind the gate: the test puts the
/// runtime in the state a verified launch leaves (made-up original files, cache and identity;
/// the gate itself is never run) and then drives frames through the stand-in.
/// </summary>
[Collection("Unity stand-in")]
public sealed class FirstSceneTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "arena-first-scene-" + Guid.NewGuid().ToString("N"));

    public FirstSceneTests()
    {
        StandInPlayerLoop.Reset();
        Input.StandInReset();
        var install = Path.Combine(folder, "install");
        StandInPlayerLoop.DataPath = Path.Combine(install, "Arena Rebuilt Game_Data");
        StandInPlayerLoop.StreamingAssetsPath = Path.Combine(StandInPlayerLoop.DataPath, "StreamingAssets");
        StandInPlayerLoop.PersistentDataPath = Path.Combine(folder, "persistent");
        StandInPlayerLoop.IsBatchMode = true;
        Directory.CreateDirectory(StandInPlayerLoop.StreamingAssetsPath);

        // What the gate leaves on success, built from the test's own made-up folders.
        var source = Directory.CreateDirectory(Path.Combine(folder, "ARENA")).FullName;
        var cache = Directory.CreateDirectory(Path.Combine(folder, "cache")).FullName;
        File.WriteAllBytes(Path.Combine(source, "START.MIF"), Encoding.ASCII.GetBytes("made-up start map"));
        File.WriteAllBytes(Path.Combine(source, "ACD.EXE"), Encoding.ASCII.GetBytes("made-up executable"));
        // The world palette (an 8-byte head, then 6-bit colours; index 5 is 10, 20, 30) and the
        // hands: HAND.CIF's 13 frames, frame n a 2x1 strip of indices 0 and 5 at x 10 + n, y 20.
        var palette = new byte[776];
        new byte[] { 10, 20, 30 }.CopyTo(palette, 8 + 5 * 3);
        File.WriteAllBytes(Path.Combine(source, "GLOBAL.BSA"), OneEntryArchive("PAL.COL", palette));
        File.WriteAllBytes(Path.Combine(source, "HAND.CIF"), Enumerable.Range(0, 13)
            .SelectMany(frame => new byte[] { (byte)(10 + frame), 0, 20, 0, 2, 0, 1, 0, 0, 0, 2, 0, 0, 5 }).ToArray());
        var pins = new[] { "START.MIF", "GLOBAL.BSA", "ACD.EXE" }
            .ToDictionary(name => name, name => Sha256(File.ReadAllBytes(Path.Combine(source, name))));
        var identity = Sha256(Encoding.UTF8.GetBytes(string.Join("\n", pins.Values)));
        var session = ArenaSourceSession.Open(source, identity, pins);
        // The launch's derived content in the on-demand cache: the two item registries (one made-up item, no loot).
        var resources = Directory.CreateDirectory(Path.Combine(cache, "Hydrated", "Assets", "ItemRuntime", "Resources")).FullName;
        File.WriteAllText(Path.Combine(resources, "ARENA_ITEM_DEFINITION_REGISTRY_V01.json"), "{\"registry_id\":\"ARENA_ITEM_DEFINITION_REGISTRY_V01\",\"records\":[{\"item_definition_id\":\"TEST-TUNIC\",\"source_name\":\"Tunic\",\"item_family\":\"Clothing\",\"equipment_slot\":\"Torso\",\"maximum_quantity\":1}]}");
        File.WriteAllText(Path.Combine(resources, "ARENA_CREATURE_LOOT_PROFILE_REGISTRY_V01.json"), "{\"registry_id\":\"ARENA_CREATURE_LOOT_PROFILE_REGISTRY_V01\",\"profiles\":[]}");
        // The travel map's data: no provinces, and an all-zero 320x200 terrain.
        var classicUi = Directory.CreateDirectory(Path.Combine(cache, "Hydrated", "Assets", "GameStart", "ClassicOriginal", "Resources", "ArenaClassicUI")).FullName;
        File.WriteAllText(Path.Combine(classicUi, "ARENA_WORLD_LOCATION_REGISTRY_V02.json"), "{\"provinces\":[],\"locations\":[]}");
        File.WriteAllBytes(Path.Combine(classicUi, "TERRAIN.IMG.bytes"), new byte[320 * 200]);
        WriteClassicRendererContent(classicUi, Path.Combine(cache, "Hydrated", "Groups"));
        // Spell family 00's frames (10 in flight, 12 bursting) and the profile its world material reads.
        var png = Convert.FromBase64String(OnePixelPng);
        foreach (var (folder, prefix, count) in new[] { ("Projectiles", "FX_00_", 10), ("Explosions", "EXP_00_", 12) })
        {
            var frames = Directory.CreateDirectory(Path.Combine(cache, "Hydrated", "Assets", "Arena", "ClassicOriginal", "Magic", "Textures", folder, "00")).FullName;
            for (var index = 0; index < count; index++) File.WriteAllBytes(Path.Combine(frames, $"{prefix}frame{index:D3}.png"), png);
        }
        Resources.StandInPut(ArenaHydratedMapAssetsV01.PresentationProfileResource, ScriptableObject.CreateInstance<ArenaMapPresentationProfileV01>());
        ArenaRuntimeContentRootV01.ActivateOnDemandCache(cache);
        ArenaDirectSourceRuntimeV01.Activate(identity, source, cache, session,
            new ArenaRuntimeContentService(session, 1 << 20), null, null, ArenaFileProvider.Open(source));
        ArenaPublicRuntimeBootGuardV01.MarkReady();
    }

    public void Dispose()
    {
        StandInPlayerLoop.Shutdown();
        StandInPlayerLoop.Reset();
        Input.StandInReset();
        Event.current = null;
        Directory.Delete(folder, true);
    }

    [Fact]
    public void TheFirstSceneWakesBehindTheGateReachesTheShellsFirstScreenAnswersAKeyPressAndHoldsTheViewmodelAndSpellEffects()
    {
        var shell = ArenaFirstSceneV01.Build();
        for (var frame = 0; frame < 3; frame++) StandInPlayerLoop.Tick(1f / 60f);

        Assert.Equal(ArenaGameStartScreenV01.Intro, shell.ScreenState);
        Assert.Equal("LOCALLY HYDRATED ARENA CONTENT VERIFIED", shell.Status);
        Assert.Same(Object.FindAnyObjectByType<ArenaProductionMapLoaderV01>(), shell.MapLoader);
        Assert.True(shell.LauncherVisible);

        // The launcher answers the keyboard: Tab focuses its first button (DISPLAY), Return opens that page.
        Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.Tab };
        StandInPlayerLoop.Tick(1f / 60f);
        Event.current = new Event { type = EventType.KeyDown, keyCode = KeyCode.Return };
        StandInPlayerLoop.Tick(1f / 60f);

        Assert.Equal("DISPLAY", shell.Status);
        Assert.Equal(ArenaGameStartScreenV01.Intro, shell.ScreenState);

        // The loader object's children: the viewmodel and the spell effects, found by the playable controller.
        var playable = shell.MapLoader.PlayableController;
        var loaderObject = shell.MapLoader;
        Assert.Same(loaderObject.GetComponentInChildren<ArenaFirstPersonViewmodelRuntime>(), playable.Viewmodel);
        Assert.Same(loaderObject.GetComponentInChildren<ArenaSpellVfxRuntime>(), playable.SpellVfx);
        Assert.NotNull(playable.Viewmodel);
        Assert.NotNull(playable.SpellVfx);

        // Start asked for the hands: frame 3 holds index 5 (6-bit 10, 20, 30) at x 14, y 20
        // (texture row 179), and index 0 beside it stays clear.
        var hands = playable.Viewmodel.UnarmedFrames;
        Assert.Equal(13, hands.Length);
        var pixels = hands[3].GetPixels32();
        Assert.Equal(new Color32(40, 80, 120, 255), pixels[179 * 320 + 14]);
        Assert.Equal(0, pixels[179 * 320 + 13].a);

        var camera = Camera.main.transform;
        Assert.True(playable.SpellVfx.LaunchProjectile(0, camera.position, camera.forward, 12f, camera.root, _ => { }));
        Assert.Equal(1, playable.SpellVfx.ActiveWorldVfxCount);
        Assert.False(playable.SpellVfx.LaunchProjectile(-1, camera.position, camera.forward, 12f, camera.root, _ => { }));
        Assert.Equal(1, playable.SpellVfx.ActiveWorldVfxCount);
    }

    // What the classic renderer reads, made up in the sizes its loaders check: nine bitmap fonts
    // (height byte, 94 widths, 100 glyphs of 16-bit rows), the race masks, palettes and small
    // indexed images, the loot pop-up with its header (x 56, y 10, 200x100), the cursor and the
    // launcher's backdrop (a 1x1 PNG, listed in its UI source group), and the five water frames
    // of the presentation catalog, which a built project keeps in Resources.
    private static void WriteClassicRendererContent(string classicUi, string groups)
    {
        var font = new byte[95 + 100 * 8 * 2];
        Array.Fill(font, (byte)4, 1, 94);
        font[0] = 8;
        foreach (var id in new[] { "ARENAFNT", "CHARFNT", "FONT4", "FONT_A", "FONT_B", "FONT_C", "FONT_D", "FONT_S", "TEENYFNT" })
            File.WriteAllBytes(Path.Combine(classicUi, id + ".DAT.bytes"), font);
        var dither = new byte[800];
        Array.Fill(dither, (byte)1);
        File.WriteAllBytes(Path.Combine(classicUi, "DITHER.IMG.bytes"), dither);
        var popup = new byte[12 + 200 * 100];
        new byte[] { 56, 0, 10, 0, 200, 0, 100, 0 }.CopyTo(popup, 0);
        File.WriteAllBytes(Path.Combine(classicUi, "NEWPOP.IMG.bytes"), popup);
        foreach (var (name, length) in new[] { ("TAMRIEL.MNU", 42000), ("PARCH.CIF", 3600), ("STARTGAM.MNU", 12 + 768),
            ("PAL.COL", 776), ("COMPASS.IMG", 658), ("SLIDER.IMG", 2023), ("ARENARW.IMG", 256) })
            File.WriteAllBytes(Path.Combine(classicUi, name + ".bytes"), new byte[length]);
        var png = Convert.FromBase64String(OnePixelPng);
        File.WriteAllBytes(Path.Combine(classicUi, "ARENARW__texture-v2-4a562cce7e990098.png"), png);
        File.WriteAllBytes(Path.Combine(classicUi, "MENUSCRN.png"), png);
        Directory.CreateDirectory(Path.Combine(groups, "UI_SOURCE"));
        File.WriteAllText(Path.Combine(groups, "UI_SOURCE", "MENUSCRN.keys"), ArenaHydratedGameStartAssetsV01.ClassicUiAssetRoot + "/MENUSCRN.png\n");
        var catalog = ScriptableObject.CreateInstance<ArenaPresentationAssetCatalogV01>();
        catalog.WaterFrames = Enumerable.Range(0, 5).Select(_ => new Texture2D(320, 100)).ToArray();
        Resources.StandInPut(ArenaHydratedMapAssetsV01.PresentationCatalogResource, catalog);
    }

    private const string OnePixelPng = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg==";

    // GLOBAL.BSA's layout: entry count, the entries' bytes, then 18-byte rows (name, two unused
    // bytes, length).
    private static byte[] OneEntryArchive(string name, byte[] bytes)
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write((ushort)1);
        writer.Write(bytes);
        var row = new byte[12];
        Encoding.ASCII.GetBytes(name).CopyTo(row, 0);
        writer.Write(row);
        writer.Write((ushort)0);
        writer.Write((uint)bytes.Length);
        writer.Flush();
        return stream.ToArray();
    }

    private static string Sha256(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
