/*
 * Supplies the textures and material behind first-person hand and weapon viewmodels, spell
 * effects, arrows and combat blood. The two Bind overloads check frame-count totals, then give the
 * viewmodel and spell VFX runtimes callbacks, so frames load only when a family is first asked
 * for. Frames come either from prebuilt 320x200 PNG assets or, when the direct-source runtime is
 * active, are decoded from source image files through the PAL.COL palette. Static caches keep
 * Redguard viewmodel, bow/arrow and blood frames for the current source session identity, and
 * rebuild them once that identity changes. Failed checks throw InvalidDataException through
 * Require.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using UnityEngine;
namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;
public static class ArenaHydratedPlayerPresentationAssetsV01
{
    public const string ViewmodelRoot = "Arena/ClassicOriginal/PlayableRuntime/Viewmodels"; public const string SpellTextureRoot = "Arena/ClassicOriginal/Magic/Textures";
    /// <summary>
    /// 187 is 13 unarmed frames, five armed families of 33 and 9 arrow frames. 262 is the sum of
    /// both spell tables plus the five overlay counts, which Bind(ArenaSpellVfxRuntime) checks.
    /// </summary>
    public const int ViewmodelFrameCount = 187, SpellFrameCount = 262;
    // Combat blood: BLOODEXP.CFA, 51x44 indexed pixels through PAL.COL.
    public const string CombatBloodSource = "BLOODEXP.CFA"; public const int CombatBloodFrameCount = 5, CombatBloodWidth = 51, CombatBloodHeight = 44;
    /// <summary>
    /// Indexed by spell family index, so the order must match
    /// ArenaSpellPresentationAuthorityV01.FamilyCodes. The projectile entries sum to 68 and the
    /// explosion entries to 149.
    /// </summary>
    static readonly int[] SpellProjectileFrameCounts = { 10, 5, 5, 4, 5, 5, 5, 5, 5, 5, 5, 9 };
    static readonly int[] SpellExplosionFrameCounts = { 12, 12, 16, 10, 14, 12, 14, 14, 12, 9, 12, 12 };
    /// <summary>
    /// These blood frames are reused only while the stored session equals the current source
    /// session and the array holds exactly CombatBloodFrameCount textures.
    /// </summary>
    static UnityEngine.Texture2D[] combatBloodFrames = Array.Empty<UnityEngine.Texture2D>(); static string combatBloodSourceSession = "";
    static string racialViewmodelSession = "";
    /// <summary>
    /// Redguard frames are cached per sex and family and are cleared when the source session
    /// changes.
    /// </summary>
    static readonly Dictionary<(bool Female, string Family), UnityEngine.Texture2D[]> racialViewmodels = new();
    /// <summary>
    /// bowSourceFrames holds the first-person ARROWHLF.CFA frames and arrowSourceFrames the
    /// ARROW02.CFA frames. An empty array means the set has not been loaded for this session.
    /// </summary>
    static string arrowSourceSession = ""; static UnityEngine.Texture2D[] bowSourceFrames = Array.Empty<UnityEngine.Texture2D>(), arrowSourceFrames = Array.Empty<UnityEngine.Texture2D>();
    public static void Bind(ArenaFirstPersonViewmodelRuntime runtime)
    {
        if (runtime == null) throw new ArgumentNullException(nameof(runtime));
        // 13 + 5 × 33 + 9 = 187, so changing a family's frame count without changing
        // ViewmodelFrameCount fails here.
        Require(ViewmodelFrameCount == 13 + 33 + 33 + 33 + 33 + 33 + 9, "HYDRATED_VIEWMODEL_FRAME_DENOMINATOR_MISMATCH");
        // Every eager frame array is emptied, so all families come from the lazy provider bound
        // next.
        runtime.UnarmedFrames = Array.Empty<UnityEngine.Texture2D>(); runtime.StaffFrames = Array.Empty<UnityEngine.Texture2D>(); runtime.SwordFrames = Array.Empty<UnityEngine.Texture2D>(); runtime.AxeFrames = Array.Empty<UnityEngine.Texture2D>(); runtime.MaceFrames = Array.Empty<UnityEngine.Texture2D>(); runtime.HammerFrames = Array.Empty<UnityEngine.Texture2D>(); runtime.ArrowFrames = Array.Empty<UnityEngine.Texture2D>(); runtime.BowFrames = Array.Empty<UnityEngine.Texture2D>();
        runtime.BindLazyHydratedFamilyProvider(LoadViewmodelFamily);
    }
    public static void Bind(ArenaSpellVfxRuntime runtime)
    {
        if (runtime == null) throw new ArgumentNullException(nameof(runtime));
        // Both tables need one entry per family code. Their sums (68 + 149) plus the overlay
        // counts 8, 9, 9, 5 and 14 used in LoadSpellOverlay must equal 262.
        Require(SpellProjectileFrameCounts.Length == TesArenaRemake.Foundation.RpgSystems.ArenaSpellPresentationAuthorityV01.FamilyCodes.Count &&
            SpellExplosionFrameCounts.Length == TesArenaRemake.Foundation.RpgSystems.ArenaSpellPresentationAuthorityV01.FamilyCodes.Count &&
            SpellProjectileFrameCounts.Sum() + SpellExplosionFrameCounts.Sum() + 8 + 9 + 9 + 5 + 14 == SpellFrameCount,
            "HYDRATED_SPELL_FRAME_DENOMINATOR_MISMATCH");
        runtime.BindLazyHydratedAssetProviders(LoadSpellFamily, LoadSpellOverlay, BuildSpellWorldMaterial);
    }

    public static UnityEngine.Texture2D[] RacialViewmodelFrames(string familyIdentity, bool female, int raceId, UnityEngine.Texture2D[] original)
    { // Redguard hands take palette indices 224-239 from the character body palette.
        // Any race other than 1, the ARROWS and BOW families, and an inactive direct source all
        // get the caller's frames back unchanged.
        if (raceId != 1 || familyIdentity == "ARROWS" || familyIdentity == "BOW" || !ArenaDirectSourceRuntimeV01.Active) return original;
        string session = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
        // On a new session every cached Redguard texture is destroyed before the dictionary is
        // cleared, so no stale GPU textures remain.
        if (!string.Equals(racialViewmodelSession, session, StringComparison.Ordinal))
        { foreach (UnityEngine.Texture2D[] cached in racialViewmodels.Values) foreach (UnityEngine.Texture2D cachedFrame in cached) UnityEngine.Object.Destroy(cachedFrame); racialViewmodels.Clear(); racialViewmodelSession = session; }
        string family = familyIdentity == "BOW" ? "UNARMED" : familyIdentity;
        var key = (female, family); if (racialViewmodels.TryGetValue(key, out UnityEngine.Texture2D[] existing)) return existing;
        string weapon = ViewmodelSourceMember(family);
        var provider = ArenaFileProvider.Open(ArenaDirectSourceRuntimeV01.ExternalSourceRoot);
        var frames = ArenaRuntimeVisualCodecsV01.Decode(weapon, provider.ReadAllBytes(weapon).Bytes);
        string bodyName = female ? "CHRBKF01.IMG" : "CHARBK01.IMG";
        // The body palette comes from the first frame of the sex-specific body image and must be
        // 256 RGB triples (768 bytes).
        byte[] bodyPalette = ArenaRuntimeVisualCodecsV01.Decode(bodyName, provider.ReadAllBytes(bodyName).Bytes).Frames[0].PaletteRgb;
        byte[] weaponPalette = ArenaRuntimeVisualCodecsV01.DecodeColPalette(provider.ReadAllBytes("PAL.COL").Bytes);
        // The recoloured set must have as many frames as the original, because callers swap one
        // set for the other.
        Require(bodyPalette != null && bodyPalette.Length == 768 && frames.Frames.Count == original.Length, "RACIAL_VIEWMODEL_SOURCE_INVALID");
        // A palette whose largest value is at most 63 is taken as 6-bit and scaled by 4, so 63
        // becomes 252.
        if (weaponPalette.Max() <= 63) for (int i = 0; i < weaponPalette.Length; i++) weaponPalette[i] = (byte)Math.Min(255, weaponPalette[i] * 4);
        var textures = new UnityEngine.Texture2D[frames.Frames.Count];
        for (int index = 0; index < textures.Length; index++)
        { var source = frames.Frames[index]; var pixels = new UnityEngine.Color32[320 * 200];
            for (int y = 0; y < source.Height; y++) for (int x = 0; x < source.Width; x++)
            { int ax = x + source.XOffset, ay = y + source.YOffset; if ((uint)ax >= 320 || (uint)ay >= 200) continue; int i = source.Indices[y * source.Width + x]; if (i == 0) continue;
              // Indices 224–239 read body palette entries 144–159. For example, index 230 reads
              // entry 150 at byte 450. Rows are flipped because Unity textures start at the
              // bottom, so source row 0 lands in row 199.
              byte[] palette = i >= 224 && i <= 239 ? bodyPalette : weaponPalette; int p = (i >= 224 && i <= 239 ? 144 + i - 224 : i) * 3; pixels[(199 - ay) * 320 + ax] = new UnityEngine.Color32(palette[p], palette[p + 1], palette[p + 2], 255); }
            var texture = new UnityEngine.Texture2D(320, 200, UnityEngine.TextureFormat.RGBA32, false) { name = $"ARENA_SOURCE_REDGUARD_{family}_{index:D2}", filterMode = UnityEngine.FilterMode.Point, wrapMode = UnityEngine.TextureWrapMode.Clamp, hideFlags = UnityEngine.HideFlags.DontSave };
            // Apply(false, true) uploads without mipmaps and marks the texture no longer readable,
            // so its pixels cannot be read back afterwards.
            texture.SetPixels32(pixels); texture.Apply(false, true); textures[index] = texture; }
        racialViewmodels.Add(key, textures); return textures;
    }
    /// <summary>The source CIF of a hand or weapon family; its frames are the family's frames in order.</summary>
    internal static string ViewmodelSourceMember(string family) => family switch { "UNARMED" => "HAND.CIF", "STAFF" => "STAFF.CIF", "SWORD" => "SWORD.CIF", "AXE" => "AXE.CIF", "MACE" => "MACE.CIF", "HAMMER" => "HAMMER.CIF", _ => throw new InvalidDataException("RACIAL_VIEWMODEL_FAMILY_UNOWNED:" + family) };
    /// <summary>
    /// BOW frames always come from the decoded ARROWHLF.CFA, so asking for them throws when the
    /// direct source is inactive. Other families map to a folder name and a frame count.
    /// </summary>
    static UnityEngine.Texture2D[] LoadViewmodelFamily(string familyIdentity)
    {
        if (familyIdentity == "BOW") return LoadOriginalArrowFrames(true);
        var (folder, count) = familyIdentity switch
        { "UNARMED" => ("unarmed", 13), "STAFF" => ("staff", 33), "SWORD" => ("sword", 33), "AXE" => ("axe", 33), "MACE" => ("mace", 33), "HAMMER" => ("hammer", 33), "ARROWS" => ("arrows", 9), _ => throw new InvalidDataException("HYDRATED_VIEWMODEL_FAMILY_UNOWNED:" + familyIdentity) };
        // With a direct source, the same file names without the "Assets/" prefix go through the
        // source texture cache. The whole set must have the expected count and be 320x200.
        if (ArenaDirectSourceRuntimeV01.Active) { var direct = ArenaSourcePresentationTextureCacheV01.Load(Enumerable.Range(0, count).Select(index => $"{ViewmodelRoot}/{folder}/{folder}_{index:D2}_logical_320x200.png").ToArray(), UnityEngine.TextureWrapMode.Clamp); Require(direct.Length == count && direct.All(texture => texture.width == 320 && texture.height == 200), "HYDRATED_VIEWMODEL_DIMENSIONS_MISMATCH:" + folder); return direct; }
        var textures = new UnityEngine.Texture2D[count];
        for (int index = 0; index < count; index++)
        {
            // For example, SWORD index 7 loads ".../sword/sword_07_logical_320x200.png".
            var texture = ArenaHydratedMapAssetsV01.LoadPngAsset($"Assets/{ViewmodelRoot}/{folder}/{folder}_{index:D2}_logical_320x200.png", UnityEngine.TextureWrapMode.Clamp);
            Require(texture.width == 320 && texture.height == 200, "HYDRATED_VIEWMODEL_DIMENSIONS_MISMATCH:" + folder + ":" + index);
            textures[index] = texture;
        }
        return textures;
    }
    static ArenaSpellVfxFamilyBindingV01 LoadSpellFamily(int familyIndex)
    {
        // The index is checked before it is used in FamilyCodes and both frame-count tables.
        if (familyIndex < 0 || familyIndex >= TesArenaRemake.Foundation.RpgSystems.ArenaSpellPresentationAuthorityV01.FamilyCodes.Count)
            throw new InvalidDataException("HYDRATED_SPELL_FAMILY_INDEX_INVALID:" + familyIndex);
        string code = TesArenaRemake.Foundation.RpgSystems.ArenaSpellPresentationAuthorityV01.FamilyCodes[familyIndex];
        // Projectile and explosion frames load from separate folders under the family code, with
        // the "FX_" and "EXP_" prefixes.
        return new ArenaSpellVfxFamilyBindingV01 { FamilyCode = code, ProjectileFrames = LoadSpellFrames(SpellTextureRoot + "/Projectiles/" + code, "FX_" + code + "_", SpellProjectileFrameCounts[familyIndex]), ExplosionFrames = LoadSpellFrames(SpellTextureRoot + "/Explosions/" + code, "EXP_" + code + "_", SpellExplosionFrameCounts[familyIndex]) };
    }
    static ArenaSpellOverlayBindingV01 LoadSpellOverlay(TesArenaRemake.Foundation.RpgSystems.ArenaSpellElementV01 element)
    {
        // Poison overlays use the ACID folder. Any element not listed throws.
        var (code, count) = element switch
        { TesArenaRemake.Foundation.RpgSystems.ArenaSpellElementV01.Fire => ("FIRE", 8), TesArenaRemake.Foundation.RpgSystems.ArenaSpellElementV01.Ice => ("ICE", 9), TesArenaRemake.Foundation.RpgSystems.ArenaSpellElementV01.Poison => ("ACID", 9), TesArenaRemake.Foundation.RpgSystems.ArenaSpellElementV01.Shock => ("SHOCK", 5), TesArenaRemake.Foundation.RpgSystems.ArenaSpellElementV01.Magic => ("MAGIC", 14), _ => throw new InvalidDataException("HYDRATED_SPELL_OVERLAY_UNOWNED:" + element) };
        var textures = LoadSpellFrames(SpellTextureRoot + "/PlayerOverlays/" + code, code + "_", count);
        var geometry = TesArenaRemake.Foundation.RpgSystems.ArenaSpellPresentationAuthorityV01.OverlayGeometry(element);
        // Each overlay frame must match the width and height the authority gives for that element.
        Require(textures.All(frame => frame.width == geometry.Width && frame.height == geometry.Height), "HYDRATED_SPELL_OVERLAY_DIMENSIONS_MISMATCH:" + element);
        return new ArenaSpellOverlayBindingV01 { Element = element, Frames = textures };
    }
    static UnityEngine.Material BuildSpellWorldMaterial(UnityEngine.Texture2D seedTexture)
    {
        if (seedTexture == null) throw new InvalidDataException("HYDRATED_SPELL_WORLD_MATERIAL_SEED_REQUIRED");
        var profile = ArenaHydratedMapAssetsV01.LoadPresentationProfileOrResource() ?? throw new InvalidOperationException("HYDRATED_SPELL_PRESENTATION_PROFILE_REQUIRED");
        var material = ArenaHydratedMapAssetsV01.CreateClassicMaterial("TES Arena/Classic Distance Lit Cutout", seedTexture, profile, "ArenaSpellVfxSourceCutout_Hydrated", true);
        // Unity's alpha-test queue is 2450, so 2451 draws spell cutouts just after ordinary
        // alpha-tested geometry.
        material.renderQueue = 2451;
        return material;
    }
    /// <summary>
    /// Decodes bow frames (firstPerson, 2 frames from ARROWHLF.CFA, placed on a 320x200 canvas) or
    /// world arrow frames (6 frames from ARROW02.CFA, at native size), cached per source session.
    /// </summary>
    public static UnityEngine.Texture2D[] LoadOriginalArrowFrames(bool firstPerson)
    {
        if (!ArenaDirectSourceRuntimeV01.Active) throw new InvalidOperationException("ARROW_DIRECT_SOURCE_REQUIRED");
        string session = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
        // A session change destroys both cached sets and empties them, so the next call decodes
        // fresh frames.
        if (!string.Equals(arrowSourceSession, session, StringComparison.Ordinal))
        { foreach (var texture in bowSourceFrames.Concat(arrowSourceFrames)) UnityEngine.Object.Destroy(texture); bowSourceFrames = arrowSourceFrames = Array.Empty<UnityEngine.Texture2D>(); arrowSourceSession = session; }
        var existing = firstPerson ? bowSourceFrames : arrowSourceFrames; if (existing.Length > 0) return existing;
        string name = firstPerson ? "ARROWHLF.CFA" : "ARROW02.CFA";
        var provider = ArenaFileProvider.Open(ArenaDirectSourceRuntimeV01.ExternalSourceRoot);
        var frames = ArenaRuntimeVisualCodecsV01.Decode(name, provider.ReadAllBytes(name).Bytes);
        Require(frames.Frames.Count == (firstPerson ? 2 : 6), "ARROW_SOURCE_FRAME_COUNT_INVALID");
        byte[] palette = ArenaRuntimeVisualCodecsV01.DecodeColPalette(provider.ReadAllBytes("PAL.COL").Bytes);
        // The same 6-bit palette scaling as the Redguard path: a value of 63 becomes 252.
        if (palette.Max() <= 63) for (int i = 0; i < palette.Length; i++) palette[i] = (byte)Math.Min(255, palette[i] * 4);
        var textures = new UnityEngine.Texture2D[frames.Frames.Count];
        for (int index = 0; index < textures.Length; index++)
        {
            var frame = frames.Frames[index];
            int width = firstPerson ? 320 : frame.Width, height = firstPerson ? 200 : frame.Height;
            var pixels = new UnityEngine.Color32[width * height];
            for (int y = 0; y < frame.Height; y++) for (int x = 0; x < frame.Width; x++)
            {
                // Frame offsets apply only on the first-person canvas. World arrow frames start at
                // their own origin.
                int dx = x + (firstPerson ? frame.XOffset : 0), dy = y + (firstPerson ? frame.YOffset : 0);
                if ((uint)dx >= width || (uint)dy >= height) continue;
                int i = frame.Indices[y * frame.Width + x]; int p = i * 3;
                // Index 0 still writes its palette colour but with alpha 0, and every other index
                // is opaque. Rows are flipped, so dy 0 lands in row height - 1.
                pixels[(height - 1 - dy) * width + dx] = new UnityEngine.Color32(palette[p], palette[p + 1], palette[p + 2], i == 0 ? (byte)0 : (byte)255);
            }
            var texture = new UnityEngine.Texture2D(width, height, UnityEngine.TextureFormat.RGBA32, false) { name = name + ":" + index, filterMode = UnityEngine.FilterMode.Point, wrapMode = UnityEngine.TextureWrapMode.Clamp };
            texture.SetPixels32(pixels); texture.Apply(false, true); textures[index] = texture;
        }
        if (firstPerson) bowSourceFrames = textures; else arrowSourceFrames = textures;
        return textures;
    }
    public static UnityEngine.Texture2D[] LoadCombatBloodFrames()
    {
        if (!ArenaDirectSourceRuntimeV01.Active) throw new InvalidOperationException("COMBAT_BLOOD_DIRECT_SOURCE_REQUIRED");
        string session = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
        // The cached frames are returned only when all five exist and came from the current
        // session. Otherwise the whole set is decoded again.
        if (combatBloodFrames.Length == CombatBloodFrameCount && string.Equals(combatBloodSourceSession, session, StringComparison.Ordinal)) return combatBloodFrames;
        var provider = ArenaFileProvider.Open(ArenaDirectSourceRuntimeV01.ExternalSourceRoot);
        var visual = ArenaRuntimeVisualCodecsV01.Decode(CombatBloodSource, provider.ReadAllBytes(CombatBloodSource).Bytes);
        byte[] palette = ArenaRuntimeVisualCodecsV01.DecodeColPalette(provider.ReadAllBytes("PAL.COL").Bytes);
        if (palette.Max() <= 63) for (int i = 0; i < palette.Length; i++) palette[i]=(byte)Math.Min(255,palette[i]*4);
        // Every frame must be 51x44 with 2244 indices and must flag index 0 as transparent, so the
        // fixed loops below stay in range.
        Require(visual.Frames.Count==CombatBloodFrameCount && visual.Frames.All(frame=>frame.Width==CombatBloodWidth && frame.Height==CombatBloodHeight && frame.Indices.Length==CombatBloodWidth*CombatBloodHeight && frame.DefaultIndexZeroTransparent),"COMBAT_BLOOD_SOURCE_GEOMETRY_MISMATCH");
        var textures = new UnityEngine.Texture2D[CombatBloodFrameCount];
        for (int index = 0; index < textures.Length; index++)
        {
            var frame = visual.Frames[index]; var pixels = new UnityEngine.Color32[CombatBloodWidth * CombatBloodHeight];
            for (int y = 0; y < CombatBloodHeight; y++) for (int x = 0; x < CombatBloodWidth; x++)
            { var val = frame.Indices[y * CombatBloodWidth + x]; int p = val * 3; pixels[(CombatBloodHeight - 1 - y) * CombatBloodWidth + x] = new UnityEngine.Color32(palette[p], palette[p + 1], palette[p + 2], val == 0 ? (byte)0 : (byte)255); }
            var texture = new UnityEngine.Texture2D(CombatBloodWidth, CombatBloodHeight, UnityEngine.TextureFormat.RGBA32, false) { name = "ARENA_COMBAT_BLOOD_SOURCE_FRAME_" + index.ToString("D2"), filterMode = UnityEngine.FilterMode.Point, wrapMode = UnityEngine.TextureWrapMode.Clamp };
            texture.SetPixels32(pixels); texture.Apply(false, true); textures[index] = texture;
        }
        // The session is stored only after all frames are built, so a throw partway leaves the
        // previous cache state.
        combatBloodFrames = textures; combatBloodSourceSession = session;
        return combatBloodFrames;
    }
    /// <summary>
    /// Loads a fixed number of frames named prefix + "frame" + three digits. For example, prefix
    /// "EXP_" + code + "_" and index 5 gives "EXP_&lt;code&gt;_frame005.png" under Assets/.
    /// </summary>
    static UnityEngine.Texture2D[] LoadSpellFrames(string relativeFolder, string prefix, int expectedCount)
    {
        Require(expectedCount > 0, "HYDRATED_SPELL_FRAME_COUNT_INVALID:" + relativeFolder);
        var textures = new UnityEngine.Texture2D[expectedCount];
        for (int index = 0; index < expectedCount; index++)
        { string source=$"Assets/{relativeFolder}/{prefix}frame{index:D3}.png"; textures[index] = ArenaHydratedMapAssetsV01.LoadPngAsset(source, UnityEngine.TextureWrapMode.Clamp); }
        // A single missing frame rejects the whole family rather than returning a partial
        // animation.
        Require(textures.All(frame => frame != null), "HYDRATED_SPELL_FRAME_FAMILY_INVALID:" + relativeFolder);
        return textures;
    }
    /// <summary>
    /// Every validation in this class goes through here, so failures surface as
    /// InvalidDataException carrying the given code.
    /// </summary>
    static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
}
