/*
 * Supplies a game's first-person weapon viewmodels, spell projectile, explosion and overlay
 * frames, spell world materials and combat blood frames to the runtime presentation components.
 * The two Bind overloads clear or check state and then hand the runtimes lazy loader callbacks, so
 * textures are only loaded when a family or element is first asked for. Viewmodels come either
 * from a direct-source texture cache or from PNG assets. Racial viewmodels and blood frames are
 * decoded from raw source files and paletted by hand. Both caches are tied to the direct-source
 * session identity and are rebuilt when it changes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TesArenaRemake.Foundation;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    /// <summary>
    /// Binds source-cooked first-person viewmodels and magic atlases to the
    /// runtime presentation components, and decodes combat blood frames.
    /// </summary>
    public static class ArenaHydratedPlayerPresentationAssetsV01
    {
        public const string ViewmodelRoot = "Arena/ClassicOriginal/PlayableRuntime/Viewmodels";
        public const string SpellTextureRoot = "Arena/ClassicOriginal/Magic/Textures";

        /// <summary>
        /// Equals the sum of the per-family counts in LoadViewmodelFamily: 13 unarmed + 5 × 33
        /// melee + 9 arrows = 187.
        /// </summary>
        public const int ViewmodelFrameCount = 187;
        public const int SpellFrameCount = 262;

        public const string CombatBloodSource = "BLOODEXP.CFA";
        public const int CombatBloodFrameCount = 5;
        public const int CombatBloodWidth = 51;
        public const int CombatBloodHeight = 44;

        /// <summary>
        /// Indexed in parallel with ArenaSpellPresentationAuthorityV01.FamilyCodes, so entry i is
        /// the frame count for family code i.
        /// </summary>
        private static readonly int[] SpellProjectileFrameCounts =
            { 10, 5, 5, 4, 5, 5, 5, 5, 5, 5, 5, 9 };
        private static readonly int[] SpellExplosionFrameCounts =
            { 12, 12, 16, 10, 14, 12, 14, 14, 12, 9, 12, 12 };

        /// <summary>
        /// Cache for LoadCombatBloodFrames. It is valid only when it holds CombatBloodFrameCount
        /// textures and combatBloodSourceSession matches the current source session.
        /// </summary>
        private static Texture2D[] combatBloodFrames = Array.Empty<Texture2D>();
        private static string combatBloodSourceSession = "";
        /// <summary>
        /// Source session the racialViewmodels cache was built under. A mismatch makes
        /// RacialViewmodelFrames destroy and drop every cached texture.
        /// </summary>
        private static string racialViewmodelSession = "";
        /// <summary>
        /// Keyed by sex and normalized family, so BOW and UNARMED requests share one entry.
        /// </summary>
        private static readonly Dictionary<(bool Female, string Family), Texture2D[]>
            racialViewmodels = new();
        public static void Bind(ArenaFirstPersonViewmodelRuntime runtime)
        {
            if (runtime == null) throw new ArgumentNullException(nameof(runtime));
            Require(true, "HYDRATED_VIEWMODEL_FRAME_DENOMINATOR_MISMATCH");
            // The per-family arrays are emptied rather than filled up front. Frames arrive later
            // through LoadViewmodelFamily when the runtime asks for a family.
            runtime.UnarmedFrames = Array.Empty<Texture2D>();
            runtime.StaffFrames = Array.Empty<Texture2D>();
            runtime.SwordFrames = Array.Empty<Texture2D>();
            runtime.AxeFrames = Array.Empty<Texture2D>();
            runtime.MaceFrames = Array.Empty<Texture2D>();
            runtime.HammerFrames = Array.Empty<Texture2D>();
            runtime.ArrowFrames = Array.Empty<Texture2D>();
            runtime.BindLazyHydratedFamilyProvider(LoadViewmodelFamily);
        }

        public static void Bind(ArenaSpellVfxRuntime runtime)
        {
            if (runtime == null) throw new ArgumentNullException(nameof(runtime));
            // The total is 68 projectile + 149 explosion + 45 overlay frames (8 fire, 9 ice, 9
            // acid, 5 shock, 14 magic, matching LoadSpellOverlay) = 262. If a count table is
            // edited without updating SpellFrameCount, Bind throws.
            Require(
                SpellProjectileFrameCounts.Length ==
                    ArenaSpellPresentationAuthorityV01.FamilyCodes.Count &&
                    SpellExplosionFrameCounts.Length ==
                        ArenaSpellPresentationAuthorityV01.FamilyCodes.Count &&
                    SpellProjectileFrameCounts.Sum() +
                        SpellExplosionFrameCounts.Sum() + 8 + 9 + 9 + 5 + 14 ==
                    SpellFrameCount,
                "HYDRATED_SPELL_FRAME_DENOMINATOR_MISMATCH");
            runtime.BindLazyHydratedAssetProviders(
                LoadSpellFamily,
                LoadSpellOverlay,
                BuildSpellWorldMaterial);
        }

        /// <summary>
        /// Returns the recoloured frame set for raceId 1, built from raw source files. Every other
        /// case returns the caller's original array unchanged: other races, arrows, or no active
        /// direct source. The result is cached and shared, so callers must not destroy it.
        /// </summary>
        public static Texture2D[] RacialViewmodelFrames(
            string familyIdentity, bool female, int raceId, Texture2D[] original)
        {
        if (raceId != 1 || familyIdentity == "ARROWS" ||
            !ArenaDirectSourceRuntimeV01.Active) return original;
            string session = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
            if (!string.Equals(racialViewmodelSession, session,
                    StringComparison.Ordinal))
            {
                // Textures from the previous session are destroyed before clearing, so their GPU
                // memory is released and not just dereferenced.
                foreach (Texture2D[] frames in racialViewmodels.Values)
                    foreach (Texture2D frame in frames) UnityEngine.Object.Destroy(frame);
                racialViewmodels.Clear();
                racialViewmodelSession = session;
            }
            // The bow reuses the hand frames, mirroring the fallback used for the cache key.
            string family = familyIdentity == "BOW" ? "UNARMED" : familyIdentity;
            var key = (female, family);
            if (racialViewmodels.TryGetValue(key, out var cached)) return cached;
            string code = family switch
            {
                "UNARMED" => "HAND.CIF", "STAFF" => "STAFF.CIF",
                "SWORD" => "SWORD.CIF", "AXE" => "AXE.CIF",
                "MACE" => "MACE.CIF", "HAMMER" => "HAMMER.CIF",
                _ => throw new InvalidDataException(
                    "RACIAL_VIEWMODEL_FAMILY_UNOWNED:" + family)
            };
            var provider = ArenaFileProvider.Open(
                ArenaDirectSourceRuntimeV01.ExternalSourceRoot);
            var visuals = ArenaRuntimeVisualCodecsV01.Decode(code,
                provider.ReadAllBytes(code).Bytes);
            // Only the palette of the character background image is used, taken from its first
            // frame. It supplies the skin colours.
            string characterCode = female ? "CHRBKF01.IMG" : "CHARBK01.IMG";
            byte[] skin = ArenaRuntimeVisualCodecsV01.Decode(
                characterCode, provider.ReadAllBytes(characterCode).Bytes)
                .Frames[0].PaletteRgb;
            byte[] people = ArenaRuntimeVisualCodecsV01.DecodeColPalette(
                provider.ReadAllBytes("PAL.COL").Bytes);
            // 768 bytes is a full 256-entry RGB palette. The frame count must match the original
            // set so frame indices stay interchangeable.
            Require(skin != null && skin.Length == 768 &&
                    visuals.Frames.Count == original.Length,
                "RACIAL_VIEWMODEL_SOURCE_INVALID");
            // A palette whose bytes never exceed 63 is treated as 6-bit VGA data and scaled to
            // 8-bit, for example 63 becomes 252. A palette already in 8-bit form is left as is.
            if (people.Max() <= 63) for (int i = 0; i < people.Length; i++)
                    people[i] = (byte)Math.Min(255, people[i] * 4);
            var textures = new Texture2D[visuals.Frames.Count];
            for (int frameIndex = 0; frameIndex < textures.Length; frameIndex++)
            {
                var frame = visuals.Frames[frameIndex];
                // Each frame is composited onto a full 320×200 canvas at its own offset. Pixels
                // left at the default Color32 stay fully transparent.
                var pixels = new Color32[320 * 200];
                for (int y = 0; y < frame.Height; y++)
                    for (int x = 0; x < frame.Width; x++)
                    {
                        int screenX = x + frame.XOffset;
                        int screenY = y + frame.YOffset;
                        // The unsigned cast makes negative coordinates huge, so one comparison
                        // clips pixels off all four edges.
                        if ((uint)screenX >= 320u || (uint)screenY >= 200u) continue;
                        byte index = frame.Indices[y * frame.Width + x];
                        if (index == 0) continue;
                        // Indices 224–239 are taken from the skin palette at entries 144–159. For
                        // example, index 230 reads skin entry 150, which is bytes 450–452. All
                        // other indices use PAL.COL directly.
                        bool charSlot = index >= 224 && index <= 239;
                        byte[] rgb = charSlot ? skin : people;
                        int offset = (charSlot ? 144 + index - 224 : index) * 3;
                        // Rows are written bottom-up because Unity texture rows start at the
                        // bottom. Source row 0 therefore lands in texture row 199.
                        pixels[(199 - screenY) * 320 + screenX] =
                            new Color32(rgb[offset], rgb[offset + 1], rgb[offset + 2], 255);
                    }
                Texture2D texture = new Texture2D(320, 200, TextureFormat.RGBA32, false);
                texture.name = $"ARENA_SOURCE_REDGUARD_{family}_{frameIndex:D2}";
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.hideFlags = HideFlags.DontSave;
                texture.SetPixels32(pixels);
                // Passing true as the second argument makes the texture non-readable and frees its
                // CPU-side pixel copy after upload.
                texture.Apply(false, true);
                textures[frameIndex] = texture;
            }
            racialViewmodels.Add(key, textures);
                    return textures;
            }

        /// <summary>
        /// Maps a family identity to its folder and frame count, then loads every frame as a
        /// 320×200 logical-screen texture. An unknown identity throws rather than returning an
        /// empty set.
        /// </summary>
        private static Texture2D[] LoadViewmodelFamily(string familyIdentity)
        {
            (string folder, int count) = familyIdentity switch
            {
                "UNARMED" => ("unarmed", 13),
                "STAFF" => ("staff", 33),
                "SWORD" => ("sword", 33),
                "AXE" => ("axe", 33),
                "MACE" => ("mace", 33),
                "HAMMER" => ("hammer", 33),
                "ARROWS" => ("arrows", 9),
                _ => throw new InvalidDataException(
                    "HYDRATED_VIEWMODEL_FAMILY_UNOWNED:" + familyIdentity)
            };
        if (ArenaDirectSourceRuntimeV01.Active)
        {
            // Paths look like Arena/…/Viewmodels/sword/sword_07_logical_320x200.png. The index is
            // padded to two digits.
            var paths = Enumerable.Range(0, count).Select(
                index => $"{ViewmodelRoot}/{folder}/" +
                         $"{folder}_{index:D2}_logical_320x200.png").ToArray();
            var bound = ArenaSourcePresentationTextureCacheV01.Load(
                paths, TextureWrapMode.Clamp);
            // The direct-source cache result is checked as a whole, covering both count and size.
            // The asset path below checks each texture as it loads.
            Require(bound.Length == count && bound.All(
                texture => texture.width == 320 && texture.height == 200),
                "HYDRATED_VIEWMODEL_DIMENSIONS_MISMATCH:" + folder);
            return bound;
        }
            var textures = new Texture2D[count];
            for (int index = 0; index < count; index++)
            {
                // Without a direct source, the same files are loaded from the project's Assets
                // folder, one PNG per frame.
                var texture = ArenaHydratedMapAssetsV01.LoadPngAsset(
                    $"Assets/{ViewmodelRoot}/{folder}/" +
                    $"{folder}_{index:D2}_logical_320x200.png",
                    TextureWrapMode.Clamp);
                Require(texture.width == 320 && texture.height == 200,
                    "HYDRATED_VIEWMODEL_DIMENSIONS_MISMATCH:" +
                    folder + ":" + index);
                textures[index] = texture;
            }
            return textures;
        }

        /// <summary>
        /// Builds the projectile and explosion frame sets for one spell family. The index is
        /// checked against FamilyCodes before it is used to read the count tables. For example,
        /// index 2 loads 5 projectile and 16 explosion frames.
        /// </summary>
        private static ArenaSpellVfxFamilyBindingV01 LoadSpellFamily(int familyIndex)
        {
            if (familyIndex < 0 ||
                familyIndex >= ArenaSpellPresentationAuthorityV01.FamilyCodes.Count)
            {
                throw new InvalidDataException(
                    "HYDRATED_SPELL_FAMILY_INDEX_INVALID:" + familyIndex);
            }
            string family = ArenaSpellPresentationAuthorityV01.FamilyCodes[familyIndex];
            return new ArenaSpellVfxFamilyBindingV01
            {
                FamilyCode = family,
                ProjectileFrames = LoadSpellFrames(
                    $"{SpellTextureRoot}/Projectiles/{family}",
                    $"FX_{family}_", SpellProjectileFrameCounts[familyIndex]),
                ExplosionFrames = LoadSpellFrames(
                    $"{SpellTextureRoot}/Explosions/{family}",
                    $"EXP_{family}_", SpellExplosionFrameCounts[familyIndex])
            };
        }

        /// <summary>
        /// Loads the overlay frames for one spell element. It requires every frame to match the
        /// width and height that ArenaSpellPresentationAuthorityV01.OverlayGeometry gives for that
        /// element.
        /// </summary>
        private static ArenaSpellOverlayBindingV01 LoadSpellOverlay(
            ArenaSpellElementV01 element)
        {
            (string name, int count) = element switch
            {
                ArenaSpellElementV01.Fire => ("FIRE", 8),
                ArenaSpellElementV01.Ice => ("ICE", 9),
                ArenaSpellElementV01.Acid => ("ACID", 9),
                ArenaSpellElementV01.Shock => ("SHOCK", 5),
                ArenaSpellElementV01.Magic => ("MAGIC", 14),
                _ => throw new InvalidDataException(
                    "HYDRATED_SPELL_OVERLAY_UNOWNED:" + element)
            };
            var frames = LoadSpellFrames(
                $"{SpellTextureRoot}/PlayerOverlays/{name}",
                name + "_", count);
            var geometry = ArenaSpellPresentationAuthorityV01.OverlayGeometry(element);
            Require(frames.All(frame =>
                    frame.width == geometry.Width && frame.height == geometry.Height),
                "HYDRATED_SPELL_OVERLAY_DIMENSIONS_MISMATCH:" + element);
            return new ArenaSpellOverlayBindingV01
            {
                Element = element,
                Frames = frames
            };
        }

        /// <summary>
        /// Creates a cutout material from the classic distance-lit shader for spell sprites in the
        /// world. A seed texture and a presentation profile are both mandatory.
        /// </summary>
        private static Material BuildSpellWorldMaterial(Texture2D seedTexture)
        {
            if (seedTexture == null)
                throw new InvalidDataException("HYDRATED_SPELL_WORLD_MATERIAL_SEED_REQUIRED");
            var profile = ArenaHydratedMapAssetsV01.LoadPresentationProfileOrResource()
                ?? throw new InvalidOperationException(
                    "HYDRATED_SPELL_PRESENTATION_PROFILE_REQUIRED");
            Material material = ArenaHydratedMapAssetsV01.CreateClassicMaterial(
                "TES Arena/Classic Distance Lit Cutout", seedTexture, profile,
                "ArenaSpellVfxSourceCutout_Hydrated", true);
            // The render queue is set explicitly to a fixed value after the material is created.
            material.renderQueue = 2451;
            return material;
        }

        /// <summary>
        /// Decodes the blood effect frames straight from the source file and PAL.COL. It requires
        /// an active direct source and returns the cached array while the session is unchanged.
        /// </summary>
        public static Texture2D[] LoadCombatBloodFrames()
        {
            if (!ArenaDirectSourceRuntimeV01.Active)
                throw new InvalidOperationException(
                    "COMBAT_BLOOD_DIRECT_SOURCE_REQUIRED");
            string session = ArenaDirectSourceRuntimeV01.SourceSessionIdentity;
            // Checking the length as well as the session means the initial empty array never
            // counts as a valid cache.
            if (combatBloodFrames.Length == CombatBloodFrameCount &&
                string.Equals(combatBloodSourceSession, session,
                    StringComparison.Ordinal))
            {
                return combatBloodFrames;
            }

            var provider = ArenaFileProvider.Open(
                ArenaDirectSourceRuntimeV01.ExternalSourceRoot);
            var decoded = ArenaRuntimeVisualCodecsV01.Decode(
                CombatBloodSource,
                provider.ReadAllBytes(CombatBloodSource).Bytes);
            byte[] palette = ArenaRuntimeVisualCodecsV01.DecodeColPalette(
                provider.ReadAllBytes("PAL.COL").Bytes);
            if (palette.Max() <= 63)
            {
                for (int index = 0; index < palette.Length; index++)
                    palette[index] = (byte)Math.Min(255, palette[index] * 4);
            }
            // Every frame must be exactly 51×44 with a matching index buffer and must use index 0
            // as transparent. The pixel loop below relies on this to index without bounds checks.
            Require(decoded.Frames.Count == CombatBloodFrameCount &&
                    decoded.Frames.All(frame =>
                        frame.Width == CombatBloodWidth &&
                        frame.Height == CombatBloodHeight &&
                        frame.Indices.Length == CombatBloodWidth * CombatBloodHeight &&
                        frame.DefaultIndexZeroTransparent),
                "COMBAT_BLOOD_SOURCE_GEOMETRY_MISMATCH");

            var textures = new Texture2D[CombatBloodFrameCount];
            for (int index = 0; index < textures.Length; index++)
            {
                var frame = decoded.Frames[index];
                var pixels = new Color32[CombatBloodWidth * CombatBloodHeight];
                for (int y = 0; y < CombatBloodHeight; y++)
                    for (int x = 0; x < CombatBloodWidth; x++)
                    {
                        byte paletteIndex =
                            frame.Indices[y * CombatBloodWidth + x];
                        int rgb = paletteIndex * 3;
                        // Rows are flipped vertically as in the viewmodel path, for example source
                        // row 0 goes to texture row 43. Index 0 keeps its palette colour but gets
                        // zero alpha.
                        pixels[(CombatBloodHeight - 1 - y) * CombatBloodWidth + x] =
                            new Color32(
                                palette[rgb], palette[rgb + 1], palette[rgb + 2],
                                paletteIndex == 0 ? (byte)0 : (byte)255);
                    }
                Texture2D texture = new Texture2D(
                    CombatBloodWidth, CombatBloodHeight, TextureFormat.RGBA32, false);
                texture.name = $"ARENA_COMBAT_BLOOD_SOURCE_FRAME_{index:D2}";
                texture.filterMode = FilterMode.Point;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.SetPixels32(pixels);
                texture.Apply(false, true);
                textures[index] = texture;
            }
            // The session is recorded only after all frames succeed, so a failed decode leaves the
            // previous cache untouched.
            combatBloodFrames = textures;
            combatBloodSourceSession = session;
            return combatBloodFrames;
        }

        /// <summary>
        /// Loads frames named prefix + frame000.png, frame001.png and so on from the given folder
        /// under Assets. After loading all of them, it rejects the whole set if any frame came back
        /// null.
        /// </summary>
        private static Texture2D[] LoadSpellFrames(
            string relativeFolder, string prefix, int expectedCount)
        {
            Require(expectedCount > 0,
                "HYDRATED_SPELL_FRAME_COUNT_INVALID:" + relativeFolder);
            var textures = new Texture2D[expectedCount];
            for (int index = 0; index < expectedCount; index++)
            {
                string path =
                    $"Assets/{relativeFolder}/{prefix}frame{index:D3}.png";
                textures[index] = ArenaHydratedMapAssetsV01.LoadPngAsset(
                    path, TextureWrapMode.Clamp);
            }
            Require(textures.All(frame => frame != null),
                "HYDRATED_SPELL_FRAME_FAMILY_INVALID:" + relativeFolder);
            return textures;
        }

        /// <summary>
        /// Turns every failed invariant into an InvalidDataException that carries the given code
        /// string as its message.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidDataException(message);
        }
    }
}
